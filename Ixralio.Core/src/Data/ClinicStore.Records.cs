using System.Globalization;
using System.Text.Json.Nodes;
using Ixralio.Core.Safety;

namespace Ixralio.Core.Data;

public sealed partial class ClinicStore
{
    /// <summary>
    /// The clinic's record for a patient, for the Safety Check: the history, the latest notes and
    /// diagnoses, and the recorded allergies. Null when the patient is no longer on this PC.
    /// </summary>
    public SafetyPatient? GetSafetyPatient(string patientLocalId)
    {
        var patient = GetPatient(patientLocalId);
        if (patient is null) return null;
        // Only the 20 most recently edited notes and the 20 latest diagnoses go to the Safety
        // Check.
        var notes = db.Query(
            "SELECT title, content FROM notes WHERE patient_local_id = $1 ORDER BY updated_at DESC LIMIT 20",
            row => (Title: row.TextOr("title", ""), Content: row.TextOr("content", "")), patientLocalId);
        var diagnoses = db.Query(
            "SELECT diagnosis FROM visits WHERE patient_local_id = $1 AND diagnosis IS NOT NULL ORDER BY visited_at DESC LIMIT 20",
            row => row.Text("diagnosis"), patientLocalId);
        // An empty date of birth is passed as null; the query above excluded NULL diagnoses, which
        // is what the null-forgiving list rests on.
        return new SafetyPatient(patient.Gender, patient.DateOfBirth == "" ? null : patient.DateOfBirth, patient.ReproductiveStatus,
            patient.Medications, patient.PastDiseases, patient.SocialHistory, notes, diagnoses!,
            GetAllergies(patientLocalId).Select(a => a.Medication).ToList());
    }

    /// <summary>The cached Safety Check data's version stamp, or null before a connection has
    /// supplied it.</summary>
    public string? SafetyDataVersion() => db.Scalar<string?>("SELECT version FROM safety_data WHERE id = 1");

    /// <summary>The cached Safety Check data file from the last connection, or null before the
    /// first one.</summary>
    public string? SafetyDataJson() => db.Scalar<string?>("SELECT json FROM safety_data WHERE id = 1");

    /// <summary>Stores the Safety Check data a connection supplied, replacing what was cached
    /// before. It is reference data, so nothing is queued.</summary>
    public void SaveSafetyData(string version, string json)
    {
        // One row, id 1, replaced whole on each save.
        db.Execute("INSERT INTO safety_data (id, version, json, saved_at) VALUES (1, $1, $2, $3) "
            + "ON CONFLICT(id) DO UPDATE SET version = excluded.version, json = excluded.json, saved_at = excluded.saved_at",
            version, json, DateTimeOffset.UtcNow);
    }

    // ---------------------------------------------------------------------------- private helpers

    /// <summary>Queues a change, with the version it was based on so the website can reject a
    /// conflicting edit. An update to a record whose creation or update is still queued is merged
    /// into that queued change instead.</summary>
    private void Enqueue(string type, string? table, string? recordLocalId, JsonObject payload, long? baseVersion = null, string? opId = null)
    {
        // Only ".update" types with a record subject can merge; status, history, deletion and
        // other types are always queued as new entries.
        if (type.EndsWith(".update", StringComparison.Ordinal) && recordLocalId is not null)
        {
            // "note.update" gives "note", so the search covers "note.create" and "note.update";
            // the newest match is the one merged into.
            var create = type[..^".update".Length];
            var pending = db.Query(
                "SELECT id, type, payload FROM outbox WHERE record_local_id = $1 AND type IN ($2, $3) ORDER BY seq DESC LIMIT 1",
                row => (Id: row.TextOr("id", ""), Type: row.TextOr("type", ""), TextPayload: row.TextOr("payload", "")),
                recordLocalId, create + ".create", type).FirstOrDefault();
            // No row leaves the tuple at its default, whose Id is null.
            if (pending.Id is not null)
            {
                // The new payload's keys overwrite the queued ones; keys only in the queued
                // payload stay.
                var merged = JsonNode.Parse(pending.TextPayload)!.AsObject();
                // The queued change keeps its own "before", and a queued creation keeps its status.
                foreach (var (key, value) in payload)
                {
                    if (pending.Type.EndsWith(".create", StringComparison.Ordinal) && key == "status")
                        continue;
                    if (key != "before")
                        merged[key] = value?.DeepClone();
                }
                // Only the payload changes: the queued entry keeps its id and base version, so the
                // site still checks against the version the first queued change was based on.
                db.Execute("UPDATE outbox SET payload = $2 WHERE id = $1", pending.Id, merged.ToJsonString());
                return;
            }
        }
        // Without an opId the entry gets a fresh GUID.
        db.Execute(
            "INSERT INTO outbox (id, type, record_table, record_local_id, payload, base_version, created_at) VALUES ($1, $2, $3, $4, $5, $6, $7)",
            opId ?? NewId(), type, table, recordLocalId, payload.ToJsonString(), baseVersion, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Deletes a record and its queued changes here, and asks the website to do the same when the
    /// site already holds it. A record that was never sent is simply dropped.
    /// </summary>
    private void DeleteRecord(string table, string kind, string localId)
    {
        db.InTransaction(() =>
        {
            // Called with "allergies", "notes" and "appointments", each with a patient_local_id
            // column. No row leaves both fields null, so nothing is queued.
            var doomed = db.Query($"SELECT server_id, patient_local_id FROM {table} WHERE local_id = $1",
                row => (ServerId: row.Long("server_id"), Patient: row.Text("patient_local_id")), localId).FirstOrDefault();
            // Any queued creation or update of the record goes with it, so a never-sent record
            // leaves nothing for the site.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1", localId);
            db.Execute($"DELETE FROM {table} WHERE local_id = $1", localId);
            // The deletion keeps the record's local id and patient, so deleting the patient
            // afterwards drops it through the payload match.
            if (doomed.ServerId is { } serverId)
                Enqueue(kind + ".delete", table, localId, new JsonObject { ["recordId"] = serverId, ["patientLocalId"] = doomed.Patient });
        });
    }

    /// <summary>
    /// Every prescription of one save shares a created_at, so rowid keeps them in entry order.
    /// </summary>
    private Visit WithPrescriptions(Visit visit) => visit with
    {
        // unit_type is not stored on a prescription, so it is read from its stock item.
        Prescriptions = db.Query(
            "SELECT *, (SELECT s.unit_type FROM stock_items s WHERE s.server_id = prescriptions.stock_item_server_id) AS unit_type FROM prescriptions WHERE visit_local_id = $1 ORDER BY created_at, rowid",
            row =>
            {
                var localId = row.TextOr("local_id", "");
                var medication = row.TextOr("medication", "");
                var dosage = row.TextOr("dosage", "");
                var route = row.TextOr("route", "UNSPECIFIED");
                var frequency = row.TextOr("frequency", "");
                var duration = row.Text("duration");
                var instructions = row.Text("instructions");
                // A missing quantity reads as 1.
                var quantity = row.Int("quantity") ?? 1;
                // Rows without a from_stock value count as from stock when they carried a unit
                // price.
                var fromStock = row.Long("from_stock") is { } taken ? taken != 0 : (row.Int("unit_price_cents") ?? 0) > 0;
                var handedOver = row.Int("handed_over");
                var feeCents = row.Int("medicine_fee_cents") ?? 0;
                return new Prescription(localId, medication, dosage, route, frequency, duration, instructions, quantity, fromStock, handedOver, feeCents, row.Text("unit_type"));
            }, visit.LocalId)
    };

    private static Patient ReadPatient(LocalDatabase.Row row) => new()
    {
        LocalId = row.TextOr("local_id", ""),
        ServerId = row.Int("server_id"),
        PatientNumber = row.TextOr("patient_number", ""),
        FirstName = row.TextOr("first_name", ""),
        LastName = row.TextOr("last_name", ""),
        DateOfBirth = row.TextOr("date_of_birth", ""),
        Gender = row.TextOr("gender", ""),
        ReproductiveStatus = row.Text("reproductive_status"),
        ReproductiveStatusUpdatedAt = row.Text("reproductive_status_updated_at"),
        Phone = row.TextOr("phone", ""),
        Email = row.TextOr("email", ""),
        Address = row.TextOr("address", ""),
        CreatedAt = row.Text("created_at"),
        PastDiseases = row.Text("past_diseases"),
        Medications = row.Text("medications"),
        PastSurgeries = row.Text("past_surgeries"),
        SocialHistory = row.Text("social_history"),
        FamilyHistory = row.Text("family_history"),
        Vaccinations = row.Text("vaccinations"),
        OtherAllergies = row.Text("other_allergies"),
        BloodGroup = row.Text("blood_group"),
        AllergicToUnknownDrugs = row.Bool("allergic_to_unknown"),
        ReportedAllergies = row.Text("reported_allergies"),
        SyncVersion = row.Long("sync_version") ?? 0,
        Problem = row.Text("problem"),
        Pending = row.Bool("pending"),
    };

    private static Appointment ReadAppointment(LocalDatabase.Row row) => new()
    {
        LocalId = row.TextOr("local_id", ""),
        ServerId = row.Int("server_id"),
        PatientLocalId = row.TextOr("patient_local_id", ""),
        PatientName = (row.TextOr("first_name", "") + " " + row.TextOr("last_name", "")).Trim(),
        PatientNumber = row.TextOr("patient_number", ""),
        StartsAt = DateTimeOffset.Parse(row.TextOr("starts_at", ""), CultureInfo.InvariantCulture),
        HasScheduledTime = row.Bool("has_time"),
        Reason = row.TextOr("reason", ""),
        Notes = row.Text("notes"),
        Status = row.TextOr("status", "Scheduled"),
        PrepaidCents = row.Int("prepaid_cents") ?? 0,
        SyncVersion = row.Long("sync_version") ?? 0,
        Pending = row.Bool("pending"),
    };

    /// <summary>
    /// A counter time without an offset is read as UTC; an empty or unreadable one is null.
    /// </summary>
    private Visit ReadVisit(LocalDatabase.Row row) => new()
    {
        LocalId = row.TextOr("local_id", ""),
        ServerId = row.Int("server_id"),
        PatientLocalId = row.TextOr("patient_local_id", ""),
        VisitDate = ServerDate(row.TextOr("visited_at", "")),
        Reason = row.TextOr("reason", ""),
        Investigation = row.Text("investigation"),
        InvestigationFindings = row.Text("investigation_findings"),
        Diagnosis = row.Text("diagnosis"),
        DiagnosisStatus = row.Text("diagnosis_status"),
        Notes = row.Text("notes"),
        TestsRequested = RequestedTests.Parse(row.Text("tests_requested")),
        ChargeCents = row.Int("charge_cents") ?? 0,
        MedicineChargeCents = row.Int("medicine_charge_cents") ?? 0,
        CounterAt = DateTimeOffset.TryParse(row.Text("counter_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var takenAt) ? takenAt : null,
        CounterByName = row.Text("counter_by"),
        CounterPaidCents = row.Int("counter_paid_cents"),
        SafetyPending = row.Bool("safety_pending"),
        SafetyReview = row.Text("safety_review"),
        SyncVersion = row.Long("sync_version") ?? 0,
        Pending = row.Bool("pending"),
    };

    /// <summary>
    /// An unreadable instant gives "". E.g. 20:00 UTC in a UTC+05:30 zone is 01:30 the next day, so
    /// that later date is returned.
    /// </summary>
    public string ServerDate(string isoInstant) => DateTimeOffset.TryParse(isoInstant, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant)
        ? TimeZoneInfo.ConvertTime(instant, ServerTimeZone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    /// <summary>A local date-time in the server's own saved calendar, as a UTC timestamp.</summary>
    public DateTimeOffset FromServerWallClock(DateOnly date, TimeOnly time)
    {
        // The kind must be Unspecified: ConvertTimeToUtc throws for a Local or Utc time whose kind
        // doesn't match the source zone, and for a wall time skipped by a daylight-saving jump.
        // E.g. noon at UTC+05:30 is 06:30 UTC.
        var utc = TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(time, DateTimeKind.Unspecified), ServerTimeZone);
        return new DateTimeOffset(utc, TimeSpan.Zero);
    }

    private DateTimeOffset StartOfDay(DateOnly day, TimeZoneInfo zone) => FromServerWallClock(day, TimeOnly.MinValue);
    /// <summary>
    /// Whitespace-only becomes null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Local ids are GUID strings, holding only hex digits and hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>The queue subject for clearing a patient's reported allergies.</summary>
    public static string ReportedRecord(string patientLocalId) => "reported:" + patientLocalId;

    /// <summary>A reported-allergy note split back into medicine names for prefilling the record.</summary>
    public static List<string> ReportedItems(string? reported) =>
        (reported ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Turns accepted report names into ordinary allergy records and clears the reported
    /// allergies.</summary>
    public void SettleReportedAllergies(string patientLocalId, IReadOnlyList<string> confirmed)
    {
        // Names have their spaces collapsed, empty or over-120 names are dropped, duplicates
        // ignoring case are dropped, and at most 20 are added. Each AddAllergy commits on its own,
        // before the report is cleared.
        foreach (var name in confirmed.Select(name => string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Where(name => name.Length is > 0 and <= 120).Distinct(StringComparer.OrdinalIgnoreCase).Take(20))
            AddAllergy(patientLocalId, name);
        // Runs even when nothing was confirmed, so declining every name still clears the report.
        db.InTransaction(() =>
        {
            db.Execute("UPDATE patients SET reported_allergies = NULL WHERE local_id = $1", patientLocalId);
            // Queued under "reported:<patient>", with the patient's id in the payload so a later
            // patient deletion drops it too.
            Enqueue("patient.reported", null, ReportedRecord(patientLocalId),
                new JsonObject { ["patientLocalId"] = patientLocalId, ["clear"] = true });
        });
    }

    // ---------------------------------------------------------------------------- usuals

    /// <summary>This clinic's own saved usual medicine sets.</summary>
    public List<SavedUsual> GetSavedUsuals() => UsualMedicines.ParseSaved(db.Scalar<string>("SELECT usual_medicines_json FROM settings WHERE id = 1"));

    /// <summary>The age group a patient is read in.</summary>
    public string UsualBandFor(string patientLocalId) =>
        UsualMedicines.AgeBand(db.Scalar<string?>("SELECT date_of_birth FROM patients WHERE local_id = $1", patientLocalId), Today);

    /// <summary>The usual sets that fit this patient's age and diagnosis, from the saved ones and
    /// from what this clinic has prescribed before.</summary>
    public List<UsualSet> FindUsualSets(string patientLocalId, string diagnosis, string? excludeVisitLocalId)
    {
        var band = UsualBandFor(patientLocalId);
        var saved = GetSavedUsuals();
        return UsualMedicines.Pick(diagnosis, band, saved, key => UsualMedicines.Learn(key, PastVisitsFor(key, excludeVisitLocalId), band));
    }

    /// <summary>Most past visits read when learning a usual set.</summary>
    private const int UsualReadVisits = 400;

    /// <summary>This clinic's visits with medicines for a diagnosis, newest first. The LIKE narrows
    /// by the key's longest word before the exact key is compared.</summary>
    private List<PastVisit> PastVisitsFor(string key, string? excludeVisitLocalId)
    {
        // The longest word narrows the LIKE; on a tie the first such word wins. E.g. "acute otitis
        // media" gives "otitis".
        var piece = key.Split(' ').OrderByDescending(word => word.Length).FirstOrDefault() ?? "";
        // An empty key gives no past visits.
        if (piece == "")
            return new List<PastVisit>();
        // Backslash escapes keep typed wildcards literal, and IS NOT with a null exclude id
        // matches every visit. Up to 400 visits with medicines are read, newest first, and only
        // exact key matches are kept, so fewer may remain.
        var candidates = db.Query(
            """
            SELECT v.local_id, v.diagnosis, v.visited_at, p.date_of_birth FROM visits v JOIN patients p ON p.local_id = v.patient_local_id
            WHERE v.diagnosis LIKE $1 ESCAPE '\' AND v.local_id IS NOT $2
              AND EXISTS (SELECT 1 FROM prescriptions r WHERE r.visit_local_id = v.local_id)
            ORDER BY v.visited_at DESC, v.created_at DESC LIMIT $3
            """,
            row => (Id: row.TextOr("local_id", ""), Diagnosis: row.TextOr("diagnosis", ""), At: row.TextOr("visited_at", ""), Born: row.Text("date_of_birth")),
            "%" + piece.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%",
            excludeVisitLocalId, (long)UsualReadVisits)
            .Where(visit => UsualMedicines.DiagnosisKey(visit.Diagnosis) == key).ToList();
        if (candidates.Count == 0)
            return new List<PastVisit>();
        // Every candidate gets a list up front, so the indexer below never misses.
        var medicines = new Dictionary<string, List<UsualMedicine>>();
        foreach (var visit in candidates)
            medicines[visit.Id] = new List<UsualMedicine>();
        foreach (var chunk in candidates.Chunk(200)) // SQLite's ceiling on variables per statement
        {
            // Placeholders restart at $1 in each chunk.
            var placeholders = string.Join(",", chunk.Select((_, index) => $"${index + 1}"));
            var rows = db.Query(
                "SELECT visit_local_id, medication, dosage, route, frequency, duration, instructions FROM prescriptions"
                + $" WHERE visit_local_id IN ({placeholders}) ORDER BY created_at, rowid",
                row => (Visit: row.TextOr("visit_local_id", ""), Medicine: new UsualMedicine(row.TextOr("medication", ""), row.TextOr("dosage", ""), row.TextOr("route", "UNSPECIFIED"), row.TextOr("frequency", ""), row.TextOr("duration", ""), row.TextOr("instructions", ""))),
                chunk.Select(visit => (object)visit.Id).ToArray());
            foreach (var row in rows)
                medicines[row.Visit].Add(row.Medicine);
        }
        return candidates.Select(visit =>
        {
            // A date that can't be read counts as today for the age band.
            var visitedOn = DateOnly.TryParse(ServerDate(visit.At), CultureInfo.InvariantCulture, out var day) ? day : Today;
            return new PastVisit(visit.Diagnosis, UsualMedicines.AgeBand(visit.Born, visitedOn), medicines[visit.Id]);
        }).ToList();
    }

    /// <summary>Remembers a set, replacing whatever this clinic had saved for its diagnosis and
    /// group.</summary>
    public SavedUsual SaveUsual(string diagnosis, string band, IReadOnlyList<UsualMedicine> medicines)
    {
        // ToJson on a throwaway SavedUsual serialises the medicines the way saved sets are; only
        // its "medicines" part is kept.
        var json = new JsonObject
        {
            ["label"] = diagnosis.Trim(), ["band"] = band,
            ["medicines"] = UsualMedicines.ToJson(new SavedUsual("", "", band, medicines, ""))["medicines"]!.DeepClone(),
            ["savedAt"] = LocalDatabase.Instant(DateTimeOffset.UtcNow),
        };
        // The same checks and clean-up a saved file's entry gets, done once here.
        var entry = UsualMedicines.CheckSaved(json) ?? throw new ArgumentException("Add at least one medicine and the diagnosis to save them as your usual.");
        db.InTransaction(() =>
        {
            EnsureSettingsRow();
            // The stored list is rebuilt with this entry; the queue carries only the entry itself.
            db.Execute("UPDATE settings SET usual_medicines_json = $1 WHERE id = 1", UsualMedicines.ToJson(UsualMedicines.With(GetSavedUsuals(), entry)));
            // Not an ".update" type, so each save is queued as its own change under the shared
            // subject.
            Enqueue("settings.usual.save", null, UsualsRecord, new JsonObject { ["usual"] = UsualMedicines.ToJson(entry) });
        });
        return entry;
    }

    /// <summary>Stops offering one saved set.</summary>
    public void ForgetUsual(string key, string band, string label) => db.InTransaction(() =>
    {
        EnsureSettingsRow();
        db.Execute("UPDATE settings SET usual_medicines_json = $1 WHERE id = 1", UsualMedicines.ToJson(UsualMedicines.Without(GetSavedUsuals(), key, band)));
        Enqueue("settings.usual.delete", null, UsualsRecord, new JsonObject { ["key"] = key, ["band"] = band, ["label"] = label });
    });

    /// <summary>The queue subject both usual-set operations share.</summary>
    public const string UsualsRecord = "usuals";

    /// <summary>
    /// An empty section is stored as NULL.
    /// </summary>
    private static string? Text(string section) => section == "" ? null : section;
    private static string Single(string? value) => value?.Trim() ?? "";
    /// <summary>
    /// A missing, non-string or unreadable value gives null.
    /// </summary>
    private static DateTimeOffset? Instant(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text)
        && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant) ? instant : null;
    private static string? Label(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A print margin in millimetres, kept between 5 and 40.</summary>
    private static int ClampMargin(int mm) => Math.Clamp(mm, 5, 40);

    /// <summary>How one prescribed medicine matched the stockpile.</summary>
    private readonly record struct StockMatch(int UnitPriceCents, int FeeCents, string? StockLocalId, int Taken, int? HandedOver);
}
