/*
 * Exercises appointment booking through the shared Clinic fixture. xUnit builds a new instance for
 * each test, so each test gets a fresh encrypted database from the field initializer and deletes
 * it in Dispose. The tests book, list, count, re-status and refuse appointments, and check that
 * every accepted write leaves one queued outbox change. The follow-up test moves booked
 * appointments into the past with a direct SQL update, because booking itself refuses past days.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class AppointmentTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    [Fact]
    public void AppointmentsAreBookedListedByDayAndReStatused()
    {
        var ann = clinic.AddPatient();
        var tomorrow = clinic.Store.Today.AddDays(1);
        var late = clinic.Store.CreateAppointment(ann.LocalId, tomorrow, "16:00", "Review", null);
        clinic.Store.CreateAppointment(ann.LocalId, tomorrow, "", "Dressing", "bring card");
        var early = clinic.Store.CreateAppointment(ann.LocalId, tomorrow, "09:30", "Bloods", null);

        // Listing orders by start time, and the untimed booking is expected between 09:30 and
        // 16:00. The range from tomorrow to the day after holds all three bookings.
        Assert.Equal(["Bloods", "Dressing", "Review"], clinic.Store.GetAppointments(tomorrow, tomorrow.AddDays(1)).Select(a => a.Reason));
        Assert.Equal(new TimeSpan(9, 30, 0), early.StartsAt.TimeOfDay);
        // A range from today to tomorrow finds none of tomorrow's bookings, so the end day is
        // exclusive.
        Assert.Empty(clinic.Store.GetAppointments(clinic.Store.Today, tomorrow));

        clinic.Store.SetAppointmentStatus(late.LocalId, "Cancelled");
        Assert.Equal("Cancelled", clinic.Store.GetAppointment(late.LocalId)!.Status);
        // Of three bookings one is cancelled, and the count of two shows cancelled appointments
        // are not counted.
        Assert.Equal(2, clinic.Store.CountAppointments(tomorrow));
        // There are four queued changes: the patient creation plus three bookings. The status
        // change adds no fifth entry.
        Assert.Equal(4, clinic.Store.PendingChanges());
        // Index 0 is the patient creation, so index 1 is the first booking.
        Assert.Equal("appointment.create", clinic.Outbox()[1].Type);
    }

    [Fact]
    public void AppointmentsInThePastOrWithoutAReasonAreRefused()
    {
        var ann = clinic.AddPatient();
        // Each call is refused: a past day, an hour of 25, and a blank reason.
        Assert.Throws<ArgumentException>(() => clinic.Store.CreateAppointment(ann.LocalId, clinic.Store.Today.AddDays(-1), "", "Review", null));
        Assert.Throws<ArgumentException>(() => clinic.Store.CreateAppointment(ann.LocalId, clinic.Store.Today, "25:00", "Review", null));
        Assert.Throws<ArgumentException>(() => clinic.Store.CreateAppointment(ann.LocalId, clinic.Store.Today, "", " ", null));
        Assert.Empty(clinic.Store.GetAppointmentsForPatient(ann.LocalId));
        // Only the patient creation stays queued, so a refused booking leaves no row and no outbox
        // entry.
        Assert.Equal(1, clinic.Store.PendingChanges());
    }

    [Fact]
    public void FollowUpsListMissedReviewsOnlyForPatientsNotSeenSince()
    {
        var ann = clinic.AddPatient("Ann");
        var bob = clinic.AddPatient("Bob", gender: "Male");
        var tenDaysAgo = clinic.Store.Today.AddDays(-10);
        foreach (var patient in new[] { ann, bob })
        {
            // Both bookings are made today and then moved back ten days. FromServerWallClock gives
            // the value in the same form the store writes.
            var booked = clinic.Store.CreateAppointment(patient.LocalId, clinic.Store.Today, "10:00", "Review", null);
            // Ten days pass.
            clinic.Db.Execute("UPDATE appointments SET starts_at = $2 WHERE local_id = $1",
                booked.LocalId, clinic.Store.FromServerWallClock(tenDaysAgo, new TimeOnly(10, 0)));
        }
        // A visit three days after the missed review counts as being seen since, so the second
        // patient drops out of follow-ups.
        clinic.Store.CreateVisit(bob.LocalId, new NewVisit(tenDaysAgo.AddDays(3).ToString("yyyy-MM-dd"), "Came late", "", "", "", "", "", 0, [], true));

        // Only the first patient, with no visit after the review, is listed. The status was never
        // set, so Unmarked holds, and DaysAgo counts the ten days back to the appointment.
        var missed = Assert.Single(FollowUps.Find(clinic.Store));
        Assert.Equal(ann.LocalId, missed.Appointment.PatientLocalId);
        Assert.True(missed.Unmarked);
        Assert.Equal(10, missed.DaysAgo);
    }
}
