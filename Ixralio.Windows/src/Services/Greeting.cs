namespace Ixralio.Windows.Services;

/// <summary>
/// Adds a little warmth to the short reads on the home screen. The greeting
/// speaks to a person ("Good morning, ") and the day line reads as a sentence
/// rather than a wall of counters. Wording is picked once per run, so the
/// sentence reads one way as you look at it all day.
/// </summary>
public static class Greeting
{
    /// <summary>
    /// Fixed once per run and always 0 to 2, so every wording array below must keep exactly three
    /// entries or the lookup throws.
    /// </summary>
    private static readonly int Wording = Random.Shared.Next(0, 3);

    /// <summary>Which part of the day it is, in the device's local time.</summary>
    private static string Part(int hour) => hour switch
    {
        >= 5 and < 12 => "morning",
        >= 12 and < 17 => "afternoon",
        >= 17 and < 22 => "evening",
        _ => "night",
    };

    /// <summary>
    /// "Good afternoon, ", ready to be followed by the practice name.
    /// </summary>
    public static string For(DateTime now) => Part(now.Hour) switch
    {
        "morning" => new[] { "Good morning, ", "Morning, ", "Welcome back, " }[Wording],
        "afternoon" => new[] { "Good afternoon, ", "Welcome back, ", "Afternoon, " }[Wording],
        "evening" => new[] { "Good evening, ", "Welcome back, ", "Evening, " }[Wording],
        _ => new[] { "Working late, ", "Still at it, ", "Welcome back, " }[Wording],
    };

    /// <summary>"1 appointment" or "2 appointments", so the plural reads correctly.</summary>
    private static string Count(int number, string one, string many) =>
        $"{number} {(number == 1 ? one : many)}";

    /// <summary>
    /// One line for the page: how the day stands, who is next, and, once nothing is
    /// left for today, a nudge when tomorrow is already booked. <paramref name="nextName"/>
    /// is null when there is no next patient. <paramref name="nextTime"/> is as shown on
    /// the next patient chip ("Now", "In 5m", "9:05 PM").
    /// </summary>
    public static string Day(DateTime now, int total, int seen,
        string? nextName, string nextTime, int tomorrow)
    {
        string part = Part(now.Hour);
        // An empty name also yields "", which the branches below treat as no next patient.
        string next = nextName == null ? "" : nextName + (string.IsNullOrEmpty(nextTime) ? "" : " at " + nextTime);
        string nudge = tomorrow > 0 ? " Tomorrow has " + Count(tomorrow, "appointment", "appointments") + " booked." : "";

        // Checked first, so the later branches never read "All 0 of today's patients".
        if (total == 0)
        {
            // Before 17:00 the day is still open to walk-ins. From evening through 04:59 it reads
            // in the past tense.
            string nothingBooked = (part == "morning" || part == "afternoon")
                ? "Nothing is booked for today, so it is walk-ins only."
                : "Nothing was booked for today.";
            return nothingBooked + nudge;
        }

        // Uses >= rather than ==, so a seen count above total still reads as done.
        if (seen >= total)
        {
            string done = total == 1 ? "Today's one patient has" : $"All {total} of today's patients have";
            return done + " been seen." + nudge;
        }

        if (seen == 0)
        {
            string count = Count(total, "appointment", "appointments");
            return $"{count} today" + (next == "" ? "" : ", starting with " + next) + ".";
        }

        // For example, seen 2 and total 5 with no next patient gives "2 of 5 seen so far."
        return $"{seen} of {total} seen so far" + (next == "" ? "" : ". Next is " + next) + ".";
    }
}
