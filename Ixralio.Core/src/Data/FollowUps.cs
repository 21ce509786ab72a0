namespace Ixralio.Core.Data;

/// <summary>Where doctors lose the income — returning patients who were asked to come back and didn't.</summary>
public static class FollowUps
{
    /// <summary>How far back a missed review stays relevant.</summary>
    public const int WindowDays = 90;

    /// <summary>
    /// The missed follow-ups the doctor should act on: per patient, the most recent missed visit/call,
    /// kept only while no later encounter happened and no later review is booked. Most recently missed first.
    /// An "Unmarked" review counts as missed — reception may simply not have marked it yet.
    /// </summary>
    public static List<MissedReview> Find(ClinicStore store)
    {
        // Day and zone both come from the store, so "today" and each appointment's day are counted
        // in the server's calendar, not the caller's.
        var clinicDay = store.Today;
        var zone = store.ServerTimeZone;
        var lastVisits = new Dictionary<string, DateOnly>();
        // Patients whose last encounter is blank or fails to parse get no entry here, so only
        // their appointments can clear them.
        foreach (var (id, (_, lastEncounterAt)) in store.GetPatientTimeline())
            if (lastEncounterAt is { Length: > 0 }
                && DateOnly.TryParseExact(store.ServerDate(lastEncounterAt), "yyyy-MM-dd",
                                          System.Globalization.CultureInfo.InvariantCulture,
                                          System.Globalization.DateTimeStyles.None, out var day))
            {
                lastVisits[id] = day;
            }
        // The far upper bound also loads future bookings, because a review booked after the missed
        // one cancels the duty.
        return Find(store.GetAppointments(clinicDay.AddDays(-WindowDays), clinicDay.AddYears(20)), lastVisits,
                    appointment => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(appointment.StartsAt, zone).DateTime),
                    clinicDay);
    }

    /// <summary>The rule, over plain data so it can be tested without a database or a clock.</summary>
    public static List<MissedReview> Find(IEnumerable<Appointment> appointments,
        IReadOnlyDictionary<string, DateOnly> lastVisits, Func<Appointment, DateOnly> dayOf, DateOnly today)
    {
        // The window includes its first day and excludes today: a slot exactly 90 days back still
        // counts, and one earlier today is not yet missed.
        var from = today.AddDays(-WindowDays);
        var found = new List<MissedReview>();
        foreach (var byPatient in appointments.GroupBy(appointment => appointment.PatientLocalId))
        {
            // Sorted by start so LastOrDefault takes the most recent missed slot; that patient's
            // older misses are ignored.
            var slots = byPatient.OrderBy(appointment => appointment.StartsAt).ToList();
            var missed = slots.LastOrDefault(appointment => dayOf(appointment) < today && dayOf(appointment) >= from
                && appointment.Status is "Missed" or "Scheduled");
            if (missed is null)
                continue;
            var day = dayOf(missed);
            // A later encounter, or a later confirmed review, means the patient came back — no duty.
            if (slots.Any(later => later.StartsAt > missed.StartsAt
                && (later.Status is "Visited" or "Completed"
                    || (later.Status == "Scheduled" && dayOf(later) >= today))))
                continue;
            // A recorded visit on or after the missed day means the patient has been seen since.
            if (lastVisits.TryGetValue(missed.PatientLocalId, out var lastVisit) && lastVisit >= day)
                continue;
            // DaysAgo runs from 1 to 90; a slot missed 30 days before today gives 30.
            found.Add(new MissedReview(missed, day, missed.Status == "Scheduled", today.DayNumber - day.DayNumber));
        }
        // Most recently missed first, then by name.
        return found.OrderByDescending(review => review.Day).ThenBy(review => review.Appointment.PatientName,
            StringComparer.OrdinalIgnoreCase).ToList();
    }

    public sealed record MissedReview(Appointment Appointment, DateOnly Day, bool Unmarked, int DaysAgo);
}
