using System.Globalization;
using Ixralio.Core.Data;

namespace Ixralio.Windows.Services;

/// <summary>
/// Renders clinic data the way a reader sees it on screen: dates, times,
/// ages, money, patient lines and medicine directions.
/// </summary>
public static class Display
{
    /// <summary>
    /// Fixed to en-GB so month names and digit grouping stay the same whatever region this computer
    /// is set to.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>A date as the clinic writes it: "5 Mar 2026".</summary>
    public static string Date(string isoDate) =>
        DateOnly.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("d MMM yyyy", Culture)
            : isoDate;

    /// <summary>A date as the clinic writes it: "Thursday, 11 June 2026".</summary>
    public static string Date(DateOnly date) => date.ToString("dddd, d MMMM yyyy", Culture);

    /// <summary>A full instant's date as the clinic writes it: "5 Mar 2026".</summary>
    public static string? DayOf(string instant) =>
        DateTimeOffset.TryParse(instant, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at.ToLocalTime().ToString("d MMM yyyy", Culture)
            : null;

    /// <summary>"Fri 16 Jan 2026 · 10:00 AM" — an appointment's day and time, in the clinic's own clock.</summary>
    public static string When(Appointment appointment, TimeZoneInfo zone, bool withDay = true)
    {
        // Converted into the clinic's zone, not this computer's, so the day and time shown are the
        // clinic's own.
        var local = TimeZoneInfo.ConvertTime(appointment.StartsAt, zone);
        // An appointment without a set time still shows its day; only the time reads "Any time".
        var time = appointment.HasScheduledTime ? Clock(local) : "Any time";
        return withDay ? local.ToString("ddd d MMM yyyy", Culture) + " · " + time : time;
    }

    /// <summary>
    /// Same clinic-zone conversion as When, giving the day alone.
    /// </summary>
    public static string Day(Appointment appointment, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(appointment.StartsAt, zone).ToString("ddd d MMM yyyy", Culture);

    /// <summary>"10:30 AM" — a time only, for reading off the clinic's own clock now.</summary>
    public static string Clock(DateTimeOffset local) => local.ToString("hh:mm tt", CultureInfo.InvariantCulture);

    /// <summary>"3 years old" / "1 year old" — the plain-English way a patient thinks of their age.</summary>
    public static string AgeWords(Patient patient, DateOnly today)
    {
        // An unknown age gives an empty string rather than a placeholder.
        if (patient.AgeOn(today) is not { } years)
        {
            return "";
        }

        // Only exactly 1 is singular; 0 reads "0 years old".
        return years == 1 ? "1 year old" : $"{years} years old";
    }

    /// <summary>"NPR 1,500.00" — money stored in cents, shown with the clinic's own currency.</summary>
    public static string Money(long cents, string currency) =>
        currency + " " + ((decimal)cents / 100).ToString("#,##0.00", Culture);

    /// <summary>"3 years" — bare form, for lines that already say "years old" another way.</summary>
    public static string Age(Patient patient, DateOnly today) =>
        patient.AgeOn(today) is { } years
            ? $"{years} years"
            : "";

    /// <summary>
    /// Blank parts are dropped so no separator is doubled: a patient with no age or gender reads
    /// "number · phone".
    /// </summary>
    public static string PatientLine(Patient patient, DateOnly today) =>
        string.Join(" · ", new[] { patient.PatientNumber, Age(patient, today), patient.Gender, patient.Phone }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// UNSPECIFIED becomes empty so Medicine leaves it out. A code with no listed label is
    /// title-cased: "SUB_LINGUAL" gives "Sub Lingual".
    /// </summary>
    public static string Route(string route) => route switch
    {
        "BY_MOUTH" => "By mouth",
        "UNSPECIFIED" => "",
        _ => Clinical.Routes.FirstOrDefault(option => option.Value == route).Label
            ?? Culture.TextInfo.ToTitleCase(route.Replace('_', ' ').ToLowerInvariant()),
    };

    /// <summary>The timing and dose of a medicine, set out one after another: "1 tablet · By mouth · Twice daily".</summary>
    public static string Medicine(Prescription prescription) =>
        string.Join(" · ", new[] { prescription.Dosage, Route(prescription.Route), prescription.Frequency, prescription.Duration }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
}
