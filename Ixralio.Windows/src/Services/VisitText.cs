using System.Text.RegularExpressions;
using Ixralio.Core.Data;

namespace Ixralio.Windows.Services;

/// <summary>
/// Drafting a visit and reading its saved note back are two directions of the same round trip,
/// so the format they share lives here in one place — and stays a pure string transformation
/// that can be tested without a window.
/// </summary>
public static class VisitText
{
    /// <summary>The group a test joins when one is typed that the picker has never seen.</summary>
    public const string CustomLabGroup = "Other tests";

    /// <summary>
    /// The name plus whatever details were given — "cough, for 3 days" rather than an empty tick.
    /// </summary>
    public static string ComposeComplaint(IEnumerable<ComplaintItem> complaints)
    {
        // Complaints join with "; ", and an empty list gives "". Mild, no pattern, Cough, "Sudden
        // onset" and "3 days" make "Mild Cough, Sudden onset, for 3 days".
        return string.Join("; ", complaints.Select(complaint =>
        {
            if (complaint.IsFollowUp)
            {
                // A follow-up writes only its name and note; severity, pattern, onset and duration
                // are not written.
                return complaint.Note.Trim() == "" ? complaint.Name : $"{complaint.Name}: {complaint.Note.Trim()}";
            }
            var description = string.Join(" ",
                new[] { complaint.Severity, complaint.Pattern, complaint.Name }.Where(part => part != ""));
            var detail = new List<string>
            {
                complaint.Onset,
                complaint.Duration == "" ? "" : $"for {complaint.Duration}"
            }.Where(part => part != "").ToList();
            return detail.Count == 0 ? description : $"{description}, {string.Join(", ", detail)}";
        }));
    }

    /// <summary>
    /// "3" "day" makes "3 days", but "As needed" must stay untouched — a free answer that is not
    /// a number is left as typed, and "as needed days" would read as nonsense.
    /// </summary>
    public static string Duration(string amount, string unit)
    {
        amount = amount.Trim();
        if (amount == "") return "";
        if (!IsNumber(amount)) return amount;
        // The amount is compared as a number, so "1.0" stays singular while "0.5" becomes "0.5
        // days".
        return $"{amount} " + (Number(amount) == 1 ? unit : unit + "s");
    }

    /// <summary>
    /// A pill is counted; other medicines are not, so the dosage form is spelled out after a
    /// number rather than silently becoming a number of pills.
    /// </summary>
    public static string Dose(string amount, string unit)
    {
        amount = amount.Trim();
        if (amount == "") return "";
        if (!IsNumber(amount)) return amount;
        if (unit is "tab" or "cap")
        {
            return $"{amount} " + (Number(amount) == 1 ? unit : unit + "s");
        }
        // When no label matches, FirstOrDefault yields a default tuple whose Value is null, so the
        // unit prints as given. "5" with "u" gives "5 U".
        return $"{amount} " + (DoseUnits.FirstOrDefault(option => option.Label == unit).Value ?? unit);
    }

    public static (string Amount, string Unit)? SplitDose(string value)
    {
        var match = Regex.Match(value.Trim(),
            @"^(\d+(?:\.\d+)?)\s*(mg|ml|iu|u|units?|tabs?|tablets?|caps?|capsules?)$",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var unit = match.Groups[2].Value.ToLowerInvariant();
        // Every spelling folds to a DoseUnits label. "3 Tablets" gives ("3", "tab") and "10 units"
        // gives ("10", "u").
        unit = unit.StartsWith("unit") ? "u"
            : unit.StartsWith("tab") ? "tab"
            : unit.StartsWith("cap") ? "cap" : unit;
        return (match.Groups[1].Value, unit);
    }

    /// <summary>Parsed back into its figure and word so a saved visit reopens into the same fields.</summary>
    public static (string Amount, string Unit)? SplitDuration(string value)
    {
        var match = Regex.Match(value.Trim(),
            @"^(\d+(?:\.\d+)?)\s*(day|days|week|weeks|month|months|year|years)$",
            RegexOptions.IgnoreCase);
        // TrimEnd turns "weeks" into "week", the singular that DurationUnits and DurationInDays
        // use.
        return match.Success
            ? (match.Groups[1].Value, match.Groups[2].Value.ToLowerInvariant().TrimEnd('s'))
            : null;
    }

    private static bool IsNumber(string text) => Regex.IsMatch(text, @"^\d+(?:\.\d+)?$");

    // Invariant because these figures are always written with a dot — in a comma-decimal locale
    // "1.5" would otherwise be read as 15.
    private static double Number(string text) => double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// How many doses a day — and therefore how many pills — a spoken instruction works out to,
    /// or null when the frequency does not actually say: "as needed", "after food", or anything
    /// unrecognised, where counting a quantity would be a guess the doctor cannot see.
    /// </summary>
    public static double? DosesPerDay(string frequency)
    {
        // Punctuation other than the dot becomes a space and runs of spaces collapse, so
        // "three-times daily" reads as "three times daily".
        var text = Regex.Replace(Regex.Replace(frequency.ToLowerInvariant(), @"[^a-z0-9. ]+", " "), @"\s+", " ").Trim();
        if (text == "") return null;
        // This is checked before any interval or count, so "every 6 hours as needed" gives null
        // rather than 4.
        if (Regex.IsMatch(text, @"\b(as needed|prn|when required|when needed|sos|if needed)\b")) return null;

        // Only the whole cleaned text is looked up, so "bd" counts but "bd after food" falls
        // through to the patterns below.
        if (Abbreviations.TryGetValue(text, out var known)) return known;

        // "every 6 hours" is four a day.
        var hours = Regex.Match(text, @"\bevery (\d+(?:\.\d+)?) hours?\b");
        if (!hours.Success) hours = Regex.Match(text, @"\b(\d+(?:\.\d+)?) hourly\b");
        if (!hours.Success) hours = Regex.Match(text, @"\bq(\d+)h\b");
        if (hours.Success)
        {
            var interval = Number(hours.Groups[1].Value);
            // Intervals outside 0 to 24 hours give null. "every 8 hours" is 3 a day, and "every 36
            // hours" is null.
            return interval is > 0 and <= 24 ? 24 / interval : null;
        }

        if (Regex.IsMatch(text, @"\bevery other day\b|\balternate days?\b")) return 0.5;
        var perWeek = Regex.Match(text,
            @"\b(once|twice|thrice|(?:\d+|one|two|three|four|five|six) ?(?:times?|x)) (a week|per week|every week|weekly)\b");
        if (perWeek.Success)
        {
            var weekCount = Regex.Replace(perWeek.Groups[1].Value, @" ?(times?|x)$", "");
            var weekNumber = Regex.IsMatch(weekCount, @"^\d+$") ? Number(weekCount) : WordNumbers[weekCount];
            return weekNumber > 0 ? weekNumber / 7 : null;
        }
        if (Regex.IsMatch(text, @"\b(once|1 time) (a|per|every) week\b|\bweekly\b")) return 1.0 / 7;

        var perDay = Regex.Match(text,
            @"\b(\d+|one|two|three|four|five|six|once|twice|thrice) (times )?(a|per|each|every)? ?day\b|\b(\d+|one|two|three|four|five|six|once|twice|thrice) times daily\b");
        if (perDay.Success)
        {
            // Group 1 holds the count when the "a day" form matched, and group 4 when the "times
            // daily" form did.
            var spoken = perDay.Groups[1].Success ? perDay.Groups[1].Value : perDay.Groups[4].Value;
            var number = Regex.IsMatch(spoken, @"^\d+$") ? Number(spoken) : WordNumbers.GetValueOrDefault(spoken);
            // A count of zero or above 24 is rejected, so "0 times a day" gives null.
            return number is > 0 and <= 24 ? number : null;
        }

        var spelled = Regex.Match(text, @"\b(once|twice|thrice|one time|two times|three times|four times) (daily|a day|per day)\b");
        // Only the first word carries the number, so "two times" looks up "two". Every word this
        // pattern captures is a key of WordNumbers, so the indexer cannot throw.
        if (spelled.Success) return WordNumbers[spelled.Groups[1].Value.Split(' ')[0]];

        var shorthand = Regex.Match(text, @"\b(\d+|one|two|three|four|five|six) ?x (daily|a day|per day)\b");
        if (shorthand.Success)
        {
            var shortCount = shorthand.Groups[1].Value;
            var shortNumber = Regex.IsMatch(shortCount, @"^\d+$") ? Number(shortCount) : WordNumbers[shortCount];
            return shortNumber is > 0 and <= 24 ? shortNumber : null;
        }

        // A single daily timing not caught above counts as one dose a day. Anything still
        // unrecognised is null.
        return Regex.IsMatch(text, @"\b(once daily|daily|every day|each day|every morning|every night|every evening|at bedtime|at night|in the morning)\b")
            ? 1 : null;
    }

    /// <summary>"3 days" is three, "2 weeks" fourteen; a month counts as 30 days and a year as 365.</summary>
    public static double? DurationInDays(string duration)
    {
        if (SplitDuration(duration) is not var (amount, unit)) return null;
        var value = Number(amount);
        // SplitDuration yields only day, week, month or year, so the default arm means a year.
        // "1.5 weeks" is 10.5 days.
        var days = unit switch { "day" => value, "week" => value * 7, "month" => value * 30, _ => value * 365 };
        // A zero duration gives null rather than a zero quantity.
        return days > 0 ? days : null;
    }

    /// <summary>
    /// From the same frequency-and-duration pair the note already carries, and so works for a
    /// visit reopened without any record of what was typed: "twice a day, 3 days" is six tablets.
    /// </summary>
    public static (int Quantity, string Note)? Quantity(string frequency, string duration)
    {
        if (DosesPerDay(frequency) is not { } perDay || DurationInDays(duration) is not { } days) return null;
        // The small epsilon stops a product that should be whole but lands a hair above it from
        // costing an extra tablet. A real fraction still rounds up, so every other day for 3 days
        // is 1.5, which gives 2.
        var count = (int)Math.Ceiling(perDay * days - 1e-9);
        // Counts outside 1 to 1,000,000 give null instead of a figure.
        if (count is < 1 or > 1000000) return null;
        // This wording matches DescribePerDay; change both together. A rate of 0.5 reads "once
        // every 2 days", and every 7 hours (24/7) reads "3.4 a day".
        var rate = perDay >= 1
            ? (perDay % 1 == 0 ? perDay.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : perDay.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " a day"
            : Math.Round(1 / perDay) == 7 ? "once a week"
            : $"once every {Math.Round(1 / perDay)} days";
        // The "0.#" format matters only for fractional days, so "1.5 weeks" shows "10.5 days".
        var length = days % 1 == 0 ? days.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : days.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return (count, $"{rate} for {length} {(days == 1 ? "day" : "days")}");
    }

    public static (int Quantity, double PerDay, double Days)? Calculate(string frequency, string duration)
    {
        if (DosesPerDay(frequency) is not { } perDay || DurationInDays(duration) is not { } days) return null;
        // This uses the same rounding and bounds as Quantity, so the two agree on when a quantity
        // exists.
        var count = (int)Math.Ceiling(perDay * days - 1e-9);
        return count is >= 1 and <= 1000000 ? (count, perDay, days) : null;
    }

    /// <summary>"2 a day", or "once every 2 days" when fewer than one dose falls on each day.</summary>
    public static string DescribePerDay(double perDay)
    {
        if (perDay >= 1)
        {
            return (perDay % 1 == 0 ? perDay.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : perDay.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " a day";
        }
        // This expects a positive rate, which DosesPerDay always returns. A rate below one becomes
        // a whole-day interval, so 1/30 gives "once every 30 days".
        var interval = Math.Round(1 / perDay);
        return interval == 7 ? "once a week" : "once every " + interval.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " days";
    }

    /// <summary>A tablet is counted in tablets and a bottle in bottles; anything else is a generic unit.</summary>
    public static string UnitLabel(string unitType, int quantity)
    {
        // The type matches only in upper case, so "tablet" gives "unit". A quantity of zero reads
        // as plural.
        var word = unitType switch { "TABLET" => "tablet", "BOTTLE" => "bottle", _ => "unit" };
        return quantity == 1 ? word : word + "s";
    }

    /// <summary>A prescription is a record of the medicine itself, not of how it was written down.</summary>
    public static bool SameMedicine(string nameA, string doseA, string routeA,
        string nameB, string doseB, string routeB)
    {
        // Names are compared through Key and doses through DoseKey, which ignores only spacing and
        // case, so "2 tab" and "2 tabs" still differ. The route is compared exactly, so "Oral" and
        // "oral" count as different medicines.
        return Key(nameA) == Key(nameB) && DoseKey(doseA) == DoseKey(doseB) && routeA == routeB;
    }

    /// <summary>
    /// Whitespace and case are all that separate "2 TAB" from "2tab".
    /// </summary>
    private static string DoseKey(string dose) => Regex.Replace(dose.Trim(), @"\s+", "").ToLowerInvariant();

    /// <summary>"2 TAB" becomes "2 tabs"; null when the dose is not a figure followed by a known unit.</summary>
    public static string? TidyDose(string dose)
    {
        // "1 tablet" becomes "1 tab", and "5 units" becomes "5 U".
        return SplitDose(dose) is var (amount, unit) ? Dose(amount, unit) : null;
    }

    /// <summary>
    /// Saved onto the note as "name value unit". The unit is omitted rather than printed as a
    /// trailing space when a reading carries none.
    /// </summary>
    public static string EnteredValueText(string name, string value, string unit)
        => name + " " + value + (unit == "" ? "" : " " + unit);

    /// <summary>
    /// Whether a reading is already on the note: matched against each whole comma-separated entry
    /// that follows a line's "): ".
    /// </summary>
    public static bool HasEnteredValue(string text, string valueText)
    {
        return text.ReplaceLineEndings("\n").Split('\n').Any(line =>
        {
            var colon = line.IndexOf("): ", StringComparison.Ordinal);
            // Only text after the first "): " on a line is searched. An entry must match whole and
            // with case, so "Hb 12" does not match "Hb 12.5". A value that itself contains ", " is
            // never found.
            return colon >= 0 && line[(colon + 3)..].Split(", ").Contains(valueText);
        });
    }

    /// <summary>
    /// Removes one entered value from the note it was saved on. A line left with no value is
    /// dropped together with its label.
    /// </summary>
    public static string RemoveEnteredValue(string text, string valueText)
    {
        var removed = false;
        var lines = new List<string>();
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var colon = line.IndexOf("): ", StringComparison.Ordinal);
            // Once one entry is gone, every later line is copied unchanged, so only the first
            // match in the whole text is removed.
            if (removed || colon == -1) { lines.Add(line); continue; }

            var tokens = line[(colon + 3)..].Split(", ").ToList();
            var index = tokens.IndexOf(valueText);
            if (index == -1) { lines.Add(line); continue; }

            removed = true;
            tokens.RemoveAt(index);
            if (tokens.Count > 0) lines.Add(line[..(colon + 3)] + string.Join(", ", tokens));
        }
        // Lines are rejoined with "\n" whatever endings the text came in with.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// This trims, lower-cases and collapses inner whitespace, so "  Para  Cetamol" becomes "para
    /// cetamol".
    /// </summary>
    public static string Key(string name) => Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", " ");

    public static readonly string[] CommonComplaints =
    {
        "Abdominal pain", "Back pain", "Body aches", "Breathing difficulty", "Chest pain",
        "Constipation", "Cough", "Diarrhoea", "Dizziness", "Ear pain", "Fatigue", "Fever",
        "Follow-up visit", "Headache", "Joint pain", "Loss of appetite", "Medication review",
        "Nausea", "Neck pain", "Palpitations", "Rash", "Routine examination", "Sleep difficulty",
        "Sore throat", "Swelling", "Urinary symptoms", "Vomiting", "Weakness"
    };

    /// <summary>Offered for choosing with one tap.</summary>
    public static readonly string[] QuickComplaints =
        { "Fever", "Cough", "Headache", "Abdominal pain", "Chest pain", "Follow-up visit" };

    /// <summary>
    /// The first entry stands for no choice.
    /// </summary>
    public static readonly string[] Severities = { "Not selected", "Mild", "Moderate", "Severe" };

    /// <summary>The first entry is no choice, and wording no note the way the other two do.</summary>
    public static readonly (string Label, string Text)[] Onsets =
    {
        ("Not selected", ""), ("Sudden", "Sudden onset"), ("Gradual", "Gradual onset"),
    };

    public static readonly string[] Patterns =
        { "Not selected", "Constant", "Intermittent", "Recurrent", "Worsening", "Improving" };

    public static readonly string[] CommonDiagnoses =
    {
        "Viral fever", "Upper respiratory tract infection", "Acute gastroenteritis",
        "Urinary tract infection", "Hypertension", "Type 2 diabetes", "Asthma",
        "Tension headache", "Migraine", "Gastritis", "Musculoskeletal pain", "Allergic rhinitis"
    };

    public static readonly string[] CommonConditions =
    {
        "Anaemia", "Asthma", "Atrial fibrillation", "Benign prostatic hyperplasia", "Bleeding disorder",
        "Cancer", "Chronic kidney disease", "COPD", "Depression", "Eczema", "Epilepsy",
        "Gastro-oesophageal reflux disease", "Glaucoma", "Gout", "Heart failure", "Hepatitis B",
        "Hepatitis C", "HIV", "Hyperlipidaemia", "Hypertension", "Hyperthyroidism", "Hypothyroidism",
        "Irritable bowel syndrome", "Ischaemic heart disease", "Liver cirrhosis", "Migraine",
        "Obesity", "Osteoarthritis", "Osteoporosis", "Peptic ulcer", "Peripheral vascular disease",
        "Psoriasis", "Rheumatoid arthritis", "Stroke", "Tuberculosis", "Type 1 diabetes",
        "Type 2 diabetes", "Urinary tract infection"
    };

    public static readonly string[] CommonMedications =
    {
        "Amlodipine", "Amoxicillin", "Aspirin", "Atorvastatin", "Azithromycin", "Cetirizine",
        "Ciprofloxacin", "Clotrimazole", "Diclofenac", "Doxycycline", "Enalapril", "Fluconazole",
        "Folic acid", "Ibuprofen", "Losartan", "Metformin", "Metronidazole", "Omeprazole",
        "Ondansetron", "Oral rehydration salts", "Paracetamol", "Prednisolone", "Salbutamol",
        "Simvastatin", "Vitamin D"
    };

    public static readonly string[] CommonInstructions =
    {
        "Take after food", "Take before food", "Take with food", "Take with plenty of water",
        "Take at bedtime", "Take only as needed", "Apply to the affected area", "Shake well before use",
        "Complete the full course", "Use as directed"
    };

    /// <summary>
    /// Labels are the singular words SplitDuration returns, and Values are their plurals.
    /// </summary>
    public static readonly (string Label, string Value)[] DurationUnits =
    {
        ("day", "days"), ("week", "weeks"), ("month", "months"), ("year", "years")
    };

    /// <summary>A pill reads as "2 tabs"; a liquid or injection spells its measure out.</summary>
    public static readonly (string Label, string Value)[] DoseUnits =
    {
        ("mg", "mg"), ("ml", "ml"), ("iu", "IU"), ("u", "U"), ("tab", "tabs"), ("cap", "caps")
    };

    public static readonly (string Label, string Value)[] ReproductiveStatuses = ReproductiveStatus.Options;

    /// <summary>
    /// The lab catalogue as group names, each with its tests' labels and units.
    /// </summary>
    public static readonly (string Name, (string Name, string Unit)[] Tests)[] LabGroups = LabCatalogue.Groups
        .Select(group => (group.Label, group.Tests.Select(test => (test.Label, test.Unit)).ToArray()))
        .ToArray();

    /// <summary>
    /// This must hold every word the frequency patterns capture, or the spelled-out lookup in
    /// DosesPerDay throws.
    /// </summary>
    private static readonly Dictionary<string, double> WordNumbers = new()
    {
        ["one"] = 1, ["once"] = 1, ["two"] = 2, ["twice"] = 2, ["three"] = 3,
        ["thrice"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6
    };

    /// <summary>
    /// "monthly" uses the same 30-day month as DurationInDays.
    /// </summary>
    private static readonly Dictionary<string, double> Abbreviations = new()
    {
        ["od"] = 1, ["qd"] = 1, ["bd"] = 2, ["bid"] = 2, ["tds"] = 3, ["tid"] = 3,
        ["qds"] = 4, ["qid"] = 4, ["nocte"] = 1, ["mane"] = 1, ["eod"] = 0.5, ["monthly"] = 1.0 / 30
    };
}
