/*
 * Keeps the clinic's patients, allergies, notes, appointments, visits, stockpile, settings and
 * print template in the local database, and records each write as a queued change for the website.
 * Writes validate first and throw ArgumentException with a message for the user, or
 * InvalidOperationException when the record is gone. They then change the rows and call Enqueue
 * inside one db.InTransaction, so the row and its outbox entry commit together. Reads add a
 * pending flag through PendingSql, which is true while an unsent change names the record. Updates
 * pass the record's SyncVersion as the base version. Calendar days are read in the time zone the
 * server saved, through ServerTimeZone and Today.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixralio.Core.Safety;

namespace Ixralio.Core.Data;

/// <summary>
/// The clinic's records, kept on this computer. Every write lands here and is queued for the
/// website as one change, saved in the same operation.
/// </summary>
public sealed partial class ClinicStore(LocalDatabase db)
{
    // ---------------------------------------------------------------------------- helpers

    /// <summary>Whether a queued, not-yet-sent change belongs to this record.</summary>
    private const string PendingSql = """EXISTS (SELECT 1 FROM outbox o WHERE o.record_local_id = {0}.local_id)""";

    /// <summary>Longest single history section a clinic can store or send.</summary>
    public const int MaxHistoryLength = 4_000;

    /// <summary>Longest vaccination list stored or sent.</summary>
    public const int MaxVaccinationLength = 12_000;

    /// <summary>Longest stored clinical note.</summary>
    public const int MaxNoteLength = 20_000;

    // ---------------------------------------------------------------------------- reading

    /// <summary>This clinic's own calendar (server-saved), for reading dates the server wrote. The
    /// PC's own clock is never used for this — like the server, only the saved zone matters.</summary>
    public TimeZoneInfo ServerTimeZone
    {
        // The zone is looked up again on every read, so a zone saved by a later connection takes
        // effect at once. Each call costs one meta query and one zone lookup.
        get
        {
            // With no zone saved yet, dates are read as UTC.
            var zone = db.GetMeta("time_zone") ?? "UTC";
            // An id that this machine's time zone database doesn't know also falls back to UTC
            // rather than throwing, so dates still display.
            try { return TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.Utc; }
        }
    }

    /// <summary>
    /// The current UTC instant is shifted into the server zone before the date is taken. With a
    /// UTC+05:30 zone, 20:00 UTC is already 01:30 on the next day, so Today is that next day.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, ServerTimeZone).DateTime);

    // ---------------------------------------------------------------------------- patients

    public List<Patient> GetPatients(string? search = null, int limit = 500)
    {
        // A null or blank search becomes "". The `$1 = ''` test then lets every patient through,
        // up to the limit.
        var trimmed = search?.Trim() ?? "";
        // Percent and underscore are removed rather than escaped, so they can't act as wildcards:
        // a search for "A_B" looks for "AB".
        var pattern = "%" + trimmed.Replace("%", "").Replace("_", "") + "%";
        // A name match runs against the first name, a space, then the last name, so "Ann Lee"
        // matches but "Lee Ann" does not. Number and phone are matched as substrings.
        return db.Query(
            $"SELECT *, {string.Format(PendingSql, "patients")} AS pending FROM patients"
            + " WHERE $1 = '' OR (first_name || ' ' || last_name) LIKE $2 OR patient_number LIKE $2 OR phone LIKE $2"
            + " ORDER BY first_name COLLATE NOCASE, last_name COLLATE NOCASE LIMIT $3",
            ReadPatient, trimmed, pattern, limit);
    }

    /// <summary>When each patient was recorded and their most recent visit, for the patient list's
    /// "last activity" sort and column. The last visit is the latest visit recorded on this PC.</summary>
    public Dictionary<string, (string CreatedAt, string? LastVisit)> GetPatientTimeline()
    {
        // A patient with no visits gets a null last visit. The max is taken over the stored
        // visited_at text of visits on this PC only.
        var visits = db.Query(
            "SELECT p.local_id, p.created_at, (SELECT max(v.visited_at) FROM visits v WHERE v.patient_local_id = p.local_id) AS last_visit"
            + " FROM patients p",
            row => (Id: row.TextOr("local_id", ""), CreatedAt: row.TextOr("created_at", ""), LastVisit: row.Text("last_visit")));
        // One entry per patient, keyed by local id. The creation time is "" when none is stored.
        return visits.ToDictionary(row => row.Id, row => (row.CreatedAt, row.LastVisit));
    }

    /// <summary>
    /// Null when no row has this local id. The pending flag comes from the outbox subquery.
    /// </summary>
    public Patient? GetPatient(string localId) =>
        db.Query($"SELECT *, {string.Format(PendingSql, "patients")} AS pending FROM patients WHERE local_id = $1", ReadPatient, localId).FirstOrDefault();

    /// <summary>The clinic-local record id for a server id this PC already knows, or null if this
    /// PC has never downloaded that patient.</summary>
    public string? PatientLocalIdFor(int serverId) =>
        db.Scalar<string?>("SELECT local_id FROM patients WHERE server_id = $1", (long)serverId);

    /// <summary>
    /// count(*) is returned as a long and narrowed to int.
    /// </summary>
    public int PatientCount() => (int)db.Scalar<long>("SELECT count(*) FROM patients");

    /// <returns>The new patient, so the caller can go straight to them and to printing an ID card.</returns>
    public Patient CreatePatient(PatientDetails details)
    {
        // Validation and tidying happen before anything is written. A failure leaves no row and no
        // queued change.
        var clean = CheckPatient(details);
        // The same new id serves as the row's key and, below, as the outbox op id, so the creation
        // can be found and merged by the record's id.
        var localId = NewId();
        var now = DateTimeOffset.UtcNow;
        db.InTransaction(() =>
        {
            // $9 stamps created_at and updated_at. It stamps reproductive_status_updated_at only
            // when a status is given. A blank address is stored as NULL.
            db.Execute(
                """
                INSERT INTO patients (local_id, first_name, last_name, date_of_birth, gender, reproductive_status, phone, email, created_at, updated_at,
                  reproductive_status_updated_at, address)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $9, CASE WHEN $6 IS NULL THEN NULL ELSE $9 END, $10)
                """,
                localId, clean.FirstName, clean.LastName, clean.DateOfBirth, clean.Gender, clean.ReproductiveStatus, clean.Phone, clean.Email, now, clean.Address == "" ? null : clean.Address);
            // The payload holds the tidied details. A later patient.update is folded into this
            // entry by Enqueue while it is still queued.
            Enqueue("patient.create", "patients", localId, new JsonObject { ["data"] = PatientData(clean) }, opId: localId);
        });
        // Re-reading returns the row as stored, with ServerId null and Pending true.
        return GetPatient(localId)!;
    }

    public void UpdatePatient(string localId, PatientDetails details)
    {
        var clean = CheckPatient(details);
        // This snapshot, taken before the write, supplies the "before" values and the base version
        // the site uses to detect a conflicting edit.
        var before = GetPatient(localId) ?? throw new InvalidOperationException("This patient is no longer on this PC.");
        db.InTransaction(() =>
        {
            // The stamp CASE keeps the old stamp when the status is unchanged (IS treats two NULLs
            // as equal), clears it when the status is cleared, and stamps now otherwise. Any
            // recorded sync problem is cleared.
            db.Execute(
                """
                UPDATE patients SET first_name = $2, last_name = $3, date_of_birth = $4, gender = $5, reproductive_status = $6,
                  reproductive_status_updated_at = CASE WHEN reproductive_status IS $6 THEN reproductive_status_updated_at WHEN $6 IS NULL THEN NULL ELSE $9 END,
                  phone = $7, email = $8, updated_at = $9, problem = NULL, address = $10
                WHERE local_id = $1
                """,
                localId, clean.FirstName, clean.LastName, clean.DateOfBirth, clean.Gender, clean.ReproductiveStatus, clean.Phone, clean.Email, DateTimeOffset.UtcNow, clean.Address == "" ? null : clean.Address);
            // A patient the site has never received, with no creation queued, is sent whole as a creation.
            var pendingCreate = db.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1 AND type = 'patient.create'", localId) > 0;
            // A patient with no server id and no queued creation is sent whole as a creation under
            // its local id. Otherwise an update is queued, which Enqueue folds into a still-queued
            // creation or update for the same patient.
            if (before.ServerId is null && !pendingCreate)
                Enqueue("patient.create", "patients", localId, new JsonObject { ["data"] = PatientData(clean) }, opId: localId);
            else
                Enqueue("patient.update", "patients", localId,
                    new JsonObject { ["patientLocalId"] = localId, ["data"] = PatientData(clean),
                        ["before"] = PatientData(new PatientDetails(before.FirstName, before.LastName, before.DateOfBirth, before.Gender, before.ReproductiveStatus, before.Phone, before.Email, before.Address)) },
                    before.SyncVersion);
        });
    }

    /// <summary>
    /// Records (or clears) a female patient's pregnancy / breastfeeding status, or confirms the one
    /// on record. A patient the site doesn't hold yet, or a connection that doesn't offer
    /// "patient.status", falls back to a whole-record update — or, when nothing would change, only
    /// restamps when the status was last confirmed.
    /// </summary>
    public void SetReproductiveStatus(string localId, string? status, bool confirm = false)
    {
        // The status is checked before the patient is loaded, so an invalid value fails even for a
        // missing patient.
        if (!ReproductiveStatus.IsStatus(status))
            throw new ArgumentException("Select a valid pregnancy / breastfeeding status.");
        var patient = GetPatient(localId) ?? throw new InvalidOperationException("This patient is no longer on this PC.");
        // Gender must be exactly "Female", the value from Genders.
        if (patient.Gender != "Female")
            throw new ArgumentException("This status is only recorded for female patients.");
        // A confirmation with no change still goes on, so the time the status was last confirmed
        // can be refreshed.
        var changed = patient.ReproductiveStatus != status;
        if (!changed && !confirm)
            return; // nothing changed and nothing confirmed
        // Fallback path. A real change goes through UpdatePatient as a whole-record update. An
        // unchanged confirmation only restamps locally and queues nothing.
        if (patient.ServerId is null || !ServerTakes("patient.status"))
        {
            if (changed)
                UpdatePatient(localId, new PatientDetails(patient.FirstName, patient.LastName, patient.DateOfBirth, patient.Gender, status, patient.Phone, patient.Email, patient.Address));
            else
                db.Execute("UPDATE patients SET reproductive_status_updated_at = $2 WHERE local_id = $1", localId, DateTimeOffset.UtcNow);
            return;
        }
        // Direct path. The status, its stamp and updated_at all get the same instant, and the
        // status is rewritten even when it is unchanged.
        db.InTransaction(() =>
        {
            var now = DateTimeOffset.UtcNow;
            db.Execute("UPDATE patients SET reproductive_status = $2, reproductive_status_updated_at = $3, updated_at = $3 WHERE local_id = $1",
                localId, status, now);
            // The "before" value lets the site detect a conflicting status. A null status is sent
            // as "".
            Enqueue("patient.status", "patients", localId,
                new JsonObject { ["patientLocalId"] = localId, ["status"] = status ?? "", ["before"] = patient.ReproductiveStatus ?? "",
                    // Set when the status on record is confirmed unchanged.
                    ["confirm"] = !changed });
        });
    }

    /// <summary>Whether the connected site offers this operation, from the feature list saved on
    /// the last connection — false before a connection has ever been made.</summary>
    public bool ServerTakes(string feature) =>
        (db.GetMeta("server_features") ?? "").Split(',').Contains(feature);

    /// <summary>Whether the prescription counter saw prescriptions on the last download — the gate
    /// for showing a button whose only useful destination is reading that queue.</summary>
    public bool CounterInUse => db.GetMeta("counter_in_use") == "1";

    /// <summary>Which ID-card layout this clinic prints — a clinic-wide preference.</summary>
    public string LabelLayout
    {
        // Both the getter and the setter pass through LabelLayouts.Find, so the key read back is
        // always one that Find returns, even for a missing or unknown saved value.
        get => LabelLayouts.Find(db.GetMeta("label_layout")).Key;
        // The normalised key is what gets stored, not the raw value passed in.
        set => db.SetMeta("label_layout", LabelLayouts.Find(value).Key);
    }

    /// <summary>
    /// Removes a patient and the visits, prescriptions, allergies, notes and appointments that belong
    /// to them on this PC, and queues the deletion for the website when the site already holds the
    /// patient, with the deletion PIN the site checks.
    /// </summary>
    public void DeletePatient(string localId, string deletionPin)
    {
        // The patient is read before the transaction, so its server id and name are still at hand
        // after its rows are deleted.
        var patient = GetPatient(localId) ?? throw new InvalidOperationException("This patient is no longer on this PC.");
        db.InTransaction(() =>
        {
            // Every queued change for this patient or their records is dropped: it would fail
            // once the record it was editing is gone.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1 OR payload LIKE $2", localId, $"%\"patientLocalId\":\"{localId}\"%");
            // Queued changes for the patient's visits are found through the visits table, so this
            // must run while those visits still exist.
            db.Execute("DELETE FROM outbox WHERE record_local_id IN (SELECT local_id FROM visits WHERE patient_local_id = $1)", localId);
            // Each visit's medicines and stock deductions are removed as DeleteVisit does, before the visits go.
            foreach (var visitId in db.Query("SELECT local_id FROM visits WHERE patient_local_id = $1", row => row.TextOr("local_id", ""), localId))
                RemoveMedicines(visitId);
            // Any prescriptions still linked to the patient's visits are removed before the visits
            // themselves.
            db.Execute("DELETE FROM prescriptions WHERE visit_local_id IN (SELECT local_id FROM visits WHERE patient_local_id = $1)", localId);
            // Visits come last in this list. For each table, the queued changes are found through
            // the rows' local ids, so they are removed before the rows they refer to.
            foreach (var table in new[] { "allergies", "notes", "appointments", "visits" })
            {
                db.Execute($"DELETE FROM outbox WHERE record_local_id IN (SELECT local_id FROM {table} WHERE patient_local_id = $1)", localId);
                db.Execute($"DELETE FROM {table} WHERE patient_local_id = $1", localId);
            }
            // The patient row goes last, after everything that points at it.
            db.Execute("DELETE FROM patients WHERE local_id = $1", localId);
            // The deletion is queued with no record id, so the record-id purges in this method and
            // in other deletes never match it.
            if (patient.ServerId is { } serverId)
                Enqueue("patient.delete", null, null,
                    new JsonObject { ["patient"] = serverId, ["deletionPin"] = deletionPin, ["label"] = patient.FullName });
        });
    }

    /// <summary>
    /// All five sections are trimmed before the length check, so surrounding whitespace doesn't
    /// count toward the limit.
    /// </summary>
    public void UpdateHistory(string localId, PatientHistory history)
    {
        var clean = new PatientHistory(history.Diseases.Trim(), history.Medications.Trim(), history.Surgeries.Trim(),
            history.SocialHistory.Trim(), history.FamilyHistory.Trim());
        // The limit applies to each section on its own: a 4,001-character section fails even when
        // the others are empty.
        if (new[] { clean.Diseases, clean.Medications, clean.Surgeries, clean.SocialHistory, clean.FamilyHistory }.Any(section => section.Length > MaxHistoryLength))
            throw new ArgumentException("Each medical history section must be 4,000 characters or fewer.");
        // Existence is checked after validation, so a bad section reports first even for a missing
        // patient.
        if (GetPatient(localId) is null)
            throw new InvalidOperationException("This patient is no longer on this PC.");
        db.InTransaction(() =>
        {
            // Text turns an empty section into NULL in the row, while the payload below sends "".
            db.Execute(
                """
                UPDATE patients SET past_diseases = $2, medications = $3, past_surgeries = $4, social_history = $5, family_history = $6, updated_at = $7
                WHERE local_id = $1
                """,
                localId, Text(clean.Diseases), Text(clean.Medications), Text(clean.Surgeries), Text(clean.SocialHistory), Text(clean.FamilyHistory),
                DateTimeOffset.UtcNow);
            // The latest save here wins when several arrive before either is sent — only one
            // medical-history change of the same kind is ever pending for a patient.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1 AND type = 'patient.history'", localId);
            // The payload always carries all five sections and no base version.
            Enqueue("patient.history", "patients", localId, new JsonObject
            {
                ["patientLocalId"] = localId,
                ["diseases"] = clean.Diseases,
                ["medications"] = clean.Medications,
                ["surgeries"] = clean.Surgeries,
                ["socialHistory"] = clean.SocialHistory,
                ["familyHistory"] = clean.FamilyHistory,
            });
        });
    }

    /// <summary>
    /// The second group of medical history — vaccinations, other allergies and the blood group —
    /// saved as one change like its neighbour above.
    /// </summary>
    public void UpdateMoreHistory(string localId, MoreHistory history)
    {
        // Each of the three fields is trimmed before it is checked.
        var clean = new MoreHistory(history.Vaccinations.Trim(), history.OtherAllergies.Trim(), history.BloodGroup.Trim());
        // Vaccinations get the larger 12,000 limit. Other allergies share the 4,000 limit used for
        // history sections.
        if (clean.Vaccinations.Length > MaxVaccinationLength)
            throw new ArgumentException($"The vaccination list is too long. Remove some doses or shorten their notes.");
        if (clean.OtherAllergies.Length > MaxHistoryLength)
            throw new ArgumentException("Each medical history section must be 4,000 characters or fewer.");
        // The blood group must match an entry exactly, so "a+" is refused. An empty value clears
        // it.
        if (clean.BloodGroup != "" && !BloodGroups.Contains(clean.BloodGroup))
            throw new ArgumentException("Choose the blood group from the list.");
        if (GetPatient(localId) is null)
            throw new InvalidOperationException("This patient is no longer on this PC.");
        db.InTransaction(() =>
        {
            db.Execute(
                "UPDATE patients SET vaccinations = $2, other_allergies = $3, blood_group = $4, updated_at = $5 WHERE local_id = $1",
                localId, Text(clean.Vaccinations), Text(clean.OtherAllergies), Text(clean.BloodGroup), DateTimeOffset.UtcNow);
            // As in UpdateHistory, only the latest pending change of this kind is kept for the
            // patient.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1 AND type = 'patient.moreHistory'", localId);
            Enqueue("patient.moreHistory", "patients", localId, new JsonObject
            {
                ["patientLocalId"] = localId,
                ["vaccinations"] = clean.Vaccinations,
                ["otherAllergies"] = clean.OtherAllergies,
                ["bloodGroup"] = clean.BloodGroup,
            });
        });
    }

    /// <summary>Tidies and validates a patient's details; the pregnancy status is kept only for female patients.</summary>
    private static PatientDetails CheckPatient(PatientDetails details)
    {
        // Names are trimmed and capitalised, and the address is folded to one line. DateOfBirth
        // and ReproductiveStatus are not trimmed here.
        var clean = details with
        {
            FirstName = CapitalizeName(details.FirstName.Trim()), LastName = CapitalizeName(details.LastName.Trim()), Gender = details.Gender.Trim(),
            Phone = details.Phone.Trim(), Email = details.Email.Trim(), Address = CleanAddress(details.Address),
        };
        // The check runs after trimming, so whitespace-only names are refused.
        if (clean.FirstName == "" || clean.LastName == "")
            throw new ArgumentException("First name and last name are required.");
        if (clean.FirstName.Length > 100 || clean.LastName.Length > 100)
            throw new ArgumentException("Names can be up to 100 characters.");
        // Gender must be one of the exact Genders strings, matched with case.
        if (!Genders.Contains(clean.Gender))
            throw new ArgumentException("Select a valid gender.");
        // The date of birth must follow the exact yyyy-MM-dd pattern.
        if (!DateOnly.TryParseExact(clean.DateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var born))
            throw new ArgumentException("A valid date of birth is required.");
        // This compares against the PC's local date from DateTime.Now, not against the
        // server-calendar Today.
        if (born > DateOnly.FromDateTime(DateTime.Now))
            throw new ArgumentException("Date of birth cannot be in the future.");
        // The email check only looks for an '@'. An empty email is allowed.
        if (clean.Email != "" && !clean.Email.Contains('@'))
            throw new ArgumentException("Enter a valid email address.");
        if (clean.Phone.Length > 30)
            throw new ArgumentException("The phone number can be up to 30 characters.");
        // The limit applies to the folded one-line address.
        if (clean.Address.Length > 300)
            throw new ArgumentException("The home address must be 300 characters or fewer.");
        // Non-female patients always have a null status, whatever the input held.
        return clean.Gender == "Female" ? clean : clean with { ReproductiveStatus = null };
    }

    /// <summary>
    /// A null status is sent as "". The other fields are already tidied by CheckPatient.
    /// </summary>
    private static JsonObject PatientData(PatientDetails details) => new()
    {
        ["firstName"] = details.FirstName, ["lastName"] = details.LastName, ["dateOfBirth"] = details.DateOfBirth,
        ["gender"] = details.Gender, ["reproductiveStatus"] = details.ReproductiveStatus ?? "", ["phone"] = details.Phone,
        ["email"] = details.Email, ["address"] = details.Address,
    };

    /// <summary>An address as one line: each non-empty line with its spacing collapsed and trailing
    /// commas dropped, joined with commas.</summary>
    public static string CleanAddress(string? value) =>
        string.Join(", ", (value ?? "").Split('\n')
            .Select(line => Regex.Replace(Regex.Replace(line, @"\s+", " "), @"[\s,]+$", "").Trim())
            .Where(line => line != ""));

    /// <summary>Capitalises the first letter of each part of a name, after a space, apostrophe or hyphen.</summary>
    public static string CapitalizeName(string name)
    {
        // An empty name is returned unchanged.
        if (name.Length == 0) return name;
        var chars = name.ToCharArray();
        // Only a letter that follows a space, apostrophe or hyphen, or starts the string, is
        // raised, and other letters keep their case. "o'neil-smith" becomes "O'Neil-Smith", while
        // "3rd" stays "3rd" because a digit ends the start of a part.
        var startOfPart = true;
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]))
            {
                if (startOfPart) chars[i] = char.ToUpper(chars[i], CultureInfo.InvariantCulture);
                startOfPart = false;
            }
            else
                startOfPart = chars[i] is ' ' or '\'' or '-';
        }
        return new string(chars);
    }

    // ---------------------------------------------------------------------------- allergies

    public List<Allergy> GetAllergies(string patientLocalId) =>
        db.Query(
            $"SELECT *, {string.Format(PendingSql, "allergies")} AS pending FROM allergies WHERE patient_local_id = $1 ORDER BY medication COLLATE NOCASE",
            row => new Allergy(row.TextOr("local_id", ""), row.Int("server_id"), row.TextOr("patient_local_id", ""), row.TextOr("medication", ""), row.Bool("pending")),
            patientLocalId);

    /// <summary>
    /// Only spaces are collapsed, so " Co  amoxiclav " becomes "Co amoxiclav", but tabs stay as
    /// they are.
    /// </summary>
    public void AddAllergy(string patientLocalId, string medication)
    {
        var name = string.Join(' ', medication.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name == "" || name.Length > 120)
            throw new ArgumentException("Enter the medicine, in 120 characters or fewer.");
        // A name already on record, compared ignoring case, is silently accepted without a second
        // row or a queued change.
        if (GetAllergies(patientLocalId).Any(allergy => allergy.Medication.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return;
        var localId = NewId();
        db.InTransaction(() =>
        {
            db.Execute("INSERT INTO allergies (local_id, patient_local_id, medication, created_at) VALUES ($1, $2, $3, $4)",
                localId, patientLocalId, name, DateTimeOffset.UtcNow);
            db.LinkParents();
            // The op id is the allergy's local id, matching the row's key.
            Enqueue("allergy.create", "allergies", localId, new JsonObject { ["patientLocalId"] = patientLocalId, ["medication"] = name }, opId: localId);
        });
    }

    /// <summary>
    /// The allergy is dropped, along with its queued changes; a deletion is queued only when the
    /// site already holds it.
    /// </summary>
    public void RemoveAllergy(string localId) => DeleteRecord("allergies", "allergy", localId);

    // ---------------------------------------------------------------------------- clinical notes

    public List<ClinicalNote> GetNotes(string patientLocalId) =>
        db.Query(
            $"SELECT *, {string.Format(PendingSql, "notes")} AS pending FROM notes WHERE patient_local_id = $1 ORDER BY important DESC, created_at DESC",
            row => new ClinicalNote(row.TextOr("local_id", ""), row.Int("server_id"), row.TextOr("patient_local_id", ""), row.TextOr("title", ""),
                row.TextOr("content", ""), row.Bool("important"), row.TextOr("created_at", ""), row.Long("sync_version") ?? 0, row.Bool("pending")),
            patientLocalId);

    /// <summary>
    /// Both fields are trimmed and both are required. The title is limited to 120 characters and
    /// the note to MaxNoteLength.
    /// </summary>
    private static (string Title, string Content) CheckNote(string title, string content)
    {
        title = title.Trim();
        content = content.Trim();
        if (title == "" || content == "") throw new ArgumentException("A title and clinical note are required.");
        if (title.Length > 120) throw new ArgumentException("The note title must be 120 characters or fewer.");
        if (content.Length > MaxNoteLength) throw new ArgumentException($"The clinical note can be up to {MaxNoteLength:N0} characters.");
        return (title, content);
    }

    /// <summary>
    /// The trimmed values replace the arguments, so the trimmed text is what is stored and queued.
    /// </summary>
    public void AddNote(string patientLocalId, string title, string content, bool important = false)
    {
        (title, content) = CheckNote(title, content);
        var localId = NewId();
        db.InTransaction(() =>
        {
            // $6 stamps both created_at and updated_at.
            db.Execute(
                "INSERT INTO notes (local_id, patient_local_id, title, content, important, created_at, updated_at) VALUES ($1, $2, $3, $4, $5, $6, $6)",
                localId, patientLocalId, title, content, important, DateTimeOffset.UtcNow);
            db.LinkParents();
            Enqueue("note.create", "notes", localId, new JsonObject
            {
                ["patientLocalId"] = patientLocalId, ["title"] = title, ["content"] = content, ["important"] = important,
            }, opId: localId);
        });
    }

    public void UpdateNote(string localId, string title, string content, bool important)
    {
        (title, content) = CheckNote(title, content);
        // When no row matches, the default tuple has Found false, which is how a missing note is
        // detected.
        var found = db.Query("SELECT sync_version FROM notes WHERE local_id = $1", row => (Found: true, Version: row.Long("sync_version") ?? 0), localId).FirstOrDefault();
        if (!found.Found) throw new InvalidOperationException("This note is no longer on this PC.");
        db.InTransaction(() =>
        {
            db.Execute("UPDATE notes SET title = $2, content = $3, important = $4, updated_at = $5 WHERE local_id = $1",
                localId, title, content, important, DateTimeOffset.UtcNow);
            // The update carries only the changed fields and the base version. Enqueue folds it
            // into a still-queued note.create or note.update for the same note.
            Enqueue("note.update", "notes", localId, new JsonObject { ["title"] = title, ["content"] = content, ["important"] = important }, found.Version);
        });
    }

    /// <summary>
    /// Goes through DeleteRecord, so an unsent note is simply dropped.
    /// </summary>
    public void DeleteNote(string localId) => DeleteRecord("notes", "note", localId);

    // ---------------------------------------------------------------------------- appointments

    public List<Appointment> GetAppointments(DateOnly from, DateOnly toExclusive)
    {
        // The zone is read once so both bounds use the same zone.
        var zone = ServerTimeZone;
        // From the start of `from` up to, but not including, the start of `toExclusive`. The join
        // leaves out appointments whose patient row is missing.
        return db.Query(
            $"""
            SELECT a.*, p.first_name, p.last_name, p.patient_number, {string.Format(PendingSql, "a")} AS pending
            FROM appointments a JOIN patients p ON p.local_id = a.patient_local_id
            WHERE a.starts_at >= $1 AND a.starts_at < $2
            ORDER BY a.starts_at
            """,
            ReadAppointment, StartOfDay(from, zone), StartOfDay(toExclusive, zone));
    }

    /// <summary>
    /// Newest first, including past and cancelled appointments.
    /// </summary>
    public List<Appointment> GetAppointmentsForPatient(string patientLocalId) =>
        db.Query(
            $"""
            SELECT a.*, p.first_name, p.last_name, p.patient_number, {string.Format(PendingSql, "a")} AS pending
            FROM appointments a JOIN patients p ON p.local_id = a.patient_local_id
            WHERE a.patient_local_id = $1 ORDER BY a.starts_at DESC
            """,
            ReadAppointment, patientLocalId);

    /// <summary>
    /// Null when no appointment has this id, or when its patient row is missing.
    /// </summary>
    public Appointment? GetAppointment(string localId) =>
        db.Query(
            $"""
            SELECT a.*, p.first_name, p.last_name, p.patient_number, {string.Format(PendingSql, "a")} AS pending
            FROM appointments a JOIN patients p ON p.local_id = a.patient_local_id WHERE a.local_id = $1
            """,
            ReadAppointment, localId).FirstOrDefault();

    /// <returns>The new appointment, so the caller can go straight on to admitting the patient.</returns>
    public Appointment CreateAppointment(string patientLocalId, DateOnly date, string time, string reason, string? notes)
    {
        // With allowPast null, any date before Today is refused.
        var (startsAt, hasTime) = CheckAppointment(date, time, reason, notes, null);
        var localId = NewId();
        db.InTransaction(() =>
        {
            // New appointments always start as 'Scheduled'. Blank notes are stored as NULL.
            db.Execute(
                """
                INSERT INTO appointments (local_id, patient_local_id, starts_at, has_time, reason, notes, status, created_at, updated_at)
                VALUES ($1, $2, $3, $4, $5, $6, 'Scheduled', $7, $7)
                """,
                localId, patientLocalId, startsAt, hasTime, reason.Trim(), Blank(notes), DateTimeOffset.UtcNow);
            db.LinkParents();
            // The payload sends the date and the time text as entered, not the computed instant,
            // and has no status field.
            Enqueue("appointment.create", "appointments", localId, AppointmentPayload(patientLocalId, date, time, reason, notes, null), opId: localId);
        });
        return GetAppointment(localId)!;
    }

    public void UpdateAppointment(string localId, DateOnly date, string time, string reason, string? notes, string? status)
    {
        // Loading first means a missing appointment is reported before the status is checked.
        var current = GetAppointment(localId) ?? throw new InvalidOperationException("This appointment is no longer on this PC.");
        // A null status fails here, since the list holds no null.
        if (!AppointmentStatuses.Contains(status))
            throw new ArgumentException("Choose a valid appointment status.");
        // The appointment's current day, in server time, is passed as allowPast. A past
        // appointment can then be saved on its own date, for example to mark it Missed, but not
        // moved to another past date.
        var currentDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(current.StartsAt, ServerTimeZone).DateTime);
        var (startsAt, hasTime) = CheckAppointment(date, time, reason, notes, currentDate);
        db.InTransaction(() =>
        {
            db.Execute(
                "UPDATE appointments SET starts_at = $2, has_time = $3, reason = $4, notes = $5, status = $6, updated_at = $7 WHERE local_id = $1",
                localId, startsAt, hasTime, reason.Trim(), Blank(notes), status, DateTimeOffset.UtcNow);
            // The update is versioned with the appointment's current SyncVersion.
            Enqueue("appointment.update", "appointments", localId,
                AppointmentPayload(current.PatientLocalId, date, time, reason, notes, status), current.SyncVersion);
        });
    }

    /// <summary>
    /// Rebuilds every field from the stored appointment and changes only the status, so the update
    /// is a full, versioned change.
    /// </summary>
    public void SetAppointmentStatus(string localId, string status)
    {
        var current = GetAppointment(localId) ?? throw new InvalidOperationException("This appointment is no longer on this PC.");
        var local = TimeZoneInfo.ConvertTime(current.StartsAt, ServerTimeZone);
        // An untimed appointment passes "", so it stays untimed. A timed one passes its
        // server-zone clock time in HH:mm.
        UpdateAppointment(localId, DateOnly.FromDateTime(local.DateTime),
            current.HasScheduledTime ? local.ToString("HH:mm") : "", current.Reason, current.Notes, status);
    }

    /// <summary>
    /// Goes through DeleteRecord, so an unsent appointment is simply dropped.
    /// </summary>
    public void DeleteAppointment(string localId) => DeleteRecord("appointments", "appointment", localId);

    private (DateTimeOffset StartsAt, bool HasTime) CheckAppointment(DateOnly date, string time, string reason, string? notes, DateOnly? allowPast)
    {
        if (reason.Trim() == "") throw new ArgumentException("Enter the reason for the appointment.");
        if (reason.Trim().Length > 500) throw new ArgumentException("The reason can be up to 500 characters.");
        // The notes limit counts the untrimmed text.
        if ((notes ?? "").Length > 2000) throw new ArgumentException("The notes can be up to 2000 characters.");
        if (date < Today && date != allowPast) throw new ArgumentException("Appointments cannot be scheduled in the past.");
        // A blank time means no scheduled time. Noon is then stored as the instant, with has_time
        // false.
        var hasTime = time.Trim() != "";
        var parsed = new TimeOnly(12, 0);
        // The time must be two-digit 24-hour "HH:mm": "09:30" passes, but "9:30" fails.
        if (hasTime && !TimeOnly.TryParseExact(time.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            throw new ArgumentException("Choose a valid appointment time or leave it empty.");
        return (FromServerWallClock(date, parsed), hasTime);
    }

    private static JsonObject AppointmentPayload(string patientLocalId, DateOnly date, string time, string reason, string? notes, string? status)
    {
        var payload = new JsonObject
        {
            ["patientLocalId"] = patientLocalId, ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = time.Trim(), ["reason"] = reason.Trim(), ["notes"] = notes?.Trim() ?? "",
        };
        // The status is added only when given, which keeps it out of creation payloads.
        if (status is not null) payload["status"] = status;
        return payload;
    }

    // ---------------------------------------------------------------------------- visits & prescriptions

    public List<Visit> GetVisits(string patientLocalId) =>
        db.Query(
            $"SELECT *, {string.Format(PendingSql, "visits")} AS pending FROM visits WHERE patient_local_id = $1 ORDER BY visited_at DESC, created_at DESC",
            ReadVisit, patientLocalId).Select(WithPrescriptions).ToList();

    /// <summary>
    /// Null when there is no such visit. Otherwise the prescriptions are loaded too.
    /// </summary>
    public Visit? GetVisit(string localId)
    {
        var visit = db.Query($"SELECT *, {string.Format(PendingSql, "visits")} AS pending FROM visits WHERE local_id = $1", ReadVisit, localId).FirstOrDefault();
        return visit is null ? null : WithPrescriptions(visit);
    }

    /// <summary>
    /// Visits whose patient row is missing are dropped. The null-forgiving operator relies on that
    /// filter.
    /// </summary>
    public List<(Visit Visit, Patient? Patient)> GetVisitsNeedingReview() =>
        db.Query($"SELECT *, {string.Format(PendingSql, "visits")} AS pending FROM visits WHERE safety_review IS NOT NULL OR safety_pending = 1 ORDER BY visited_at DESC", ReadVisit)
          .Select(visit => (WithPrescriptions(visit), GetPatient(visit.PatientLocalId))).Where(pair => pair.Item2 is not null).ToList()!;

    /// <summary>
    /// All checks and stock matching happen before the transaction opens.
    /// </summary>
    public Visit CreateVisit(string patientLocalId, NewVisit visit)
    {
        var (date, medicines) = CheckVisit(patientLocalId, visit);
        var localId = NewId();
        var now = DateTimeOffset.UtcNow;
        // CheckVisit guarantees at most two decimals, so 1500.50 becomes exactly 150050 cents.
        var chargeCents = (int)(visit.Charge * 100M);
        // Stock is matched against the current levels before anything is written.
        var stocked = MatchStock(medicines);
        db.InTransaction(() =>
        {
            // The visit is stored at noon on its date in the server zone. diagnosis_status is kept
            // only when there is a diagnosis. The visit is marked safety_pending when medicines
            // were prescribed without a completed Safety Check.
            db.Execute(
                """
                INSERT INTO visits (local_id, patient_local_id, visited_at, reason, investigation, investigation_findings, diagnosis,
                  diagnosis_status, notes, charge_cents, created_at, updated_at, safety_pending, tests_requested)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $11, $12, $13)
                """,
                localId, patientLocalId, FromServerWallClock(date, new TimeOnly(12, 0)), visit.Reason.Trim(), Blank(visit.Investigation),
                Blank(visit.InvestigationFindings), Blank(visit.Diagnosis), Blank(visit.Diagnosis) is null ? null : visit.DiagnosisStatus,
                Blank(visit.Notes), chargeCents, now, !visit.SafetyChecked && medicines.Count > 0, RequestedTests.Store(visit.TestsRequested));
            // Prescriptions, stock deductions and the medicine charge are written inside the same
            // transaction as the visit.
            AddMedicines(localId, medicines, stocked, now);
            db.LinkParents();
            // The op id is the visit's local id, the same as for other creations.
            Enqueue("visit.create", "visits", localId, VisitPayload(patientLocalId, visit, medicines), opId: localId);
        });
        // Returns the visit as stored, with its prescriptions and pending flag.
        return GetVisit(localId)!;
    }

    /// <summary>Replaces a saved visit's details and medicines as one versioned change. Refused for
    /// a visit the site already holds while the connected site doesn't offer "visit.update".</summary>
    public Visit UpdateVisit(string localId, NewVisit visit)
    {
            // A visit the site already holds can only be edited when the last connection listed
            // "visit.update". A visit never sent can always be edited.
            var current = GetVisit(localId) ?? throw new InvalidOperationException("This visit is no longer on this PC.");
            if (current.ServerId is not null && !ServerTakes("visit.update"))
                throw new InvalidOperationException("Editing saved visits from this app isn't switched on at ixralio.com yet. Until it is, edit them on the website.");
            // The check uses the visit's own patient, so that patient's allergies apply.
            var (date, medicines) = CheckVisit(current.PatientLocalId, visit);
            var now = DateTimeOffset.UtcNow;
        db.InTransaction(() =>
        {
            // The medicines these are replacing are taken out first, so their own stock reading
            // against this same visit doesn't double-count them.
            var handedOver = HandedOverBy(localId);
            // The earlier hand-over counts have already been captured above.
            RemoveMedicines(localId);
            // With the old deductions gone, each stock item's level includes what this visit took
            // before. A handed-over count caps each new deduction.
            var stocked = MatchStock(medicines, handedOver);
                // tests_requested changes only when tests were given ($12 is 1), and is kept
                // otherwise. Any Safety Check review is cleared, and safety_pending is worked out
                // again.
                db.Execute(
                    """
                    UPDATE visits SET visited_at = $2, reason = $3, investigation = $4, investigation_findings = $5, diagnosis = $6,
                      diagnosis_status = $7, notes = $8, charge_cents = $9, updated_at = $10, safety_pending = $11, safety_review = NULL,
                      tests_requested = CASE WHEN $12 = 1 THEN $13 ELSE tests_requested END
                    WHERE local_id = $1
                    """,
                    localId, FromServerWallClock(date, new TimeOnly(12, 0)), visit.Reason.Trim(), Blank(visit.Investigation),
                    Blank(visit.InvestigationFindings), Blank(visit.Diagnosis), Blank(visit.Diagnosis) is null ? null : visit.DiagnosisStatus,
                    Blank(visit.Notes), (int)(visit.Charge * 100M), now, !visit.SafetyChecked && medicines.Count > 0, visit.TestsRequested is not null,
                    RequestedTests.Store(visit.TestsRequested));
                AddMedicines(localId, medicines, stocked, now);
                // Versioned with the SyncVersion read before the edit. Enqueue folds it into a
                // still-queued visit.create or visit.update.
                Enqueue("visit.update", "visits", localId, VisitPayload(current.PatientLocalId, visit, medicines), current.SyncVersion);
        });
        return GetVisit(localId)!;
    }

    /// <summary>Removes a visit here and, when the site already holds it, queues its deletion with
    /// the deletion PIN. Refused for such a visit while the connected site doesn't offer
    /// "visit.delete".</summary>
    public void DeleteVisit(string localId, string deletionPin)
    {
        // Loaded first so that its server id, patient and label survive the delete.
        var visit = GetVisit(localId) ?? throw new InvalidOperationException("This visit is no longer on this PC.");
        // A visit never sent can always be deleted. One the site holds needs the "visit.delete"
        // feature.
        if (visit.ServerId is not null && !ServerTakes("visit.delete"))
            throw new InvalidOperationException("Deleting visits from this app isn't switched on at ixralio.com yet. Until it is, delete them on the website.");
        db.InTransaction(() =>
        {
            // Queued changes for the visit are dropped first, so a queued creation or update can't
            // follow the deletion.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1", localId);
            RemoveMedicines(localId);
            db.Execute("DELETE FROM visits WHERE local_id = $1", localId);
            // The deletion is queued only when the site holds the visit. The label names its date
            // and reason.
            if (visit.ServerId is { } serverId)
                Enqueue("visit.delete", null, null, new JsonObject
                {
                    ["recordId"] = serverId, ["deletionPin"] = deletionPin, ["patientLocalId"] = visit.PatientLocalId,
                    ["label"] = $"{visit.VisitDate} — {visit.Reason}",
                });
        });
    }

    // ---------------------------------------------------------------------------- stockpile

    /// <summary>How many of each stock item are recorded as taken out against this visit, by the
    /// visit itself or by its prescriptions.</summary>
    public Dictionary<string, int> StockTakenBy(string visitLocalId) =>
        db.Query(
            """
            SELECT stock_local_id, -SUM(quantity_change) AS taken FROM stock_movements
            WHERE stock_local_id IS NOT NULL AND (visit_local_id = $1
              OR prescription_server_id IN (SELECT server_id FROM prescriptions WHERE visit_local_id = $1 AND server_id IS NOT NULL))
            GROUP BY stock_local_id
            """,
            row => (StockId: row.TextOr("stock_local_id", ""), Taken: row.Int("taken") ?? 0),
            visitLocalId)
            .ToDictionary(entry => entry.StockId, entry => entry.Taken);

    /// <summary>The deposit paid toward a visit: the one on its linked appointment, or, for an unsent
    /// visit dated today, today's deposit not yet claimed by a visit.</summary>
    public int PrepaidForVisit(string visitLocalId)
    {
        // An unknown visit has no deposit.
        var visit = GetVisit(visitLocalId);
        if (visit is null) return 0;
        // The deposit on the appointment linked by server id wins. A linked deposit of 0 returns
        // 0, with no fallback to today's search.
        var linked = db.Scalar<long?>(
            "SELECT a.prepaid_cents FROM visits v JOIN appointments a ON a.server_id = v.appointment_server_id WHERE v.local_id = $1", visitLocalId);
        if (linked is { } cents) return (int)cents;
        // The fallback applies only to a visit that has never been sent and is dated today.
        if (visit.ServerId is not null || visit.VisitDate != Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) return 0;
        return PrepaidForVisitToday(visit.PatientLocalId);
    }

    // ---------------------------------------------------------------------------- settings & ID

    public ClinicSettings GetSettings() =>
        db.Query("SELECT *, EXISTS (SELECT 1 FROM outbox o WHERE o.record_local_id = 'settings') AS pending FROM settings WHERE id = 1",
            row => new ClinicSettings(row.TextOr("clinic_name", "My Clinic"), row.Text("clinic_phone"), row.Text("clinic_email"), row.Text("clinic_address"),
                row.TextOr("practitioner_name", ""), row.TextOr("practitioner_role", ""), row.TextOr("currency_code", "LKR"), row.Bool("stockpile_enabled"), row.Long("sync_version") ?? 0, row.Bool("pending"))).FirstOrDefault()
        ?? new ClinicSettings("My Clinic", null, null, null, "", "", "LKR", false, 0, false);

    /// <summary>
    /// Counts every queued change, including ones with no record id.
    /// </summary>
    public int PendingChanges() => (int)db.Scalar<long>("SELECT count(*) FROM outbox");

    /// <summary>
    /// Newest first. Each entry has its creation time, kind, message and optional detail.
    /// </summary>
    public List<SyncProblem> GetProblems() =>
        db.Query("SELECT * FROM problems ORDER BY created_at DESC",
            row => new SyncProblem(row.TextOr("id", ""), DateTimeOffset.Parse(row.TextOr("created_at", ""), CultureInfo.InvariantCulture),
                row.TextOr("kind", ""), row.TextOr("message", ""), row.Text("detail")));

    /// <summary>
    /// Only removes the local notice. Queued changes are untouched.
    /// </summary>
    public void DismissProblem(string id) => db.Execute("DELETE FROM problems WHERE id = $1", id);

    /// <summary>
    /// Saves business and report currency details. Blank clinic display details are omitted from
    /// prescriptions and receipts; saving from Getting Started also marks onboarding done, here and
    /// on the site.
    /// </summary>
    public void UpdateSettings(ClinicSettings changed, bool gettingStarted = false)
    {
        // Single trims each field and turns null into "", so the length checks below never see
        // null.
        var clean = changed with
        {
            ClinicName = Single(changed.ClinicName), ClinicPhone = Single(changed.ClinicPhone), ClinicEmail = Single(changed.ClinicEmail),
            ClinicAddress = Single(changed.ClinicAddress), PractitionerName = Single(changed.PractitionerName), PractitionerRole = Single(changed.PractitionerRole),
        };
        if (clean.ClinicName == "" || clean.PractitionerName == "" || clean.PractitionerRole == "")
            throw new ArgumentException("Clinic name and practitioner details are required.");
        // The placeholder name "My Clinic", in any case, is refused only on the Getting Started
        // path.
        if (gettingStarted && clean.ClinicName.Equals("My Clinic", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Enter your clinic's name.");
        if (clean.ClinicName.Length > 120 || clean.PractitionerName.Length > 120 || clean.PractitionerRole.Length > 120
            || clean.ClinicPhone.Length > 40 || clean.ClinicEmail.Length > 160 || clean.ClinicAddress.Length > 500)
            throw new ArgumentException("One or more settings exceed the allowed length.");
        // As for patients, only an '@' is required, and an empty email is allowed.
        if (clean.ClinicEmail != "" && !clean.ClinicEmail.Contains('@'))
            throw new ArgumentException("Enter a valid clinic email address.");
        // The currency must be one of the Currencies codes, matched exactly.
        if (!Currencies.Contains(clean.CurrencyCode))
            throw new ArgumentException("Choose a supported reporting currency.");

        // The current settings are read before the transaction to get the base version.
        var current = GetSettings();
        db.InTransaction(() =>
        {
            // Creates row 1 with defaults if it is missing, so the UPDATE below always has a row
            // to change.
            EnsureSettingsRow();
            // Blank clinic details are stored as NULL, while the payload sends "".
            db.Execute(
                "UPDATE settings SET clinic_name = $1, clinic_phone = $2, clinic_email = $3, clinic_address = $4, practitioner_name = $5,"
                + " practitioner_role = $6, currency_code = $7 WHERE id = 1",
                clean.ClinicName, Blank(clean.ClinicPhone), Blank(clean.ClinicEmail), Blank(clean.ClinicAddress),
                clean.PractitionerName, clean.PractitionerRole, clean.CurrencyCode);
            var payload = new JsonObject
            {
                ["clinicName"] = clean.ClinicName, ["clinicPhone"] = clean.ClinicPhone, ["clinicEmail"] = clean.ClinicEmail,
                ["clinicAddress"] = clean.ClinicAddress, ["practitionerName"] = clean.PractitionerName, ["practitionerRole"] = clean.PractitionerRole,
                ["currencyCode"] = clean.CurrencyCode,
            };
            // The local flag and the payload flag are written together, so this PC stops showing
            // Getting Started at once.
            if (gettingStarted)
            {
                payload["onboarded"] = true;
                db.SetMeta("onboarding_done", "1");
            }
            // The record id "settings" is the one GetSettings' pending check looks for.
            Enqueue("settings.update", null, "settings", payload, current.SyncVersion);
        });
    }

    /// <summary>Whether the Getting Started card should show: onboarding isn't finished on this PC,
    /// and the saved account says the clinic isn't onboarded on the site either.</summary>
    public bool NeedsGettingStarted()
    {
        // The local flag wins, so the card stays hidden after onboarding on this PC even before
        // the account is refreshed.
        if (db.GetMeta("onboarding_done") == "1") return false;
        var account = db.GetMeta("account");
        // With no saved account, or text that isn't a JSON object, the card is hidden.
        if (account is null || JsonNode.Parse(account) is not JsonObject node) return false;
        // Shows only when "onboarded" is present and is the boolean false. A missing key or a
        // non-boolean value hides it.
        return node["onboarded"] is JsonValue value && value.TryGetValue<bool>(out var onboarded) && !onboarded;
    }

    /// <summary>
    /// Turns whole-clinic stockpile tracking on or off, as one queued change.
    /// </summary>
    public void SetStockpileEnabled(bool enabled)
    {
        db.InTransaction(() =>
        {
            // The settings row is created if it is missing before the flag is written.
            EnsureSettingsRow();
            db.Execute("UPDATE settings SET stockpile_enabled = $1 WHERE id = 1", enabled);
            db.Execute("DELETE FROM outbox WHERE type = 'settings.stockpile'"); // only the current setting matters
            // No base version is sent. The earlier queued toggle was removed above, so one at most
            // is pending.
            Enqueue("settings.stockpile", null, "settings", new JsonObject { ["enabled"] = enabled });
        });
    }

    /// <summary>
    /// Leaves an existing row untouched, so calling it before each settings write is harmless.
    /// </summary>
    private void EnsureSettingsRow() => db.Execute(
        "INSERT INTO settings (id, clinic_name, currency_code) VALUES (1, 'My Clinic', 'LKR') ON CONFLICT(id) DO NOTHING");

    /// <summary>
    /// With no saved account, or text that isn't a JSON object, there is no summary.
    /// </summary>
    public AccountSummary? GetAccount()
    {
        var data = db.GetMeta("account");
        if (data is null || JsonNode.Parse(data) is not JsonObject node) return null;
        // A missing subscription object leaves all its fields null through the ?. chain.
        var subscription = node["subscription"] as JsonObject;
        // Label and Instant return null for missing or wrongly typed values, and dates that can't
        // be parsed also become null.
        return new AccountSummary(node["exempt"]?.GetValue<bool>() == true,
            node["monthlyCents"] is JsonValue monthly && monthly.TryGetValue<int>(out var e) ? e : null,
            node["cardFeeCents"] is JsonValue fee && fee.TryGetValue<int>(out var g) ? g : null,
            Label(subscription?["status"]), Label(subscription?["cardMethod"]), Label(subscription?["cardLastFour"]),
            Label(subscription?["cardExpiry"]), Instant(subscription?["accessUntil"]),
            Instant(subscription?["trialEndsAt"]), Instant(subscription?["nextChargeAt"]), Label(subscription?["lastError"]),
            Instant(node["asOf"]));
    }

    /// <summary>Visits and appointment deposits up to and including a day, newest first.</summary>
    public List<EarningVisit> GetEarnings(DateOnly through)
    {
        // The end is midnight at the start of the day after `through`, in server time, so
        // everything on `through` itself is included.
        var before = FromServerWallClock(through.AddDays(1), TimeOnly.MinValue);
        // The visit lines come first. The appointment deposits are appended after them.
        var rows = VisitEarnings(before);
        // Deposits taken on appointments, each on its own line with who took it.
        rows.AddRange(db.Query(
            "SELECT a.local_id, a.patient_local_id, a.reason, a.prepaid_cents, a.prepaid_at, a.prepaid_by, p.first_name, p.last_name"
            + " FROM appointments a JOIN patients p ON p.local_id = a.patient_local_id"
            + " WHERE a.prepaid_cents > 0 AND a.prepaid_at IS NOT NULL AND a.prepaid_at < $1",
            row => new EarningVisit(
                "fee:" + row.TextOr("local_id", ""), row.TextOr("patient_local_id", ""),
                (row.TextOr("first_name", "") + " " + row.TextOr("last_name", "")).Trim(), row.TextOr("reason", ""),
                ServerDate(row.TextOr("prepaid_at", "")), row.Int("prepaid_cents") ?? 0, 0, true, false,
                row.Text("prepaid_by") is { Length: > 0 } by ? by : "staff", null),
            before));
        // VisitDate is yyyy-MM-dd text, so ordinal order is date order. The sort is stable, so on
        // the same day visits stay ahead of deposits.
        return rows.OrderByDescending(entry => entry.VisitDate, StringComparer.Ordinal).ToList();
    }

    /// <summary>The deposit on a patient's appointment today, limited to appointments that have not
    /// yet become visits, so the same money never counts twice.</summary>
    public int PrepaidForVisitToday(string patientLocalId) =>
        (int)db.Scalar<long>(
            "SELECT a.prepaid_cents FROM appointments a"
            + " WHERE a.patient_local_id = $1 AND a.starts_at >= $2 AND a.starts_at < $3 AND a.status IN ('Scheduled', 'Missed', 'Completed')"
            + "   AND (a.server_id IS NULL OR NOT EXISTS (SELECT 1 FROM visits v WHERE v.appointment_server_id = a.server_id))"
            + " ORDER BY a.starts_at LIMIT 1", patientLocalId, FromServerWallClock(Today, TimeOnly.MinValue), FromServerWallClock(Today.AddDays(1), TimeOnly.MinValue));

    /// <summary>Visits before the given instant, newest first.</summary>
    private List<EarningVisit> VisitEarnings(DateTimeOffset before) =>
        db.Query(
            $$"""
            SELECT v.local_id, v.patient_local_id, v.visited_at, v.reason, v.charge_cents, v.medicine_charge_cents, v.appointment_server_id,
              v.counter_at, v.counter_paid_cents, p.first_name, p.last_name, {{string.Format(PendingSql, "v")}} AS pending
            FROM visits v JOIN patients p ON p.local_id = v.patient_local_id
            WHERE v.visited_at < $1
            ORDER BY v.visited_at DESC
            """, EarnedVisit, before);

    /// <summary>A visit as an earnings line. One that has been through the counter with no amount
    /// recorded was paid in full, as <see cref="CounterRecord"/> reads it.</summary>
    private EarningVisit EarnedVisit(LocalDatabase.Row row)
    {
        // Missing charges count as 0.
        int session = row.Int("charge_cents") ?? 0, medicine = row.Int("medicine_charge_cents") ?? 0;
        // The counter amount is null for a visit that never reached the counter. One that did but
        // has no amount counts as session plus medicine, so 1500 + 750 gives 2250.
        return new EarningVisit(
            row.TextOr("local_id", ""), row.TextOr("patient_local_id", ""),
            (row.TextOr("first_name", "") + " " + row.TextOr("last_name", "")).Trim(), row.TextOr("reason", ""),
            ServerDate(row.TextOr("visited_at", "")), session, medicine, row.Long("appointment_server_id") is not null,
            row.Bool("pending"), null,
            row.Text("counter_at") is null ? null : row.Int("counter_paid_cents") ?? session + medicine);
    }

    /// <summary>Appointments booked for a day, of any status but Cancelled.</summary>
    public int CountAppointments(DateOnly day) => (int)db.Scalar<long>(
        "SELECT count(*) FROM appointments WHERE starts_at >= $1 AND starts_at < $2 AND status <> 'Cancelled'",
        FromServerWallClock(day, TimeOnly.MinValue), FromServerWallClock(day.AddDays(1), TimeOnly.MinValue));

    // ---------------------------------------------------------------------------- stockpile reads / writes

    /// <summary>Whether two entries are the same medicine: the name with its spacing collapsed, the
    /// dose without spaces and the route, all lower case.</summary>
    public static string MedicineIdentity(string medication, string dosage, string route = "UNSPECIFIED")
    {
        // Any whitespace run in the name becomes one space, and the name is lower-cased.
        var name = string.Join(' ', medication.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // All whitespace is removed from the dose, so "500 mg" and "500mg" match.
        var dose = string.Concat(dosage.Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();
        // "Paracetamol", "500 mg", "BY_MOUTH" gives "paracetamol::500mg::by_mouth". With no dose
        // it gives "paracetamol::by_mouth".
        var key = dose == "" ? name : $"{name}::{dose}";
        // An empty or UNSPECIFIED route adds nothing, so these entries match regardless of route
        // text.
        return (route is "" or "UNSPECIFIED") ? key : $"{key}::{route.ToLowerInvariant()}";
    }

    public List<StockItem> GetStockItems()
    {
        // Every movement is loaded once and grouped by stock item, including movements of inactive
        // items.
        var movements = db.Query(
            $"SELECT *, {string.Format(PendingSql, "stock_movements")} AS pending FROM stock_movements ORDER BY recorded_at DESC, created_at DESC",
            row => new StockMovement(row.TextOr("local_id", ""), row.Int("server_id"), row.TextOr("stock_local_id", ""), row.Int("quantity_change") ?? 0,
                ServerDate(row.TextOr("recorded_at", "")), row.Text("note"), row.TextOr("source", "MANUAL"), row.Long("sync_version") ?? 0, row.Bool("pending"), row.Text("visit_local_id") is not null))
            .GroupBy(movement => movement.StockLocalId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<StockMovement>)group.ToList());
        // Only active items are returned. Quantity is the sum of the item's movements, with no
        // stored count.
        return db.Query(
            $"SELECT *, {string.Format(PendingSql, "stock_items")} AS pending FROM stock_items WHERE active = 1 ORDER BY medication COLLATE NOCASE, dosage COLLATE NOCASE",
            row =>
            {
                var localId = row.TextOr("local_id", "");
                var entries = movements.GetValueOrDefault(localId) ?? Array.Empty<StockMovement>();
                return new StockItem
                {
                    LocalId = localId, ServerId = row.Int("server_id"), Medication = row.TextOr("medication", ""), Dosage = row.TextOr("dosage", ""),
                    Route = row.TextOr("route", "UNSPECIFIED"), UnitType = row.TextOr("unit_type", "TABLET"),
                    UnitPriceCents = row.Int("unit_price_cents") ?? 0, LowStockThreshold = row.Int("low_stock_threshold") ?? 0,
                    SyncVersion = row.Long("sync_version") ?? 0, Pending = row.Bool("pending"), Movements = entries,
                    Quantity = entries.Sum(movement => movement.QuantityChange),
                };
            });
    }

    private StockDetails CheckStock(StockDetails details, string? exceptLocalId)
    {
        // Any whitespace run in the name or dose becomes a single space.
        var clean = details with { Medication = string.Join(' ', details.Medication.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            Dosage = string.Join(' ', details.Dosage.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) };
        // The route must be in StockRoutes and the unit type must be one of the UnitTypes values.
        if (clean.Medication == "" || clean.Medication.Length > 120 || clean.Dosage == "" || clean.Dosage.Length > 80
            || !StockRoutes.Contains(clean.Route) || !UnitTypes.Any(unit => unit.Value == clean.UnitType))
            throw new ArgumentException("Enter a valid medicine name, dose, route, and type.");
        // The price must be 0 to 10,000,000 with at most two decimals, so the cents conversion
        // stays exact.
        if (clean.UnitPrice < 0 || decimal.Round(clean.UnitPrice, 2) != clean.UnitPrice || clean.UnitPrice > 10_000_000M)
            throw new ArgumentException("Enter a valid unit price with up to two decimal places.");
        if (clean.LowStockThreshold < 0)
            throw new ArgumentException("The low-stock level must be a whole number of zero or more.");
        var key = MedicineIdentity(clean.Medication, clean.Dosage, clean.Route);
        // Duplicates are judged by MedicineIdentity across all active items. The item being edited
        // is excluded.
        if (GetStockItems().Any(item => item.LocalId != exceptLocalId && MedicineIdentity(item.Medication, item.Dosage, item.Route) == key))
            throw new ArgumentException(clean.Medication + " " + clean.Dosage + " is already in the stockpile.");
        return clean;
    }

    /// <summary>
    /// The price goes out in cents: 12.50 becomes 1250.
    /// </summary>
    private static JsonObject StockPayload(StockDetails details) => new()
    {
        ["medication"] = details.Medication, ["dosage"] = details.Dosage, ["route"] = details.Route, ["unitType"] = details.UnitType,
        ["unitPriceCents"] = (int)(details.UnitPrice * 100M), ["lowStockThreshold"] = details.LowStockThreshold,
    };

    public StockItem AddStockItem(StockDetails details, int initialQuantity)
    {
        var clean = CheckStock(details, null);
        // Zero is allowed and then records no movement.
        if (initialQuantity < 0) throw new ArgumentException("Stock quantities must be whole numbers of zero or more.");
        var localId = NewId();
        var now = DateTimeOffset.UtcNow;
        db.InTransaction(() =>
        {
            db.Execute(
                "INSERT INTO stock_items (local_id, medication, dosage, route, unit_type, unit_price_cents, low_stock_threshold, active, created_at, updated_at)"
                + " VALUES ($1, $2, $3, $4, $5, $6, $7, 1, $8, $8)",
                localId, clean.Medication, clean.Dosage, clean.Route, clean.UnitType, (int)(clean.UnitPrice * 100M), clean.LowStockThreshold, now);
            // The opening stock is its own movement, because an item's quantity is only ever the
            // sum of its movements.
            if (initialQuantity > 0)
                db.Execute(
                    "INSERT INTO stock_movements (local_id, stock_local_id, quantity_change, recorded_at, note, source, created_at, visit_local_id)"
                    + " VALUES ($1, $2, $3, $4, 'Initial stock', 'MANUAL', $4, $5)",
                    NewId(), localId, initialQuantity, now, "stock:" + localId);
            var payload = StockPayload(clean);
            // The initial quantity travels with the creation instead of as a separate movement
            // change.
            payload["initialQuantity"] = initialQuantity;
            Enqueue("stock.create", "stock_items", localId, payload, opId: localId);
        });
        // Re-read through GetStockItems, so the result carries its computed quantity and
        // movements.
        return GetStockItems().First(item => item.LocalId == localId);
    }

    public void UpdateStockItem(string localId, StockDetails details)
    {
        // Existence is checked before validation, so a missing item reports first.
        var item = GetStockItems().FirstOrDefault(entry => entry.LocalId == localId) ?? throw new InvalidOperationException("This medicine is no longer in the stockpile.");
        // The item's own local id is passed so it isn't counted as its own duplicate.
        var clean = CheckStock(details, localId);
        db.InTransaction(() =>
        {
            db.Execute(
                "UPDATE stock_items SET medication = $2, dosage = $3, route = $4, unit_type = $5, unit_price_cents = $6, low_stock_threshold = $7, updated_at = $8 WHERE local_id = $1",
                localId, clean.Medication, clean.Dosage, clean.Route, clean.UnitType, (int)(clean.UnitPrice * 100M), clean.LowStockThreshold, DateTimeOffset.UtcNow);
            var payload = StockPayload(clean);
            payload["stockLocalId"] = localId;
            // Versioned with the item's SyncVersion. Enqueue folds it into a still-queued
            // stock.create.
            Enqueue("stock.update", "stock_items", localId, payload, item.SyncVersion);
        });
    }

    public void DeleteStockItem(string localId, string deletionPin)
    {
        // Read before the transaction so the server id and label survive the delete.
        var item = GetStockItems().FirstOrDefault(entry => entry.LocalId == localId) ?? throw new InvalidOperationException("This medicine is no longer in the stockpile.");
        db.InTransaction(() =>
        {
            // A medicine whose creation was never sent has nothing to delete on the site.
            var neverSent = db.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1 AND type = 'stock.create'", localId) > 0;
            // Queued changes for the item or its movements, found through their stockLocalId
            // payload text, are dropped.
            db.Execute("DELETE FROM outbox WHERE record_local_id = $1 OR payload LIKE $2", localId, $"%\"stockLocalId\":\"{localId}\"%");
            // The item's movement history is deleted with it.
            db.Execute("DELETE FROM stock_movements WHERE stock_local_id = $1", localId);
            db.Execute("DELETE FROM stock_items WHERE local_id = $1", localId);
            // A deletion is queued only when the item's creation has already gone out and the site
            // has given it a server id.
            if (!neverSent && item.ServerId is { } serverId)
                Enqueue("stock.delete", null, null, new JsonObject
                {
                    ["stock"] = serverId, ["deletionPin"] = deletionPin,
                    ["label"] = item.Medication + " " + item.Dosage,
                });
        });
    }

    /// <summary>Records a correction or addition on the item's own history, as one queued change.</summary>
    public void AddStockMovement(string stockLocalId, int quantityChange, DateOnly recordedOn, string? note)
    {
        var item = GetStockItems().FirstOrDefault(entry => entry.LocalId == stockLocalId) ?? throw new InvalidOperationException("This medicine is no longer in the stockpile.");
        // The change must be non-zero, and the note at most 500 characters once trimmed.
        CheckMovement(quantityChange, note);
        // The running total can't go below zero: with 5 in stock, a change of -7 is refused.
        if (item.Quantity + quantityChange < 0) throw new ArgumentException("This update would make the stock quantity negative.");
        var localId = NewId();
        db.InTransaction(() =>
        {
            // The item's server id is stored when known and is null for an item not yet sent. The
            // entry is dated noon on the chosen day in server time.
            db.Execute(
                "INSERT INTO stock_movements (local_id, stock_local_id, stock_server_id, quantity_change, recorded_at, note, source, created_at)"
                + " VALUES ($1, $2, $3, $4, $5, $6, 'MANUAL', $7)",
                localId, stockLocalId, item.ServerId, quantityChange, FromServerWallClock(recordedOn, new TimeOnly(12, 0)), Blank(note), DateTimeOffset.UtcNow);
            // The payload names the item by local id. The op id is the movement's own local id.
            Enqueue("stock.movement.create", "stock_movements", localId, MovementPayload(item, quantityChange, recordedOn, note), opId: localId);
        });
    }

    /// <summary>Corrects a manual stockpile entry in place — everything about it except which item
    /// it belongs to.</summary>
    public void UpdateStockMovement(string movementLocalId, int quantityChange, DateOnly recordedOn, string? note)
    {
        // The owning item is found by scanning every active item's movements.
        var item = GetStockItems().FirstOrDefault(entry => entry.Movements.Any(m => m.LocalId == movementLocalId))
            ?? throw new InvalidOperationException("This stock entry is no longer on this PC.");
        var movement = item.Movements.First(m => m.LocalId == movementLocalId);
        // Only manual entries can be edited here. Dispensing deductions and entries flagged
        // Estimated belong to their visits.
        if (movement.Source != "MANUAL" || movement.Estimated)
            throw new ArgumentException("Prescription deductions must be changed by editing the visit.");
        CheckMovement(quantityChange, note);
        // The old change is swapped for the new one: with 10 in stock and an entry of +4, a new +1
        // leaves 7, while a new -7 would leave -1 and is refused.
        if (item.Quantity - movement.QuantityChange + quantityChange < 0)
            throw new ArgumentException("This edit would make the stock quantity negative.");
        db.InTransaction(() =>
        {
            db.Execute(
                "UPDATE stock_movements SET quantity_change = $2, recorded_at = $3, note = $4 WHERE local_id = $1",
                movementLocalId, quantityChange, FromServerWallClock(recordedOn, new TimeOnly(12, 0)), Blank(note));
            var payload = MovementPayload(item, quantityChange, recordedOn, note);
            payload.Remove("stockLocalId"); // aimed at the entry itself, not by content
            // Versioned with the entry's own SyncVersion. Enqueue folds it into a still-queued
            // creation of this entry.
            Enqueue("stock.movement.update", "stock_movements", movementLocalId, payload, movement.SyncVersion);
        });
    }

    /// <summary>
    /// Shared by adding and editing movements.
    /// </summary>
    private static void CheckMovement(int quantityChange, string? note)
    {
        if (quantityChange == 0) throw new ArgumentException("Enter a non-zero whole-number stock change.");
        if ((note ?? "").Trim().Length > 500) throw new ArgumentException("The note can be up to 500 characters.");
    }

    /// <summary>
    /// The note is trimmed and null becomes "". The label is the item's medicine and dose, as shown
    /// to the user.
    /// </summary>
    private static JsonObject MovementPayload(StockItem item, int quantityChange, DateOnly recordedOn, string? note) => new()
    {
        ["stockLocalId"] = item.LocalId, ["quantityChange"] = quantityChange,
        ["recordedAt"] = recordedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["note"] = note?.Trim() ?? "",
        ["label"] = item.Medication + " " + item.Dosage,
    };

    /// <summary>Matches each medicine, in order, to a stockpile entry of the same identity with enough
    /// left; a medicine without such a match costs nothing and takes nothing. With the stockpile off,
    /// nothing matches.</summary>
    private List<StockMatch> MatchStock(IReadOnlyList<NewPrescription> medicines, IReadOnlyDictionary<string, int>? handedOver = null)
    {
        // One match is always returned per medicine, in order, because AddMedicines pairs them by
        // index.
        var result = new List<StockMatch>();
        // With the stockpile off, every medicine gets an empty match: no price, no fee, no
        // deduction.
        if (!GetSettings().StockpileEnabled)
        {
            result.AddRange(medicines.Select(_ => new StockMatch(0, 0, null, 0, null)));
            return result;
        }
        // Room starts at each item's current total. CheckStock keeps identities unique among
        // active items.
        var remaining = GetStockItems().ToDictionary(item => MedicineIdentity(item.Medication, item.Dosage, item.Route), item => (Item: item, Room: item.Quantity));
        // How many of a medicine were actually handed over can only shrink what's deducted here,
        // never grow it past what's prescribed.
        foreach (var prescription in medicines)
        {
            var key = MedicineIdentity(prescription.Medication, prescription.Dosage, prescription.Route);
            int? received = handedOver is not null && handedOver.TryGetValue(key, out var handed)
                ? handed : null;
            // A handed-over count can only lower the deduction: with 3 handed over of 5
            // prescribed, 3 are taken. With 8 handed over, 5 are taken.
            var needs = received is { } kept ? Math.Min(kept, prescription.Quantity) : prescription.Quantity;
            // Matching is all or nothing. With 10 left, a first row needing 6 leaves 4, so a
            // second row needing 6 matches nothing.
            if (remaining.TryGetValue(key, out var found) && found.Room >= needs)
            {
                remaining[key] = (found.Item, found.Room - needs);
                // The fee is the unit price times the units taken. HandedOver stays null unless a
                // hand-over count existed.
                result.Add(new StockMatch(found.Item.UnitPriceCents, found.Item.UnitPriceCents * needs, found.Item.LocalId, needs, received is null ? null : needs));
            }
            else result.Add(new StockMatch(0, 0, null, 0, null));
        }
        return result;
    }

    public PrescriptionSetup GetPrescriptionSetup()
    {
        // Missing margins default to 15 mm and a missing paper to A4. Pending starts false here.
        var setup = db.Query(
            "SELECT * FROM prescription_template WHERE id = 1",
            row => new PrescriptionSetup(row.TextOr("header_html", ""), row.Text("source_file_name"),
                row.TextOr("paper", "A4"), row.Int("margin_top") ?? 15, row.Int("margin_right") ?? 15, row.Int("margin_bottom") ?? 15, row.Int("margin_left") ?? 15,
                row.Long("sync_version") ?? 0, false)).FirstOrDefault();
        // With no template row the defaults are used. Otherwise Pending is true while a change
        // under the id "template" is queued.
        return setup is null ? PrescriptionSetup.Default : setup with { Pending = db.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = 'template'") > 0 };
    }

    /// <summary>
    /// Saves the paper and margins, and the header HTML when one is given, as one queued
    /// "template.update".
    /// </summary>
    public void SavePrescriptionSetup(string paper, int top, int right, int bottom, int left, string? headerHtml, string? sourceFileName = null)
    {
        // An unknown paper value falls back to A4.
        if (!Papers.Any(option => option.Value == paper)) paper = "A4";
        // Read before the transaction for the base version.
        var current = GetPrescriptionSetup();
        db.InTransaction(() =>
        {
            // Creates row 1 if needed, so the UPDATE always has a row to change.
            db.Execute("INSERT INTO prescription_template (id) VALUES (1) ON CONFLICT(id) DO NOTHING");
            // Margins are clamped to 5 to 40 mm, so 2 becomes 5 and 50 becomes 40, and the clamped
            // values are also what is sent.
            db.Execute(
                "UPDATE prescription_template SET paper = $1, margin_top = $2, margin_right = $3, margin_bottom = $4, margin_left = $5 WHERE id = 1",
                paper, ClampMargin(top), ClampMargin(right), ClampMargin(bottom), ClampMargin(left));
            var payload = new JsonObject { ["paper"] = paper, ["marginTopMm"] = ClampMargin(top), ["marginRightMm"] = ClampMargin(right), ["marginBottomMm"] = ClampMargin(bottom), ["marginLeftMm"] = ClampMargin(left) };
            // A null header leaves the stored header and file name as they are.
            if (headerHtml is not null)
            {
                // A blank header clears the file name.
                var fileName = headerHtml.Trim() == "" ? null : sourceFileName;
                db.Execute("UPDATE prescription_template SET header_html = $1, source_file_name = $2 WHERE id = 1", headerHtml, fileName);
                payload["headerHtml"] = headerHtml;
                payload["sourceFileName"] = fileName;
            }
            // No "before" is sent. Enqueue adds the row under the "template" id that
            // GetPrescriptionSetup checks.
            Enqueue("template.update", null, "template", payload, current.SyncVersion);
        });
    }

    /// <summary>A simple centred prescription header with the clinic's and the doctor's names.</summary>
    public static string StarterHeader(string clinicName, string doctorName)
    {
        // Names are HTML-encoded, so "A & B Clinic" is written as "A &amp; B Clinic" and can't
        // break the markup.
        static string Encode(string text) => WebUtility.HtmlEncode(text);
        return $"<p style=\"text-align:center;font-size:22pt;font-weight:700;color:#1e3a8a\">{Encode(clinicName)}</p>"
            + $"<p style=\"text-align:center;font-size:12pt;color:#374151\">{Encode(doctorName)}</p><hr>";
    }

    /// <summary>
    /// CheckPatient matches these exact strings, and "Female" also gates the pregnancy status.
    /// </summary>
    public static readonly string[] Genders = ["Female", "Male", "Other", "Prefer not to say"];

    /// <summary>The appointment statuses a stored appointment may have.</summary>
    public static readonly string[] AppointmentStatuses = ["Scheduled", "Completed", "Visited", "Cancelled", "Missed"];
    /// <summary>
    /// UpdateMoreHistory accepts only these values, matched exactly, or an empty value.
    /// </summary>
    public static readonly string[] BloodGroups = ["A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-"];
    /// <summary>
    /// UpdateSettings accepts only these codes, matched exactly.
    /// </summary>
    public static readonly string[] Currencies = ["USD", "LKR", "EUR", "GBP", "INR", "AUD", "CAD"];
    /// <summary>
    /// The Value is what CheckStock accepts and what is stored. The Label is for display.
    /// </summary>
    public static readonly (string Value, string Label)[] UnitTypes = [("TABLET", "Tablet"), ("BOTTLE", "Bottle"), ("OTHER", "Other")];

    /// <summary>Every route a stockpile entry accepts.</summary>
    private static readonly string[] StockRoutes =
        ["BY_MOUTH", "TOPICAL", "BY_EYE", "BY_EAR", "INHALATION", "RECTAL", "INTRAVENOUS", "INTRAMUSCULAR", "SUBCUTANEOUS", "OTHER"];
    /// <summary>
    /// SavePrescriptionSetup replaces any Value not listed with A4.
    /// </summary>
    public static readonly (string Value, string Label)[] Papers = [("A4", "A4"), ("A5", "A5"), ("LETTER", "Letter")];
}
