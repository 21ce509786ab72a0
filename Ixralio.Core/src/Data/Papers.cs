using System.Text.RegularExpressions;

namespace Ixralio.Core.Data;

/// <summary>Turning a reading of a paper into entries for the patient's record.</summary>
/// <remarks>
/// Every card is marked against what the record holds at the moment it is looked at, names being
/// compared with <see cref="NameKey"/>, so the marks are always current.
/// </remarks>
public static class Papers
{
    /// <summary>The feature name within the browser store.</summary>
    public const string Feature = "papers";
    /// <summary>Most paper examples reading takes at one time, however they are delivered.</summary>
    public const int MaxFiles = 8;
    /// <summary>Most pages reading takes of a run of example delivered as one document.</summary>
    public const int MaxPages = 10;
    /// <summary>The most that is sent to a call, in bytes.</summary>
    public const long MaxTotalBytes = 9 * 1024 * 1024;
    /// <summary>
    /// The name a blood pressure is made up of in the glossary and over a lab test parameter.
    /// </summary>
    public const string BloodPressureKey = "custom:Blood pressure";

    /// <summary>What a reading of a paper labels a finding, through the patient's lab glossary.</summary>
    public static string ReadingLabel(string key) { return LabCatalogue.Label(key); }

    /// <summary>
    /// What a name is checked against the record by, and against another name, so that the same name
    /// typed differently is found to be in it.
    /// </summary>
    /// <remarks>
    /// A condition printed as "Hypertension" is the same one typed as "hypertension" or "HYPERTENSION",
    /// so case is folded. Runs of blank space are read as one space, and a trailing full stop is dropped.
    /// Diacritics are not folded.
    /// </remarks>
    public static string NameKey(string name)
    {
        var key = new System.Text.RegularExpressions.Regex(@"\s+").Replace(name.Trim(), " ");
        // Only one trailing full stop is dropped.
        if (key.EndsWith('.'))
            key = key[..^1];
        return key.ToLowerInvariant();
    }

    /// <summary>How long, from a calendar year and the day a reading is looked at; "" when it is unknown.</summary>
    /// <remarks>
    /// A paper gives when something began as a year — "osteoarthritis of left knee 2019",
    /// "hypertension since 2021". What is stored is the length of it; an unknown year, a future one,
    /// or the current one is "".
    /// </remarks>
    public static string DurationSince(string sinceYear, DateOnly today)
    {
        int start;
        // NumberStyles.None accepts bare digits only. A sign, surrounding space, text or an
        // overflowing number all fail the parse and give "".
        var years = int.TryParse(sinceYear, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out start)
            ? today.Year - start : 0;
        // A start year six before today's gives "6 years", one before gives "1 year". The current
        // year or a future one comes out below 1, which gives "".
        return years < 1 ? "" : years + " " + (years == 1 ? "year" : "years");
    }

    /// <summary>
    /// Marks a reading's entries by what the record already holds of the same thing.
    /// </summary>
    public static PapersReading MarkAlready(this PapersReading reading, PapersHistory history,
        IEnumerable<string> medicineAllergies)
    {
        var diseases = Names(history.Diseases, HistoryEntries.DiseaseFields);
        var medicines = Names(history.Medications, HistoryEntries.MedicationFields);
        var surgeries = Names(history.Surgeries, HistoryEntries.SurgeryFields);
        var others = Names(history.OtherAllergies, HistoryEntries.OtherAllergyFields);
        // Medicine allergies are held in their own list, so a medicine allergy is marked against
        // that list and any other allergy against OtherAllergies.
        var allergies = medicineAllergies.Select(NameKey).ToHashSet();
        return reading with
        {
            Conditions = [.. reading.Conditions.Select(item => item with
            { Source = Marked(item.Source, diseases.Contains(NameKey(item.Name))) })],
            Medicines = [.. reading.Medicines.Select(item => item with
            { Source = Marked(item.Source, medicines.Contains(NameKey(item.Drug))) })],
            Allergies = [.. reading.Allergies.Select(item => item with
            { Source = Marked(item.Source, (item.Medicine ? allergies : others).Contains(NameKey(item.Substance))) })],
            Operations = [.. reading.Operations.Select(item => item with
            { Source = Marked(item.Source, surgeries.Contains(NameKey(item.Name))) })]
        };
    }

    /// <summary>The names a stored section holds in the first column of its rows, as keys to look up.</summary>
    private static HashSet<string> Names(string stored, string[] fields)
    {
        // Blank first columns are dropped, so a printed item with no name is never marked as
        // already held.
        return HistoryEntries.Read(stored, fields).Select(row => NameKey(row[0])).Where(name => name != "").ToHashSet();
    }

    /// <summary>
    /// The history with what an appointment printed added to it, and what was added.
    /// </summary>
    /// <remarks>
    /// A printed item that repeats an entry already there is left out. Allergies to medicines are not
    /// added to the history. A section that would grow past what it can hold is refused.
    /// </remarks>
    public static (PapersHistory History, PapersAdded Added) AddToHistory(PapersHistory history,
        IReadOnlyList<PaperCondition> conditions, IReadOnlyList<PaperMedicine> medicines,
        IReadOnlyList<PaperOperation> operations, IReadOnlyList<PaperAllergy> allergies, DateOnly today)
    {
        var (diseases, diseaseCount) =
            Merge(history.Diseases, "diseases", HistoryEntries.DiseaseFields,
                conditions.Select(item => (item.Name, new[] { item.Name, "",
                    DurationSince(item.SinceYear, today) })));
        var (drugs, medicationCount) =
            Merge(history.Medications, "medications", HistoryEntries.MedicationFields,
                medicines.Select(item => (item.Drug, new[] { item.Drug, item.Dose, item.Frequency })));
        var (surgeries, surgeryCount) =
            Merge(history.Surgeries, "surgeries", HistoryEntries.SurgeryFields,
                operations.Select(item => (item.Name, new[] { item.Name, item.Year })));
        // Only allergies that are not to medicines are merged; medicine allergies stay out of the
        // history.
        var (otherAllergies, allergyCount) =
            Merge(history.OtherAllergies, "otherAllergies", HistoryEntries.OtherAllergyFields,
                allergies.Where(item => !item.Medicine)
                    .Select(item => (item.Substance, new[] { item.Substance, item.Reaction })));
        var result = new PapersHistory(diseases, drugs, surgeries, otherAllergies);
        // The size check runs after all four sections are merged, so an over-long history throws
        // before any part of it is returned. Each section is checked separately against 4000
        // characters.
        if (new[] { result.Diseases, result.Medications, result.Surgeries, result.OtherAllergies }
            .Any(section => section.Length > ClinicStore.MaxHistoryLength))
            throw new ArgumentException(
                "The medical history would grow past what it can hold. Keep fewer items, or shorten the history first.");
        // Readings are not counted here and are always 0.
        return (result, new PapersAdded(diseaseCount, medicationCount, allergyCount, surgeryCount, 0));
    }

    /// <summary>What was added, as a phrase to close saying what was added in.</summary>
    public static string Describe(PapersAdded added)
    {
        // Zero counts are left out. For example, 2 conditions, 1 allergy and 1 reading gives "2
        // conditions, 1 allergy and 1 reading", with no comma before "and".
        var parts = new[] { (added.Conditions, "condition", "conditions"), (added.Medicines, "medicine", "medicines"),
            (added.Allergies, "allergy", "allergies"), (added.Operations, "operation", "operations"),
            (added.Readings, "reading", "readings") }
            .Where(part => part.Item1 > 0).Select(part => part.Item1 + " " + (part.Item1 == 1 ? part.Item2 : part.Item3))
            .ToList();
        return parts.Count switch
        {
            0 => "nothing new",
            1 => parts[0],
            _ => string.Join(", ", parts[..^1]) + " and " + parts[^1]
        };
    }

    /// <summary>The source with its mark set to whether the record already holds the entry.</summary>
    internal static PaperSource Marked(PaperSource source, bool already) { return source with { Already = already }; }

    /// <summary>Titles that are not taken as words of a name.</summary>
    private static readonly string[] Titles = ["mr", "mrs", "ms", "miss", "dr", "master", "baby", "rev"];

    /// <summary>Means to <see cref="NamesNotMatching"/>: the name as words that can match another's.</summary>
    private static List<string> NameWords(string name)
    {
        // Compatibility decomposition separates accented letters from their marks. Every character
        // outside a–z, including those marks, becomes a space.
        var folded = new string(name.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormKD)
            .Select(character => character is >= 'a' and <= 'z' ? character : ' ').ToArray());
        return folded.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 1 && !Titles.Contains(word)).ToList();
    }

    /// <summary>The printed names that share no word with the patient's.</summary>
    /// <remarks>
    /// A printed name with no words to read is let through, since there is nothing to hold it against;
    /// when the patient's name has no words, nothing is refused.
    /// </remarks>
    public static List<string> NamesNotMatching(this IEnumerable<string> printed, string patientName)
    {
        var expected = NameWords(patientName).ToHashSet();
        // When the patient's name yields no words, nothing can be compared, so nothing is refused.
        if (expected.Count == 0) return [];
        // Sharing a single word with the patient's name is enough for a printed name to pass.
        return printed.Where(name => NameWords(name) is { Count: > 0 } words &&
            !words.Any(expected.Contains)).ToList();
    }

    /// <summary>
    /// What one field of the medical history holds after its entries are added to it.
    /// </summary>
    /// <remarks>
    /// A printed item with no name, or whose name the section already holds, adds nothing. Only when
    /// something was added is the section written again, without its empty rows.
    /// </remarks>
    internal static (string Stored, int Added) Merge(string stored, string type, string[] fields,
        IEnumerable<(string Name, string[] Row)> items)
    {
        var rows = HistoryEntries.Read(stored, fields).Where(row => row.Any(text => text != "")).ToList();
        var known = rows.Select(row => NameKey(row[0])).ToHashSet();
        var added = 0;
        foreach (var (name, row) in items)
        {
            // A blank name is skipped before keying. known.Add also records each name as it is
            // taken, so a name repeated within the same batch is added only once, at its first
            // appearance.
            if (name.Trim() == "" || !known.Add(NameKey(name))) continue;
            rows.Add(row);
            added++;
        }
        if (added == 0) return (stored, 0);
        return (HistoryEntries.Write(type, fields, rows), added);
    }
}
