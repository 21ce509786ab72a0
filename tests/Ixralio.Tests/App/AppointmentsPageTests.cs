/*
 * Checks two things on the appointments page: the list of missed follow-ups that
 * AppointmentsPage.LoadMissed builds from the store, and the status filter in Matches. Each test
 * gets its own Clinic, which Dispose releases. A past booking is made by booking today and then
 * moving its start back in the database, so the loader sees a real row in the past.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Pages;

namespace Ixralio.Tests;

/// <summary>The appointments page's missed follow-ups and its status chips.</summary>
public sealed class AppointmentsPageTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    /// <summary>
    /// Booking today first gives a full row from the store. The UPDATE then moves its start daysAgo
    /// back at 10:00, through FromServerWallClock, and sets the status. Parameters $1 to $3 follow
    /// the argument order. For example, daysAgo 3 puts the booking three days before the clinic's
    /// today.
    /// </summary>
    private Appointment Missed(Patient patient, int daysAgo, string status = "Scheduled")
    {
        var booked = clinic.Store.CreateAppointment(patient.LocalId, clinic.Store.Today, "10:00", "Review", null);
        clinic.Db.Execute("UPDATE appointments SET starts_at = $2, status = $3 WHERE local_id = $1",
            booked.LocalId, clinic.Store.FromServerWallClock(clinic.Store.Today.AddDays(-daysAgo), new TimeOnly(10, 0)), status);
        return booked;
    }

    [Fact]
    public void MissedFollowUpsAreListedNewestFirstWithTheirPatients()
    {
        var ann = clinic.AddPatient("Ann");
        var bob = clinic.AddPatient("Bob", gender: "Male");
        // This booking is already marked Missed. The next one stays Scheduled though it is past,
        // so it counts as unmarked.
        Missed(ann, 12, "Missed");
        Missed(bob, 3);
        // Booked again after missing: nothing to call back about.
        var cara = clinic.AddPatient("Cara");
        Missed(cara, 5);
        clinic.Store.CreateAppointment(cara.LocalId, clinic.Store.Today.AddDays(2), "09:00", "Review", null);

        var rows = AppointmentsPage.LoadMissed(clinic.Store);

        // Newest first means fewest days back first, so the 3-day row comes before the 12-day row.
        Assert.Equal(["Bob", "Ann"], rows.Select(row => row.Patient.FirstName));
        // Unmarked is true only for the row still Scheduled, not for the one whose status was set
        // to Missed.
        Assert.Equal([(true, 3), (false, 12)], rows.Select(row => (row.Review.Unmarked, row.Review.DaysAgo)));
    }

    /// <summary>
    /// An empty chip lets everything through. The Visited chip also takes Completed. The Missed
    /// chip does not take a past Scheduled booking.
    /// </summary>
    [Theory]
    [InlineData("Scheduled", "", true)]
    [InlineData("Completed", "Visited", true)]
    [InlineData("Visited", "Visited", true)]
    [InlineData("Missed", "Visited", false)]
    [InlineData("Cancelled", "Cancelled", true)]
    [InlineData("Scheduled", "Missed", false)]
    public void TheVisitedChipAlsoTakesCompletedBookings(string status, string chip, bool shown) =>
        Assert.Equal(shown, AppointmentsPage.Matches(status, chip));
}
