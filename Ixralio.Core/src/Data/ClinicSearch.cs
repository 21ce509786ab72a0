/*
 * Runs a free-text query against the local database, one group at a time: patients, appointments,
 * visits, prescriptions, notes and, when the stockpile setting is on, active stock items. Each
 * group adds at most five hits to one list. SearchText supplies the normalised text, the word list
 * and an escaped LIKE pattern that every group query shares. Patients are fetched as up to sixty
 * candidates and reordered in memory by PatientRank before being cut to five. SearchText also
 * holds HasAll and Around, matching and snippet helpers that Find does not call.
 */
using System.Linq;

namespace Ixralio.Core.Data;

/// <summary>
/// Instant, fully-local search across the clinic: patients, visits, diagnoses,
/// appointments, notes, prescriptions and medicines.
/// </summary>
public sealed class ClinicSearch
{
    /// <summary>
    /// Both limits apply to the trimmed query, and truncation happens first, so a 150-character
    /// query is searched on its first 120 characters.
    /// </summary>
    public const int MinQuery = 2;
    public const int MaxQuery = 120;
    private const int PerGroup = 5;
    /// <summary>
    /// Wider than PerGroup so that in-memory ranking can lift a close match above newer but weaker
    /// rows.
    /// </summary>
    private const int PatientCandidates = 60;

    private readonly LocalDatabase db;
    private readonly ClinicStore store;

    public ClinicSearch(LocalDatabase db, ClinicStore store)
    {
        this.db = db;
        this.store = store;
    }

    public List<ClinicSearchHit> Find(string query)
    {
        var q = query.Trim();
        if (q.Length > MaxQuery)
        {
            q = q[..MaxQuery];
        }
        if (q.Length < MinQuery)
        {
            return new List<ClinicSearchHit>();
        }

        // The query is trimmed and at least two characters long, so it starts with a non-space
        // character and words always has at least one entry; the AND clauses below are never
        // empty.
        var text = SearchText.Flatten(q);
        var words = SearchText.Words(q);
        var like = SearchText.Like(q);
        var hits = new List<ClinicSearchHit>();

        // Every word must match (across either name, in any order), so a
        // surname typed before the first name still finds the patient.
        var parameters = new List<object> { like };
        // Parameter $1 is the whole-query pattern and word i becomes $(i+2): for "smith jo", $1 is
        // %smith jo%, $2 is %smith% and $3 is %jo%.
        parameters.AddRange(words.Select(SearchText.Like));
        string Clause(string template) => string.Join(
            " AND ", words.Select((_, i) => "(" + template.Replace("{w}", "$" + (i + 2)) + ")"));
        var nameClause = Clause("p.first_name LIKE {w} ESCAPE '\\' OR p.last_name LIKE {w} ESCAPE '\\'");

        // Each word must hit one of five patient columns. The newest sixty matches are ranked, and
        // ties keep SQL order through the index i.
        var people = db.Query(
            $"SELECT p.local_id, p.first_name, p.last_name, p.patient_number, p.phone FROM patients p\r\n" +
            $"WHERE {Clause("p.first_name LIKE {w} ESCAPE '\\' OR p.last_name LIKE {w} ESCAPE '\\' OR p.patient_number LIKE {w} ESCAPE '\\' OR p.phone LIKE {w} ESCAPE '\\' OR p.email LIKE {w} ESCAPE '\\'")}\r\n" +
            $"ORDER BY p.created_at DESC LIMIT {PatientCandidates}",
            row => (
                id: row.TextOr("local_id", ""),
                first: row.TextOr("first_name", ""),
                last: row.TextOr("last_name", ""),
                number: row.TextOr("patient_number", ""),
                phone: row.TextOr("phone", "")),
            parameters.ToArray())
            .Select((p, i) => (p, i))
            .OrderBy(pair => PatientRank(pair.p.first, pair.p.last, pair.p.number, text, words))
            .ThenBy(pair => pair.i)
            .Take(PerGroup)
            .Select(pair => pair.p);
        foreach (var person in people)
        {
            // The subtitle joins only the non-empty parts of number and phone, so a patient
            // without a phone shows just the number.
            hits.Add(new ClinicSearchHit(
                "patient", "patient-" + person.id, (person.first + " " + person.last).Trim(),
                string.Join(" · ", new[] { person.number, person.phone }.Where(part => part != "")),
                person.id, null));
        }

        // Appointments match the whole phrase in reason, or every word in the patient's names; the
        // full parameter array is needed because nameClause refers to $2 onward.
        foreach (var a in db.Query(
            $"SELECT a.local_id, a.patient_local_id, a.reason, a.starts_at, p.first_name, p.last_name FROM appointments a\r\n" +
            $"JOIN patients p ON p.local_id = a.patient_local_id\r\n" +
            $"WHERE a.reason LIKE $1 ESCAPE '\\' OR ({nameClause})\r\n" +
            $"ORDER BY a.starts_at DESC LIMIT {PerGroup}",
            row => (
                id: row.TextOr("local_id", ""),
                patientId: row.TextOr("patient_local_id", ""),
                reason: row.TextOr("reason", ""),
                when: row.TextOr("starts_at", ""),
                name: Name(row)),
            parameters.ToArray()))
        {
            hits.Add(new ClinicSearchHit(
                "appointment", "appointment-" + a.id, a.reason, a.name + " · " + store.ServerDate(a.when),
                a.patientId, a.id));
        }

        foreach (var v in db.Query(
            $"SELECT v.local_id, v.patient_local_id, v.reason, v.diagnosis, v.visited_at, p.first_name, p.last_name FROM visits v\r\n" +
            $"JOIN patients p ON p.local_id = v.patient_local_id\r\n" +
            $"WHERE v.diagnosis LIKE $1 ESCAPE '\\' OR v.reason LIKE $1 ESCAPE '\\' OR ({nameClause})\r\n" +
            $"ORDER BY v.visited_at DESC, v.created_at DESC LIMIT {PerGroup}",
            row => (
                id: row.TextOr("local_id", ""),
                patientId: row.TextOr("patient_local_id", ""),
                reason: row.TextOr("reason", ""),
                diagnosis: row.Text("diagnosis"),
                when: row.TextOr("visited_at", ""),
                name: Name(row)),
            parameters.ToArray()))
        {
            // The title prefers the diagnosis and falls back to the reason when the diagnosis is
            // null or blank.
            hits.Add(new ClinicSearchHit(
                "visit", "visit-" + v.id, string.IsNullOrWhiteSpace(v.diagnosis) ? v.reason : v.diagnosis,
                v.name + " · " + store.ServerDate(v.when), v.patientId, v.id));
        }

        // Only the whole-query pattern is passed here because this SQL uses just $1. The last hit
        // field is the visit id rather than the prescription id.
        foreach (var rx in db.Query(
            $"SELECT r.local_id, r.medication, r.dosage, v.local_id AS visit_id, v.patient_local_id, v.visited_at, p.first_name, p.last_name FROM prescriptions r\r\n" +
            $"JOIN visits v ON v.local_id = r.visit_local_id JOIN patients p ON p.local_id = v.patient_local_id\r\n" +
            $"WHERE r.medication LIKE $1 ESCAPE '\\'\r\n" +
            $"ORDER BY v.visited_at DESC, r.created_at DESC LIMIT {PerGroup}",
            row => (
                id: row.TextOr("local_id", ""),
                medication: (row.TextOr("medication", "") + " " + row.TextOr("dosage", "")).Trim(),
                visitId: row.TextOr("visit_id", ""),
                patientId: row.TextOr("patient_local_id", ""),
                when: row.TextOr("visited_at", ""),
                name: Name(row)),
            like))
        {
            hits.Add(new ClinicSearchHit(
                "prescription", "rx-" + rx.id, rx.medication, rx.name + " · " + store.ServerDate(rx.when),
                rx.patientId, rx.visitId));
        }

        // Notes match the phrase in title or content only, not by patient name.
        foreach (var n in db.Query(
            $"SELECT n.local_id, n.patient_local_id, n.title, p.first_name, p.last_name FROM notes n\r\n" +
            $"JOIN patients p ON p.local_id = n.patient_local_id\r\n" +
            $"WHERE n.title LIKE $1 ESCAPE '\\' OR n.content LIKE $1 ESCAPE '\\'\r\n" +
            $"ORDER BY n.updated_at DESC LIMIT {PerGroup}",
            row => (
                id: row.TextOr("local_id", ""),
                patientId: row.TextOr("patient_local_id", ""),
                title: row.TextOr("title", ""),
                name: Name(row)),
            like))
        {
            hits.Add(new ClinicSearchHit("note", "note-" + n.id, n.title, n.name, n.patientId, n.id));
        }

        if (store.GetSettings().StockpileEnabled)
        {
            // Medicine hits carry no patient id. When dosage is empty, a fixed label fills the
            // subtitle.
            foreach (var m in db.Query(
                $"SELECT local_id, medication, dosage FROM stock_items WHERE active = 1 AND medication LIKE $1 ESCAPE '\\' ORDER BY medication COLLATE NOCASE LIMIT {PerGroup}",
                row => (
                    id: row.TextOr("local_id", ""),
                    medication: row.TextOr("medication", ""),
                    dosage: row.TextOr("dosage", "")),
                like))
            {
                hits.Add(new ClinicSearchHit(
                    "medicine", "medicine-" + m.id, m.medication, m.dosage == "" ? "Medicine stockpile" : m.dosage,
                    null, m.id));
            }
        }

        return hits;
    }

    private static string Name(LocalDatabase.Row row) =>
        (row.TextOr("first_name", "") + " " + row.TextOr("last_name", "")).Trim();

    /// <summary>
    /// Lower rank sorts first. Rank 0 is an exact flattened name or a case-insensitive patient
    /// number. Rank 1 is a name starting with the whole query. Rank 2 means each word prefixes some
    /// name part. Rank 3 covers everything else, such as matches inside a word, phone or email. For
    /// "ann lee": Ann Leeds gives 1, Lee Ann gives 2, Joanne Lee gives 3.
    /// </summary>
    private static int PatientRank(string first, string last, string number, string text, string[] words)
    {
        var full = SearchText.Flatten(first + " " + last);
        if (full == text || number.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (full.StartsWith(text, StringComparison.Ordinal))
        {
            return 1;
        }
        var parts = full.Split(' ');
        return words.All(word => parts.Any(part => part.StartsWith(word, StringComparison.Ordinal))) ? 2 : 3;
    }
}

public static class SearchText
{
    /// <summary>
    /// Lowercases with the invariant culture and collapses every whitespace run to one space,
    /// dropping leading and trailing space: "  Mary   ANN " becomes "mary ann".
    /// </summary>
    public static string Flatten(string text) =>
        string.Join(' ', text.ToLower(System.Globalization.CultureInfo.InvariantCulture)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Search terms: every word found, in any order (capped at five).</summary>
    public static string[] Words(string query) =>
        Flatten(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5).ToArray();

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ are not doubled; the SQL
    /// pairs this with ESCAPE '\'. "50%_off" becomes "%50\%\_off%".
    /// </summary>
    public static string Like(string text) =>
        "%" + text.Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_") + "%";

    public static bool HasAll(IEnumerable<string> texts, string[] words)
    {
        // Joining with a newline keeps a word from matching across the boundary of two texts.
        // Matching is substring, not prefix, and expects lowercase words such as Words returns.
        var all = string.Join('\n', texts.Where(text => !string.IsNullOrWhiteSpace(text)))
            .ToLower(System.Globalization.CultureInfo.InvariantCulture);
        // An empty word list yields false rather than a vacuous true.
        return words.Length > 0 && words.All(word => all.Contains(word, StringComparison.Ordinal));
    }

    /// <summary>~110 chars of <paramref name="text"/> around the first match of <paramref name="word"/>.</summary>
    public static string Around(string text, string word)
    {
        // Whitespace is collapsed but case is kept; matching below ignores case.
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var at = flat.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            // With no match, the snippet is simply the first 110 characters.
            return flat.Length <= 110 ? flat : flat[..110] + "…";
        }
        // The window is 40 characters before the match and 70 after it: a five-character match at
        // 100 in a 300-character text spans 60 to 175.
        var start = Math.Max(0, at - 40);
        var end = Math.Min(flat.Length, at + word.Length + 70);
        if (start > 0)
        {
            // Moves start past the first space so the snippet does not open mid-word, but only if
            // that space still lies before the match.
            var cut = flat.IndexOf(' ', start);
            if (cut >= 0 && cut < at)
            {
                start = cut + 1;
            }
        }
        if (end < flat.Length)
        {
            // Searches backwards from end, which is a valid index because end < flat.Length, and
            // trims back to a space only if that keeps the whole match.
            var cut = flat.LastIndexOf(' ', end);
            if (cut > at + word.Length)
            {
                end = cut;
            }
        }
        // An ellipsis marks each side where text was cut off.
        return (start > 0 ? "…" : "") + flat[start..end] + (end < flat.Length ? "…" : "");
    }
}
