/*
 * Ranks candidate replacements for one medication by swapping each into the list and reading the
 * JSON report that `SafetyCheck.Run` returns. A candidate that shares an ingredient code with
 * another medication is marked avoid without running the check. A candidate the report lists as
 * unresolved is marked unchecked. Otherwise, interaction warnings and safety flags that involve
 * the replaced id become reasons. Results are sorted by status rank and keep their input order
 * within a rank.
 */
using System.Text.Json.Nodes;

namespace Ixralio.Core.Safety;

/// <summary>One scored substitute. Reasons is empty only when clear.</summary>
public sealed record AlternativeResult(string Name, string Status, IReadOnlyList<string> Reasons);

/// <summary>
/// Scores candidate replacements for a single drug in the draft: slots each in
/// and runs the normal check. Ranking is clear, caution, unchecked, avoid.
/// </summary>
public static class SafetyAlternatives
{
    /// <summary>
    /// Every status that `Score` returns must be a key here, or the `OrderBy` lookup throws.
    /// </summary>
    private static readonly Dictionary<string, int> Order = new()
    {
        ["clear"] = 0, ["caution"] = 1, ["unchecked"] = 2, ["avoid"] = 3,
    };

    public static List<AlternativeResult> Check(
        SafetyData data,
        IReadOnlyList<SafetyCheck.Medication> medications,
        string replaceId,
        IReadOnlyList<string> candidates,
        SafetyPatient patient)
    {
        var check = new SafetyCheck(data);
        // Leaving out the drug being replaced stops a candidate from counting as a duplicate of
        // the drug it replaces.
        var others = medications.Where(medication => medication.Id != replaceId).ToList();

        // A matched name gives its ingredient `Rxcui` set. An unmatched name falls back to its
        // trimmed lowercase text, so two unmatched names collide only when their spellings are the
        // same.
        HashSet<string> Codes(string name)
        {
            return data.Names.TryGetValue(SafetyData.NameKey(name), out var hit) && hit.Matched
                ? hit.Ingredients.Select(ingredient => ingredient.Rxcui).ToHashSet()
                : [name.Trim().ToLowerInvariant()];
        }

        AlternativeResult Score(string name)
        {
            var mine = Codes(name);
            var duplicate = others.FirstOrDefault(other => Codes(other.Name).Overlaps(mine));
            if (duplicate is not null)
            {
                return new AlternativeResult(name, "avoid", new[] { $"Already prescribed: {duplicate.Name}" });
            }

            // The replaced entry keeps its `Id` and changes only its `Name`, so the report can
            // still be filtered by `replaceId`.
            var substituted = medications
                .Select(medication => medication.Id == replaceId ? medication with { Name = name } : medication)
                .ToList();
            var report = check.Run(substituted, patient, now: null);

            var unresolved = report["unresolved"] as JsonArray ?? [];
            if (unresolved.Any(drug => Text(drug?["id"]) == replaceId))
            {
                return new AlternativeResult(name, "unchecked", new[] { "Not recognised, so not checked: check it yourself" });
            }

            // Always include both sides to identify the other drug.
            var reasons = new List<string>();
            var avoid = false;

            var interactions = report["warnings"] as JsonArray ?? [];
            foreach (var warning in interactions.OfType<JsonObject>())
            {
                // `other` is the opposite side of a warning that involves the replaced drug.
                // Warnings between the remaining drugs are skipped, because they don't depend on
                // the candidate.
                JsonNode? other = Text(warning["drugA"]?["id"]) == replaceId
                    ? warning["drugB"]
                    : Text(warning["drugB"]?["id"]) == replaceId ? warning["drugA"] : null;
                if (other is null)
                {
                    continue;
                }

                var severity = Text(warning["severity"]);
                // For example, "MAJOR" becomes "Major". An empty severity stays empty, so the
                // label starts with a blank.
                var label = severity.Length == 0
                    ? severity
                    : char.ToUpperInvariant(severity[0]) + severity[1..].ToLowerInvariant();
                reasons.Add($"{label} interaction with {Text(other["name"])}");
                if (severity.Equals("MAJOR", StringComparison.OrdinalIgnoreCase))
                {
                    avoid = true;
                }
            }

            var flags = report["safetyFlags"] as JsonArray ?? [];
            foreach (var flag in flags.OfType<JsonObject>().Where(flag => Text(flag["drug"]?["id"]) == replaceId))
            {
                var (reason, isAvoid) = Describe(flag);
                reasons.Add(reason);
                if (isAvoid)
                {
                    avoid = true;
                }
            }

            // Avoid wins over caution, and caution means at least one reason. `Distinct` drops
            // repeated text, such as the same interaction reported twice.
            return new AlternativeResult(name, avoid ? "avoid" : reasons.Count > 0 ? "caution" : "clear",
                reasons.Distinct().ToList());
        }

        // For statuses clear, avoid, clear at indexes 0, 1, 2, the order becomes index 0, index 2,
        // index 1.
        return candidates.Select(Score)
            .Select((result, index) => (result, index))
            .OrderBy(entry => Order[entry.result.Status])
            .ThenBy(entry => entry.index)
            .Select(entry => entry.result)
            .ToList();
    }

    /// <summary>A contraindication can be carried with caution; an allergy can't.</summary>
    private static (string Reason, bool Avoid) Describe(JsonObject flag)
    {
        var minor = Text(flag["severity"]).Equals("MINOR", StringComparison.OrdinalIgnoreCase);
        var condition = Text(flag["condition"]);
        // A condition with no stage gives just the condition, and one with both gives "condition —
        // stage".
        var why = string.Join(" — ", new[] { condition, Text(flag["stage"]) }.Where(part => part != ""));

        var prefix = Text(flag["flagType"]) switch
        {
            "ALLERGY" when minor => "Possible allergy",
            "ALLERGY" => "Allergy",
            "CONTRAINDICATION" when minor => "Use with caution",
            "CONTRAINDICATION" => "Avoid",
            "PREGNANCY" when minor => "Use with caution in pregnancy",
            "PREGNANCY" => "Avoid in pregnancy",
            "LACTATION" when minor => "Use with caution while breastfeeding",
            "LACTATION" => "Avoid while breastfeeding",
            _ when minor => "Use with caution",
            _ => "Avoid",
        };

        // An allergy is always avoid, even when minor. Other flags are avoid unless minor. Any
        // unrecognised `flagType` is worded as an age-related flag.
        return Text(flag["flagType"]) switch
        {
            "ALLERGY" => ($"{prefix}: {condition}", true),
            "CONTRAINDICATION" => ($"{prefix}: {why}", !minor),
            "PREGNANCY" or "LACTATION" => (prefix, !minor),
            _ => ($"{prefix} at this age ({condition})", !minor),
        };
    }

    /// <summary>
    /// Returns "" for a null node, a non-value node or a non-string value, so callers compare
    /// strings without null checks.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
}
