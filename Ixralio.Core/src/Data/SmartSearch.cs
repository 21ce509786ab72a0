namespace Ixralio.Core.Data;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// "Smart" search for the Records tab — the part that understands what
/// a doctor is actually asking for.
///
/// A search like "patients with diastolic blood pressure higher than 85",
/// "visits between June and September" or "records with hypomagnesaemia" is
/// really a list of conditions. There are two readers, and they plug into the
/// same search: the deterministic one below and the assistant, whose reading
/// goes through <see cref="Clean"/>. Spelling out what is being asked for, in
/// plain fields —
///
///   * dates          — "May 2026", "last 3 months", "before 1 January 2026",
///                      "between March and May".
///   * blood pressure — "high", "over 140/90", "low blood pressure".
///   * signs          — pallor, cyanosis, icterus, edema, dyspnea, an irregular
///                      pulse, "abnormal heart".
///   * vitals         — "weight over 80", "BMI above 30", "pulse above 100".
///   * status         — provisional / confirmed diagnosis.
///   * anything else  — matched against what was recorded, so
///                      "hypomagnesaemia" or "fever" still finds something.
///
/// Deterministic ON PURPOSE: no network, no AI, so searching costs nothing and
/// always works. The words that read as meaning (high, over, before …)
/// are turned into filters; whatever is left over is matched against the record
/// text. Every filter is a chip that can be removed.
/// Nothing unusual in the search box and nothing changes.
/// </summary>
public static partial class SmartSearch
{
    /// <summary>The findings that are recorded as a yes/no tick-box.</summary>
    public static readonly string[] SignNames =
    {
        "pallor", "cyanosis", "icterus", "edema", "dyspnea", "irregular pulse", "abnormal heart",
    };

    /// <summary>The most conditions one search keeps.</summary>
    public const int MaxTerms = 6;

    /// <summary>How many words one condition may allow when they mean one thing.</summary>
    private const int MaxAlternatives = 6;

    /// <summary>A word longer than this is cut short.</summary>
    private const int MaxTermLength = 40;

    /// <summary>The most rows a "show everything" search will read.</summary>
    public const int ReadAtMost = 3000;

    /// <summary>How many results are offered by default.</summary>
    public const int Shown = 25;

    // Blood pressure standards when the doctor words it as a description rather
    // than as numbers — "high blood pressure", "normal blood pressure".
    private static readonly BpPair HighBp = new(140, 90);
    /// <summary>
    /// "Normal" is read as an upper bound one below the high mark on each side, so 139/89 passes
    /// and 140/90 does not.
    /// </summary>
    private static readonly BpPair NormalBp = new(139, 89);

    /// <summary>Month names, indexed by month - 1.</summary>
    private static readonly string[] MonthNames =
    {
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
    };

    /// <summary>Full month names, for showing a month the way it was asked for.</summary>
    private static readonly string[] MonthLong =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    };

    /// <summary>
    /// Numbers and dates are parsed and printed in the invariant culture, so "7.5" reads the same
    /// whatever the server's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Every way a month is written, in one alternation.</summary>
    private const string Month =
        "(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)";
    private const string Ordinal = "(?:st|nd|rd|th)?";
    private const string Unit = "(?:days?|weeks?|months?|years?)";

    /// <summary>
    /// Every way a date or a span of time is written. The longer forms come first,
    /// so a full date is not read as a bare month or a bare year.
    /// </summary>
    private static readonly string When = string.Join("|",
        @"\d{4}-\d{1,2}-\d{1,2}",
        @"\d{1,2}[/.]\d{1,2}[/.]\d{2,4}",
        @"\d{1,2}" + Ordinal + @"\s+(?:of\s+)?" + Month + @"\b(?:,?\s+\d{4})?",
        Month + @"\s+\d{1,2}" + Ordinal + @"(?!\d)(?:,?\s+\d{4})?",
        Month + @"\b(?:\s+\d{4})?",
        @"(?:19|20)\d{2}",
        "today|yesterday",
        @"(?:this|last|past|previous)\s+(?:week|month|year)",
        @"(?:the\s+)?(?:last|past)\s+\d{1,3}\s+" + Unit);

    /// <summary>Word forms of "more than" and "less than".</summary>
    private static readonly string[] Up = { "over", "above", "more than", "greater than", "higher than", "at least", ">=", ">", "exceeding" };
    /// <summary>
    /// In the alternation built from these lists "&gt;=" stands before "&gt;" and "&lt;=" before
    /// "&lt;", so the longer sign wins. GoesUp looks a word up in Up only, so a new word belongs in
    /// exactly one of the two lists.
    /// </summary>
    private static readonly string[] Down = { "under", "below", "less than", "lower than", "at most", "<=", "<" };

    /// <summary>Whether a sentence reads as "more than" or "less than" a number.</summary>
    private static readonly string Compare =
        "(" + string.Join("|", Up.Concat(Down).Select(word => word.Replace(" ", @"\s+"))) + ")";

    /// <summary>Ends a date that is not part of a longer word or number.</summary>
    private const string NotWord = @"(?![\w/.-])";

    private const string BpWords = @"(?:bp|blood\s+pressures?)";
    private const string Kg = "(?:kg|kgs|kilos?|kilograms?)";

    /// <summary>Words that only join the parts of a search and add nothing.</summary>
    private static readonly HashSet<string> Fillers = new(
        ("with who whose had has have having where when which that recorded record reading readings " +
        "show showing find list all me of the a an and or for was were is are in on at my any given " +
        "prescribed took taking by to from did i saw been their his her there diagnosed diagnosis " +
        "noted found documented measured sign signs finding findings please since before after until " +
        "between during than ago").Split(' ')
    );

    /// <summary>
    /// Nouns that say the search is about records but are not words to find in one.
    /// Treating them as a condition to find would require every visit to mention a "visit".
    /// </summary>
    private static readonly HashSet<string> Cues = new(
        "visit visits seen consultation consultations patient patients record records encounter encounters".Split(' ')
    );

    /// <summary>
    /// Spellings that mean one finding, so "cyanotic" finds a visit recorded as "cyanosed".
    /// </summary>
    private static readonly Dictionary<string, string[]> SignWords = new()
    {
        ["pallor"] = new[] { "pallor" },
        ["cyanosis"] = new[] { "cyanosis", "cyanosed", "cyanotic" },
        ["icterus"] = new[] { "icterus", "jaundice" },
        ["edema"] = new[] { "edema", "oedema" },
        ["dyspnea"] = new[] { "dyspnea", "dyspnoea", "breathless" },
        ["irregular pulse"] = new[] { "irregular pulse", "arrhythmia", "atrial fibrillation" },
        ["abnormal heart"] = new[] { "murmur" },
    };

    /// <summary>
    /// Each second value must be spelled as in SignNames, SignLabels and the names Searchable gives
    /// ticked signs; otherwise Clean drops it and Describe labels it by its bare key.
    /// </summary>
    private static readonly (string, string)[] SignPatterns =
    {
        (@"\b(?:pallor|pale)\b", "pallor"),
        (@"\bcyano(?:sis|sed|tic)\b", "cyanosis"),
        (@"\b(?:icter(?:us|ic)|jaundiced?)\b", "icterus"),
        (@"\b(?:o?edema(?:tous)?|swollen\s+(?:ankles?|feet|legs?)|(?:ankle|leg|pedal)\s+swelling)\b", "edema"),
        (@"\b(?:dyspno?ea|dyspno?eic|breathless(?:ness)?|short(?:ness)?\s+of\s+breath)\b", "dyspnea"),
        (@"\b(?:irregular(?:ly\s+irregular)?\s+(?:pulse|heart\s*beats?|rhythm)|arrhythmias?)\b", "irregular pulse"),
        (@"\b(?:abnormal\s+heart(?:\s+sounds?)?|heart\s+(?:was\s+)?abnormal)\b", "abnormal heart"),
    };

    private static readonly Dictionary<string, string> SignLabels = new()
    {
        ["pallor"] = "Pallor",
        ["cyanosis"] = "Cyanosis",
        ["icterus"] = "Icterus",
        ["edema"] = "Edema",
        ["dyspnea"] = "Dyspnea",
        ["irregular pulse"] = "Irregular pulse",
        ["abnormal heart"] = "Abnormal heart",
    };

    /// <summary>A day as it is stored and compared — the server's calendar day.</summary>
    public static string DayText(DateOnly day) => day.ToString("yyyy-MM-dd", Invariant);

    /// <summary>A day that is really on the calendar, or null.</summary>
    private static DateOnly? ParseDay(string? text) =>
        text != null
            && DateOnly.TryParseExact(text, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var day)
            && day.Year is >= 1900 and <= 2100
            ? day
            : null;

    /// <summary>A real day, or null when the numbers walk off the calendar.</summary>
    private static DateOnly? Day(int year, int month, int day)
    {
        // Year and month are checked before DaysInMonth is called, since that call throws for a
        // month outside 1–12. The 1900–2100 window is the one ParseDay accepts, so every day built
        // here reads back.
        if (year is < 1900 or > 2100 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }

        return new DateOnly(year, month, day);
    }

    /// <summary>A day as a row in the chips reads it.</summary>
    public static string DayLabel(string day) =>
        ParseDay(day) is { } parsed ? $"{parsed.Day} {MonthNames[parsed.Month - 1]} {parsed.Year}" : day;

    /// <summary>Which month a word means, or 0.</summary>
    private static int MonthNumber(string text) =>
        Array.FindIndex(MonthNames, name => text.StartsWith(name, StringComparison.OrdinalIgnoreCase)) + 1;

    /// <summary>The last day of a month — "May 2026" means the whole of May.</summary>
    private static DateOnly LastOfMonth(int year, int month) => new(year, month, DateTime.DaysInMonth(year, month));

    /// <summary>The days a date or time span means, as one inclusive span — or nothing.</summary>
    private static (DateOnly From, DateOnly To)? SpanOf(string text, DateOnly today, bool preferPast)
    {
        // In YearFor below, with preferPast and no written year, a date still ahead this year
        // falls back a year. On 10 March 2026 "May" is May 2025 after "since" but May 2026 after
        // "before".
        var thisYear = today.Year;

        // "May" without a year is the last May there was, not a May still to come.
        int YearFor(int? year, Func<int, DateOnly?> build) => year ?? (preferPast && build(thisYear)?.CompareTo(today) > 0 ? thisYear - 1 : thisYear);

        // A day that is not on the calendar, such as 2026-02-30, gives null, and the caller then
        // leaves the words in the search.
        if (Regex.Match(text, @"^(\d{4})-(\d{1,2})-(\d{1,2})$") is { Success: true } iso)
        {
            return Day(Int(iso, 1), Int(iso, 2), Int(iso, 3)) is { } date ? (date, date) : null;
        }

        // Slashed and dotted dates are day first, and a two-digit year is put in the 2000s:
        // "3/4/26" is 3 April 2026.
        if (Regex.Match(text, @"^(\d{1,2})[/.](\d{1,2})[/.](\d{2,4})$") is { Success: true } slashed)
        {
            return Day(slashed.Groups[3].Value.Length == 2 ? 2000 + Int(slashed, 3) : Int(slashed, 3), Int(slashed, 2), Int(slashed, 1)) is { } slashedDay
                ? (slashedDay, slashedDay)
                : null;
        }

        // These two patterns repeat the Month alternation; if Month gains a spelling they must
        // gain it too, or When matches text this method cannot read.
        var day = Regex.Match(text, @"^(\d{1,2})(?:st|nd|rd|th)?\s+(?:of\s+)?(jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)(?:,?\s+(\d{4}))?$");
        var reversed = Regex.Match(text, @"^(jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\s+(\d{1,2})(?:st|nd|rd|th)?(?:,?\s+(\d{4}))?$");
        if (day.Success || reversed.Success)
        {
            var month = day.Success ? MonthNumber(day.Groups[2].Value) : MonthNumber(reversed.Groups[1].Value);
            var date = day.Success ? Int(day, 1) : Int(reversed, 2);
            var wrote = (day.Success ? day : reversed).Groups[3];

            if (date is < 1 or > 31)
            {
                return null;
            }

            // The year is chosen before the day is built in it, so a day that does not exist in
            // that year, such as 29 February in a common year, reads as nothing.
            var exact = Day(YearFor(wrote.Success ? int.Parse(wrote.Value, Invariant) : null, y => Day(y, month, date)), month, date);
            return exact is { } oneDay ? (oneDay, oneDay) : null;
        }

        // A month means its whole span; YearFor compares its first day with today, so during May
        // "May" is the current May.
        if (Regex.Match(text, @"^((?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?))(?:\s+(\d{4}))?$") is { Success: true } wholeMonth)
        {
            var number = MonthNumber(wholeMonth.Groups[1].Value);
            var year = YearFor(wholeMonth.Groups[2].Success ? Int(wholeMonth, 2) : null, y => new DateOnly(y, number, 1));
            return (new DateOnly(year, number, 1), LastOfMonth(year, number));
        }

        // A bare year is 1 January to 31 December; the pattern only admits 1900–2099.
        if (Regex.Match(text, @"^((?:19|20)\d{2})$") is { Success: true } wholeYear)
        {
            return (new DateOnly(Int(wholeYear, 1), 1, 1), new DateOnly(Int(wholeYear, 1), 12, 31));
        }

        // The text is already lowercased by Normalize, so plain equality is enough here.
        if (text == "today")
        {
            return (today, today);
        }

        if (text == "yesterday")
        {
            return (today.AddDays(-1), today.AddDays(-1));
        }

        // This week starts on Monday.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));

        // "this week" runs from the Monday above to today; on a Sunday (DayOfWeek 0) the offset is
        // (0 + 6) % 7 = 6, back to the previous Monday. "last" and "previous" fall to the same
        // arms.
        if (Regex.Match(text, @"^(this|last|past|previous)\s+(week|month|year)$") is { Success: true } named)
        {
            var which = named.Groups[1].Value;
            var span = named.Groups[2].Value;
            // Stepping back from the first of the month keeps the day valid: on 31 March 2026 this
            // is 1 February, and the span ends on 28 February.
            var lastMonth = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);

            // "this" and "last" mean the current period and the one before it. "past"
            // means a span of that length running back from today, so "past month"
            // belongs in here rather than being read as an alias of "last month".
            return which switch
            {
                "this" => (span == "week" ? monday : span == "month" ? new DateOnly(today.Year, today.Month, 1) : new DateOnly(today.Year, 1, 1), today),
                "past" => (span == "week" ? today.AddDays(-6) : span == "month" ? today.AddMonths(-1).AddDays(1) : today.AddYears(-1).AddDays(1), today),
                _ when span == "week" => (monday.AddDays(-7), monday.AddDays(-1)),
                _ when span == "month" => (lastMonth, LastOfMonth(lastMonth.Year, lastMonth.Month)),
                _ => (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            };
        }

        // "last 3 months" on 15 March 2026 is 16 December 2025 to 15 March 2026; "last 7 days" is
        // today and the six days before. A count of 0 reads as nothing.
        if (Regex.Match(text, @"^(?:the\s+)?(?:last|past)\s+(\d{1,3})\s+((?:days?|weeks?|months?|years?))$") is { Success: true } trailing)
        {
            var back = Int(trailing, 1);
            if (back < 1)
            {
                return null;
            }

            // The pattern admits only the four units, so once the plural s is trimmed anything
            // that is not day, week or month is years.
            var unit = trailing.Groups[2].Value.TrimEnd('s');
            return unit switch
            {
                "day" => (today.AddDays(-(back - 1)), today),
                "week" => (today.AddDays(-(back * 7 - 1)), today),
                "month" => (today.AddMonths(-back).AddDays(1), today),
                _ => (today.AddMonths(-back * 12).AddDays(1), today),
            };
        }

        return null;
    }

    /// <summary>A captured group as a whole number.</summary>
    private static int Int(Match match, int group) => int.Parse(match.Groups[group].Value, Invariant);

    /// <summary>A captured group as a number, decimals allowed.</summary>
    private static double Number(Match match, int group) => double.Parse(match.Groups[group].Value, Invariant);

    /// <summary>True when this wording asks for everything above a number, not below it.</summary>
    private static bool GoesUp(string word) => Up.Contains(Regex.Replace(word, @"\s+", " "));

    /// <summary>
    /// Curly quotes become straight so the possessive is stripped later, ≥ and ≤ become the signs
    /// Compare knows, and ? ! , ; become spaces. Full stops, slashes and hyphens stay because dates
    /// and decimals use them.
    /// </summary>
    private static string Normalize(string query) =>
        Regex.Replace(
                Regex.Replace(
                    Regex.Replace(query.ToLowerInvariant().Replace('’', '\'').Replace('‘', '\'').Replace("≥", ">=").Replace("≤", "<="), @"[“”""]", " "),
                    @"[?!,;]+",
                    " "),
                @"\s+",
                " ")
            .Trim();

    /// <summary>
    /// Reads the deterministic part of a search and returns the filters it found.
    /// Returns null when nothing in the sentence describes a record, so a
    /// patient name or any other plain search keeps its behaviour.
    ///
    /// Every filter is matched and then taken out of the sentence, so what is
    /// left over is matched against the record text like any other query.
    /// The `today` decides whether May means this year or last year, and how far
    /// back "the last 3 months" reaches.
    /// </summary>
    public static VisitFilter? Read(string query, DateOnly today)
    {
        // The padding gives every pattern a boundary at both ends; stripped matches become a space
        // too, so the words either side never run together.
        var text = " " + Normalize(query) + " ";
        var filter = new VisitFilter();
        // Set by every filter read and by a cue noun; a plain leftover word alone does not set it.
        var cue = false;

        // Removes a matched idea from the leftover words and keeps it as a chip,
        // unless `use` turns the match down.
        void Strip(string pattern, Func<Match, bool> use)
        {
            // An unused match is put back as it was, so later patterns and the leftover words
            // still see it. Each pattern runs on what earlier ones left, so the order of the calls
            // below decides which reading wins.
            text = Regex.Replace(text, pattern, match =>
            {
                if (!use(match))
                {
                    return match.Value;
                }

                cue = true;
                return " ";
            });
        }

        void Read(string pattern, Action<Match> use) => Strip(pattern, match =>
        {
            use(match);
            return true;
        });

        // Group 2 is the Compare word, 3 the first number, 4 the optional second. "diastolic
        // higher than 85" gives BpAtLeast (null, 85); "bp over 140" gives (140, null). When the
        // same bound is set twice, here or in any call below, the later one stands.
        Read($@"\b((?:systolic|diastolic|sbp|dbp)(?:\s+{BpWords})?|{BpWords})(?:\s+(?:reading|readings|of|was|were|is|recorded))*\s*{Compare}\s*(\d{{2,3}})(?:\s*/\s*(\d{{2,3}}))?(?:\s*mm\s*hg)?",
            match =>
            {
                var kind = match.Groups[1].Value;
                var first = Number(match, 3);
                // A diastolic word takes the first number as diastolic and ignores any second one.
                var pair = kind.StartsWith("dia", StringComparison.Ordinal) || kind.StartsWith("dbp", StringComparison.Ordinal)
                    ? new BpPair(null, first)
                    : match.Groups[4].Success ? new BpPair(first, Number(match, 4)) : new BpPair(first, null);
                if (GoesUp(match.Groups[2].Value))
                {
                    filter.BpAtLeast = pair;
                }
                else
                {
                    filter.BpAtMost = pair;
                }
            });
        // Runs after the worded comparisons are stripped, so it only sees a pair followed by "or
        // more", "and above", "+" and the like; the bp word before it is optional.
        Read($@"(?:\b{BpWords}(?:\s+(?:of|was|reading))?\s+)?(\d{{2,3}})\s*/\s*(\d{{2,3}})(?:\s*mm\s*hg)?\s*(or\s+(?:more|higher|above|over)|and\s+(?:above|over)|\+|or\s+(?:less|lower|below|under)|and\s+(?:below|under))", match =>
        {
            var pair = new BpPair(Number(match, 1), Number(match, 2));
            if (Regex.IsMatch(match.Groups[3].Value, "more|higher|above|over|\\+"))
            {
                filter.BpAtLeast = pair;
            }
            else
            {
                filter.BpAtMost = pair;
            }
        });
        // "High" stands for at least 140/90.
        Read(@"\b(?:(?:high|raised|elevated|increased|uncontrolled)\s+(?:bp|blood\s+pressures?)|(?:bp|blood\s+pressures?)\s+(?:was\s+|is\s+|were\s+)?(?:high|raised|elevated)|hypertensive(?:\s+(?:readings?|bp))?)\b",
            _ => filter.BpAtLeast = HighBp);
        // "Low" is kept as a named category rather than numbers; Describe labels it as under
        // 90/60.
        Read(@"\b(?:low\s+(?:bp|blood\s+pressures?)|(?:bp|blood\s+pressures?)\s+(?:was\s+|is\s+)?low|hypotensi(?:on|ve))\b",
            _ => filter.BloodPressure = "low");
        Read(@"\b(?:abnormal\s+(?:bp|blood\s+pressures?)|(?:bp|blood\s+pressures?)\s+(?:was\s+|is\s+)?abnormal)\b",
            _ => filter.BloodPressure = "abnormal");
        // The word boundary keeps "abnormal bp" out of this, and the call above has stripped it in
        // any case.
        Read(@"\b(?:normal\s+(?:bp|blood\s+pressures?)|(?:bp|blood\s+pressures?)\s+(?:was\s+|is\s+)?normal)\b",
            _ => filter.BpAtMost = NormalBp);

        Read($@"\b(?:pulse(?:\s+rate)?|heart\s*rate|hr)\s*{Compare}\s*(\d{{2,3}})(?:\s*bpm)?\b",
            match => { if (GoesUp(match.Groups[1].Value)) filter.PulseMin = Number(match, 2); else filter.PulseMax = Number(match, 2); });
        // The named pulse form above has already been taken out, so "pulse over 100 bpm" is not
        // read twice.
        Read($@"{Compare}\s*(\d{{2,3}})\s*bpm\b",
            match => { if (GoesUp(match.Groups[1].Value)) filter.PulseMin = Number(match, 2); else filter.PulseMax = Number(match, 2); });
        // Tachycardia stands for a pulse of at least 100, bradycardia for at most 60.
        Read(@"\b(?:tachycardi(?:a|c)|(?:fast|rapid|high)\s+(?:pulse|heart\s*rate))\b", _ => filter.PulseMin = 100);
        Read(@"\b(?:bradycardi(?:a|c)|(?:slow|low)\s+(?:pulse|heart\s*rate))\b", _ => filter.PulseMax = 60);

        Read($@"\b(?:weight|weighing|weighs|weighed|wt)\s*{Compare}\s*(\d{{1,3}}(?:\.\d+)?)\s*(?:{Kg}\b)?",
            match => { if (GoesUp(match.Groups[1].Value)) filter.WeightMin = Number(match, 2); else filter.WeightMax = Number(match, 2); });
        // Reads a bare "over 80 kg" once the worded weight form is gone.
        Read($@"{Compare}\s*(\d{{1,3}}(?:\.\d+)?)\s*(?:kg|kgs|kilos?|kilograms?)\b",
            match => { if (GoesUp(match.Groups[1].Value)) filter.WeightMin = Number(match, 2); else filter.WeightMax = Number(match, 2); });
        // Only a two-digit BMI is read, so "bmi over 9" stays in the search as words.
        Read($@"\bbmi\s*{Compare}\s*(\d{{2}}(?:\.\d+)?)\b",
            match => { if (GoesUp(match.Groups[1].Value)) filter.BmiMin = Number(match, 2); else filter.BmiMax = Number(match, 2); });
        // Obese is BMI 30 or more, overweight 25 or more, underweight 18.5 or less. "overweight"
        // is not read as "over" plus a weight, since \bweight needs a boundary before the w.
        Read(@"\bobes(?:e|ity)\b", _ => filter.BmiMin = 30);
        Read(@"\boverweight\b", _ => filter.BmiMin = 25);
        Read(@"\bunderweight\b", _ => filter.BmiMax = 18.5);

        // Ranges are read before single bounds so "from March to May" is not taken as "from
        // March". The start prefers the past and the end does not: on 10 March 2026 "between
        // November and February" is 1 November 2025 to 28 February 2026. NotWord stops a date
        // matching only the front of a longer token such as "2026-03-04x".
        Strip($@"\b(?:between|from)\s+({When})\s+(?:and|to|until|till|-|–)\s+({When}){NotWord}",
            match =>
            {
                // Returning false leaves the words in place, so a range that is not on the
                // calendar stays as search text.
                if (SpanOf(match.Groups[1].Value, today, preferPast: true) is not { } start ||
                    SpanOf(match.Groups[2].Value, today, preferPast: false) is not { } end)
                {
                    return false;
                }

                filter.From = DayText(start.From);
                filter.To = DayText(end.To);
                return true;
            });
        Strip($@"\b(before|prior\s+to|earlier\s+than|until|till|up\s+to)\s+({When}){NotWord}",
            match =>
            {
                if (SpanOf(match.Groups[2].Value, today, preferPast: false) is not { } span)
                {
                    return false;
                }

                // "before May" ends the day before the span starts (30 April); "until May" ends on
                // its last day (31 May).
                filter.To = DayText(Regex.IsMatch(match.Groups[1].Value, "^(?:before|prior|earlier)") ? span.From.AddDays(-1) : span.To);
                return true;
            });
        Strip($@"\b(?:after|later\s+than)\s+({When}){NotWord}",
            match =>
            {
                if (SpanOf(match.Groups[1].Value, today, preferPast: true) is not { } span)
                {
                    return false;
                }

                // "after May" starts on 1 June, the day after the span ends.
                filter.From = DayText(span.To.AddDays(1));
                return true;
            });
        Strip($@"\b(?:since|from|starting(?:\s+from)?)\s+({When}){NotWord}",
            match =>
            {
                if (SpanOf(match.Groups[1].Value, today, preferPast: true) is not { } span)
                {
                    return false;
                }

                filter.From = DayText(span.From);
                return true;
            });
        // "more than 2 weeks ago" on 15 March 2026 steps back to 1 March and sets To to 28
        // February. A word count ("a", "an", "one") counts as 1.
        Read($@"\b(?:older\s+than|more\s+than|over)\s+(\d{{1,3}}|an?|one)\s+((?:{Unit}))(?:\s+(?:ago|old))?\b",
            match =>
            {
                var count = char.IsDigit(match.Groups[1].Value[0]) ? Int(match, 1) : 1;
                var back = match.Groups[2].Value.TrimEnd('s') switch
                {
                    "day" => today.AddDays(-count),
                    "week" => today.AddDays(-7 * count),
                    "month" => today.AddMonths(-count),
                    _ => today.AddMonths(-12 * count),
                };
                filter.To = DayText(back.AddDays(-1));
            });
        // The bare date runs last so ranges and bounds take their dates first; a date with no lead
        // word must not follow a letter, digit, slash, dot or hyphen.
        Strip($@"(?:\b(?:on|in|during|for)\s+|(?<![\w/.-]))({When}){NotWord}",
            match =>
            {
                if (SpanOf(match.Groups[1].Value, today, preferPast: true) is not { } span)
                {
                    return false;
                }

                // This overwrites any From and To set by an earlier date pattern.
                filter.From = DayText(span.From);
                // A span that runs up to today, such as "this month" or "last 3 months", leaves To
                // open; "today" itself is still one day.
                filter.To = span.To == today && span.From != today ? null : DayText(span.To);
                return true;
            });

        // A sign said twice, as "pale" and "pallor", is kept once.
        foreach (var (pattern, sign) in SignPatterns)
        {
            Read(pattern, _ =>
            {
                if (!filter.Signs.Contains(sign))
                {
                    filter.Signs.Add(sign);
                }
            });
        }

        // Provisional comes first so "not confirmed" is taken before the bare "confirmed" pattern
        // could read it as CONFIRMED.
        Read(@"\b(?:provisional(?:ly)?|unconfirmed|not\s+(?:yet\s+)?confirmed)(?:\s+diagnos[ie]s)?\b", _ => filter.Status = "PROVISIONAL");
        Read(@"\bconfirmed(?:\s+diagnos[ie]s)?\b", _ => filter.Status = "CONFIRMED");

        // Whatever is left is the condition to find. Punctuation goes, and so
        // does a possessive, and a word that carries no information of its own is dropped.
        foreach (var word in text.Split(' '))
        {
            // "fever's" becomes "fever" and "(cough)" becomes "cough"; a word of punctuation only
            // becomes empty.
            var clean = Regex.Replace(Regex.Replace(word, @"'s$", ""), @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}]+$", "");
            // The padded text also splits into empty pieces at its ends and wherever a match was
            // stripped.
            if (clean == "")
            {
                continue;
            }
            if (Cues.Contains(clean))
            {
                cue = true;
            }
            else if (!Fillers.Contains(clean) && clean.Length >= 2 && filter.Terms.Count < MaxTerms)
            {
                // Each leftover word is a group of one; words of one character, and any past the
                // sixth, are dropped.
                filter.Terms.Add(new List<string> { clean });
            }
        }

        // "John Smith" gives null, and so does "fever" alone, while "patients with fever" gives
        // one term, fever.
        return cue ? filter : null;
    }

    /// <summary>A number inside the range, rounded to one decimal, or nothing.</summary>
    private static double? NumberIn(JsonNode? node, double low, double high) =>
        node is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) && number >= low && number <= high
            ? Math.Round(number, 1, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>A string inside a plain value node, or nothing for any other node.</summary>
    private static string? TextOf(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Either figure may be missing; a pair with neither in range is dropped. Systolic must lie in
    /// 40–300, diastolic in 20–200.
    /// </summary>
    private static BpPair? Pair(JsonNode? value)
    {
        if (value is not JsonObject node)
        {
            return null;
        }

        var systolic = NumberIn(node["systolic"], 40, 300);
        var diastolic = NumberIn(node["diastolic"], 20, 200);
        return systolic != null || diastolic != null ? new BpPair(systolic, diastolic) : null;
    }

    /// <summary>
    /// Takes a filter the assistant wrote as JSON and keeps only what is safe
    /// to use. A day that is not on the calendar, a number out of range or a
    /// value that is not known is simply left out, so a bad reading narrows nothing.
    /// </summary>
    public static VisitFilter Clean(JsonObject? raw)
    {
        // A missing object gives an empty filter, which IsEmpty reports as empty.
        var filter = new VisitFilter();
        if (raw == null)
        {
            return filter;
        }

        filter.From = ParseDay(TextOf(raw["from"])) is { } from ? DayText(from) : null;
        filter.To = ParseDay(TextOf(raw["to"])) is { } to ? DayText(to) : null;
        // The bounds are yyyy-MM-dd with four-digit years, so ordinal text order is date order;
        // reversed bounds are swapped rather than dropped.
        if (filter.From != null && filter.To != null && string.CompareOrdinal(filter.From, filter.To) > 0)
        {
            (filter.From, filter.To) = (filter.To, filter.From);
        }

        // Only the two named categories pass; a "high" reading has to come as bpAtLeast.
        filter.BloodPressure = TextOf(raw["bloodPressure"]) is "low" or "abnormal" ? TextOf(raw["bloodPressure"]) : null;
        filter.BpAtLeast = Pair(raw["bpAtLeast"]);
        filter.BpAtMost = Pair(raw["bpAtMost"]);
        filter.PulseMin = NumberIn(raw["pulseMin"], 20, 250);
        filter.PulseMax = NumberIn(raw["pulseMax"], 20, 250);
        filter.WeightMin = NumberIn(raw["weightMin"], 1, 400);
        filter.WeightMax = NumberIn(raw["weightMax"], 1, 400);
        filter.BmiMin = NumberIn(raw["bmiMin"], 5, 100);
        filter.BmiMax = NumberIn(raw["bmiMax"], 5, 100);
        // Anything that is not a string becomes null and never matches; the kept signs follow
        // SignNames order and hold no duplicates.
        var signs = (raw["signs"] as JsonArray ?? new JsonArray()).Select(TextOf).ToList();
        filter.Signs = SignNames.Where(signs.Contains).ToList();
        filter.Status = TextOf(raw["status"]) is "PROVISIONAL" or "CONFIRMED" ? TextOf(raw["status"]) : null;

        // Each condition is a few words that all mean it, so "hypomagnesaemia, low
        // K or deranged electrolytes" finds a record however the doctor wrote it.
        filter.Terms = (raw["terms"] as JsonArray ?? new JsonArray())
            .Select(group => (group is JsonArray array ? array.Select(TextOf) : new[] { TextOf(group) })
                .OfType<string>()
                .Select(word => Regex.Replace(word.ToLowerInvariant(), @"\s+", " ").Trim())
                .Select(word => word.Length > MaxTermLength ? word[..MaxTermLength] : word)
                .Where(word => word.Length >= 2)
                .Take(MaxAlternatives)
                .ToList())
            .Where(group => group.Count > 0)
            .Take(MaxTerms)
            .ToList();

        // By here each term group has one to six words of two to forty characters, lowercased with
        // single spaces, and there are at most six groups; a bare string in the array counts as a
        // group of one.
        return filter;
    }

    /// <summary>A number without decimals when it is whole, otherwise with one.</summary>
    private static string Num(double value) => value % 1 == 0 ? ((long)value).ToString(Invariant) : value.ToString("0.0", Invariant);

    /// <summary>"BP 140/90 or higher".</summary>
    private static string BpLabel(BpPair pair, string direction) =>
        pair.Systolic is { } upper && pair.Diastolic is { } lower
            ? $"BP {Num(upper)}/{Num(lower)} or {direction}"
            : (pair.Systolic is { } only ? $"Systolic {Num(only)}" : $"Diastolic {Num(pair.Diastolic.GetValueOrDefault())}") + $" or {direction}";

    /// <summary>"Pulse 100–120" / "Weight 85 kg or more" / "BMI 30 or more".</summary>
    private static string RangeLabel(string name, double? min, double? max, string unit = "")
    {
        if (min is { } low && max is { } high)
        {
            return $"{name} {Num(low)}–{Num(high)}{unit}";
        }

        // Describe calls this only when at least one bound is set, so a missing max is never the
        // one shown here.
        return min is { } only
            ? $"{name} {Num(only)}{unit} or more"
            : $"{name} {Num(max.GetValueOrDefault())}{unit} or less";
    }

    /// <summary>"1 March 2026 to 31 May 2026".</summary>
    private static string DatesLabel(string? from, string? to)
    {
        // A single day, a whole calendar year and a whole month each get a short label before the
        // general "to" form.
        if (ParseDay(from) is { } start && ParseDay(to) is { } end)
        {
            if (start == end)
            {
                return "On " + DayLabel(from!);
            }
            if (start.Year == end.Year && start.Month == 1 && start.Day == 1 && end.Month == 12 && end.Day == 31)
            {
                return start.Year.ToString(Invariant);
            }
            if (start.Year == end.Year && start.Month == end.Month && start.Day == 1 && end == LastOfMonth(end.Year, end.Month))
            {
                return $"{MonthLong[start.Month - 1]} {start.Year}";
            }

            return DayLabel(from!) + " to " + DayLabel(to!);
        }

        if (from != null)
        {
            return "Since " + DayLabel(from);
        }

        // To is inclusive, so the label names the day after it: To 30 April 2026 reads "Before 1
        // May 2026".
        return ParseDay(to) is { } end2 ? "Before " + DayLabel(DayText(end2.AddDays(1))) : "";
    }

    /// <summary>
    /// The filter as readable chips. A date range is one chip even though it
    /// is two bounds, and all blood-pressure filters share one chip.
    /// </summary>
    public static List<SearchChip> Describe(VisitFilter filter)
    {
        // The chip keys are the ones Without switches on; a new chip needs a matching case there.
        var chips = new List<SearchChip>();

        if (filter.From != null || filter.To != null)
        {
            chips.Add(new SearchChip("dates", DatesLabel(filter.From, filter.To)));
        }

        var bp = new[] { filter.BpAtLeast is { } up ? BpLabel(up, "higher") : null,
                         filter.BpAtMost is { } down ? BpLabel(down, "lower") : null,
                         filter.BloodPressure == "low" ? "Low BP (under 90/60)" : null,
                         filter.BloodPressure == "abnormal" ? "Abnormal BP" : null }
            .OfType<string>().ToList();
        if (bp.Count > 0)
        {
            chips.Add(new SearchChip("bp", string.Join(", ", bp)));
        }
        if (filter.PulseMin != null || filter.PulseMax != null)
        {
            chips.Add(new SearchChip("pulse", RangeLabel("Pulse", filter.PulseMin, filter.PulseMax)));
        }
        if (filter.WeightMin != null || filter.WeightMax != null)
        {
            chips.Add(new SearchChip("weight", RangeLabel("Weight", filter.WeightMin, filter.WeightMax, " kg")));
        }
        if (filter.BmiMin != null || filter.BmiMax != null)
        {
            chips.Add(new SearchChip("bmi", RangeLabel("BMI", filter.BmiMin, filter.BmiMax)));
        }
        foreach (var sign in filter.Signs)
        {
            chips.Add(new SearchChip("sign:" + sign, SignLabels.GetValueOrDefault(sign, sign)));
        }
        if (filter.Status != null)
        {
            chips.Add(new SearchChip("status", filter.Status == "PROVISIONAL" ? "Provisional diagnosis" : "Confirmed diagnosis"));
        }

        // A condition that can be said several ways is one chip, not two — the
        // doctor asked for one thing.
        for (var i = 0; i < filter.Terms.Count; i++)
        {
            // The key is the term's index; after Without removes term:1, the term that was term:2
            // becomes term:1, so the chips have to be described again.
            var group = filter.Terms[i];
            var phrase = "“" + string.Join("” or “", group) + "”";
            // Up to two words show in full; with more, the chip shows the first two and a count,
            // "“a” or “b” +2", and carries the full phrase as well.
            chips.Add(group.Count <= 2
                ? new SearchChip("term:" + i, phrase)
                : new SearchChip("term:" + i, $"“{group[0]}” or “{group[1]}” +{group.Count - 2}", phrase));
        }

        return chips;
    }

    /// <summary>True when the reading found no filters — a plain search.</summary>
    public static bool IsEmpty(VisitFilter filter) => Describe(filter).Count == 0;

    /// <summary>
    /// The same filter with one chip taken off.
    /// Returns a copy, so a search that is still running can keep reading the original.
    /// </summary>
    public static VisitFilter Without(VisitFilter filter, string key)
    {
        // Every change is made to the copy; an unknown key returns an unchanged copy.
        var copy = filter.Copy();
        switch (key)
        {
            case "dates":
                copy.From = copy.To = null;
                break;
            case "bp":
                copy.BloodPressure = null;
                copy.BpAtLeast = copy.BpAtMost = null;
                break;
            case "pulse":
                copy.PulseMin = copy.PulseMax = null;
                break;
            case "weight":
                copy.WeightMin = copy.WeightMax = null;
                break;
            case "bmi":
                copy.BmiMin = copy.BmiMax = null;
                break;
            case "status":
                copy.Status = null;
                break;
            default:
                if (key.StartsWith("sign:", StringComparison.Ordinal))
                {
                    copy.Signs.Remove(key[5..]);
                }
                else if (key.StartsWith("term:", StringComparison.Ordinal) && int.TryParse(key[5..], out var index) && index < copy.Terms.Count)
                {
                    copy.Terms.RemoveAt(index);
                }

                break;
        }

        return copy;
    }

    /// <summary>
    /// True when a filter stands that needs the record text to be read.
    /// Dates and status need only the visit row, so they do not count.
    /// </summary>
    public static bool NeedsRecords(VisitFilter filter) =>
        Describe(filter).Any(chip => chip.Key is not ("dates" or "status"));

    /// <summary>Whether a value lies within the range; no range at all lets anything through.</summary>
    private static bool Within(double? value, double? min, double? max)
    {
        // With no bound any value passes, even a missing one; with a bound, a visit that recorded
        // nothing fails it.
        if (min == null && max == null)
        {
            return true;
        }
        if (value is not { } number)
        {
            return false;
        }

        return (min == null || number >= min) && (max == null || number <= max);
    }

    /// <summary>Whether a visit meets every filter that stands. A pair "or higher" is met when any
    /// figure it names is reached, "or lower" only when every figure it names is kept under.</summary>
    private static bool Matches(SearchableVisit visit, VisitFilter filter)
    {
        if (filter.From != null && string.CompareOrdinal(visit.Day, filter.From) < 0
            || filter.To != null && string.CompareOrdinal(visit.Day, filter.To) > 0
            || filter.Status != null && visit.Status != filter.Status)
        {
            return false;
        }
        if (filter.BpAtLeast is { } up && !(up.Systolic is { } s1 && visit.Systolic >= s1 || up.Diastolic is { } d1 && visit.Diastolic >= d1))
        {
            return false;
        }
        if (filter.BpAtMost is { } down && !((down.Systolic is not { } s2 || visit.Systolic <= s2) && (down.Diastolic is not { } d2 || visit.Diastolic <= d2)
            && (visit.Systolic != null || visit.Diastolic != null)))
        {
            return false;
        }
        if (filter.BloodPressure == "low" && !(visit.Systolic < 90 || visit.Diastolic < 60)
            || filter.BloodPressure == "abnormal" && !visit.BpAbnormal)
        {
            return false;
        }

        return Within(visit.Pulse, filter.PulseMin, filter.PulseMax)
            && Within(visit.Weight, filter.WeightMin, filter.WeightMax)
            && Within(visit.Bmi, filter.BmiMin, filter.BmiMax)
            && filter.Signs.All(visit.Signs.Contains)
            && filter.Terms.All(group => group.Any(term => SearchText.HasAll([visit.Text, visit.Diagnosis], [term])));
    }

    /// <summary>
    /// A visit as the filters read it: its readings, the signs ticked in its
    /// examination and everything written about it, as plain values.
    /// </summary>
    public static SearchableVisit Searchable(string day, string status, string? diagnosis, string? reason, string? notes, string? investigation, string? findings, IEnumerable<string> medicines, string? patientName)
    {
        string Field(JsonObject part, string name) => TextOf(part[name])?.Trim() ?? "";

        string List(JsonObject part, string name) =>
            string.Join(", ", (part[name] as JsonArray ?? new JsonArray()).Select(TextOf).OfType<string>());

        JsonObject? exam = null;

        // Missing sections read as empty objects, so the field reads below need no null checks.
        JsonObject Part(string name) => exam?[name] as JsonObject ?? new JsonObject();

        if (!string.IsNullOrWhiteSpace(investigation))
        {
            try
            {
                // Only a JSON object typed physical-examination is read as an examination;
                // anything else, valid JSON or not, is matched as text.
                if (JsonNode.Parse(investigation) is JsonObject parsed && TextOf(parsed["type"]) == "physical-examination")
                {
                    exam = parsed;
                }
            }
            catch (JsonException)
            {
                // Not a physical examination — matched as the plain text it is.
            }
        }

        var version = exam?["version"] as JsonValue;
        // Only version 2 carries the nested sections; any other version keeps its five top-level
        // texts but gives no readings or ticked signs, since general and cvs stay empty.
        var isVersion2 = version != null && version.TryGetValue<int>(out var number) && number == 2;
        var general = isVersion2 ? Part("general") : new JsonObject();
        var cvs = isVersion2 ? Part("cvs") : new JsonObject();
        var respiratory = isVersion2 ? Part("respiratory") : new JsonObject();
        var abdomen = isVersion2 ? Part("abdomen") : new JsonObject();
        var examText = exam == null
            ? new[] { investigation?.Trim() }
            : isVersion2
                ? new[]
                {
                    Field(general, "notes"), Field(cvs, "notes"),
                    List(respiratory, "lungFindings"), Field(respiratory, "notes"),
                    List(abdomen, "findings"), Field(abdomen, "notes"),
                    TextOf(exam["other"])
                }
                : new[] { TextOf(exam["general"]), TextOf(exam["cvs"]), TextOf(exam["respiratory"]), TextOf(exam["abdomen"]), TextOf(exam["other"]) };

        // The figures come out of the recorded "140/90"; whether it was abnormal
        // comes from its own status field.
        var pressure = Regex.Match(Field(cvs, "bloodPressure"), @"(\d{2,3})\s*/\s*(\d{2,3})");

        // Findings ticked in the examination, named the way the sign chips are.
        var signs = new List<string>();
        // A sign counts only when its answer is exactly "Present".
        foreach (var (question, word) in new[] { ("pallor", "pallor"), ("cyanosis", "cyanosis"), ("icterus", "icterus"), ("edema", "edema"), ("dyspnea", "dyspnea") })
        {
            if (Field(general, question) == "Present")
            {
                signs.Add(word);
            }
        }
        if (Field(cvs, "pulseRhythm") == "Irregular")
        {
            signs.Add("irregular pulse");
        }
        if (Field(cvs, "heartStatus") == "Abnormal")
        {
            signs.Add("abnormal heart");
        }

        double? bmi = null;
        // BMI needs both height and weight as plain numbers above zero; 80 kg at 175 cm gives 80 /
        // 1.75² = 26.12, stored as 26.1.
        if (double.TryParse(Field(general, "heightCm"), NumberStyles.Float, Invariant, out var heightCm)
            && double.TryParse(Field(general, "weightKg"), NumberStyles.Float, Invariant, out var weightKg)
            && heightCm > 0 && weightKg > 0)
        {
            bmi = Math.Round(weightKg / Math.Pow(heightCm / 100, 2), 1, MidpointRounding.AwayFromZero);
        }

        // Everything written about the visit, with the patient's name, as one
        // block of text for the leftover words to be matched against.
        var text = string.Join('\n', new[] { reason, notes, findings }
            .Concat(examText).Concat(medicines).Append(patientName)
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        // Systolic and diastolic come only from a matched "140/90"; without one both are null.
        return new SearchableVisit(
            day,
            status,
            diagnosis ?? "",
            text,
            pressure.Success ? double.Parse(pressure.Groups[1].Value, Invariant) : null,
            pressure.Success ? double.Parse(pressure.Groups[2].Value, Invariant) : null,
            Field(cvs, "bloodPressureStatus") == "Abnormal",
            ReadingNumber(Field(cvs, "pulseBpm")),
            ReadingNumber(Field(general, "weightKg")),
            bmi,
            signs);
    }

    /// <summary>
    /// What this visit recorded against each of the numeric filters. It is what a
    /// row of the results lists, so the numbers the chips named are the numbers
    /// the doctor can see — not only that something fit.
    /// </summary>
    public static string ReadingsFor(SearchableVisit visit, VisitFilter filter)
    {
        var shown = new List<string>();
        // A reading is listed only when its filter stands and the visit recorded it; BP needs both
        // figures.
        if ((filter.BpAtLeast != null || filter.BpAtMost != null || filter.BloodPressure != null)
            && visit.Systolic is { } systolic && visit.Diastolic is { } diastolic)
        {
            shown.Add("BP " + Num(systolic) + "/" + Num(diastolic));
        }
        if (filter.PulseMin != null || filter.PulseMax != null)
        {
            if (visit.Pulse is { } pulse)
            {
                shown.Add("Pulse " + Num(pulse));
            }
        }
        if (filter.WeightMin != null || filter.WeightMax != null)
        {
            if (visit.Weight is { } weight)
            {
                shown.Add(Num(weight) + " kg");
            }
        }
        if (filter.BmiMin != null || filter.BmiMax != null)
        {
            if (visit.Bmi is { } bmi)
            {
                shown.Add("BMI " + Num(bmi));
            }
        }

        return string.Join(" · ", shown);
    }

    /// <summary>
    /// The first number in a recorded value when it is above zero, or nothing.
    /// </summary>
    public static double? ReadingNumber(string? value) =>
        Regex.Match(value ?? "", @"-?\d+(?:\.\d+)?") is { Success: true } found
        && double.TryParse(found.Value, NumberStyles.Float, Invariant, out var number)
        && number > 0 ? number : null;

    /// <summary>
    /// Whether a search is worth sending to the assistant: only when nothing
    /// was found and the search has at least two words.
    /// </summary>
    public static bool WorthAskingAi(string query, bool foundAnything, SmartSearchResult? rules)
    {
        if (foundAnything)
        {
            return false;
        }

        // This counts words longer than one character in the whole normalized query, not only
        // those the rules left over.
        var leftOver = Normalize(query).Split(' ').Count(word => word.Length > 1);
        if (leftOver < 2)
        {
            return false;
        }

        // Without a reading of the rules, or when the rules kept words that found
        // no record, the assistant may know another way to say them.
        return rules == null || rules.Total == 0 && rules.Filter.Terms.Count > 0;
    }

    /// <summary>
    /// Searches the visits with a filter. The database narrows the rows to the
    /// date range; when other filters stand, each visit's record is read back
    /// and matched against them.
    /// </summary>
    public static SmartSearchResult Find(LocalDatabase db, ClinicStore store, VisitFilter filter, bool ai = false)
    {
        // This decides both the columns read and the row cap: 3000 with record filters, otherwise
        // 100000.
        var records = NeedsRecords(filter);
        var rowCap = records ? ReadAtMost : 100000;

        // The days are compared in the server's calendar, so both bounds are worked out
        // in it and turned into the wall clock the records are stored as.
        var start = ParseDay(filter.From) is { } fromDay ? store.FromServerWallClock(fromDay, TimeOnly.MinValue) : DateTimeOffset.MinValue;
        // The end bound is midnight after To, compared with <, so the whole of the To day is
        // included.
        var end = ParseDay(filter.To) is { } toDay ? store.FromServerWallClock(toDay.AddDays(1), TimeOnly.MinValue) : DateTimeOffset.MaxValue;

        // Newest visits come first, so the row cap and the shown list keep the latest. When a
        // bound is absent its clause still names the parameter, so $1 and $2 appear in every form
        // of the statement.
        var candidates = db.Query(
            "SELECT v.local_id, v.patient_local_id, v.visited_at, v.reason, v.diagnosis, v.diagnosis_status, p.first_name, p.last_name\r\n" +
            (records ? ", v.notes, v.investigation, v.investigation_findings, (SELECT group_concat(r.medication, char(10)) FROM prescriptions r WHERE r.visit_local_id = v.local_id) AS medicines" : "") + "\r\n" +
            "FROM visits v JOIN patients p ON p.local_id = v.patient_local_id\r\n" +
            (filter.From != null ? "WHERE v.visited_at >= $1" : "WHERE $1 IS NOT NULL") + " " + (filter.To != null ? "AND v.visited_at < $2" : "AND $2 IS NOT NULL") + "\r\n" +
            $"ORDER BY v.visited_at DESC, v.created_at DESC LIMIT {rowCap}",
            row => (
                row.TextOr("local_id", ""), row.TextOr("patient_local_id", ""), row.TextOr("visited_at", ""),
                row.TextOr("reason", ""), row.Text("diagnosis"), row.Text("diagnosis_status"),
                (row.TextOr("first_name", "") + " " + row.TextOr("last_name", "")).Trim(),
                records ? (row.Text("notes"), row.Text("investigation"), row.Text("investigation_findings"), row.TextOr("medicines", "")) : (null, null, null, "")),
            start, end);

        var hits = new List<ClinicSearchHit>();
        var total = 0;
        foreach (var candidate in candidates)
        {
            // rest holds notes, investigation, findings and the medicines joined by newlines; it
            // is empty when records are not read.
            var (localId, patientId, visitedText, reason, diagnosis, status, patientName, rest) = candidate;
            var day = store.ServerDate(visitedText);
            var readings = "";

            if (records)
            {
                // The record is read into one snapshot and every filter is matched against it.
                var visit = Searchable(day, status, diagnosis, reason, rest.Item1, rest.Item2, rest.Item3,
                    rest.Item4.Split('\n', StringSplitOptions.RemoveEmptyEntries), patientName);
                if (!Matches(visit, filter))
                {
                    continue;
                }

                readings = ReadingsFor(visit, filter);
            }
            else if (filter.From != null && string.CompareOrdinal(day, filter.From) < 0
                  || filter.To != null && string.CompareOrdinal(day, filter.To) > 0
                  || filter.Status != null && status != filter.Status)
            {
                // Without the record text only the day and the status are checked.
                continue;
            }

            // total counts every match; the loop keeps going past Shown hits so the count stays
            // complete.
            total++;
            if (hits.Count >= Shown)
            {
                continue;
            }

            // With no diagnosis the row is titled by the reason.
            var diagnosisOrReason = string.IsNullOrWhiteSpace(diagnosis) ? reason : diagnosis;
            var subtitle = string.Join(" · ", new[] { patientName, DayLabel(day), readings }.Where(part => part != ""));
            hits.Add(new ClinicSearchHit("visit", "visit-" + localId, diagnosisOrReason!, subtitle, patientId, localId));
        }

        // The flag is true when the record read filled the 3000-row cap, so total may not count
        // every match.
        return new SmartSearchResult(filter, Describe(filter), hits, total, records && candidates.Count == rowCap, ai);
    }
}
