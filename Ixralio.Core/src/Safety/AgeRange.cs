using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixralio.Core.Safety;

/// <summary>Age bounds such as "6 months" or "12 years": parsing them, checking a patient's age against them at a
/// given moment, and describing them in words.</summary>
internal static class AgeRange
{
    private static readonly Regex Bound = new(@"^(\d+(?:\.\d+)?)\s*(day|days|week|weeks|month|months|year|years)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Days are added directly. Years become whole months and move along the calendar; a fractional month
    /// moves by its whole months and adds the remainder as days of an average month.</summary>
    private static DateTime AtAge(DateTime birth, (double Amount, string Unit) bound)
    {
        // Weeks arrive here as days. Half days round away from zero, so 1.5 days adds 2.
        if (bound.Unit == "day")
            return birth.AddDays(Math.Round(bound.Amount, MidpointRounding.AwayFromZero));
        // Years go through months. For example, 1.5 years is 18 months, and 0.04 years rounds to 0
        // months.
        var whole = bound.Unit == "year"
            ? (int)Math.Round(bound.Amount * 12, MidpointRounding.AwayFromZero)
            : (int)Math.Floor(bound.Amount);
        var atWhole = AddMonthsLikeJs(birth, whole);
        if (bound.Unit == "month")
            atWhole = atWhole.AddDays(Math.Round((bound.Amount - Math.Floor(bound.Amount)) * 30.4375, MidpointRounding.AwayFromZero));
        return atWhole;
    }

    /// <summary>Like JavaScript's Date.prototype.setMonth, a day that does not exist in the target month rolls over into
    /// the following month (January 31 plus one month lands in early March), where AddMonths would clamp to the last
    /// day of the month.</summary>
    private static DateTime AddMonthsLikeJs(DateTime date, int months)
    {
        // Starting from the first of the month means AddMonths never clamps. Adding the days back
        // then rolls over, so the 31st plus one month from January lands on 3 March, or 2 March in
        // a leap year.
        var firstOfSourceMonth = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(months);
        return firstOfSourceMonth.AddDays(date.Day - 1).Add(date.TimeOfDay);
    }

    private static (double Amount, string Unit)? Parse(string text)
    {
        var match = Bound.Match(text.Trim());
        if (!match.Success) return null;
        var parsed = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        if (parsed < 0) return null;
        var unit = match.Groups[2].Value.ToLowerInvariant().TrimEnd('s');
        // For example, "2 weeks" becomes (14, "day").
        return unit == "week" ? (parsed * 7, "day") : (parsed, unit);
    }

    /// <summary>
    /// The lower bound is inclusive and the upper exclusive. A null or unparseable bound is
    /// ignored, so neither gives true.
    /// </summary>
    public static bool IsIn(DateTime birth, string? from, string? to, DateTimeOffset now)
    {
        var fromBound = from is null ? null : Parse(from);
        var toBound = to is null ? null : Parse(to);
        var current = now.UtcDateTime;
        if (fromBound is { } f && current < AtAge(birth, f)) return false;
        if (toBound is { } t && current >= AtAge(birth, t)) return false;
        return true;
    }

    /// <summary>The age in whole years from two years on, otherwise in whole months, and below one month in whole
    /// days (never negative).</summary>
    public static string InWords(DateTime birth, DateTimeOffset nowOffset)
    {
        var now = nowOffset.UtcDateTime;
        var months = (now.Year - birth.Year) * 12 + (now.Month - birth.Month);
        // For example, someone born on the 15th and checked on the 14th, two years on, is 23
        // months old.
        if (now.Day < birth.Day) months--;
        if (months >= 24) return $"{months / 12} years";
        if (months >= 1) return $"{months} month{(months == 1 ? "" : "s")}";
        // Clamped so a birth after now reads "0 days".
        var days = Math.Max(0, (int)Math.Floor((now - birth).TotalDays));
        return $"{days} day{(days == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Unparseable bounds count as absent. Weeks are described in days, for example "2 weeks" reads
    /// "14 days".
    /// </summary>
    public static string Describe(string? from, string? to)
    {
        var fromBound = from is null ? null : Parse(from);
        var toBound = to is null ? null : Parse(to);
        if (fromBound is { } f && toBound is { } t) return $"{Format(f)} to under {Format(t)}";
        if (fromBound is { } f2) return $"{Format(f2)} and over";
        if (toBound is { } t2) return $"under {Format(t2)}";
        return "all ages";
    }

    private static string Format((double Amount, string Unit) bound) =>
        $"{bound.Amount.ToString(CultureInfo.InvariantCulture)} {bound.Unit}{(bound.Amount == 1 ? "" : "s")}";
}
