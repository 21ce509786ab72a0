using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixralio.Core.Data;

/// A test the clinic asked for. A test has a `key` so the exact choice survives a
/// rename, and a `label` so the request can be read and printed.
public sealed record RequestedTest(string Key, string Label);

/// The clinic's test requests, and the search behind the picker. The tests themselves
/// come from the test list (LabCatalogue).
public static class RequestedTests
{
    /// <summary>
    /// The cap applies after unknown and duplicate keys are dropped, so up to 20 distinct known
    /// tests are kept.
    /// </summary>
    public const int Max = 20;

    /// A request is stored as `{"key", "label"}` — the key is what survives a rename.
    public static List<RequestedTest> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<RequestedTest>();
        try
        {
            // Valid JSON that is not an array gives an empty list. Array items that are not
            // objects are skipped.
            if (JsonNode.Parse(json) is not JsonArray requested) return new List<RequestedTest>();
            // The stored label only fills the record, and Clean replaces it from the key.
            return Clean(requested.OfType<JsonObject>().Select(item => new RequestedTest(
                item["key"]?.ToString() ?? "",
                item["label"]?.ToString() ?? "")));
        }
        catch (JsonException)
        {
            // Malformed JSON reads as no requests rather than failing.
            return new List<RequestedTest>();
        }
    }

    /// What is actually stored — the same shape `Parse` reads, so a request round-trips
    /// with nothing to guess at. Empty is `null` rather than `[]`: nothing was asked.
    public static JsonArray ToJson(IEnumerable<RequestedTest> tests) =>
        new(Clean(tests).Select(test => (JsonNode)new JsonObject
        {
            // ToJson cleans the list too, so no unknown or duplicate key is written.
            ["key"] = test.Key,
            ["label"] = test.Label,
        }).ToArray());

    public static string? Store(IEnumerable<RequestedTest>? tests)
    {
        var cleaned = Clean(tests ?? Array.Empty<RequestedTest>());
        // The count is taken after cleaning, so a list holding only unknown keys also stores null.
        return cleaned.Count == 0 ? null : ToJson(cleaned).ToJsonString();
    }

    /// A test's key is its catalogue `code` — renaming one keeps it — or a `group:` /
    /// `custom:` key.
    public static string GroupKey(string groupId) => GroupPrefix + groupId;

    /// The common tests offered as quick picks.
    public static readonly IReadOnlyList<(string Key, string Label)> Quick =
    [
        (GroupKey("fbc"), "FBC"),
        ("fbs", "FBS"),
        ("hba1c", "HbA1c"),
        (GroupKey("lipid"), "Lipid profile"),
        (GroupKey("urine"), "UFR"),
        (GroupKey("renal"), "Renal function"),
        (GroupKey("liver"), "LFT"),
        ("tsh", "TSH"),
        ("crp", "CRP"),
        ("esr", "ESR"),
    ];

    /// The picker's suggestions for typed text: the closest tests and groups, and —
    /// when no test carries exactly that name — the text itself as a test of its own.
    public static List<(string Key, string Label, string Detail)> Find(string typed)
    {
        // Runs of whitespace become one space, so "lipid   profile" searches as "lipid profile".
        string term = Regex.Replace(typed, @"\s+", " ").Trim();
        // Blank input offers nothing, not even a typed-in test.
        if (term == "") return new List<(string, string, string)>();

        var suggestions = LabCatalogue.FindTests(term, 8).Select(match =>
        {
            // A match without a code is a group, keyed by its group id.
            string key = match.Key ?? GroupKey(match.GroupId);
            // The label is resolved the way Clean resolves it, so the picker shows what gets
            // stored.
            return (Key: key, Label: LabelFor(key) ?? match.Label, match.Detail);
        }).ToList();

        // The 50-character bound matches LabelFor, which rejects longer typed-in names.
        if (LabCatalogue.ExactTest(term) == null && term.Length <= LabCatalogue.CustomNameMax)
            suggestions.Add((LabCatalogue.CustomKey(term), term, "Not on the list: request it by this name"));
        return suggestions;
    }

    /// The human name of what a key asks for — the `Label` a request is accompanied by.
    /// `null` for a key nothing here stands for.
    public static string? LabelFor(string key)
    {
        // Prefix checks are case-sensitive, while Clean compares keys ignoring case.
        if (key.StartsWith(GroupPrefix, StringComparison.Ordinal))
            return LabCatalogue.Groups.FirstOrDefault(group => group.Id == key[GroupPrefix.Length..])?.Label;
        if (key.StartsWith(CustomPrefix, StringComparison.Ordinal))
        {
            string name = key[CustomPrefix.Length..];
            // For example, "custom:" alone or "custom: ESR" has no label, so Clean drops it.
            return name is { Length: > 0 and <= LabCatalogue.CustomNameMax } && name.Trim() == name ? name : null;
        }
        return LabCatalogue.Find(key)?.Label;
    }

    /// Unknown and duplicate keys are dropped, each label is looked up from its key,
    /// then the list is capped.
    public static List<RequestedTest> Clean(IEnumerable<RequestedTest> tests)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleaned = new List<RequestedTest>();
        foreach (var requested in tests)
        {
            // The key is trimmed before the prefix check, so " custom:x" is still a typed-in test.
            string key = requested.Key.Trim();
            // A typed-in test's key is its canonical form, so the same test typed another
            // way is one request, not two.
            if (key.StartsWith(CustomPrefix, StringComparison.Ordinal))
                key = LabCatalogue.CustomKey(key[CustomPrefix.Length..]);
            // The label is looked up, never read off the request.
            string? label = LabelFor(key);
            // Of two keys differing only in case, the first is kept. Unknown keys never count
            // toward the cap.
            if (label == null || !seen.Add(key)) continue;
            cleaned.Add(new RequestedTest(key, label));
            if (cleaned.Count == Max) break;
        }
        return cleaned;
    }

    const string GroupPrefix = "group:", CustomPrefix = "custom:";
}

/// The criteria of a visit search.
public sealed class VisitFilter
{
    public List<string> Signs { get; set; } = new();
    public List<List<string>> Terms { get; set; } = new();

    public string? From { get; set; }
    public string? To { get; set; }

    public string? BloodPressure { get; set; }
    public BpPair? BpAtLeast { get; set; }
    public BpPair? BpAtMost { get; set; }

    public double? PulseMin { get; set; }
    public double? PulseMax { get; set; }
    public double? WeightMin { get; set; }
    public double? WeightMax { get; set; }
    public double? BmiMin { get; set; }
    public double? BmiMax { get; set; }

    public string? Status { get; set; }

    /// A copy that shares none of the lists with this filter.
    public VisitFilter Copy()
    {
        // MemberwiseClone shares the lists. BpPair values stay shared; they are records with
        // init-only members.
        var copy = (VisitFilter)MemberwiseClone();
        copy.Signs = Signs.ToList();
        // Inner groups are copied as well, so editing one in the copy leaves this filter
        // unchanged.
        copy.Terms = Terms.Select(group => group.ToList()).ToList();
        return copy;
    }
}

/// One of the criteria currently narrowing a search.
public sealed record SearchChip(string Key, string Label, string? Full = null);

/// A blood-pressure pair as typed: either component on its own, so part of a reading
/// can be searched for.
public sealed record BpPair(double? Systolic, double? Diastolic);
