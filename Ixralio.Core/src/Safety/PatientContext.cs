/*
 * Derives a patient's pregnancy, breastfeeding, trimester, condition and birth-date facts from a
 * SafetyPatient. Build joins the free-text fields into one searchable string and reads structured
 * conditions through History. A recorded reproductive status, read only for female patients,
 * decides the pregnancy and breastfeeding sources, and the text is searched for keywords only when
 * no status is recorded. History reads JSON the patient form may store in a text field, and
 * otherwise treats the field as plain text.
 */
using System.Text.Json.Nodes;

namespace Ixralio.Core.Safety;

/// <summary>Pregnancy and breastfeeding status, taken from the patient's recorded status or, failing that, from their
/// record text, with the source so it can be shown to the clinician.</summary>
internal sealed record PatientContext(
    bool PregnancyMentioned,
    bool BreastfeedingMentioned,
    string? PregnancySource,
    string? Trimester,
    string? BreastfeedingSource,
    List<(string Name, string Stage)> ConditionTerms,
    DateTime? DateOfBirth)
{
    /// <summary>
    /// Folds text to lowercase words separated by single spaces, so matching ignores case,
    /// punctuation and apostrophes; for example "Patient's  NOT-pregnant" becomes "patients not
    /// pregnant".
    /// </summary>
    public static string Normalize(string value) =>
        System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                value.Normalize(System.Text.NormalizationForm.FormKD).Replace("’", "").Replace("'", "").ToLowerInvariant(),
                "[^a-z0-9]+", " "),
            "\\s+", " ").Trim();

    /// <summary>
    /// The pattern is anchored at the end, so the negation word must be the last word before the
    /// keyword, with only "currently" allowed between them.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NegationPrefix = new(@"\b(no|not|denies|denied|never|without)\s+(?:currently\s+)?$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static bool MentionedWithoutNegation(string searchable, string[] keywords)
    {
        // Keywords are not normalized here, so they must already be lowercase words joined by
        // single spaces.
        var haystack = Normalize(searchable);
        foreach (var keyword in keywords)
        {
            // This is an ordinal substring search, so a keyword also matches inside a longer word.
            var index = haystack.IndexOf(keyword, StringComparison.Ordinal);

            while (index >= 0)
            {
                // Looks back at most 35 characters. In "denies pregnancy" the prefix "denies "
                // matches, so that occurrence is skipped and the search moves to the next one. One
                // occurrence of any keyword without a negation returns true.
                var prefix = haystack[Math.Max(0, index - 35)..index];
                if (!NegationPrefix.IsMatch(prefix))
                    return true;
                index = haystack.IndexOf(keyword, index + keyword.Length, StringComparison.Ordinal);
            }
        }
        return false;
    }

    public static PatientContext Build(SafetyPatient patient)
    {
        var searchable = string.Join(". ", new[] { patient.PastDiseases ?? "", patient.SocialHistory ?? "" }
            .Concat(patient.Notes.Select(n => $"{n.Type} {n.Text}"))
            .Concat(patient.VisitDiagnoses.Select(d => d ?? "")));

        var terms = History.Diseases(patient.PastDiseases).Select(n => (n.Name.Trim(), n.Stage.Trim()))
            .Concat(patient.VisitDiagnoses.Select(d => ((d ?? "").Trim(), "")))
            .Where(entry => entry.Item1.Length > 0)
            .ToList();

        // For any other gender the status is dropped, which also lets the record-text search below
        // run.
        var reproductiveStatus = patient.Gender == "Female" ? patient.ReproductiveStatus : null;
        var legacyNotMarked = reproductiveStatus is null;

        // Any other recorded status, such as BREASTFEEDING, leaves the source null without
        // searching the text.
        var pregnancySource = reproductiveStatus is "PREGNANT" or "PREGNANT_T1" or "PREGNANT_T2" or "PREGNANT_T3"
            ? "status"
            : legacyNotMarked && MentionedWithoutNegation(searchable, ["pregnant", "pregnancy", "gestational", "expecting"]) ? "record"
            : null;
        var pregnancyMentioned = pregnancySource is not null;

        var breastfeedingSource = reproductiveStatus == "BREASTFEEDING"
            ? "status"
            : legacyNotMarked && MentionedWithoutNegation(searchable, ["breastfeeding", "breast feeding", "lactating", "nursing mother"]) ? "record"
            : null;
        var breastfeedingMentioned = breastfeedingSource is not null;

        // Trimester comes only from the recorded status, so a pregnancy found in the record text
        // has none.
        var trimester = pregnancyMentioned && reproductiveStatus == "PREGNANT_T1" ? "T1"
            : pregnancyMentioned && reproductiveStatus == "PREGNANT_T2" ? "T2"
            : pregnancyMentioned && reproductiveStatus == "PREGNANT_T3" ? "T3"
            : null;

        // Only an exact yyyy-MM-dd date is accepted and is read as UTC midnight; anything else
        // leaves the birth date null.
        DateTime? dateOfBirth = DateTime.TryParseExact(
            patient.DateOfBirth,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : null;

        return new PatientContext(
            pregnancyMentioned,
            breastfeedingMentioned,
            pregnancySource,
            trimester,
            breastfeedingSource,
            terms,
            dateOfBirth);
    }
}

/// <summary>Reads the structured condition and medication entries the patient form stores in its text fields. A
/// plain free-text value still reads as a single unstaged entry.</summary>
internal static class History
{
    public sealed record Disease(string Name, string Stage);
    public sealed record MedicationEntry(string Drug, string Dose, string Frequency);

    private static JsonObject? Parse(string? value)
    {
        // Only text that starts with a brace after trimming is tried as JSON. Malformed JSON or a
        // non-object yields null, so callers fall back to plain text.
        if (value is null || !value.Trim().StartsWith('{'))
            return null;
        try
        {
            return JsonNode.Parse(value) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>A string field: trimmed text, empty when missing or not a string.</summary>
    private static string Clean(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var value)
            ? (value ?? "").Trim()
            : "";

    public static List<Disease> Diseases(string? value)
    {
        var parsed = Parse(value);
        // An object of another type, or one without an entries array, falls through, and its raw
        // text becomes the single entry's name.
        if (parsed?["type"]?.ToString() == "diseases" && parsed["entries"] is JsonArray entries)
            return entries.Select(e => new Disease(Clean(e?["name"]), Clean(e?["stage"]))).ToList();
        return string.IsNullOrWhiteSpace(value) ? [] : [new Disease(value.Trim(), "")];
    }

    public static List<MedicationEntry> MedicationEntries(string? value)
    {
        var parsed = Parse(value);
        // Follows the same rules as Diseases, for the medications type.
        if (parsed?["type"]?.ToString() == "medications" && parsed["entries"] is JsonArray entries)
            return entries.Select(e => new MedicationEntry(Clean(e?["drug"]), Clean(e?["dose"]), Clean(e?["frequency"]))).ToList();
        return string.IsNullOrWhiteSpace(value) ? [] : [new MedicationEntry(value.Trim(), "", "")];
    }
}
