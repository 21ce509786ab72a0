using System.Text.Json.Nodes;

namespace Ixralio.Core.Safety;

/// <summary>
/// A drug as the print/review UI needs it. FromHistory is true when the drug was added
/// automatically from patient history rather than typed in by staff.
/// </summary>
public sealed record SafetyDrug(string Id, string Name, bool FromHistory)
{
    public string Label => FromHistory ? Name + " (current medication)" : Name;
}

/// <summary>
/// A source the finding came from, with the version date of that source and the way it
/// tagged the finding.
/// </summary>
public sealed record SafetySource(string Name, string Date, string? Note);

/// <summary>
/// Data the review UI needs to resolve a single interaction when the doctor swaps one of the
/// drugs for an alternative.
/// </summary>
public sealed class SafetyPair
{
    public required SafetyDrug A { get; init; }
    public required SafetyDrug B { get; init; }
    public List<string> AlternativesForA { get; set; } = new();
    public List<string> AlternativesForB { get; set; } = new();
}

/// <summary>
/// One finding in the safety report: an interaction, an allergy hit, a patient condition, an
/// age check or a dose flag.
/// </summary>
public sealed class SafetyItem
{
    public required string Key { get; init; }
    /// <summary>critical | pregnancy | moderate | lactation | minor</summary>
    public required string Tone { get; set; }
    /// <summary>report badge ("Major interaction", "Avoid in first trimester", …)</summary>
    public required string Badge { get; set; }
    public required string Title { get; init; }
    /// <summary>"X ↔ Y" when an interaction is identified by its ingredients</summary>
    public string? Subtitle { get; init; }
    /// <summary>mechanism, matched-on text, dosing advice — the grey line</summary>
    public string? Detail { get; set; }
    public SafetyPair? Pair { get; init; }

    public List<string> Effects { get; } = new();
    public List<string> Actions { get; } = new();
    public List<SafetySource> Sources { get; } = new();

    /// <summary>
    /// Raw severity, kept so later sources for the same pair can be compared. It stays empty for
    /// flags and dose warnings.
    /// </summary>
    internal string Severity { get; set; } = "";
    public string Level => SafetyFindings.LevelOf(Tone);
}

public static class SafetyFindings
{
    /// <summary>
    /// A tone missing from this table sorts as 0, after minor.
    /// </summary>
    private static readonly Dictionary<string, int> ToneOrder = new()
    {
        ["critical"] = 5, ["pregnancy"] = 4, ["moderate"] = 3, ["lactation"] = 2, ["minor"] = 1
    };

    private static readonly Dictionary<string, string> StageNames = new()
    {
        [""] = "all trimesters", ["T1"] = "first trimester", ["T2"] = "second trimester", ["T3"] = "third trimester"
    };

    /// <summary>
    /// high | medium | low — the review UI's word for how serious a finding is, derived from
    /// the tone.
    /// </summary>
    public static string LevelOf(string tone) => tone switch
    {
        "critical" or "pregnancy" => "high",
        "moderate" or "lactation" => "medium",
        _ => "low"
    };

    /// <summary>Ordering key for levels, most serious first.</summary>
    public static int LevelRank(string level) => level switch
    {
        "high" => 3,
        "medium" => 2,
        _ => 1
    };

    /// <summary>The most serious level present, or null when there are no items.</summary>
    public static string? Highest(IEnumerable<SafetyItem> items) =>
        items.Select(item => item.Level).OrderByDescending(LevelRank).FirstOrDefault();

    /// <summary>
    /// Build the review-UI findings from a raw safety-check response.
    /// </summary>
    public static List<SafetyItem> Items(JsonObject result)
    {
        var byPair = new Dictionary<string, SafetyItem>();
        var pairList = new List<SafetyItem>();

        // A missing or non-array list yields no findings, and entries that aren't objects are
        // skipped.
        foreach (var raw in (result["warnings"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var drugA = Drug(raw["drugA"]);
            var drugB = Drug(raw["drugB"]);
            var severity = Text(raw["severity"]);
            var source = Text(raw["source"]);
            var effect = Text(raw["mechanism"]);
            var action = Text(raw["action"]);
            var alternativesForA = Names(raw["alternativesForA"]);
            var alternativesForB = Names(raw["alternativesForB"]);
            // The severity is kept lowercased as the note for how this source tagged the finding.
            var origin = new SafetySource(source, Text(raw["sourceVersionDate"]), severity.ToLowerInvariant());

            // Ids are sorted ordinally so a warning for A+B and one for B+A share a key; ids "x2"
            // and "x1" both give "x1|x2".
            var pairKey = string.Join("|", new[] { drugA.Id, drugB.Id }.OrderBy(id => id, StringComparer.Ordinal));
            if (byPair.TryGetValue(pairKey, out var seen))
            {
                // The same pair reached us from more than one source — keep every source line
                // and fold the mechanisms together instead of showing the drug pair twice.
                seen.Sources.Add(origin);
                // Clinic-list mechanisms are collected as effects, with exact duplicates skipped.
                if (effect != "" && IsClinicList(source))
                {
                    if (!seen.Effects.Contains(effect)) seen.Effects.Add(effect);
                }
                else
                {
                    // Only the first non-empty mechanism from a non-clinic source becomes the
                    // detail line. Later ones are dropped.
                    seen.Detail ??= effect == "" ? null : effect;
                }
                if (action != "" && !seen.Actions.Contains(action)) seen.Actions.Add(action);

                if (seen.Pair is { } pair)
                {
                    // A later warning may list the drugs in the opposite order, so its
                    // alternatives are matched to the stored pair by id rather than by position.
                    var sameOrder = pair.A.Id == drugA.Id;
                    pair.AlternativesForA = pair.AlternativesForA.Concat(sameOrder ? alternativesForA : alternativesForB).Distinct().ToList();
                    pair.AlternativesForB = pair.AlternativesForB.Concat(sameOrder ? alternativesForB : alternativesForA).Distinct().ToList();
                }
                // Severity only moves up, never down. A tie keeps the earlier badge, and an
                // unrecognised severity ranks 0, so it never replaces anything.
                if (Rank(severity) > Rank(seen.Severity))
                {
                    seen.Severity = severity;
                    seen.Tone = ToneFor(severity);
                    seen.Badge = Capitalised(severity) + " interaction";
                }
                // Key, title and subtitle stay as the first warning for the pair set them.
                continue;
            }

            var ingredientA = Text(raw["ingredientA"]?["name"]);
            var ingredientB = Text(raw["ingredientB"]?["name"]);
            // The ingredient subtitle is hidden only when both ingredient names match the drug
            // names, ignoring case.
            var identical = ingredientA.Equals(drugA.Name, StringComparison.OrdinalIgnoreCase)
                         && ingredientB.Equals(drugB.Name, StringComparison.OrdinalIgnoreCase);

            var item = new SafetyItem
            {
                Key = Text(raw["warningKey"]) is { Length: > 0 } key ? key : pairKey,
                Severity = severity,
                Tone = ToneFor(severity),
                Badge = Capitalised(severity) + " interaction",
                Title = drugA.Label + " + " + drugB.Label,
                Subtitle = identical ? null : ingredientA + " ↔ " + ingredientB,
                Detail = IsClinicList(source) || effect == "" ? null : effect,
                Pair = new SafetyPair { A = drugA, B = drugB, AlternativesForA = alternativesForA, AlternativesForB = alternativesForB },
            };
            if (IsClinicList(source) && effect != "") item.Effects.Add(effect);
            if (action != "") item.Actions.Add(action);
            item.Sources.Add(origin);

            byPair[pairKey] = item;
            pairList.Add(item);
        }

        // The final sort is stable, so within one tone interactions stay ahead of flags, and flags
        // ahead of dose warnings.
        var items = new List<SafetyItem>(pairList);

        foreach (var raw in (result["safetyFlags"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Any severity other than MINOR, including an empty one, gets the stronger tone and
            // badge.
            var minor = Text(raw["severity"]).Equals("MINOR", StringComparison.OrdinalIgnoreCase);
            var flagType = Text(raw["flagType"]);
            var condition = Text(raw["condition"]);
            var stage = Text(raw["stage"]);
            // Empty parts are dropped, so condition "Asthma" with no stage gives just "Asthma".
            var context = string.Join(" — ", new[] { condition, stage }.Where(part => part != ""));

            // A flagType that isn't PREGNANCY or LACTATION is critical unless minor. Any type not
            // named in the badge switch gets the breastfeeding wording. An unknown stage reads as
            // all trimesters.
            var item = new SafetyItem
            {
                Key = Text(raw["flagKey"]),
                Tone = minor ? "minor" : flagType switch { "PREGNANCY" => "pregnancy", "LACTATION" => "lactation", _ => "critical" },
                Badge = flagType switch
                {
                    "ALLERGY" => (minor ? "Possible allergy" : "Allergy") + ": " + condition,
                    "CONTRAINDICATION" => (minor ? "Minor concern" : "Contraindicated") + ": " + context,
                    "AGE" => (minor ? "Use with caution at this age" : "Avoid at this age") + ": " + condition,
                    "PREGNANCY" => (minor ? "Use with caution" : "Avoid") + " in " + StageNames.GetValueOrDefault(stage, StageNames[""]),
                    _ => minor ? "Use with caution while breastfeeding" : "Avoid while breastfeeding",
                },
                Title = Text(raw["drug"]?["name"]),
                Detail = Text(raw["matchedOn"]) is { Length: > 0 } matched ? matched : null,
            };
            item.Sources.Add(new SafetySource(Text(raw["source"]), Text(raw["sourceVersionDate"]), null));
            items.Add(item);
        }

        foreach (var raw in (result["doseWarnings"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Only a level of exactly "high" is critical. Every other value, including an empty
            // one, is moderate.
            var item = new SafetyItem
            {
                Key = Text(raw["warningKey"]),
                Tone = Text(raw["level"]) == "high" ? "critical" : "moderate",
                Badge = Text(raw["badge"]),
                Title = Text(raw["title"]),
                Detail = Text(raw["detail"]) is { Length: > 0 } detail ? detail : null,
            };
            item.Sources.Add(new SafetySource(Text(raw["source"]), Text(raw["sourceVersionDate"]), null));
            items.Add(item);
        }

        // Most serious first — critical, then pregnancy, moderate, lactation, minor.
        return items.OrderByDescending(item => ToneOrder.GetValueOrDefault(item.Tone)).ToList();
    }

    /// <summary>
    /// Drugs the engine could not match against any source. Returned separately from the
    /// findings above: a drug we did not recognise is not a result about the patient, it is a
    /// result about our coverage.
    /// </summary>
    public static List<(SafetyDrug Drug, string Reason)> Unresolved(JsonObject result)
    {
        var items = result["unresolved"] as JsonArray ?? new JsonArray();
        return items.OfType<JsonObject>().Select(item => (Drug(item), Text(item["reason"]))).ToList();
    }

    private static bool IsClinicList(string source) => source.StartsWith("Clinic list:", StringComparison.Ordinal);

    /// <summary>
    /// Numbers, booleans, null and missing values all read as "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// FromHistory is true only for a JSON boolean true, not for the string "true".
    /// </summary>
    private static SafetyDrug Drug(JsonNode? node) =>
        new(Text(node?["id"]), Text(node?["name"]),
            node?["fromHistory"] is JsonValue flag && flag.TryGetValue<bool>(out var fromHistory) && fromHistory);

    /// <summary>
    /// Non-string and empty entries are dropped.
    /// </summary>
    private static List<string> Names(JsonNode? node) =>
        node is JsonArray array ? array.Select(Text).Where(name => name != "").ToList() : new List<string>();

    private static int Rank(string severity) => severity.ToUpperInvariant() switch
    {
        "MAJOR" => 3, "MODERATE" => 2, "MINOR" => 1, _ => 0
    };

    /// <summary>
    /// Anything other than MAJOR or MODERATE, including empty, maps to minor.
    /// </summary>
    private static string ToneFor(string severity) => severity.ToUpperInvariant() switch
    {
        "MAJOR" => "critical", "MODERATE" => "moderate", _ => "minor"
    };

    /// <summary>
    /// "MAJOR" gives "Major", and an empty severity stays empty.
    /// </summary>
    private static string Capitalised(string severity) =>
        severity.Length == 0 ? severity : char.ToUpperInvariant(severity[0]) + severity[1..].ToLowerInvariant();
}
