namespace Ixralio.Core.Data;

/// The reproductive-state options, and the re-check asked when a stored answer may
/// have gone stale with time.
public static class ReproductiveStatus
{
    /// <summary>
    /// The codes here must match the cases in Answer and the trimester table. IsStatus accepts only
    /// these.
    /// </summary>
    public static readonly (string Code, string Label)[] Options =
    {
        ("NONE", "Not pregnant or breastfeeding"),
        ("PREGNANT", "Pregnant — trimester not recorded"),
        ("PREGNANT_T1", "Pregnant — first trimester"),
        ("PREGNANT_T2", "Pregnant — second trimester"),
        ("PREGNANT_T3", "Pregnant — third trimester"),
        ("BREASTFEEDING", "Breastfeeding"),
    };

    /// The week each trimester ends, and the week assumed when only the trimester
    /// is known. Each week since the answer adds a week.
    private static readonly (string Status, double StartsAt, double At)[] Trimesters =
    {
        ("PREGNANT_T1", 13, 6.5), ("PREGNANT_T2", 27, 20), ("PREGNANT_T3", 40, 33.5),
    };

    /// <summary>
    /// This is an answer choice meaning "leave the stored status as it is". It is not a status
    /// code, so IsStatus rejects it.
    /// </summary>
    public const string Keep = "KEEP";

    /// <summary>Whether the value is one of the listed status codes.</summary>
    public static bool IsStatus(string value) => Array.Exists(Options, option => option.Code == value);

    /// The short wording of a status.
    public static string Answer(string status) => status switch
    {
        "NONE" => "Not pregnant or breastfeeding",
        "PREGNANT" => "Pregnant",
        "PREGNANT_T1" => "First trimester",
        "PREGNANT_T2" => "Second trimester",
        "PREGNANT_T3" => "Third trimester",
        "BREASTFEEDING" => "Breastfeeding",
        _ => status,
    };

    /// The earliest week at which a pregnancy is assumed to be known.
    const double EarliestKnownWeek = 4;

    /// How long an untyped "Pregnant" stands before the trimester is asked for.
    const double AskPregnantAfterWeeks = 7;

    /// <summary>
    /// Both ends are inclusive, so ages 12 and 50 are still asked.
    /// </summary>
    const int ChildbearingFrom = 12, ChildbearingTo = 50;

    /// How long a breastfeeding or "not pregnant or breastfeeding" answer stands
    /// before it is re-checked.
    const double AskBreastfeedingAfterWeeks = 26, AskNoneAfterWeeks = 26;

    /// The wording and options for re-checking a reproductive answer taken some time
    /// ago.
    public sealed record Question(
        string Message,
        IReadOnlyList<string> Answers,
        bool Likely,
        string KeepLabel);

    public static Question? Ask(string? status, DateTimeOffset? updatedAt, int? age, DateTimeOffset now)
    {
        // A missing timestamp, or a status not in Options, gives no question.
        if (updatedAt is not { } recorded || status is null || !IsStatus(status)) return null;

        var weeks = (now - recorded).TotalDays / 7;
        // A timestamp later than now gives no question rather than a negative age.
        if (weeks < 0) return null;
        string since = SinceText(weeks);

        // For a code that is not a trimester, FirstOrDefault yields the default tuple, whose
        // Status is null.
        var trimester = Trimesters.FirstOrDefault(t => t.Status == status);
        if (trimester.Status is not null)
        {
            string marked = Answer(status).ToLowerInvariant();
            // For example, a first trimester marked 10 weeks ago gives 6.5 + 10 = 16.5, so she is
            // in the second trimester now.
            double pregnantAt = trimester.At + weeks;
            if (pregnantAt >= 40) return Finished($"in her {marked}", since);
            string today = TrimesterAt(pregnantAt);
            // If she is still in the same trimester, there is nothing to ask.
            if (today == status) return null;
            return new Question(
                $"Marked as in her {marked} {since}. She is likely in her {Answer(today).ToLowerInvariant()} now.",
                new[] { today, Keep }, Likely: true, KeepLabel: "Still " + marked);
        }

        if (status == "PREGNANT")
        {
            if (weeks < AskPregnantAfterWeeks) return null;
            // For example, marked 30 weeks ago gives 4 + 30 = 34, past the ends at 13 and 27, so
            // only the third trimester remains. Below 40 the third always remains, so the list is
            // never empty.
            double earliest = EarliestKnownWeek + weeks;
            if (earliest >= 40) return Finished("pregnant", since);
            var trimesters = Trimesters.Where(trimester => trimester.StartsAt > earliest).Select(trimester => trimester.Status).ToList();
            if (trimesters.Count == 1)
                return new Question(
                    $"Marked as pregnant {since}, without the trimester. She is likely in her third trimester now.",
                    new[] { trimesters[0], Keep }, Likely: true, KeepLabel: "Trimester not known");
            return new Question(
                $"Marked as pregnant {since}, without the trimester. Which trimester is she in now?",
                [.. trimesters, Keep],
                Likely: false,
                KeepLabel: "Not known yet");
        }

        if (status == "BREASTFEEDING")
        {
            if (weeks < AskBreastfeedingAfterWeeks) return null;
            return new Question(
                $"Marked as breastfeeding {since}. Is she still breastfeeding?",
                new[] { Keep, "NONE" }, Likely: false, KeepLabel: "Still breastfeeding");
        }

        // Only NONE reaches here. An unknown age is still asked.
        if (weeks < AskNoneAfterWeeks) return null;

        // Outside the childbearing years the answer is not re-checked.
        if (age is { } years && years is < ChildbearingFrom or > ChildbearingTo) return null;

        return new Question(
            $"Recorded as not pregnant or breastfeeding {since}. Is that still right?",
            new[] { Keep, "PREGNANT", "BREASTFEEDING" }, Likely: false, KeepLabel: "Yes, still right");
    }

    private static Question Finished(string marked, string since) => new(
        $"Marked as {marked} {since}. " + "She has likely given birth.",
        new[] { "BREASTFEEDING", "NONE", Keep }, Likely: false, KeepLabel: "Still pregnant");

    /// <summary>
    /// The bounds 13 and 27 match the ends in Trimesters.
    /// </summary>
    private static string TrimesterAt(double week) =>
        week < 13 ? "PREGNANT_T1" : week < 27 ? "PREGNANT_T2" : "PREGNANT_T3";

    /// "2 weeks ago", or months once the answer is 17 weeks old or more.
    private static string SinceText(double weeks)
    {
        // Months average 30.44 days. For example, 17 weeks is 119 days, and floor(3.9) gives "3
        // months ago".
        if (weeks >= 17) return $"{(int)Math.Floor(weeks * 7 / 30.44)} months ago";
        // An answer under a week old still reads "1 week ago".
        int amount = Math.Max(1, (int)Math.Floor(weeks));
        return $"{amount} {(amount == 1 ? "week" : "weeks")} ago";
    }
}
