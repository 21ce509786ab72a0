/*
 * Clinical holds the route and frequency option lists and converts physical examination records to
 * and from a stored string. Examination writes an Exam as version-2 JSON, or returns "" when every
 * field is blank. ParseExamination reads that string back into an Exam. It treats text that is not
 * a typed JSON object as legacy free text, and reads other versions as one plain-text note per
 * section. DescribeExamination reads the same stored string straight into labelled preview lines,
 * and the internal helpers reduce JSON nodes to trimmed strings, allowed words or string lists.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Windows.Services;

public static class Clinical
{
    // ----- Option vocabularies.

    public static readonly (string Value, string Label)[] Routes =
    [
        ("BY_MOUTH", "By mouth"),
        ("TOPICAL", "To the skin"),
        ("BY_EYE", "By eye"),
        ("BY_EAR", "By ear"),
        ("INHALATION", "By inhalation"),
        ("RECTAL", "By rectum"),
        ("INTRAVENOUS", "Intravenous"),
        ("INTRAMUSCULAR", "Intramuscular"),
        ("SUBCUTANEOUS", "Subcutaneous"),
        ("OTHER", "Other route"),
    ];

    /// <summary>
    /// Unlike Routes, entries here carry no separate label.
    /// </summary>
    public static readonly string[] Frequencies =
    [
        "Daily", "Nocte", "Mane", "bd", "tds", "qds", "4 hourly", "6 hourly", "8 hourly", "12 hourly", "EOD", "Weekly", "Monthly",
    ];

    // ----- Physical examination.

    // Present/Absent findings ("" = unset), heart & blood pressure ("" = unset), structured/legacy-text pair per system. Lung
    // and abdomen findings are lists.
    public sealed record Exam(
        string HeightCm, string WeightKg,
        string Pallor, string Cyanosis, string Dyspnea, string Icterus, string Edema, string GeneralNotes,
        string HeartStatus, string PulseBpm, string PulseRhythm, string BloodPressure, string BloodPressureStatus, string CvsNotes,
        IReadOnlyList<string> LungFindings, string RespiratoryNotes,
        IReadOnlyList<string> AbdomenFindings, string AbdomenNotes,
        string Other);

    // Structured JSON round-trip (version 2).
    public static string Examination(Exam exam)
    {
        // Whitespace-only strings count as empty, so an Exam whose only content is "  " in Other
        // is stored as "" and parses back to the blank Exam.
        if (!(new[] { exam.HeightCm, exam.WeightKg, exam.Pallor, exam.Cyanosis, exam.Dyspnea, exam.Icterus, exam.Edema, exam.GeneralNotes,
                exam.HeartStatus, exam.PulseBpm, exam.PulseRhythm, exam.BloodPressure, exam.BloodPressureStatus, exam.CvsNotes,
                exam.RespiratoryNotes, exam.AbdomenNotes, exam.Other }.Any(value => !string.IsNullOrWhiteSpace(value))
            || exam.LungFindings.Count > 0 || exam.AbdomenFindings.Count > 0))
            return "";

        // Free-text fields are trimmed, while the two-state fields are written as given;
        // ParseExamination keeps those only if they exactly match one of their two allowed words.
        return new JsonObject
        {
            ["type"] = "physical-examination",
            ["version"] = 2,
            ["general"] = new JsonObject
            {
                ["heightCm"] = exam.HeightCm.Trim(), ["weightKg"] = exam.WeightKg.Trim(),
                ["pallor"] = exam.Pallor, ["cyanosis"] = exam.Cyanosis, ["dyspnea"] = exam.Dyspnea, ["icterus"] = exam.Icterus, ["edema"] = exam.Edema,
                ["notes"] = exam.GeneralNotes.Trim(),
            },
            ["cvs"] = new JsonObject
            {
                ["heartStatus"] = exam.HeartStatus, ["pulseBpm"] = exam.PulseBpm.Trim(), ["pulseRhythm"] = exam.PulseRhythm,
                ["bloodPressure"] = exam.BloodPressure.Trim(), ["bloodPressureStatus"] = exam.BloodPressureStatus,
                ["notes"] = exam.CvsNotes.Trim(),
            },
            ["respiratory"] = new JsonObject
            {
                ["lungFindings"] = new JsonArray(exam.LungFindings.Select(finding => (JsonNode)finding).ToArray()),
                ["notes"] = exam.RespiratoryNotes.Trim(),
            },
            ["abdomen"] = new JsonObject
            {
                ["findings"] = new JsonArray(exam.AbdomenFindings.Select(finding => (JsonNode)finding).ToArray()),
                ["notes"] = exam.AbdomenNotes.Trim(),
            },
            ["other"] = exam.Other.Trim(),
        }.ToJsonString();
    }

    public static Exam ParseExamination(string stored)
    {
        // All strings are "" and both lists are empty; the other return paths build on this with
        // with-expressions.
        var blank = new Exam("", "", "", "", "", "", "", "",
            "", "", "", "", "", "",
            Array.Empty<string>(), "",
            Array.Empty<string>(), "",
            "");
        if (string.IsNullOrWhiteSpace(stored)) return blank;

        JsonObject? obj = null;
        // Malformed JSON is swallowed, and valid JSON that is not an object, such as an array,
        // also leaves obj null.
        try { obj = JsonNode.Parse(stored) as JsonObject; } catch (JsonException) { }

        // Anything without the type marker, for example the plain note "BP 120/80", is kept whole,
        // trimmed, in Other.
        if (obj?["type"] is not JsonValue typeValue || !typeValue.TryGetValue<string>(out var type) || type != "physical-examination")
            return blank with { Other = stored.Trim() }; // legacy plain text

        // The version is read as a double, so 2 and 2.0 both match, while the string "2" does not.
        if (obj["version"] is JsonValue versionValue && versionValue.TryGetValue<double>(out var version) && version == 2)
        {
            // Missing or non-object sections become empty objects, so each lookup yields null and
            // the helpers return "" or an empty list.
            var general = obj["general"] as JsonObject ?? new JsonObject();
            // Pallor, cyanosis, dyspnea, icterus and edema accept only "Absent" or "Present"; any
            // other value becomes "".
            string Sign(string name) => SignValue(general[name], "Absent", "Present");
            var cvs = obj["cvs"] as JsonObject ?? new JsonObject();
            var respiratory = obj["respiratory"] as JsonObject ?? new JsonObject();
            var abdomen = obj["abdomen"] as JsonObject ?? new JsonObject();
            return new Exam(
                GeneralText(general["heightCm"]), GeneralText(general["weightKg"]),
                Sign("pallor"), Sign("cyanosis"), Sign("dyspnea"), Sign("icterus"), Sign("edema"),
                GeneralText(general["notes"]),
                SignValue(cvs["heartStatus"], "Normal", "Abnormal"), GeneralText(cvs["pulseBpm"]),
                SignValue(cvs["pulseRhythm"], "Regular", "Irregular"),
                GeneralText(cvs["bloodPressure"]), SignValue(cvs["bloodPressureStatus"], "Normal", "Abnormal"),
                GeneralText(cvs["notes"]),
                StringItems(respiratory["lungFindings"]), GeneralText(respiratory["notes"]),
                StringItems(abdomen["findings"]), GeneralText(abdomen["notes"]),
                GeneralText(obj["other"]));
        }

        // Typed records of any other version keep each section only as plain text. For example,
        // "general":"well" gives GeneralNotes "well", while an object-valued section gives "".
        return blank with { GeneralNotes = GeneralText(obj["general"]), CvsNotes = GeneralText(obj["cvs"]), RespiratoryNotes = GeneralText(obj["respiratory"]), AbdomenNotes = GeneralText(obj["abdomen"]), Other = GeneralText(obj["other"]) };
    }

    // Lines for the prose preview; empty fields are dropped.
    public static List<string> DescribeExamination(string stored)
    {
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(stored)) return lines;

        JsonObject? obj = null;
        try { obj = JsonNode.Parse(stored) as JsonObject; } catch (JsonException) { }
        // Stored text that does not carry the type marker becomes one preview line.
        if (obj?["type"]?.GetValue<string>() != "physical-examination")
        {
            lines.Add(stored.Trim());
            return lines;
        }

        // When a section is not an object, its whole value is shown as a single note line.
        if (obj["general"] is JsonObject general)
        {
            Add("Height", general["heightCm"], " cm");
            Add("Weight", general["weightKg"], " kg");
            string[] findings = ["pallor", "cyanosis", "dyspnea", "icterus", "edema"];
            // The label is the key with its first letter capitalised, so "pallor":"Present"
            // becomes "Pallor: Present".
            foreach (var name in findings) Add(char.ToUpper(name[0]) + name[1..], general[name]);
            Add("General", general["notes"]);
        }
        else Add("General", obj["general"]);

        if (obj["cvs"] is JsonObject cvs)
        {
            Add("Pulse", cvs["pulseBpm"], " bpm");
            Add("Rhythm", cvs["pulseRhythm"]);
            Add("Blood pressure", cvs["bloodPressure"]);
            Add("Heart", cvs["heartStatus"]);
            Add("Cardiovascular", cvs["notes"]);
        }
        else Add("Cardiovascular", obj["cvs"]);

        if (obj["respiratory"] is JsonObject respiratory)
        {
            // Findings are joined with ", ", so ["Wheeze","Crackles"] gives "Lungs: Wheeze,
            // Crackles", and an empty or missing array adds no line.
            var lungs = respiratory["lungFindings"] is JsonArray a ? string.Join(", ", a.Select(item => item?.GetValue<string>())) : "";
            if (lungs != "") lines.Add("Lungs: " + lungs);
            Add("Respiratory", respiratory["notes"]);
        }

        if (obj["abdomen"] is JsonObject abdomen)
        {
            var findings = abdomen["findings"] is JsonArray a ? string.Join(", ", a.Select(item => item?.GetValue<string>())) : "";
            if (findings != "") lines.Add("Abdomen: " + findings);
            Add("Abdomen", abdomen["notes"]);
        }

        // Other is added last, so it always closes the preview.
        Add("Other", obj["other"]);
        return lines;

        void Add(string label, JsonNode? node, string unit = "")
        {
            // Non-string and blank values add nothing, and the unit is appended only when a value
            // exists, so "170" for heightCm gives "Height: 170 cm".
            var value = node is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
            if (value != "") lines.Add(label + ": " + value + unit);
        }
    }

    // ----- Shared JSON helpers.

    internal static string GeneralText(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    // Only the two allowed words survive; anything else normalises to "" ≡ unset.
    internal static string SignValue(JsonNode? node, string first, string second) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && (text == first || text == second) ? text : "";

    /// <summary>
    /// Only string elements are kept, so nulls, numbers and nested values are dropped, and a
    /// non-array node gives an empty list.
    /// </summary>
    internal static List<string> StringItems(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonValue>().Where(item => item.TryGetValue<string>(out _)).Select(item => item.GetValue<string>()).ToList() : [];
}
