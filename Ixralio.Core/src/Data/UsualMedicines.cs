using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixralio.Core.Data;

/// <summary>Your usual medicines per diagnosis — the pure logic, the way you learn:
/// the medicines you gave repeatedly for a diagnosis are offered back when you form
/// that diagnosis again, as your own usual set. Saved usual sets are the same thing
/// given a name.
///
/// Offered, never forced: nothing here prescribes.
///
/// Dosing is per band (adult, child): a set carries the band it serves — never a
/// learned adult set applied to a child, and never the reverse.</summary>
public static partial class UsualMedicines
{
    public const string Adult = "adult";
    public const string Child = "child";
    public const int ChildUnderYears = 12;

    /// <summary>A diagnosis is learned once it has been drawn on at least 3 times, and
    /// then from the 30 most recent such visits.</summary>
    public const int MinLearnedVisits = 3;
    public const int LearnFromLatest = 30;
    /// <summary>A medicine earns its way into the learned set by being given in at
    /// least half of those recent visits, most-given first; the set is capped at 8.</summary>
    public const double MinShare = 0.5;
    public const int MaxSetMedicines = 8;
    /// <summary>The saved list keeps its 300 newest entries.</summary>
    public const int MaxSavedSets = 300;

    /// <summary>
    /// Any run of characters that is not a letter or digit becomes a break, so "Otitis-media." and
    /// "otitis media" give the same key.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")] private static partial Regex NotWord();
    [GeneratedRegex(@"\s+")]            private static partial Regex Spaces();
    /// <summary>
    /// Splits conditions at commas, semicolons, plus signs and new lines; several separators in a
    /// row make one break.
    /// </summary>
    [GeneratedRegex(@"[,;+\n]+")]       private static partial Regex PartBreak();

    /// <summary>The diagnosis as its identity: lower-cased, punctuation and spacing
    /// removed — the same complaint typed twice learns as one.</summary>
    public static string DiagnosisKey(string text) =>
        Spaces().Replace(NotWord().Replace(text.ToLowerInvariant(), " "), " ").Trim();

    /// <summary>The diagnosis broken into its separate conditions — separated by
    /// commas, semicolons, plus signs or new lines.
    /// Key duplicates fall away; empties are dropped.</summary>
    public static List<(string Key, string Label)> DiagnosisParts(string text)
    {
        var parts = new List<(string Key, string Label)>();
        foreach (string piece in PartBreak().Split(text))
        {
            string label = piece.Trim();
            string key = DiagnosisKey(label);
            // A repeated condition keeps its first spelling: "Fever, cough; fever" gives two
            // parts.
            if (key != "" && !parts.Any(part => part.Key == key))
                parts.Add((key, label));
        }
        return parts;
    }

    /// <summary>Adult at 12 or over — or when the age is unknown.</summary>
    public static string AgeBand(string dateOfBirth, DateOnly at)
    {
        // An unreadable or empty date of birth falls back to the adult band, so a child dose never
        // goes to an unknown age.
        if (!DateOnly.TryParse(dateOfBirth, CultureInfo.InvariantCulture, out DateOnly birthDay))
            return Adult;
        int years = at.Year - birthDay.Year;
        // The year difference alone overcounts before the birthday: a day short of the 12th
        // birthday gives 12, then 11, so Child.
        if (birthDay > at.AddYears(-years)) years--;
        return years < ChildUnderYears ? Child : Adult;
    }

    /// <summary>A medicine name, dose, way, frequency or duration as the set keeps it
    /// — spacing collapsed and case tidied, the value itself left alone.</summary>
    private static string NameKey(string name) =>
        Spaces().Replace(name.Trim(), " ").ToLowerInvariant();

    /// <summary>
    /// Dose drops all spacing, not just collapses it, so "500 mg" and "500mg" count as one dose.
    /// </summary>
    private static string DoseKey(string dose) =>
        Spaces().Replace(dose.Trim(), "").ToLowerInvariant();

    private static string TextKey(string text) =>
        Spaces().Replace(text.Trim(), " ").ToLowerInvariant();

    /// <summary>The learned set for one diagnosis within one band, or null when there
    /// are not yet 3 like visits to learn from. The set is what was actually given,
    /// most repeatedly — the dose, way, frequency and duration are each medicine's
    /// most given form (newest wins a tie).</summary>
    public static UsualSet? Learn(string key, IEnumerable<PastVisit> visits, string band)
    {
        // Visits must arrive newest first: the first 30 that match are taken, and index 0 is
        // treated as the newest throughout.
        List<PastVisit> youngest = visits
            .Where(visit => visit.Band == band
                            && visit.Medicines.Any(medicine => medicine.Medication.Trim() != "")
                            && DiagnosisKey(visit.Diagnosis) == key)
            .Take(LearnFromLatest)
            .ToList();
        if (youngest.Count < MinLearnedVisits)
            return null;

        var tallies = new Dictionary<string, Tally>();
        for (int visitIndex = 0; visitIndex < youngest.Count; visitIndex++)
        {
            var seen = new HashSet<string>();
            IReadOnlyList<UsualMedicine> given = youngest[visitIndex].Medicines;
            for (int position = 0; position < given.Count; position++)
            {
                UsualMedicine medicine = given[position];
                string name = NameKey(medicine.Medication);
                if (name == "" || !seen.Add(name))
                    continue;     // a medicine given twice on the same visit counts once

                if (!tallies.TryGetValue(name, out Tally? tally))
                    tallies[name] = tally = new Tally { FirstSeen = visitIndex };
                tally.Given++;
                tally.Positions += position;

                // Route is compared exactly as stored, while dose, frequency and duration are
                // compared normalised.
                string wayKey = string.Join(
                    '|',
                    DoseKey(medicine.Dosage), medicine.Route,
                    TextKey(medicine.Frequency), TextKey(medicine.Duration));
                if (!tally.Ways.TryGetValue(wayKey, out Way? way))
                    tally.Ways[wayKey] = way = new Way { Row = medicine, Newest = visitIndex };
                way.Count++;
            }
        }

        // Half rounded up: 7 visits need 4, 30 visits need 15, 3 visits need 2.
        int needed = (int)Math.Ceiling(youngest.Count * MinShare);
        List<UsualSetMedicine> medicines = tallies.Values
            .Where(tally => tally.Given >= needed)
            .OrderByDescending(tally => tally.Given)   // most given first
            .ThenBy(tally => (double)tally.Positions / tally.Given)  // order on the visit
            .ThenBy(tally => tally.FirstSeen)                        //  it reads best
            .Take(MaxSetMedicines)
            .Select(tally => new UsualSetMedicine(
                Tidy(tally.Ways.Values
                     .OrderByDescending(way => way.Count)      // the way it was most often
                     .ThenBy(way => way.Newest)                //  given; newest wins a tie
                     .First().Row),
                tally.Given))
            .ToList();
        // Enough visits but no medicine reaching half of them still learns nothing.
        if (medicines.Count == 0)
            return null;

        return new UsualSet(
            key, CommonestLabel(youngest.Select(visit => visit.Diagnosis)),
            band, "learned", youngest.Count, medicines);
    }

    private sealed class Tally
    {
        public int Given;
        public int FirstSeen;
        public int Positions;       // summed, for the mean order on the visit
        public Dictionary<string, Way> Ways { get; } = new();
    }

    private sealed class Way
    {
        public int Count;
        public int Newest;          // the visit it was last seen on
        public required UsualMedicine Row { get; init; }
    }

    /// <summary>The label is how a diagnosis reads: tidied (spacing collapsed, trailing
    /// punctuation dropped), and of all the tidied spellings the one given most often,
    /// the newest winning a tie.</summary>
    private static string CommonestLabel(IEnumerable<string> diagnoses) =>
        diagnoses
            .Select(diagnosis => Spaces().Replace(diagnosis.Trim(), " ").TrimEnd('.', ';', ','))
            .GroupBy(label => label)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault() ?? "";

    /// <summary>
    /// An empty route is stored as "UNSPECIFIED", the same as entries loaded by CheckSaved.
    /// </summary>
    private static UsualMedicine Tidy(UsualMedicine medicine) => new(
        Spaces().Replace(medicine.Medication.Trim(), " "),
        medicine.Dosage.Trim(),
        medicine.Route == "" ? "UNSPECIFIED" : medicine.Route,
        medicine.Frequency.Trim(),
        medicine.Duration.Trim(),
        medicine.Instructions.Trim());

    /// <summary>The usual sets that fit this diagnosis and age band — one per condition
    /// when the diagnosis names several: a saved set named for a condition wins,
    /// otherwise the set learned from past visits.</summary>
    public static List<UsualSet> Pick(
        string diagnosis, string band, IReadOnlyList<SavedUsual> saved,
        Func<string, UsualSet?> learn)
    {
        if (DiagnosisKey(diagnosis) == "")
            return [];
        List<UsualSet> found = [];
        UsualSet? Condition(string key, string label)
        {
            // A saved set only counts for its own band; a child entry never serves an adult
            // diagnosis, or the reverse.
            SavedUsual? own = saved.FirstOrDefault(entry => entry.Key == key && entry.Band == band);
            return own != null
                ? new UsualSet(
                    key, own.Label == "" ? label : own.Label, band,
                    "saved", 0, own.Medicines.Select(medicine => new UsualSetMedicine(Tidy(medicine), 0)).ToList())
                : learn(key);
        }
        // The whole diagnosis is tried first; parts are tried only when the whole gives no set.
        UsualSet? whole = Condition(DiagnosisKey(diagnosis), diagnosis.Trim());
        if (whole != null)
        {
            found.Add(whole);
        }
        else
        {
            List<(string Key, string Label)> parts = DiagnosisParts(diagnosis);
            // With one part the key equals the whole key that already failed, so it is not tried
            // again.
            if (parts.Count > 1)
                foreach ((string key, string label) in parts)
                    if (Condition(key, label) is { } partSet)
                        found.Add(partSet);
        }
        // A child set never carries a dose.
        if (band == Child)
            found = found.Select(@set => @set with
            {
                Medicines = @set.Medicines
                    .Select(medicine => medicine with { Medicine = medicine.Medicine with { Dosage = "" } })
                    .ToList(),
            }).ToList();
        return found;
    }

    // ===== saved usual sets — one validated schema: anything unreadable loads
    // empty. Entries are newest-first. =====

    /// <summary>The whole saved list from its stored JSON; anything unreadable loads
    /// empty, and entries are checked one by one — one damaged entry never costs another.</summary>
    public static List<SavedUsual> ParseSaved(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return []; }
        if (root is not JsonArray array)
            return [];
        List<SavedUsual> usuals = [];
        // Array items that are not objects are skipped instead of failing the whole list.
        foreach (JsonObject node in array.OfType<JsonObject>())
        {
            SavedUsual? entry = CheckSaved(node);
            // The first entry for a diagnosis and band wins; as the list is newest first, that is
            // the newest save.
            if (entry != null && !usuals.Any(other => other.Key == entry.Key && other.Band == entry.Band))
                usuals.Add(entry);
        }
        // The cap applies after dropping bad and duplicate entries, so up to 300 good ones
        // survive.
        return usuals.Take(MaxSavedSets).ToList();
    }

    /// <summary>One validated entry — a name, a band, and at least one named
    /// medicine — or null for any malformed entry.</summary>
    public static SavedUsual? CheckSaved(JsonObject entry)
    {
        // Strings are trimmed and then cut to max characters; a non-string value reads as empty.
        string Text(JsonNode? node, int max) =>
            node is JsonValue value && value.TryGetValue(out string? text)
                ? text.Trim()[..Math.Min(text.Trim().Length, max)]
                : "";
        string label = Text(entry["label"], 200);
        string rawKey = Text(entry["key"], 200);
        string key = DiagnosisKey(rawKey != "" ? rawKey : label);
        // Any band other than exactly "child" reads as adult.
        string band = Text(entry["band"], 10) == Child ? Child : Adult;
        if (key == "" || entry["medicines"] is not JsonArray rows)
            return null;
        List<UsualMedicine> medicines = [];
        foreach (JsonObject node in rows.OfType<JsonObject>())
        {
            string medication = Text(node["medication"], 200);
            // A medicine named twice in one entry keeps its first row only.
            if (medication == "" || medicines.Any(other => NameKey(other.Medication) == NameKey(medication)))
                continue;
            string route = Text(node["route"], 40);
            medicines.Add(new UsualMedicine(
                medication,
                band == Child ? "" : Text(node["dosage"], 100),
                route == "" ? "UNSPECIFIED" : route,
                Text(node["frequency"], 100),
                Text(node["duration"], 100),
                Text(node["instructions"], 300)));
        }
        if (medicines.Count == 0)
            return null;
        string savedAt = Text(entry["savedAt"], 40);
        // A missing or unreadable time is replaced with the current UTC time, so every loaded
        // entry has a stamp.
        if (!DateTimeOffset.TryParse(savedAt, CultureInfo.InvariantCulture,
                                     DateTimeStyles.None, out DateTimeOffset _))
            savedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        // An unlabelled entry shows its key; at most 8 medicines are kept.
        return new SavedUsual(key, label == "" ? key : label, band, medicines.Take(MaxSetMedicines).ToList(), savedAt);
    }

    public static JsonObject ToJson(SavedUsual entry) => new()
    {
        ["key"] = entry.Key,
        ["label"] = entry.Label,
        ["band"] = entry.Band,
        ["medicines"] = new JsonArray([.. entry.Medicines.Select(medicine => (JsonNode)new JsonObject
        {
            ["medication"] = medicine.Medication,
            ["dosage"] = medicine.Dosage,
            ["route"] = medicine.Route,
            ["frequency"] = medicine.Frequency,
            ["duration"] = medicine.Duration,
            ["instructions"] = medicine.Instructions,
        })]),
        ["savedAt"] = entry.SavedAt,
    };

    public static string ToJson(IEnumerable<SavedUsual> list) =>
        new JsonArray([.. list.Select(entry => (JsonNode)ToJson(entry))]).ToJsonString();

    /// <summary>The list with an entry added: replacing the one of the same diagnosis
    /// and band (saving it again updates it), newest first, 300 kept.</summary>
    public static List<SavedUsual> With(IEnumerable<SavedUsual> list, SavedUsual entry)
    {
        // The new entry goes first, and at most 299 others follow, so the list stays at 300.
        var next = new List<SavedUsual> { entry };
        next.AddRange(
            list.Where(other => other.Key != entry.Key || other.Band != entry.Band)
                .Take(MaxSavedSets - 1));
        return next;
    }

    /// <summary>The list without the entry of this diagnosis and band.</summary>
    public static List<SavedUsual> Without(IEnumerable<SavedUsual> list, string key, string band) =>
        list.Where(other => !(other.Key == key && other.Band == band)).ToList();

    /// <summary>Whether a set is exactly what is already on the chart — adding the
    /// same one again changes nothing. Blank rows are ignored: they read as nothing.</summary>
    public static bool SameMedicines(
        IReadOnlyList<UsualMedicine> set, IReadOnlyList<UsualMedicine> current)
    {
        // Blank rows are dropped before the count check, so a chart with an empty row can still
        // match.
        List<UsualMedicine> named =
            [.. current.Where(medicine => medicine.Medication.Trim() != "")];
        if (named.Count != set.Count)
            return false;
        // Instructions are not compared; a set differing only in instructions counts as the same.
        return set.All(medicine => named.Any(other =>
            NameKey(other.Medication) == NameKey(medicine.Medication)
            && DoseKey(other.Dosage) == DoseKey(medicine.Dosage)
            && other.Route == medicine.Route
            && TextKey(other.Frequency) == TextKey(medicine.Frequency)
            && TextKey(other.Duration) == TextKey(medicine.Duration)));
    }
}
