using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixralio.Core.Data;

namespace Ixralio.Core.Safety;

/// <summary>
/// Adds up the systemic medicines in one prescription and warns when an ingredient goes
/// over a maximum set against a source. The match is by ingredient, not brand.
/// </summary>
public static class DoseCheck
{
    /// <summary>
    /// This is the source shown on same-ingredient warnings, which have no limit of their own.
    /// </summary>
    public const string IngredientsSource = "Medicine ingredients (RxNorm)";

    /// <summary>Younger than this counts as a child dose.</summary>
    public const int ChildUnderYears = 18;

    /// <summary>
    /// For a child under this weight the per-kilogram maximum is offered beside the flat ones,
    /// and the lesser of them applies.
    /// </summary>
    public const double ChildByWeightUnderKg = 40.0;

    /// <summary>Routes that do not act on the whole body.</summary>
    private static readonly HashSet<string> LocalRoutes =
        new() { "TOPICAL", "BY_EYE", "BY_EAR", "INHALATION" };

    private static readonly HashSet<string> TotalRoutes = new() { "BY_MOUTH", "RECTAL" };

    /// <summary>Local forms read off the name where no route is recorded.</summary>
    private static readonly Regex LocalForm = new(
        @"\b(?:cream|ointment|gel|lotion|eye ?drops?|ear ?drops?|eye ?ointment|nasal ?sprays?|" +
        @"nasal ?drops?|inhalers?|nebuli[sz]ers?|shampoo|mouthwash|gargle|pessar(?:y|ies)|vaginal)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A number as written: a decimal, a fraction symbol or a written half, quarter or three quarters.</summary>
    private const string Number = @"([0-9]+(?:\.[0-9]+)?|\.[0-9]+|[0-9]* ?[½¼¾]|[0-9]+ (?:1/2|1/4|3/4)|1/2|1/4|3/4)";

    /// <summary>A mass unit, written out or abbreviated.</summary>
    private const string MassUnit = @"(mg|milligrams?|mcg|ug|micrograms?|g|gm|grams?)";

    private static readonly Regex MassDose =
        new("^" + Number + " ?" + MassUnit + "$", RegexOptions.Compiled);

    private static readonly Regex CountDose =
        new("^" + Number + " ?(?:tablets?|tabs?|caps?|capsules?)$", RegexOptions.Compiled);

    private static readonly Regex VolumeDose =
        new("^" + Number + " ?(ml|mls|millilitres?|milliliters?|tsp|teaspoons?)$", RegexOptions.Compiled);

    /// <summary>A tablet's strength out of the name, where it is there (PARACETAMOL 500MG TABLET).</summary>
    private static readonly Regex NameMass =
        new(@"([0-9]+(?:\.[0-9]+)?) ?(mg|mcg|ug|g)\b", RegexOptions.Compiled);

    /// <summary>A liquid's dose per amount out of the name (AMOXICILLIN 250MG/5ML SUSPENSION).</summary>
    private static readonly Regex NameConcentration =
        new(@"([0-9]+(?:\.[0-9]+)?) ?(mg|mcg|ug|g) ?(?:/|per|in) ?([0-9]+(?:\.[0-9]+)?)? ?ml\b",
            RegexOptions.Compiled);

    private static readonly Regex TimesADay =
        new(@"^([0-9]{1,2}) ?(?:x|times?)(?: a| per)? ?(?:day|daily)$", RegexOptions.Compiled);

    /// <summary>What a dose is given in.</summary>
    private enum DoseKind { Mass, Count, Volume }

    private static string Clean(string text)
    {
        // Both the micro sign and the Greek mu are rewritten. Without this, "5µg" would match no
        // mass unit.
        var lower = Regex.Replace(text.ToLowerInvariant(), "[µμ]g", "mcg");
        // Trailing punctuation is dropped so that "500mg." still matches the anchored patterns.
        return Regex.Replace(Regex.Replace(lower, @"\s+", " ").Trim(), "[.,;:]+$", "");
    }

    private static double Parse(string digits)
        => double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>A number, a fraction or a whole number with a fraction; null when it is none of these.</summary>
    private static double? Amount(string text)
    {
        static double Fraction(string symbol)
            => symbol is "½" or "1/2" ? 0.5 : symbol is "¼" or "1/4" ? 0.25 : 0.75;

        var t = text.Trim();

        var symbol = Regex.Match(t, "^([0-9]*) ?([½¼¾])$");
        if (symbol.Success)
            return (symbol.Groups[1].Value == "" ? 0 : Parse(symbol.Groups[1].Value)) + Fraction(symbol.Groups[2].Value);

        var written = Regex.Match(t, "^([0-9]+) (1/2|1/4|3/4)$");
        if (written.Success)
            return Parse(written.Groups[1].Value) + Fraction(written.Groups[2].Value);

        if (t is "1/2" or "1/4" or "3/4")
            return Fraction(t);

        if (Regex.IsMatch(t, @"^(?:[0-9]+(?:\.[0-9]+)?|\.[0-9]+)$"))
            return Parse(t);

        return null;
    }

    private static double ToMg(double value, string unit)
    {
        // Micro units are tested before 'g', and "mg" or "milligrams" fall through unchanged. 250
        // mcg is 0.25 mg, and 1 g is 1000 mg.
        if (unit.StartsWith("mc", StringComparison.Ordinal) || unit.StartsWith('u') ||
            unit.StartsWith("micro", StringComparison.Ordinal))
            return value / 1000;

        return unit.StartsWith('g') ? value * 1000 : value;
    }

    public static double? DailyMg(string name, string dosage, string frequency, string strength = "")
    {
        var daily = DailyDose(name, dosage, frequency, strength);
        return daily is null ? null : daily.Value.Mg;
    }

    /// <summary>
    /// The amount of one dose as typed: a mass in milligrams, a count of tablets or capsules,
    /// or a volume in millilitres (a teaspoon is five). Null for anything else.
    /// </summary>
    private static (DoseKind Kind, double Amount)? ReadDoseAmount(string dosage)
    {
        var d = Clean(dosage);

        var mass = MassDose.Match(d);
        if (mass.Success && Amount(mass.Groups[1].Value) is { } a)
            return (DoseKind.Mass, ToMg(a, mass.Groups[2].Value));

        var count = CountDose.Match(d);
        if (count.Success && Amount(count.Groups[1].Value) is { } n)
            return (DoseKind.Count, n);

        var volume = VolumeDose.Match(d);
        if (volume.Success && Amount(volume.Groups[1].Value) is { } v)
            return (DoseKind.Volume, volume.Groups[2].Value.StartsWith('t') ? v * 5 : v);

        return null;
    }

    /// <summary>What a tablet holds, or null when the name does not say one strength.</summary>
    private static double? TabletStrengthMg(string name)
    {
        var n = Clean(name);
        // A '/' or '+' marks a concentration or a combination, and neither gives one tablet
        // strength.
        if (n.Contains('/') || n.Contains('+'))
            return null;

        var masses = NameMass.Matches(n);
        return masses.Count == 1 ? ToMg(Parse(masses[0].Groups[1].Value), masses[0].Groups[2].Value) : null;
    }

    /// <summary>What a millilitre of it is, over the amount the strength is stated against.</summary>
    private static double? MgPerMl(string name)
    {
        var n = Clean(name);
        // The name needs exactly one mass. "250mg/5ml" gives 250 / 5 = 50 mg per ml, and "mg/ml"
        // with no amount counts as per 1 ml.
        if (n.Contains('+') || NameMass.Matches(n).Count != 1)
            return null;

        var strengths = NameConcentration.Matches(n);
        if (strengths.Count != 1)
            return null;

        var per = strengths[0].Groups[3].Success ? Parse(strengths[0].Groups[3].Value) : 1;
        // A stated amount of 0 ml gives null rather than a division by zero.
        return per > 0 ? ToMg(Parse(strengths[0].Groups[1].Value), strengths[0].Groups[2].Value) / per : null;
    }

    /// <summary>
    /// Once, twice, three or four times, or every N hours.
    /// Anything else is not read rather than guessed.
    /// </summary>
    private static int? TimesPerDay(string key, int? hours) => key switch
    {
        "now" or "once" or "morning" or "monthly" or "night" or "otherDay" or "weekly" => 1,
        "twice" => 2,
        "three" => 3,
        "four" => 4,
        "everyHours" => hours >= 24 ? 1 : (int)Math.Ceiling(24d / hours!.Value),
        _ => null,
    };

    private static int? MoreTimesPerDay(string frequency)
    {
        // Every dot is removed before matching, not only a trailing one.
        var d = Clean(frequency).Replace(".", "");

        var times = TimesADay.Match(d);
        if (times.Success)
        {
            var n = int.Parse(times.Groups[1].Value, CultureInfo.InvariantCulture);
            // Two digits can match, but only 1 to 24 times a day is accepted.
            return n is >= 1 and <= 24 ? n : null;
        }

        var words = Regex.Match(d, @"^(five|six) times (?:a day|daily)$");
        return words.Success ? words.Groups[1].Value == "five" ? 5 : 6 : null;
    }

    /// <summary>
    /// What one of these lines is going to be given in a day, in milligrams, read off what
    /// was typed. Null when the amount cannot be read, and not counting it is not the same
    /// as zero.
    /// </summary>
    private static (double Mg, string? At)? DailyDose(string name, string dosage, string frequency, string strength)
    {
        // An unreadable dose leaves the line out of totals. It is never counted as zero.
        if (ReadDoseAmount(dosage) is not { } dose)
            return null;

        var parsed = Directions.ReadFrequency(frequency);
        var each = parsed?.Amounts;

        double? daily;
        if (each is not null)
        {
            var amounts = each.Select(Amount).ToList();
            if (amounts.Any(value => value is null))
                return null;

            var portions = amounts.Select(value => value!.Value).ToList();
            // Worked numbers for the portions: 500 mg with portions 1 and ½ gives 750 mg. 2
            // tablets given whole three times gives 6. Portions of 1 and ½ of a tablet give 1.5,
            // and the typed count is not used. A volume split into part portions cannot be read.
            var wholeTablet = portions.All(value => value == 1);

            // A mass is scaled by each portion; a count or volume given whole each time is
            // multiplied by the number of times.
            daily = dose.Kind switch
            {
                DoseKind.Mass => dose.Amount * portions.Sum(),
                DoseKind.Count when wholeTablet => dose.Amount * portions.Count,
                DoseKind.Count => portions.Sum(),
                _ when wholeTablet => dose.Amount * portions.Count,
                _ => null,
            };

            if (daily is null)
                return null;
        }
        else
        {
            // When the directions cannot be read, the raw text is tried against the plainer "N
            // times a day" forms.
            var perDay = parsed is { } read ? TimesPerDay(read.Key, read.Hours) : MoreTimesPerDay(frequency);
            if (perDay is null)
                return null;

            // 500 mg four times a day gives 2000 mg.
            daily = dose.Amount * perDay.Value;
        }

        // Tablets, capsules and millilitres are turned into milligrams by the strength read
        // off the name, or else off the strength given beside it.
        if (dose.Kind == DoseKind.Mass)
            return (daily.Value, null);

        var given = strength.Trim();
        var perUnit = dose.Kind == DoseKind.Count ? TabletStrengthMg(name) : MgPerMl(name);

        // Strength read off the name wins over the typed strength. Only the typed one is returned
        // as At, so the warning can show what strength it assumed.
        if (perUnit is not null)
            return (daily.Value * perUnit.Value, null);
        if (given != "" && (dose.Kind == DoseKind.Count ? TabletStrengthMg(given) : MgPerMl(given)) is { } stated)
            return (daily.Value * stated, given);

        return null;
    }

    private static string Round(double value, int places)
    {
        var factor = Math.Pow(10, places);
        // This rounds halves up, unlike Math.Round's default of rounding to even. 0.125 at two
        // places is 0.13, not 0.12.
        return (Math.Floor(value * factor + 0.5) / factor).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 1000 mg and over is shown in grams: 2500 becomes "2.5 g".
    /// </summary>
    public static string MassText(double mg) => mg >= 1000 ? Round(mg / 1000, 2) + " g" : Round(mg, 2) + " mg";

    private static bool IsSystemic(DoseLine line)
        => line.Route != "" && line.Route != "OTHER" ? !LocalRoutes.Contains(line.Route) : !LocalForm.IsMatch(line.Name);

    /// <summary>
    /// A recorded route other than OTHER decides, as in IsSystemic. Any route outside these two
    /// still counts as systemic for the duplicate checks but is not added into a total.
    /// </summary>
    private static bool CountsInTotal(DoseLine line)
        => line.Route != "" && line.Route != "OTHER" ? TotalRoutes.Contains(line.Route) : !LocalForm.IsMatch(line.Name);

    private static string Label(DoseLine line) => line.FromHistory ? line.Name + " (current medication)" : line.Name;

    private static JsonObject DrugRef(DoseLine line)
    {
        var drug = new JsonObject { ["id"] = line.Id, ["name"] = line.Name };
        if (line.FromHistory)
            drug["fromHistory"] = true;
        return drug;
    }

    /// <summary>Over the maximum, against rounding.</summary>
    private static bool Over(double total, double ceiling) => total > ceiling + Math.Max(1e-6, ceiling * 1e-9);

    /// <summary>
    /// The lesser of what the age and, for a child, the weight allow. An adult-only limit
    /// that does not apply to this patient yields null rather than a warning.
    /// </summary>
    private static (double Mg, string Detail)? CeilingFor(DoseLimit limit, int? ageYears, double? weightKg)
    {
        // An unknown age is treated as an adult.
        if (ageYears is null || ageYears >= ChildUnderYears)
        {
            if (limit.AdultMaxDailyMg is not { } adult)
                return null;
            return (adult, "The most for an adult is " + MassText(adult) + " a day.");
        }

        var options = new List<(double Mg, string Detail)>();

        // 15 mg/kg a day at 20 kg gives 300 mg. At 40 kg or over the weight is not used.
        if (limit.ChildMgPerKgDaily is { } perKg && weightKg is { } kg && kg > 0 && kg < ChildByWeightUnderKg)
        {
            var mg = perKg * kg;
            options.Add((mg, $"The most for a child is {Round(perKg, 2)} mg/kg a day, " + MassText(mg) + " at " + Round(kg, 1) + " kg."));
        }

        if (limit.ChildMaxDailyMg is { } flat)
            options.Add((flat, "The most for a child is " + MassText(flat) + " a day."));

        // The adult maximum caps a child's limit too. Of all the options the lowest applies, and
        // with none the result is null and there is no warning.
        if (limit.AdultMaxDailyMg is { } cap)
            options.Add((cap, "The most a day, even for an adult, is " + MassText(cap) + "."));

        (double Mg, string Detail)? lowest = null;
        // A strict less-than keeps the first option on a tie, so the per-kilogram wording wins a
        // tie.
        foreach (var option in options)
            if (lowest is null || option.Mg < lowest.Value.Mg)
                lowest = option;
        return lowest;
    }

    /// <summary>
    /// Checks one medication list. The first check adds up each ingredient's daily amount
    /// against its maximum. The second finds the same ingredient in more than one medicine,
    /// and the third more than one medicine of the same class.
    /// </summary>
    public static List<JsonObject> FindWarnings(
        IReadOnlyList<DoseLine> lines,
        IEnumerable<DoseLimit> limitList,
        int? ageYears,
        double? weightKg)
    {
        // The first limit for each Rxcui wins, and later duplicates are ignored.
        var limits = new Dictionary<string, DoseLimit>();
        foreach (var entry in limitList)
            limits.TryAdd(entry.Rxcui, entry);

        var systemic = lines.Where(IsSystemic).ToList();
        var child = ageYears is { } years && years < ChildUnderYears;
        var warnings = new List<JsonObject>();

        // Over the maximum for an ingredient, across every systemic line carrying it.
        var ingredients = new List<SafetyData.Ingredient>();
        // Ingredients are kept once each, in list order, which sets the order of the warnings.
        foreach (var line in systemic)
            foreach (var ingredient in line.Ingredients)
                if (!ingredients.Any(known => known.Rxcui == ingredient.Rxcui))
                    ingredients.Add(ingredient);

        foreach (var ingredient in ingredients)
        {
            if (!limits.TryGetValue(ingredient.Rxcui, out var limit))
                continue;

            // Only single-ingredient lines are added into the total.
            var carrying = systemic
                .Where(line => line.Ingredients.Any(known => known.Rxcui == ingredient.Rxcui))
                .Where(line => line.Ingredients.Count == 1 && CountsInTotal(line))
                .Select(line => (Line: line, Daily: DailyDose(line.Name, line.Dosage, line.Frequency, line.Strength)))
                .Where(entry => entry.Daily is not null)
                .Select(entry => (entry.Line, entry.Daily!.Value.Mg, At: entry.Daily!.Value.At is { } given ? " at " + given : ""))
                .ToList();

            // Lines from history alone never raise a warning; at least one line on this list must
            // be involved. An empty list is skipped here too.
            if (!carrying.Any(entry => !entry.Line.FromHistory))
                continue;

            if (CeilingFor(limit, ageYears, weightKg) is not { } ceiling)
                continue;

            var total = carrying.Sum(entry => entry.Mg);
            if (!Over(total, ceiling.Mg))
                continue;

            string per;
            // The per-kilogram figure is shown for any child with a weight, even at 40 kg or over.
            if (child && weightKg is { } kg && kg > 0)
                per = ", " + Round(total / kg, 1) + " mg/kg at " + Round(kg, 1) + " kg";
            else
                per = "";

            var parts = carrying.Select(entry => Label(entry.Line) + " " + MassText(entry.Mg) + entry.At).ToList();

            // A single line needs no breakdown.
            var totalText = carrying.Count != 1
                ? MassText(total) + " a day in all (" + string.Join(", ", parts) + ")" + per + "."
                : MassText(total) + " a day" + carrying[0].At + per + ".";

            warnings.Add(new JsonObject
            {
                ["warningKey"] = "dose:max:" + ingredient.Rxcui,
                ["kind"] = "OVER_MAX",
                ["level"] = "high",
                ["badge"] = "Over the daily maximum",
                ["title"] = string.Join(" + ", carrying.Select(entry => Label(entry.Line))),
                ["detail"] = string.Join(" ", new[] { totalText, ceiling.Detail, limit.Note.Trim() }.Where(part => part != "")),
                ["drugs"] = new JsonArray(carrying.Select(entry => (JsonNode)DrugRef(entry.Line)).ToArray()),
                ["source"] = limit.Source,
                ["sourceVersionDate"] = limit.SourceVersionDate,
            });
        }

        // The same ingredient on two or more different medicines.
        var sameDrug = new List<JsonObject>();
        var reported = new HashSet<string>();
        foreach (var ingredient in ingredients)
        {
            var carrying = SystemicCarrying(ingredient.Rxcui);
            // All systemic lines count here, combination medicines included.
            if (carrying.Count < 2 || carrying.Count(line => !line.FromHistory) == 0)
                continue;

            var key = string.Join(":", carrying.Select(line => line.Id).Order(StringComparer.Ordinal));
            // The key is the sorted line ids. Two combination medicines sharing several
            // ingredients give one warning, not one per shared ingredient.
            if (!reported.Add(key))
                continue;

            sameDrug.Add(new JsonObject
            {
                ["warningKey"] = "dose:same:" + ingredient.Rxcui + ":" + key,
                ["kind"] = "SAME_INGREDIENT",
                ["level"] = carrying.Count(line => !line.FromHistory) >= 2 ? "high" : "medium",
                ["badge"] = carrying.Count == 2 ? "Same medicine twice" : "Same medicine " + carrying.Count + " times",
                ["title"] = string.Join(" + ", carrying.Select(Label)),
                ["detail"] = (carrying.Count == 2 ? "Both" : "All " + carrying.Count)
                             + " contain " + Ingredient(ingredient) + ". Check this is not a double dose.",
                ["drugs"] = new JsonArray(carrying.Select(line => (JsonNode)DrugRef(line)).ToArray()),
                ["source"] = IngredientsSource,
                ["sourceVersionDate"] = "",
            });
        }

        // Different medicines of the same drug class.
        var sameClass = new List<(string Key, string Class, DoseLimit Limit, List<DoseLine> Lines, HashSet<string> Rxcuis)>();
        foreach (var line in systemic)
            foreach (var ingredient in line.Ingredients)
            {
                if (!limits.TryGetValue(ingredient.Rxcui, out var limit))
                    continue;
                var drugClass = limit.DrugClass.Trim();
                if (drugClass is null or { Length: 0 })
                    continue;
                // Classes are compared case-insensitively. The first spelling and limit seen are
                // kept for the text and the source.
                var key = drugClass.ToLowerInvariant();

                var at = sameClass.FindIndex(group => group.Key == key);
                if (at < 0)
                {
                    sameClass.Add((key, drugClass, limit, new List<DoseLine>(), new HashSet<string>()));
                    at = sameClass.Count - 1;
                }
                var entry = sameClass[at];
                // A line joins a group once, even when two of its ingredients share the class.
                if (!entry.Lines.Contains(line))
                    entry.Lines.Add(line);
                entry.Rxcuis.Add(ingredient.Rxcui);
            }

        var same = new List<JsonObject>();
        foreach (var entry in sameClass)
        {
            // Two lines sharing one ingredient and nothing else are left to the same-ingredient
            // check, so a class group needs two different ingredients as well as two lines.
            if (entry.Lines.Count < 2 || entry.Rxcuis.Count < 2)
                continue;
            if (entry.Lines.All(line => line.FromHistory))
                continue;

            var count = entry.Lines.Count;
            same.Add(new JsonObject
            {
                ["warningKey"] = "dose:class:" + entry.Key + ":" + string.Join(":", entry.Lines.Select(line => line.Id).Order(StringComparer.Ordinal)),
                ["kind"] = "SAME_CLASS",
                ["level"] = "medium",
                ["badge"] = count == 2 ? "Same class twice: " + entry.Class : "Same class " + count + " times: " + entry.Class,
                ["title"] = string.Join(" + ", entry.Lines.Select(Label)),
                ["detail"] = (count == 2 ? "Both" : "All " + count) + " are in the same class (" + entry.Class + "). "
                             + "Check " + (count == 2 ? "both" : "all") + " are needed.",
                ["drugs"] = new JsonArray(entry.Lines.Select(line => (JsonNode)DrugRef(line)).ToArray()),
                ["source"] = entry.Limit.Source,
                ["sourceVersionDate"] = entry.Limit.SourceVersionDate,
            });
        }

        // The order is over-maximum warnings, then same ingredient, then same class.
        return warnings.Concat(sameDrug).Concat(same).ToList();

        List<DoseLine> SystemicCarrying(string rxcui)
            => systemic.Where(line => line.Ingredients.Any(ingredient => ingredient.Rxcui == rxcui)).ToList();

        string Ingredient(SafetyData.Ingredient ingredient)
            => (limits.TryGetValue(ingredient.Rxcui, out var limit) ? limit.Name : ingredient.Name).ToLowerInvariant();
    }

    /// <summary>A weight in kilograms as typed, or null when it is not one.</summary>
    public static double? ReadWeightKg(string value)
    {
        var match = Regex.Match(value ?? "", @"^\s*([0-9]+(?:\.[0-9]+)?)\s*(?:kg|kgs)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            return null;

        var kg = Parse(match.Groups[1].Value);
        // Accepted only above 0 and below 400 kg.
        return kg > 0 && kg < 400 ? kg : null;
    }

    /// <summary>Whole years from a birth date to a day, or null when unknown or in the future.</summary>
    public static int? AgeInYears(DateTime? born, DateTime on)
    {
        if (born is not { } birth)
            return null;

        var years = on.Year - birth.Year;
        // The year is not counted until the birthday is reached. Someone born on 29 February is a
        // year older only from 1 March in a non-leap year.
        if (on.Month < birth.Month || (on.Month == birth.Month && on.Day < birth.Day))
            years--;

        // A birth after `on` gives null.
        return years < 0 ? null : years;
    }
}
