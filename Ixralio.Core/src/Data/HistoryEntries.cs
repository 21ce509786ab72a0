using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Data;

/// <summary>
/// Structured history entries — conditions, medications, surgeries, allergies arrive from the API as
/// <c>{"type":"condition","entries":[{"name":..,"stage":..,"duration":..}]}</c> JSON. The intake wizard edits
/// them as rows of text boxes, so the stored form has to round-trip: values it understands become fields again,
/// and anything it doesn't (a hand-typed free-text note, a shape added later) is carried through so nothing typed
/// is lost on save.
/// </summary>
public static class HistoryEntries
{
    /// <summary>
    /// Array order is column order. Read and Write need the same array for a type, and free text
    /// lands in the first column.
    /// </summary>
    public static readonly string[] DiseaseFields = ["name", "stage", "duration"];
    public static readonly string[] MedicationFields = ["drug", "dose", "frequency"];
    public static readonly string[] SurgeryFields = ["surgery", "year"];
    public static readonly string[] OtherAllergyFields = ["allergen", "reaction"];

    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static List<string[]> Read(string? value, string[] fields)
    {
        if (string.IsNullOrWhiteSpace(value))
            return [];
        // Non-object entries are skipped, and missing or null keys read as "". JSON without an
        // "entries" array is kept as free text.
        if (Parse(value)?["entries"] is JsonArray entries)
            return entries.OfType<JsonObject>().Select(entry => fields.Select(field => Field(entry, field)).ToArray()).ToList();
        // Hand-typed history isn't the `{"type":…,"entries":[…]}` shape the API uses — keep it rather than dropping it.
        return [[value.Trim(), .. fields.Skip(1).Select(_ => "")]];
    }

    public static string Write(string type, string[] fields, IEnumerable<string[]> rows)
    {
        var entries = new JsonArray();
        // Rows must hold at least fields.Length items. All-blank rows are dropped, so only blank
        // rows give "", which Read returns as no rows.
        foreach (var row in rows.Where(row => row.Any(text => text.Trim() != "")))
        {
            var entry = new JsonObject();
            for (var index = 0; index < fields.Length; index++)
                entry[fields[index]] = row[index].Trim();
            entries.Add(entry);
        }
        // No rows with any text: nothing to store.
        return entries.Count == 0 ? "" : new JsonObject { ["type"] = type, ["entries"] = entries }.ToJsonString(Readable);
    }

    private static string Field(JsonObject entry, string key)
    {
        try { return entry[key]?.GetValue<string>()?.Trim() ?? ""; }
        catch (InvalidOperationException) { return entry[key]?.ToString().Trim() ?? ""; }   // a number or a boolean where text was expected — its spelling is its value
    }

    private static JsonObject? Parse(string value)
    {
        // Anything not opening with '{' is free text, so plain notes skip the parse and its
        // exception.
        if (!value.TrimStart().StartsWith('{'))
            return null;
        try { return JsonNode.Parse(value) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
