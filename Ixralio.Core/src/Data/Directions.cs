/*
 * Turns the free-text fields of a prescription line into structured directions, using a JSON
 * phrase table that is read once from an embedded resource. For reads dosage, frequency, duration,
 * route and instructions through its own parser for each field, then builds one MedicineDirections
 * with a dose, frequency, duration, route and advice part. A field the parsers cannot read is kept
 * as written. The slot map records what to take in the morning, at noon, in the evening and at
 * night. All lookups compare text normalised by Clean. Table is shared by every call and must be
 * loaded before AdviceKeys, which is built from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixralio.Core.Data;

/// <summary>
/// Reads a prescription line's dosage, frequency, duration, route and instructions and says
/// them as plain directions in English, Sinhala or Tamil. The phrases come from the directions
/// list built into the app; anything the list cannot read is shown as it was written.
/// </summary>
public static class Directions
{
    // An amount: a whole or decimal number, or a half, quarter or three quarters.
    private const string Count = @"([0-9]+(?:\.[0-9]+)?|[0-9]* ?½|¼|¾|[0-9]+ 1/2|1/2|1/4|3/4)";
    /// <summary>
    /// Used on both sides of the optional slash in Strength, so a concentration such as "250 mg/5
    /// ml" is read as a strength.
    /// </summary>
    private const string StrengthUnit = "(?:mg|g|mcg|µg|μg|ug|iu|%|mmol|ml)";

    public static readonly string[] Languages = { "en", "si", "ta" };
    /// <summary>
    /// This order decides the order of the used slots in ReadOften and the keys of the slot map
    /// that For returns.
    /// </summary>
    public static readonly string[] Slots = { "morning", "noon", "evening", "night" };

    /// <summary>
    /// Static initializers run in the order they are written, so this must stay above AdviceKeys. A
    /// missing resource makes the first use of the class fail.
    /// </summary>
    private static readonly JsonObject Table = Load();

    // Every way an instruction may be written, keyed to its advice entry.
    private static readonly Dictionary<string, string> AdviceKeys = Table["instructionAliases"]!.AsObject()
        .SelectMany(entry => entry.Value!.AsArray().Select(alias => (Alias: alias!.GetValue<string>(), Key: entry.Key)))
        .ToDictionary(pair => pair.Alias, pair => pair.Key);

    /// <summary>
    /// The whole cleaned text must match. Group 1 is the amount and group 2 is the unit word, which
    /// UnitOf maps by its prefix.
    /// </summary>
    private static readonly Regex DoseForm = new("^" + Count + " ?(tablets?|tabs?|caps?|capsules?|ml|mls|millilitres?|milliliters?|drops?|gtts?|puffs?|sachets?|tsp|teaspoons?)$");
    /// <summary>
    /// Matches a strength alone, such as "500mg" or "2.5 mg / 5 ml". For shows such a dose exactly
    /// as written.
    /// </summary>
    private static readonly Regex Strength = new(@"^[0-9]+(?:\.[0-9]+)? ?" + StrengthUnit + @"(?: ?/ ?[0-9]*(?:\.[0-9]+)? ?" + StrengthUnit + ")?$");
    /// <summary>
    /// Checks that each part of a pattern like 1-0-1 is a single amount.
    /// </summary>
    private static readonly Regex AmountForm = new("^" + Count + "$");

    /// <summary>
    /// Each word must appear in only one group. A duplicate would make ToDictionary throw when the
    /// class is first used.
    /// </summary>
    private static readonly (string Key, string[] Words)[] OftenWords =
    {
        ("once", new[] { "od", "daily", "once daily", "once a day", "once per day", "every day", "everyday" }),
        ("morning", new[] { "mane", "om", "morning", "in the morning", "every morning", "am", "once in the morning", "daily in the morning", "morning only", "once daily in the morning", "once a day in the morning" }),
        ("night", new[] { "nocte", "on", "night", "at night", "every night", "nightly", "bedtime", "at bedtime", "hs", "once at night", "daily at night", "night only", "once daily at night", "once a day at night", "once nightly" }),
        ("twice", new[] { "bd", "bid", "twice daily", "twice a day", "morning and night" }),
        ("three", new[] { "tds", "tid", "three times daily", "three times a day", "thrice daily", "thrice a day" }),
        ("four", new[] { "qds", "qid", "four times daily", "four times a day" }),
        ("otherDay", new[] { "eod", "alternate days", "alternate day", "every other day", "on alternate days", "every alternate day", "qod", "every second day" }),
        ("weekly", new[] { "weekly", "once a week", "once weekly", "every week", "once per week" }),
        ("monthly", new[] { "monthly", "once a month", "once monthly", "every month", "once per month" }),
        ("asNeeded", new[] { "prn", "sos", "as needed", "when needed", "if needed", "as required", "when required", "only when needed", "as and when needed" }),
        ("now", new[] { "stat", "now", "immediately", "once only", "single dose", "one dose only", "statim" }),
    };

    /// <summary>
    /// Flattens the groups so that an exact cleaned phrase finds its frequency key, for example
    /// "once a day" gives "once".
    /// </summary>
    private static readonly Dictionary<string, string> OftenKeys = OftenWords
        .SelectMany(group => group.Words.Select(word => (Word: word, group.Key)))
        .ToDictionary(pair => pair.Word, pair => pair.Key);

    // The slots of the day each frequency fills.
    private static readonly Dictionary<string, string[]> SlotsOf = new()
    {
        ["once"] = new[] { "morning" },
        ["morning"] = new[] { "morning" },
        ["night"] = new[] { "night" },
        ["twice"] = new[] { "morning", "night" },
        ["three"] = new[] { "morning", "noon", "night" },
        ["four"] = new[] { "morning", "noon", "evening", "night" },
        ["everyHours"] = Array.Empty<string>(),
        ["otherDay"] = new[] { "morning" },
        ["weekly"] = new[] { "morning" },
        ["monthly"] = new[] { "morning" },
        ["asNeeded"] = Array.Empty<string>(),
        ["now"] = Array.Empty<string>(),
    };

    /// <summary>
    /// Indexed by the number of slots in use minus one, so two slots give "twice".
    /// </summary>
    private static readonly string[] ByCount = { "once", "twice", "three", "four" };

    /// <summary>
    /// A word must not repeat here either. For drops an "as needed" duration when its phrase equals
    /// the frequency phrase.
    /// </summary>
    private static readonly (string Key, string[] Words)[] HowLongWords =
    {
        ("ongoing", new[] { "ongoing", "continue", "continuous", "long term", "long-term", "indefinitely", "regularly", "lifelong", "for life" }),
        ("untilFinished", new[] { "until finished", "till finished", "until complete", "until completed", "until over", "until the medicine is finished" }),
        ("asNeeded", new[] { "as needed", "prn", "sos", "when needed", "if needed", "as required" }),
    };

    private static readonly Dictionary<string, string> HowLongKeys = HowLongWords
        .SelectMany(group => group.Words.Select(word => (Word: word, group.Key)))
        .ToDictionary(pair => pair.Word, pair => pair.Key);

    /// <summary>
    /// Tried in order, and the first match wins. Group 1 is the count, so "5/7" gives 5 days,
    /// "2/52" gives 2 weeks and "3/12" gives 3 months.
    /// </summary>
    private static readonly (Regex Form, string Key)[] HowLongForms =
    {
        (new Regex("^([0-9]+) ?(?:d|days?)$"), "days"),
        (new Regex("^([0-9]+) ?/ ?7$"), "days"),
        (new Regex("^([0-9]+) ?(?:w|wks?|weeks?)$"), "weeks"),
        (new Regex("^([0-9]+) ?/ ?52$"), "weeks"),
        (new Regex("^([0-9]+) ?(?:m|mo|mos|mths?|months?)$"), "months"),
        (new Regex("^([0-9]+) ?/ ?12$"), "months"),
    };

    private static JsonObject Load()
    {
        using var stream = typeof(Directions).Assembly.GetManifestResourceStream("Ixralio.Core.directions.json")
            ?? throw new InvalidOperationException("The directions list is missing from the app.");
        // The resource root must be a JSON object, or AsObject throws.
        return JsonNode.Parse(stream)!.AsObject();
    }

    /// <summary>Sinhala and Tamil have their own phrases; every other language reads English.</summary>
    public static string AsLanguage(string value) => value == "si" || value == "ta" ? value : "en";

    /// <summary>Whether the language's phrases have been checked; English always has.</summary>
    public static bool Checked(string language) =>
        language == "en" || (Table["checked"]?[language]?.GetValue<bool>() ?? false);

    /// <summary>
    /// Every supported language needs its own object under "text", or indexing it throws.
    /// </summary>
    private static JsonObject TextOf(string language) => Table["text"]![AsLanguage(language)]!.AsObject();

    public static DirectionsWords Words(string language)
    {
        // name, title, slots and labels must all be present for the language, or the
        // null-forgiving reads fail.
        var text = TextOf(language);
        return new DirectionsWords(
            text["name"]!.GetValue<string>(),
            text["title"]!.GetValue<string>(),
            StringMap(text["slots"]!),
            StringMap(text["labels"]!));
    }

    /// <summary>Puts each {slot} of the phrase's value in; a slot with no value stays as written.</summary>
    public static string Fill(string phrase, IReadOnlyDictionary<string, string> values) =>
        Regex.Replace(phrase, @"\{(\w+)\}", match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    /// <summary>
    /// Lowercases the text, collapses whitespace and strips surrounding punctuation and dashes, so
    /// " BD. " becomes "bd". Every table and word lookup compares this form.
    /// </summary>
    private static string Clean(string text) =>
        Regex.Replace(Regex.Replace(text.ToLowerInvariant(), @"\s+", " "), @"^[\s.,;:!\-–—]+|[\s.,;:!\-–—]+$", "");

    // A phrase is either one string, or a "one" and an "other" form.
    private static string? Pick(JsonNode? phrase, bool one) => phrase switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonObject forms => (one ? forms["one"] : forms["other"])!.GetValue<string>(),
        _ => null,
    };

    /// <summary>
    /// Only tsp and teaspoon words reach the last return, because DoseForm allows no other unit
    /// words.
    /// </summary>
    private static string UnitOf(string word)
    {
        if (word.StartsWith("tab", StringComparison.Ordinal))
            return "tablet";
        if (word.StartsWith("cap", StringComparison.Ordinal))
            return "capsule";
        if (word.StartsWith("ml", StringComparison.Ordinal) || word.StartsWith("milli", StringComparison.Ordinal))
            return "ml";
        if (word.StartsWith("drop", StringComparison.Ordinal) || word.StartsWith("gtt", StringComparison.Ordinal))
            return "drop";
        if (word.StartsWith("puff", StringComparison.Ordinal))
            return "puff";
        if (word.StartsWith("sachet", StringComparison.Ordinal))
            return "sachet";
        return "spoon";
    }

    /// <summary>
    /// Reprints through double so that "2.50" becomes "2.5" and "01" becomes "1".
    /// </summary>
    private static string Number(string digits) =>
        double.Parse(digits, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// With fractions on, halves and quarters become glyphs: "1 1/2" and "1.5" become "1½", and
    /// "0.5" becomes "½". Other plain numbers are normalised, and anything else only loses its
    /// spaces.
    /// </summary>
    private static string AmountText(string raw, bool fractions)
    {
        var amount = raw.Trim();
        if (fractions)
        {
            var half = Regex.Match(amount, "^([0-9]+) ?(?:1/2|½)$");
            if (half.Success)
                return Number(half.Groups[1].Value) + "½";

            var pointFive = Regex.Match(amount, @"^([0-9]+)\.5$");
            // A whole part of zero is dropped, so "0.5" comes out as "½" rather than "0½".
            if (pointFive.Success)
                return Number(pointFive.Groups[1].Value) == "0" ? "½" : Number(pointFive.Groups[1].Value) + "½";

            if (amount == "1/2" || amount == ".5")
                return "½";
            if (amount == "1/4" || amount == "0.25")
                return "¼";
            if (amount == "3/4" || amount == "0.75")
                return "¾";
        }

        if (Regex.IsMatch(amount, @"^[0-9]+(?:\.[0-9]+)?$"))
            return Number(amount);
        return amount.Replace(" ", "");
    }

    /// <summary>
    /// Decides between the "one" and "other" phrase forms. A lone fraction counts as one, but "1½"
    /// does not.
    /// </summary>
    private static bool IsOne(string amount) => amount == "1" || amount == "½" || amount == "¼" || amount == "¾";

    /// <summary>
    /// Returns Counted for an amount with a unit word, StrengthDose for a strength, and null
    /// otherwise.
    /// </summary>
    private static Dose? ReadDose(string raw)
    {
        var text = Clean(raw);
        var match = DoseForm.Match(text);
        if (match.Success)
        {
            var unit = UnitOf(match.Groups[2].Value);
            // Only tablets, sachets and spoons get fraction glyphs, so "1.5 ml" stays "1.5".
            return new Counted(unit, AmountText(match.Groups[1].Value, unit == "tablet" || unit == "sachet" || unit == "spoon"));
        }

        return Strength.IsMatch(text) ? new StrengthDose() : null;
    }

    /// <summary>
    /// Exposes the frequency reading with only the non-zero amounts of a dash pattern, without
    /// their slots.
    /// </summary>
    internal static (string Key, int? Hours, IReadOnlyList<string>? Amounts)? ReadFrequency(string raw)
    {
        var read = ReadOften(raw);
        if (read == null)
            return null;
        return (read.Key, read.Hours, read.Amounts?.Values.ToList());
    }

    /// <summary>
    /// Tries, in order, a dash pattern, an every-N-hours form, an N-times-a-day form and then the
    /// word list. It returns null for empty or unknown text.
    /// </summary>
    private static OftenRead? ReadOften(string raw)
    {
        var text = Clean(raw);
        if (text == "")
            return null;

        // An amount for each time of day, as in 1-0-1 or 1-1-1-1.
        if (Regex.IsMatch(text, "^[0-9½¼¾./]+(?: ?[-–] ?[0-9½¼¾./]+){2,3}$"))
        {
            // The outer pattern has already limited the parts to three or four. A part such as
            // "./" passes it but fails AmountForm here.
            var amounts = Regex.Split(text, " ?[-–] ?");
            if (amounts.All(value => AmountForm.IsMatch(value)))
            {
                // Three parts mean morning, noon and night; a fourth part adds evening.
                var times = amounts.Length == 3
                    ? new[] { "morning", "noon", "night" }
                    : new[] { "morning", "noon", "evening", "night" };
                var byTime = new Dictionary<string, string>();
                for (var index = 0; index < amounts.Length; index++)
                {
                    var amount = AmountText(amounts[index], true);
                    // A zero amount leaves its slot empty, and "0.0" is normalised to "0" first.
                    if (amount != "0")
                        byTime[times[index]] = amount;
                }

                var used = Slots.Where(slot => byTime.ContainsKey(slot)).ToArray();
                if (used.Length == 0)
                    return null;

                // "1-0-1" uses two slots and gives "twice", and "0-0-1" gives "night". "0-1-0"
                // uses only noon and gives "once".
                var key = used.Length == 1 && used[0] == "morning" ? "morning"
                    : used.Length == 1 && used[0] == "night" ? "night"
                    : ByCount[used.Length - 1];
                // The slots are those actually used, not those from SlotsOf.
                return new OftenRead(key, null, used, byTime);
            }
        }

        // Dots are removed only after the dash pattern has had its chance, so "b.d." reads as "bd"
        // while "0.5-0-0.5" still keeps its decimals.
        var words = Regex.Replace(text.Replace(".", ""), @"\s+", " ").Trim();

        // Accepts forms such as "q8h", "every 6 hours" and "8 hrly".
        var hourly = Regex.Match(words, "^(?:q|every )?([0-9]{1,2}) ?(?:hourly|hrly|hly|hrs?|hours?|h)$");
        if (hourly.Success)
        {
            var hours = int.Parse(hourly.Groups[1].Value, CultureInfo.InvariantCulture);
            if (hours <= 0)
                return null;
            if (hours == 24)
                return new OftenRead("once", null, SlotsOf["once"], null);
            if (hours == 48)
                return new OftenRead("otherDay", null, SlotsOf["otherDay"], null);

            // For example, 6 hours fills all four slots, 8 fills three, 12 fills two and 72 fills
            // only the morning.
            var slots = hours >= 24 ? new[] { "morning" }
                : hours >= 12 ? new[] { "morning", "night" }
                : hours >= 8 ? new[] { "morning", "noon", "night" }
                : Slots.ToArray();
            return new OftenRead("everyHours", hours, slots, null);
        }

        // Accepts forms such as "3 times a day" or "2x daily", with a single digit only.
        var daily = Regex.Match(words, "^([0-9]) ?(?:x|times?)(?: a| per)? ?(?:day|daily)$");
        if (daily.Success)
        {
            var times = int.Parse(daily.Groups[1].Value, CultureInfo.InvariantCulture);
            // Zero and five to nine have no ByCount key, so they are not read.
            if (times < 1 || times > 4)
                return null;
            var key = ByCount[times - 1];
            return new OftenRead(key, null, SlotsOf[key], null);
        }

        if (!OftenKeys.TryGetValue(words, out var often))
            return null;
        return new OftenRead(often, null, SlotsOf[often], null);
    }

    private static (string Key, int? Count)? ReadHowLong(string raw)
    {
        // A leading "for", "x" or "×" is dropped, so "for 5 days" and "x2/52" reach the forms as
        // "5 days" and "2/52".
        var text = Regex.Replace(Clean(raw), "^(?:for|x|×) ?", "");
        foreach (var (form, key) in HowLongForms)
        {
            var match = form.Match(text);
            if (match.Success)
            {
                // The count is digits only. A number too large for int fails TryParse and, like
                // zero, gives null.
                var count = int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
                if (count <= 0)
                    return null;
                return (key, count);
            }
        }

        // A named duration such as "ongoing" has no count.
        if (!HowLongKeys.TryGetValue(text, out var known))
            return null;
        return (known, null);
    }

    /// <summary>
    /// The three injection routes share one phrase. Any other route, including an empty one, gives
    /// no route part.
    /// </summary>
    private static string? RouteKey(string route) => route switch
    {
        "TOPICAL" or "BY_EYE" or "BY_EAR" or "RECTAL" or "INHALATION" => route,
        "INTRAVENOUS" or "INTRAMUSCULAR" or "SUBCUTANEOUS" => "INJECTION",
        _ => null,
    };

    /// <summary>
    /// Tries the whole instruction first, then each sentence, then each comma piece of a sentence.
    /// Text it cannot match is kept as written. Repeated advice keys are said once, but repeated
    /// unmatched sentences are not removed.
    /// </summary>
    private static List<DirectionPart> ReadAdvice(string? raw, string language, JsonObject text)
    {
        // Every advice key must have a phrase in each language's "advice" object, or this throws.
        DirectionPart Advice(string key) => new(text["advice"]![key]!.GetValue<string>(), false);
        DirectionPart AsWritten(string part) => new(part, language != "en");

        if (raw == null || Clean(raw) == "")
            return new List<DirectionPart>();

        // The whole instruction is one known piece of advice.
        if (AdviceKeys.TryGetValue(Clean(raw), out var whole))
            return new List<DirectionPart> { Advice(whole) };

        var parts = new List<DirectionPart>();
        var seen = new HashSet<string>();

        void Add(string key)
        {
            if (seen.Add(key))
                parts.Add(Advice(key));
        }

        // A dot ends a sentence only before whitespace or the end, so "0.5" stays whole. "After
        // food. Avoid alcohol; shake well" gives three sentences.
        foreach (var sentence in Regex.Split(raw, @"(?:\.(?=\s|$)|[;\n])+"))
        {
            var trimmed = sentence.Trim();
            if (Clean(trimmed) == "")
                continue;

            if (AdviceKeys.TryGetValue(Clean(trimmed), out var key))
            {
                Add(key);
                continue;
            }

            // A sentence made of known advice joined by commas is said piece by piece.
            var pieces = trimmed.Split(',').Select(piece => piece.Trim()).Where(piece => Clean(piece) != "").ToList();
            var pieceKeys = pieces.Select(piece => AdviceKeys.GetValueOrDefault(Clean(piece))).ToList();
            // Needs more than one piece, since a single piece was just tried whole. If any piece
            // is unknown, the whole sentence is kept as written.
            if (pieces.Count > 1 && pieceKeys.All(pieceKey => pieceKey != null))
            {
                pieceKeys.ForEach(pieceKey => Add(pieceKey!));
                continue;
            }

            parts.Add(AsWritten(trimmed));
        }

        return parts;
    }

    /// <summary>The directions for one prescription line, in the given language.</summary>
    public static MedicineDirections For(DirectionsLine line, string language)
    {
        // The local function captures language, so the normalising below also decides this flag.
        // An unsupported language therefore counts as English.
        DirectionPart AsWritten(string value) => new(value.Trim(), language != "en");

        language = AsLanguage(language);
        var text = TextOf(language);

        DirectionPart? dose = null;
        // Holds what goes in each filled slot: "✓" unless the dose is counted, and the amount for
        // a counted dose, with the ml word added for liquids.
        var each = "✓";
        var dosage = line.Dosage ?? "";
        switch (ReadDose(dosage))
        {
            case StrengthDose:
                dose = new DirectionPart(dosage.Trim(), false);
                break;
            case Counted counted:
                // "1 tab" picks the one form and "2 tabs" the other. If the table has no phrase
                // for the unit, the dosage is kept as written.
                var dosePhrase = Pick(text["dose"]![counted.Unit], IsOne(counted.Amount));
                dose = dosePhrase != null
                    ? new DirectionPart(Fill(dosePhrase, new Dictionary<string, string> { ["n"] = counted.Amount }), false)
                    : AsWritten(dosage);
                each = counted.Unit == "ml" ? counted.Amount + " " + text["unit"]!["ml"]!.GetValue<string>() : counted.Amount;
                break;
            default:
                // An empty dosage gives no dose part at all.
                if (dosage.Trim() != "")
                    dose = AsWritten(dosage);
                break;
        }

        // Every slot starts as null and stays null unless the frequency fills it.
        var slots = Slots.ToDictionary(slot => slot, _ => default(string)!);

        DirectionPart? often = null;
        var frequency = line.Frequency ?? "";
        var oftenRead = ReadOften(frequency);
        if (oftenRead != null)
        {
            var oftenPhrase = text["often"]![oftenRead.Key]!.GetValue<string>();
            often = new DirectionPart(oftenRead.Key == "everyHours"
                ? Fill(oftenPhrase, new Dictionary<string, string> { ["n"] = oftenRead.Hours!.Value.ToString(CultureInfo.InvariantCulture) })
                : oftenPhrase, false);

            // One of everything in every slot says no more than the dose: show the dose there.
            var asDose = oftenRead.Amounts != null && oftenRead.Amounts.Values.All(amount => amount == "1") && each != "✓";
            foreach (var slot in oftenRead.Slots)
                slots[slot] = oftenRead.Amounts != null && !asDose ? oftenRead.Amounts.GetValueOrDefault(slot)! : each;
        }
        else if (frequency.Trim() != "")
        {
            // An unreadable frequency is kept as written and fills no slots.
            often = AsWritten(frequency);
        }

        DirectionPart? howLong = null;
        if (line.Duration != null && ReadHowLong(line.Duration) is { } length)
        {
            // A count of 1 picks the one form, and a named duration, having no count, picks the
            // other form.
            var howLongPhrase = Pick(text["howLong"]![length.Key], length.Count == 1);
            howLong = new DirectionPart(Fill(howLongPhrase!, new Dictionary<string, string>
            {
                ["n"] = length.Count?.ToString(CultureInfo.InvariantCulture) ?? "",
            }), false);
        }
        else if (!string.IsNullOrWhiteSpace(line.Duration))
        {
            howLong = AsWritten(line.Duration);
        }

        // "As needed" read as both frequency and duration is said once.
        if (howLong != null && often != null && howLong.Text == often.Text)
            howLong = null;

        var route = RouteKey(line.Route ?? "");
        // A missing medication name becomes an empty string.
        return new MedicineDirections(
            (line.Medication ?? "").Trim(),
            slots,
            dose,
            often,
            howLong,
            route == null ? null : new DirectionPart(text["route"]![route]!.GetValue<string>(), false),
            ReadAdvice(line.Instructions, language, text));
    }

    /// <summary>
    /// Every value under the node must be a string, or GetValue throws.
    /// </summary>
    internal static Dictionary<string, string> StringMap(JsonNode node) =>
        node.AsObject().ToDictionary(entry => entry.Key, entry => entry.Value!.GetValue<string>());

    /// <summary>
    /// Lets For switch on the kind of dose that ReadDose found.
    /// </summary>
    private abstract record Dose;

    /// <summary>
    /// Unit is one of the names UnitOf returns, and Amount has already been formatted by
    /// AmountText.
    /// </summary>
    private sealed record Counted(string Unit, string Amount) : Dose;

    /// <summary>
    /// Carries nothing, because a strength dose is shown as it was written.
    /// </summary>
    private sealed record StrengthDose : Dose;

    /// <summary>
    /// Hours is set only for "everyHours", and Amounts only for a dash pattern, keyed by slot.
    /// </summary>
    private sealed record OftenRead(string Key, int? Hours, string[] Slots, Dictionary<string, string>? Amounts);
}
