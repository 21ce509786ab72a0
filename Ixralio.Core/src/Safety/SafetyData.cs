using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Safety;

// The offline drug-safety ruleset: catalogued interaction pairs and safety rules keyed by
// ingredient, dose limits, and the resolution of medication names to ingredients, parsed
// from a ruleset JSON document.
public sealed class SafetyData
{
    public sealed record InteractionPair(
        string IngredientRxcui, string InteractsWithRxcui,
        string Severity, string? Mechanism, string? Alternatives, string? Action,
        string Source, string SourceVersionDate);

    // One ingredient's safety rule. Fields absent from the ruleset parse as empty strings.
    public sealed record SafetyRule(
        string RuleType, string Condition, string Stage, string Severity,
        string AgeFrom, string AgeTo,
        string LabKey, string LabMin, string LabMax,
        string IngredientRxcui, string Source, string SourceVersionDate);

    // A medication record's ingredient reference: an RxCUI, or a "name:"-prefixed key for a free-text entry.
    public sealed record Ingredient(string Rxcui, string Name);

    // How a medication name resolved: whether it matched, the reason when it did not, and its ingredients.
    public sealed record NameResult(
        bool                        Matched,
        string?                     Reason,
        IReadOnlyList<Ingredient>   Ingredients);

    private Dictionary<string, List<InteractionPair>>? pairsByOther;
    private Dictionary<string, string>? ingredientNames;

    public string Version { get; }
    public IReadOnlyDictionary<string, List<InteractionPair>> PairsByIngredient { get; }
    public IReadOnlyDictionary<string, List<SafetyRule>> RulesByIngredient { get; }
    public IReadOnlyDictionary<string, NameResult> Names { get; }
    // The life stages each condition's contraindication rules carry, keyed by lower-cased
    // condition; rules without a stage are not included.
    public IReadOnlyDictionary<string, HashSet<string>> KnownStages { get; }
    // Every source that backs a loaded fact, with the newest version date found for it.
    public IReadOnlyList<(string Source, string Version)> InteractionSources { get; }
    public IReadOnlyList<(string Source, string RuleType, string Version)> RuleSources { get; }
    public IReadOnlyDictionary<string, DoseLimit> DoseLimits { get; }
    public IReadOnlyList<(string Source, string Version)> DoseSources { get; }

    private SafetyData(
        string version,
        List<InteractionPair> pairs,
        List<SafetyRule> rules,
        List<DoseLimit> doses,
        Dictionary<string, NameResult> names)
    {
        Version = version;
        var byRxcui = new Dictionary<string, DoseLimit>();
        // Only the first limit listed for an ingredient is kept; later duplicates are ignored.
        foreach (DoseLimit limit in doses) byRxcui.TryAdd(limit.Rxcui, limit);
        DoseLimits = byRxcui;
        // The newest date is the greatest string, which holds only for year-first dates that sort
        // as text.
        DoseSources = doses.GroupBy(d => d.Source)
            .Select(g => (g.Key, g.Max(d => d.SourceVersionDate))).ToList();
        PairsByIngredient = pairs.GroupBy(p => p.IngredientRxcui)
            .ToDictionary(g => g.Key, g => g.ToList());
        RulesByIngredient = rules.GroupBy(r => r.IngredientRxcui)
            .ToDictionary(g => g.Key, g => g.ToList());
        Names = names;
        var stagesByCondition = new Dictionary<string, HashSet<string>>();
        // Stage parses as "" when absent, so stageless rules are skipped here.
        foreach (SafetyRule r in rules.Where(r => r.RuleType == "CONTRAINDICATION" && r.Stage != ""))
        {
            string key = r.Condition.ToLowerInvariant();
            if (!stagesByCondition.TryGetValue(key, out HashSet<string>? stages))
                stagesByCondition[key] = stages = new HashSet<string>();
            stages.Add(r.Stage.ToLowerInvariant());
        }
        KnownStages = stagesByCondition;
        InteractionSources = pairs.GroupBy(p => p.Source)
            .Select(g => (g.Key, g.Max(p => p.SourceVersionDate))).ToList();
        RuleSources = rules.GroupBy(r => (r.Source, r.RuleType))
            .Select(g => (g.Key.Source, g.Key.RuleType, g.Max(r => r.SourceVersionDate))).ToList();
    }

    // Parses a ruleset JSON document into a ruleset.
    public static SafetyData Parse(string json)
    {
        // "pairs", "rules" and "names" are required and parsing throws without them. "doses" may
        // be absent.
        JsonObject root = JsonNode.Parse(json)!.AsObject();
        List<InteractionPair> pairs = root["pairs"]!.AsArray().Select(node => new InteractionPair(
            Text(node!["ingredientRxcui"]), Text(node["interactsWithRxcui"]),
            Text(node["severity"]), TextOrNull(node["mechanism"]), TextOrNull(node["alternatives"]),
            TextOrNull(node["action"]), Text(node["source"]), Text(node["sourceVersionDate"]))).ToList();
        List<SafetyRule> rules = root["rules"]!.AsArray().Select(node => new SafetyRule(
            Text(node!["ruleType"]), Text(node["condition"]), Text(node["stage"]),
            Text(node["severity"]), Text(node["ageFrom"]), Text(node["ageTo"]),
            Text(node["labKey"]), Text(node["labMin"]), Text(node["labMax"]),
            Text(node["ingredientRxcui"]), Text(node["source"]), Text(node["sourceVersionDate"]))).ToList();
        List<DoseLimit> doses = (root["doses"] as JsonArray ?? new JsonArray()).Select(node => new DoseLimit(
            Text(node!["ingredientRxcui"]), Text(node["drugName"]), Text(node["drugClass"]),
            NumberOrNull(node["adultMaxDailyMg"]), NumberOrNull(node["childMgPerKgDaily"]), NumberOrNull(node["childMaxDailyMg"]),
            Text(node["note"]), Text(node["source"]), Text(node["sourceVersionDate"]))).ToList();
        var names = new Dictionary<string, NameResult>();
        foreach (JsonNode? name in root["names"]!.AsArray())
        {
            List<Ingredient> ingredients = (name!["ingredients"] as JsonArray ?? new JsonArray()).Select(i =>
                new Ingredient(Text(i!["rxcui"]), Text(i["name"]))).ToList();
            // A repeated key keeps the last record. "matched" counts only when it is the JSON
            // literal true.
            names[Text(name["key"])] = new NameResult(
                name["matched"]?.GetValue<bool>() == true, TextOrNull(name["reason"]), ingredients);
        }
        return new SafetyData(Text(root["version"]), pairs, rules, doses, names);
    }

    // The ingredients this medication interacts with, from either side of each catalogued pair,
    // deduplicated by display name keeping the strongest severity, strongest first.
    // Null when the medication is neither matched nor listed by name — nothing to check.
    public List<(string With, string Severity)>? InteractsWith(string medicine)
    {
        Ingredient listed = ListNameIngredient(medicine);
        NameResult? record = Names.GetValueOrDefault(NameKey(medicine));
        List<Ingredient>? ingredients;
        // Only a name record with a true "matched" uses its catalogue ingredients. A name with no
        // record at all yields null, even when its name key is catalogued.
        if (record?.Matched == true) ingredients = record.Ingredients.ToList();
        // An unmatched name is still checked under its name key when the catalogue lists it.
        else if (record != null && IsListedByName(listed.Rxcui)) ingredients = [listed];
        else ingredients = null;
        if (ingredients is null) return null;
        // Both caches are built once, on the first call, from data that never changes afterwards.
        // The reverse index lets a pair count from either side, whichever ingredient it is filed
        // under.
        pairsByOther ??= PairsByIngredient.Values.SelectMany(list => list)
            .GroupBy(pair => pair.InteractsWithRxcui)
            .ToDictionary(group => group.Key, group => group.ToList());
        if (ingredientNames is null)
        {
            ingredientNames = new Dictionary<string, string>();
            // When several name records share an ingredient, the last one read sets its name.
            foreach (Ingredient known in Names.Values.SelectMany(result => result.Ingredients))
                ingredientNames[known.Rxcui] = known.Name;
        }
        HashSet<string> own = ingredients.Select(ingredient => ingredient.Rxcui).ToHashSet();
        // Names are compared ignoring case, so the same ingredient named in different casing from
        // two pairs merges into one entry.
        var bestByName = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (string rxcui in own)
        {
            foreach (var (against, severity) in (PairsByIngredient.GetValueOrDefault(rxcui) ?? [])
                .Select(pair => (pair.InteractsWithRxcui, pair.Severity))
                .Concat((pairsByOther.GetValueOrDefault(rxcui) ?? [])
                .Select(pair => (pair.IngredientRxcui, pair.Severity))))
            {
                if (own.Contains(against)) continue; // an ingredient of this very medication
                string? name = displayName(against);
                // A partner with no catalogue name that is not a "name:" key cannot be shown, so
                // it is dropped.
                if (name is null) continue;
                string display = char.ToUpperInvariant(name[0]) + name[1..];
                // The comparison is strict, so on a severity tie the first pair seen keeps the
                // entry.
                if (!bestByName.TryGetValue(display, out (string, string) held) || severityRank(severity) > severityRank(held.Item2))
                    bestByName[display] = (display, severity);
            }
        }
        return bestByName.Values.OrderByDescending(entry => severityRank(entry.Item2))
            .ThenBy(entry => entry.Item1, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string NameKey(string name) => name.Trim().ToLowerInvariant();
    /// <summary>
    /// Example: "  Aspirin " gives key "name:aspirin" and name "Aspirin".
    /// </summary>
    public static Ingredient ListNameIngredient(string name) => new("name:" + NameKey(name), name.Trim());

    // Whether the catalogue records any pair, rule or dose limit for this ingredient.
    public bool IsListedByName(string rxcui) =>
        PairsByIngredient.ContainsKey(rxcui) || RulesByIngredient.ContainsKey(rxcui) || DoseLimits.ContainsKey(rxcui);

    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Absent, null and non-string values all read as "", so a numeric field loses its value here.
    /// </summary>
    internal static string Text(JsonNode? node) => (node as JsonValue)?.TryGetValue<string>(out string? v) == true ? v : "";
    internal static string? TextOrNull(JsonNode? node) => (node as JsonValue)?.TryGetValue<string>(out string? v) == true ? v : null;
    /// <summary>
    /// A number written as a JSON string reads as null.
    /// </summary>
    internal static double? NumberOrNull(JsonNode? node) => (node as JsonValue)?.TryGetValue<double>(out double v) == true ? v : null;

    /// <summary>
    /// Rules are tested in order by substring, so the first match wins: "Moderate-to-severe" ranks
    /// 3 because "severe" is checked before "moderate", "Contraindicated" ranks 4, and any
    /// unrecognised or empty severity ranks 1.
    /// </summary>
    internal static int severityRank(string severity) =>
        severity.ToLowerInvariant() switch
        {
            var s when s.Contains("contra") => 4,
            var s when s.Contains("major") || s.Contains("high") || s.Contains("severe") => 3,
            var s when s.Contains("moderate") || s.Contains("medium") => 2,
            _ => 1
        };

    // An ingredient's display name: its catalogue wording, else the name a "name:" key carries.
    private string? displayName(string rxcui)
    {
        // A blank catalogue name falls back to the "name:" form.
        if (ingredientNames!.TryGetValue(rxcui, out string? known) && known.Trim() != "") return known.Trim();
        // A "name:" key carries the lower-cased name, e.g. "name:aspirin" gives "aspirin", which
        // the caller capitalises to "Aspirin".
        return rxcui.StartsWith("name:", StringComparison.Ordinal) ? rxcui["name:".Length..] : null;
    }
}
