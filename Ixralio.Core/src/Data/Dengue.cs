using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixralio.Core.Data;

/// <summary>
/// Dengue fever is judged by when the fever started, not by how the calendar fell that
/// week. The fever has its own day count — day 1 is the first day.
///
/// So the only question here is where the count starts. It comes off what the doctor
/// wrote next to the fever — "viral fever for 3 days" — counting today as one of those
/// days. Those three days are today, yesterday and the day before yesterday, so day 1
/// is the day before yesterday.
/// </summary>
public static class Dengue
{
    /// <summary>
    /// How far back we look. A fever said to be older than this gives no onset.
    /// </summary>
    public const int FbcDayMax = 14;

    public const int FbcDayChoices = 10;

    private const string FeverWord = @"(?:fever|febrile|pyrexi\w*|dengue|DHF)";

    private const string Duration = @"(\d{1,2})\s*(?:/\s*7\b|days?\b|dys?\b|d\b)";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.ECMAScript;

    public static bool MentionsFever(string? text) => Mentions.IsMatch(text ?? "");

    /// <summary>
    /// The day the fever began, read off the sentence it is recorded in — null when
    /// nothing was said, or when what was said puts it further back than we look. "Fever"
    /// (and febrile, and pyrexia, and dengue, and DHF) are interchangeable and there can
    /// be more than one tally in the sentence, so the one written next to the fever word
    /// wins; a far-back one elsewhere — a tick date, an age — is left alone.
    /// </summary>
    public static DateOnly? OnsetFromText(string? text, DateOnly today)
    {
        text ??= "";

        // The order sets which tally wins. A number written after the fever word comes first, then
        // one before it, then "since yesterday", counted as 2 days, then "today", counted as 1.
        // For example, "fever for 3 days" gives 3 even if another number appears earlier in the
        // note.
        var days = After.Match(text) is { Success: true } after ? Number(after)
            : Before.Match(text) is { Success: true } before ? Number(before)
            : SinceYesterday.IsMatch(text) ? 2
            : SinceToday.IsMatch(text) ? 1
            : (int?)null;

        // Today counts as one of the days, so 3 days puts the onset two days back and 1 day puts
        // it on today. Zero, or more than FbcDayMax, gives no onset.
        return days is >= 1 and <= FbcDayMax ? today.AddDays(-(days.Value - 1)) : null;
    }

    /// <summary>
    /// The group is at most two ASCII digits under ECMAScript matching, so parsing cannot fail or
    /// overflow.
    /// </summary>
    private static int Number(Match match) => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The fever day a given day falls on, the onset being day 1.
    /// </summary>
    public static int FeverDay(DateOnly onset, DateOnly day) => day.DayNumber - onset.DayNumber + 1;

    /// <summary>yyyy-MM-dd.</summary>
    public static string DayText(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null or malformed value gives null, and the day formatters below then show the raw text
    /// unchanged.
    /// </summary>
    public static DateOnly? ParseDay(string? value) =>
        DateOnly.TryParseExact(value ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;

    /// <summary>Mon 22 Jun</summary>
    public static string ShortDay(string day) => ParseDay(day)?.ToString("ddd d MMM", CultureInfo.InvariantCulture) ?? day;

    /// <summary>22 June 2026</summary>
    public static string LongDay(string day) => ParseDay(day)?.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) ?? day;

    /// <summary>22/06/2026 — day/month/year.</summary>
    public static string PatientDay(string day) => ParseDay(day)?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? day;

    /// <summary>"Today" at the start of a sentence, "day 1" in the middle: the same word, lowered.</summary>
    public static string MidSentence(string text) =>
        Regex.IsMatch(text.Split(' ')[0], @"^[A-Z][a-z]*$")
            ? char.ToLowerInvariant(text[0]) + text[1..]
            : text;

    /// <summary>
    /// Puts values into a phrase. A placeholder with no value stays as it is written, so
    /// a half-filled ward line still shows the ward rather than a gap.
    /// </summary>
    public static string Fill(string phrase, IReadOnlyDictionary<string, string> values) =>
        Regex.Replace(
            phrase,
            @"\{(\w+)\}",
            match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    private static readonly Regex Mentions = new(
        @"\b(?:fever|febrile|pyrexi\w*|dengue|DHF)\b",
        RegexOptions.IgnoreCase | RegexOptions.ECMAScript);

    /// <summary>
    /// The gap may be up to 24 characters with no stop, semicolon, comma or digit. This keeps the
    /// match to the first number in the same clause as the fever word.
    /// </summary>
    private static readonly Regex After = new(
        @"\b(?:fever|febrile|pyrexi\w*|dengue|DHF)\b[^.;,\n\d]{0,24}?(\d{1,2})\s*(?:/\s*7\b|days?\b|dys?\b|d\b)",
        RegexOptions.IgnoreCase | RegexOptions.ECMAScript);

    /// <summary>
    /// This covers forms like "5/7 fever" and "3 days of high fever".
    /// </summary>
    private static readonly Regex Before = new(
        @"(\d{1,2})\s*(?:/\s*7\b|days?\b|dys?\b|d\b)\s*(?:of\s+|h/o\s+|history\s+of\s+)?(?:high\s+|low[- ]grade\s+|intermittent\s+|continuous\s+)?(?:fever|febrile|pyrexi\w*|dengue|DHF)\b",
        RegexOptions.IgnoreCase | RegexOptions.ECMAScript);

    /// <summary>
    /// Commas are allowed in this gap, unlike the numbered pattern, so "fever, since yesterday"
    /// still matches.
    /// </summary>
    private static readonly Regex SinceYesterday = new(
        @"\b(?:fever|febrile|pyrexi\w*|dengue|DHF)\b[^.;\n\d]{0,24}?\byesterday\b",
        RegexOptions.IgnoreCase | RegexOptions.ECMAScript);

    private static readonly Regex SinceToday = new(
        @"\b(?:fever|febrile|pyrexi\w*|dengue|DHF)\b[^.;\n\d]{0,24}?\btoday\b",
        RegexOptions.IgnoreCase | RegexOptions.ECMAScript);
}
