using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;

namespace Ixralio.Windows.Services;

/// <summary>A patient's recorded history: the <c>{"entries":[…]}</c> lists and <c>{"details":{…}}</c> objects kept on the patient row.</summary>
public static class History
{
    /// <summary>One list entry: its main value over its details.</summary>
    public sealed record Entry(string Primary, string Secondary);

    /// <summary>One recorded dose of a vaccine.</summary>
    public sealed record Vaccination(string Vaccine, string Dose, string Date, string NextDue, string Note);

    /// <summary>The whole history as text, one titled section per part that has something recorded.</summary>
    public static string Describe(Patient patient)
    {
        var sections = new List<string>();
        // Keys are joined in the order given. {"name":"Diabetes","stage":"","duration":"5 years"}
        // gives "Diabetes — 5 years".
        Add(sections, "Conditions", patient.PastDiseases, entry => Join(entry, "name", "stage", "duration"));
        Add(sections, "Current medicines", patient.Medications, entry => Join(entry, "drug", "dose", "frequency"));
        Add(sections, "Surgeries", patient.PastSurgeries, entry => Join(entry, "surgery", "year"));
        AddDetails(sections, "Social", patient.SocialHistory, [("Occupation", "occupation"), ("Smoking", "smoking"), ("Alcohol", "alcohol")]);
        AddDetails(sections, "Family", patient.FamilyHistory, [("Father", "father"), ("Mother", "mother")]);
        Add(sections, "Other allergies (not medicines)", patient.OtherAllergies, entry => Join(entry, "allergen", "reaction"));
        Add(sections, "Vaccinations", patient.Vaccinations, entry => Join(entry, "vaccine", "dose", "date"));
        var bloodGroup = BloodGroupLabel(patient.BloodGroup);
        // BloodGroupLabel returns "" for none or an unknown value, so no section is added.
        if (bloodGroup is { Length: > 0 }) sections.Add($"Blood group\n{bloodGroup}");
        // With no sections at all, the text is "Nothing recorded." rather than empty.
        return sections.Count != 0 ? string.Join("\n\n", sections) : "Nothing recorded.";
    }

    /// <summary>One list section: its entries as bullets, or plain text as it stands.</summary>
    private static void Add(List<string> sections, string title, string? value, Func<JsonObject, string> line)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var parsed = Parse(value);
        // A JSON object with no entries array matches neither branch and adds no section.
        if (parsed?["entries"] is JsonArray array)
        {
            // Non-object items are skipped, and entries whose keys are all blank add no bullet.
            var items = array.OfType<JsonObject>().Select(line).Where(text => text != "").ToList();
            if (items.Count > 0) sections.Add($"{title}\n• {string.Join("\n• ", items)}");
        }
        else if (parsed == null) sections.Add($"{title}\n{value.Trim()}");
    }

    /// <summary>The name-and-value rows of Social and Family history, split by their own <c>details</c> keys.</summary>
    private static void AddDetails(List<string> sections, string title, string? value,
        (string Label, string Key)[] fields)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var parsed = Parse(value);
        // Parsed JSON with no details object adds no section. Only unparsed text falls through to
        // the plain-text branch.
        if (parsed?["details"] is JsonObject details)
        {
            var rows = fields
                .Select(field => (field.Label, text: Field(details, field.Key)))
                .Where(field => field.text != "").Select(field => $"{field.Label}: {field.text}").ToList();
            if (rows.Count > 0) sections.Add($"{title}\n{string.Join("\n", rows)}");
        }
        else if (parsed == null) sections.Add($"{title}\n{value.Trim()}");
    }

    /// <summary>Each disease as its name over its details — stage and duration.</summary>
    public static List<Entry> Diseases(Patient patient) => Entries(patient.PastDiseases, "name", entry => Dots(
        Field(entry, "stage") is { Length: > 0 } stage ? $"Stage: {stage}" : "",
        Field(entry, "duration") is { Length: > 0 } duration ? $"Duration: {duration}" : "Duration not recorded"
    ));

    /// <summary>Each medication as its name over its details — dose and frequency.</summary>
    public static List<Entry> Medications(Patient patient) => Entries(patient.Medications, "drug", entry => Dots(
        Field(entry, "dose") is { Length: > 0 } dose ? $"Dose: {dose}" : "Dose not recorded",
        Field(entry, "frequency")
    ));

    /// <summary>Each surgery as its name over its detail — the year it took place.</summary>
    public static List<Entry> Surgeries(Patient patient) => Entries(patient.PastSurgeries, "surgery",
        entry => Field(entry, "year") is { Length: > 0 } year ? $"Year: {year}" : "Year not recorded");

    /// <summary>Social history's name-and-value rows, in the order Describe lists them.</summary>
    public static List<(string Label, string Value)> Social(Patient patient) =>
        Details(patient.SocialHistory, [("Occupation", "occupation"), ("Smoking", "smoking"), ("Alcohol", "alcohol")]);

    /// <summary>Family history's name-and-value rows, in the order Describe lists them.</summary>
    public static List<(string Label, string Value)> Family(Patient patient) =>
        Details(patient.FamilyHistory, [("Father", "father"), ("Mother", "mother")]);

    /// <summary>
    /// Vaccinations reads rows by position, so row[0] is always the vaccine and row[2] the date.
    /// Reordering these keys changes what each index means.
    /// </summary>
    public static readonly string[] VaccinationFields = ["vaccine", "dose", "date", "nextDue", "note"];

    /// <summary>Every recorded dose, most recently given first and dateless last — the order the history dialog lists them. Doses with no
    /// vaccine recorded are left out, the way <see cref="Diseases"/> and the others leave empty entries out.</summary>
    public static List<Vaccination> Vaccinations(Patient patient) => ReadEntries(patient.Vaccinations, VaccinationFields)
        .Select((row, index) => (new Vaccination(row[0], row[1], CleanDate(row[2]), CleanDate(row[3]), row[4]), index))
        .Where(item => item.Item1.Vaccine != "")
        .OrderByDescending(item => item.Item1.Date == "" ? "0" : item.Item1.Date, StringComparer.Ordinal)
        .ThenBy(item => item.index).Select(item => item.Item1).ToList();

    /// <summary>The doses that fall due by <paramref name="before"/>: for each vaccine, the latest dose given with the
    /// latest <see cref="Vaccination.NextDue"/> date. A later dose of the same vaccine supersedes the due entry.
    /// Ordered by when it falls due.</summary>
    public static List<Vaccination> VaccinationsDue(IEnumerable<Vaccination> entries, string before)
    {
        // Materialised because the entries are walked twice.
        var list = entries.ToList();
        // Case-insensitive, so "BCG" and "bcg" count as one vaccine.
        var latest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Dates are CleanDate'd yyyy-MM-dd, so ordinal text order is date order ("2024-03-01" >
        // "2023-12-31"). Dateless doses never set the latest date.
        foreach (var entry in list)
            if (entry.Date != "" && string.CompareOrdinal(entry.Date, latest.GetValueOrDefault(entry.Vaccine, "")) > 0)
                latest[entry.Vaccine] = entry.Date;
        var due = new Dictionary<string, Vaccination>(StringComparer.OrdinalIgnoreCase);
        // A dose counts only if it is the latest dated dose of its vaccine, so an earlier dose's
        // due date is superseded. For example, Hepatitis B given 2023-01-10 (due 2023-07-10) and
        // 2023-07-15 (due 2024-01-15), checked with a cut-off of 2024-02-01, yields only the
        // second. The cut-off is inclusive. Where two qualifying doses tie on date, the later
        // NextDue wins.
        foreach (var entry in list)
            if (entry.Vaccine != "" && entry.NextDue != "" &&
                string.CompareOrdinal(entry.NextDue, before) <= 0 &&
                string.CompareOrdinal(latest.GetValueOrDefault(entry.Vaccine, ""), entry.Date) <= 0 &&
                (!due.TryGetValue(entry.Vaccine, out var found) || string.CompareOrdinal(entry.NextDue, found.NextDue) > 0))
                due[entry.Vaccine] = entry;
        // Ordinal order on yyyy-MM-dd is chronological, so the soonest due comes first.
        return due.Values.OrderBy(entry => entry.NextDue, StringComparer.Ordinal).ToList();
    }

    /// <summary>The dose rows as one JSON value, blank-vaccine rows left out and dates that aren't <c>yyyy-MM-dd</c> cleared.</summary>
    public static string WriteVaccinations(IEnumerable<string[]> rows) =>
        WriteEntries("vaccinations", VaccinationFields, rows.Where(row => row[0].Trim() != "")
            .Select(row => new[] { row[0], row[1], CleanDate(row[2].Trim()), CleanDate(row[3].Trim()), row[4] }));

    /// <summary>What's worth dropping down in a dose's <c>dose</c> field, in the order a course gets them.</summary>
    public static readonly string[] VaccineDoses = ["1st dose", "2nd dose", "3rd dose", "4th dose", "5th dose", "Booster", "Single dose"];

    /// <summary>The vaccines worth dropping down in the vaccine column.</summary>
    public static readonly string[] CommonVaccines = ["BCG", "Pentavalent (DTP-HepB-Hib)", "OPV (oral polio)", "fIPV (inactivated polio)",
        "MMR", "Live JE (Japanese encephalitis)", "DTP", "DT", "HPV", "aTd (adult tetanus and diphtheria)", "Tetanus toxoid (TT)",
        "Rabies (anti-rabies vaccine)", "Hepatitis B", "Hepatitis A", "Typhoid", "Influenza", "Pneumococcal conjugate (PCV)", "Pneumococcal polysaccharide (PPSV23)",
        "Varicella (chickenpox)", "COVID-19", "Rotavirus", "Meningococcal", "Shingles (zoster)", "Tdap", "Yellow fever", "Cholera"];


    /// <summary>
    /// Taken from HistoryEntries so rows read and rows written use the same keys in the same order.
    /// </summary>
    public static readonly string[] OtherAllergyFields = HistoryEntries.OtherAllergyFields;

    /// <summary>The other allergies (not drug allergies), as allergen/reaction rows.</summary>
    public static List<(string Allergen, string Reaction)> OtherAllergies(Patient patient) =>
        ReadEntries(patient.OtherAllergies, OtherAllergyFields)
            .Select(row => (row[0], row[1])).Where(item => item.Item1 != "").ToList();

    /// <summary>The other-allergen rows as one JSON value, or <c>""</c> when every visible row is blank.</summary>
    public static string WriteOtherAllergies(IEnumerable<string[]> rows) =>
        WriteEntries("otherAllergies", OtherAllergyFields, rows.Where(row => row[0].Trim() != ""));

    /// <summary>What's worth dropping down in the allergen column for an other (non-drug) allergy.</summary>
    public static readonly string[] CommonOtherAllergens = ["Peanuts", "Tree nuts", "Shellfish", "Fish", "Eggs", "Milk",
        "Wheat (gluten)", "Soy", "Bee or wasp stings", "Latex", "Sticking plaster (adhesive)", "Iodine-based contrast",
        "House dust mite", "Pollen", "Animal dander", "Nickel"];

    /// <summary>The text when it's a complete <c>yyyy-MM-dd</c> date, or <c>""</c> otherwise.</summary>
    public static string CleanDate(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? text : "";

    /// <summary>Blood group's stored value rendered for display, its hyphen shown as a U+2212 MINUS SIGN,
    /// or <c>""</c> when none or an unknown one is recorded.</summary>
    public static string BloodGroupLabel(string? group) => group is null
        ? ""
        : string.Concat(ClinicStore.BloodGroups.Contains(group) ? group.Replace('-', '−') : "");

    public static readonly string[] DiseaseFields = HistoryEntries.DiseaseFields;
    public static readonly string[] MedicationFields = HistoryEntries.MedicationFields;
    public static readonly string[] SurgeryFields = HistoryEntries.SurgeryFields;
    /// <summary>
    /// Order matters here: ReadDetails puts plain text into the first key.
    /// </summary>
    public static readonly string[] SocialFields = ["occupation", "smoking", "alcohol"];
    public static readonly string[] FamilyFields = ["father", "mother"];

    private static List<Entry> Entries(string? value, string primaryKey, Func<JsonObject, string> secondary)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        var parsed = Parse(value);
        if (parsed?["entries"] is JsonArray array)
            return array.OfType<JsonObject>()
                .Select(entry => new Entry(Field(entry, primaryKey), secondary(entry)))
                .Where(entry => entry.Primary != "").ToList();
        // Text that isn't an entries list becomes one entry with the whole text as its name. The
        // null entry makes Field return "", so a plain "Asthma" disease reads "Asthma" over
        // "Duration not recorded".
        return [new(value.Trim(), secondary(null!))];
    }

    private static List<(string Label, string Value)> Details(string? value, (string Label, string Key)[] fields)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        var parsed = Parse(value);
        if (parsed?["details"] is JsonObject details)
            return fields.Select(field => (field.Label, Field(details, field.Key)))
                .Where(field => field.Item2 != "").ToList();
        // Plain text has no keys, so it all goes under the first label.
        return [(fields[0].Label, value.Trim())];
    }

    /// <summary>Each list entry's values in <paramref name="fields"/> order.</summary>
    public static List<string[]> ReadEntries(string? value, string[] fields) => HistoryEntries.Read(value, fields);

    /// <summary>One details object's values in <paramref name="fields"/> order — plain text or no entry leaves the rest blank.</summary>
    public static string[] ReadDetails(string? value, string[] fields)
    {
        if (string.IsNullOrWhiteSpace(value)) return [.. fields.Select(_ => "")];
        // Any value without a details object lands whole in the first field and leaves the others
        // blank.
        if (Parse(value)?["details"] is not JsonNode node || node is not JsonObject details)
            return [value.Trim(), .. fields.Skip(1).Select(_ => "")];
        return [.. fields.Select(field => Field(details, field))];
    }

    /// <summary>The same shape the registration form saves, so the vault reads it back the way it always has.</summary>
    public static string WriteEntries(string type, string[] fields, IEnumerable<string[]> rows) =>
        HistoryEntries.Write(type, fields, rows);

    /// <summary>The same shape, but for a single details object — Social and Family history.</summary>
    public static string WriteDetails(string type, string[] fields, string[] values)
    {
        // When every value is blank it returns "", so nothing is stored rather than an empty
        // details object.
        if (values.All(text => text.Trim() == "")) return "";
        var details = new JsonObject();
        // Values pair with fields by position, so values needs at least fields.Length items.
        for (var index = 0; index < fields.Length; index++) details[fields[index]] = values[index].Trim();
        return new JsonObject { ["type"] = type, ["details"] = details }.ToJsonString(Readable);
    }

    private static string Field(JsonObject? entry, string key)
    {
        // GetValue<string> throws for numbers, booleans and nested nodes. The fallback uses their
        // JSON text, so a year stored as 2019 still reads "2019".
        try { return entry?[key]?.GetValue<string>()?.Trim() ?? ""; }
        catch (InvalidOperationException) { return entry?[key]?.ToString().Trim() ?? ""; }
    }

    /// <summary>
    /// Empty parts are dropped. A medication with dose "500 mg" and no frequency reads "Dose: 500
    /// mg".
    /// </summary>
    private static string Dots(params string[] parts) => string.Join(" · ", parts.Where(part => part != ""));

    private static JsonObject? Parse(string value)
    {
        // Only text starting with "{" is parsed, so ordinary free text skips the JSON parser.
        // Leading whitespace is allowed.
        if (!value.TrimStart().StartsWith('{')) return null;
        // Malformed JSON, arrays and scalars all return null and are then treated as plain text.
        try { return JsonNode.Parse(value) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Missing or blank values are dropped, so the separator is never doubled or left trailing.
    /// </summary>
    private static string Join(JsonObject entry, params string[] keys) =>
        string.Join(" — ", keys.Select(key => Field(entry, key)).Where(text => !string.IsNullOrEmpty(text)));

    /// <summary>
    /// Shared by every write so all saved history uses the same escaping.
    /// </summary>
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
