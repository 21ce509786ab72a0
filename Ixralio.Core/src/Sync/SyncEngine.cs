/*
 * Keeps a local clinic database and a server in step. SyncAsync runs one sync at a time under a
 * semaphore: it pushes queued outbox rows, pulls pages of server changes, then pushes again so
 * records that gained server ids on the pull can carry their dependents up. BuildBatch turns
 * outbox rows into server operations by swapping local ids for server ids, and Accepted and
 * TurnedDown settle each reply, either recording the server id or logging a problem and dropping
 * local copies the server never kept. Pulling walks a cursor page by page, and Apply upserts each
 * table through Target, which skips rows that still have an unsent local change. The push and pull
 * sides share state through meta keys such as cursor, full_resync, server_features and
 * restore_up_to.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

/// <summary>
/// Talks to the server, both ways. Pushing sends what's in the local queue; pulling takes everything the server says is
/// new. The two meet at a version number: every record carries its number, and the server refuses a change unless it
/// still has the number the client was editing. So a change made somewhere else meanwhile is put aside where it can't be
/// lost, rather than quietly written over.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// The most outbox rows read in one push round; BuildBatch passes it as the LIMIT. A queue of
    /// 250 sendable rows therefore goes up as 100, 100 and 50 over three rounds, and a fourth round
    /// finds nothing and ends the loop.
    /// </summary>
    private const int Batch = 100;

    private readonly LocalDatabase db;
    private readonly IIxralioApi api;
    /// <summary>
    /// Allows one sync at a time. A second SyncAsync waits here until the first one releases it in
    /// its finally block.
    /// </summary>
    private readonly SemaphoreSlim running = new(1, 1);

    /// <summary>
    /// Outbox type names that also serve as feature flags. BuildBatch checks four of them against
    /// the comma-separated server_features list saved on every pull. Accepted, TurnedDown and
    /// Describe match outbox types against them.
    /// </summary>
    public const string HistoryFeature = "patient.history";
    public const string PatientDeleteFeature = "patient.delete";
    public const string StatusFeature = "patient.status";
    public const string MoreHistoryFeature = "patient.moreHistory";
    public const string VisitUpdateFeature = "visit.update";
    public const string VisitDeleteFeature = "visit.delete";
    /// <summary>
    /// Used as a prefix rather than an exact type: when the server lacks this feature, BuildBatch
    /// holds back every type that starts with settings.usual.
    /// </summary>
    public const string UsualFeature = "settings.usual";
    public const string ReportedFeature = "patient.reported";

    public SyncEngine(LocalDatabase db, IIxralioApi api)
    {
        this.db = db;
        this.api = api;
    }

    public async Task<SyncReport> SyncAsync(CancellationToken cancel = default)
    {
        // The wait honours the token. A cancelled caller never takes the semaphore, and because
        // the try has not been entered yet, it never reaches the finally that would release it.
        await this.running.WaitAsync(cancel);
        try
        {
            // Declared outside the inner try so that the offline report can still carry the counts
            // from a push that finished before the connection dropped.
            var sent = 0;
            var problems = 0;
            try
            {
                (sent, problems) = await PushAsync(cancel);
                (var received, var pullProblems) = await PullAsync(cancel);
                // The pull's second value counts records put back after lost deletes. Each of
                // those also gets a problem row, so it is added to problems rather than to
                // received.
                problems += pullProblems;

                // What came down can clear the way for what was waiting: a server id arrives for a
                // record made offline, and the visit that was waiting on it can go up now.
                (var more, var repushProblems) = await PushAsync(cancel);
                // Anything sent by the second push is added to the first push's count, so the
                // report shows one total for the run.
                sent += more;
                problems += repushProblems;

                // Written only when all three steps finish. An offline run leaves last_sync as it
                // was.
                await this.db.RunAsync(store => store.SetMeta("last_sync", LocalDatabase.Instant(DateTimeOffset.UtcNow)));
                return new SyncReport(sent, received, problems, false, null);
            }
            catch (OfflineException ex)
            {
                // Received is reported as 0 here even if some pull pages were applied and saved
                // before the failure.
                return new SyncReport(sent, 0, problems, true, ex.Message);
            }
        }
        finally
        {
            this.running.Release();
        }
    }

    // ---------- Up ----------

    private async Task<(int sent, int problems)> PushAsync(CancellationToken cancel)
    {
        // Each round reads up to Batch rows, sends them and settles the replies. The loop stops
        // when a round has nothing to send or the server answers with no results. Counts add up
        // across rounds.
        var sent = 0;
        var problems = 0;

        while (true)
        {
            // A change named to a record that still has no server id can't be sent: it's taken out of the queue and a
            // full pull is asked for, which brings back what the server actually has.
            var work = await this.db.RunAsync(store => BuildBatch(store));
            var lost = work.lost;
            var batch = work.batch;

            // Lost rows are removed and full_resync is set in one InTransaction call. The next
            // PullAsync then starts from cursor 0 instead of the saved cursor, so the missing
            // server records come back.
            if (lost.Count > 0)
            {
                await this.db.RunAsync(store => store.InTransaction(() =>
                {
                    foreach (var item in lost)
                    {
                        store.Execute("DELETE FROM outbox WHERE id = $1", item.Id);
                    }

                    store.SetMeta("full_resync", "1");
                }));

                // If every row in the round was lost, the loop reads again. The deleted rows no
                // longer fill the LIMIT, so rows behind them come up. Once none are left, both
                // lists are empty and the check below breaks out.
                if (batch.Count == 0)
                {
                    continue;
                }
            }

            if (batch.Count == 0)
            {
                break;
            }

            IReadOnlyList<PushResult> results;
            try
            {
                // Only the rebuilt operations go over the wire. The stored payload stays on each
                // Outgoing so Describe can use it if the change is turned down.
                results = await this.api.PushAsync(batch.Select(item => item.Operation).ToList(), cancel);
            }
            catch (OfflineException ex)
            {
                // The error is noted against the first row of the batch only, then rethrown so
                // SyncAsync reports the run as offline. Nothing leaves the outbox, so the same
                // rows are read and sent on the next sync.
                await this.db.RunAsync(store => store.Execute(
                    "UPDATE outbox SET attempts = attempts + 1, last_error = $2 WHERE id = $1", batch[0].Id, ex.Message));
                throw;
            }

            // Replies are matched by the outbox id that BuildBatch put in each operation's id
            // field. A reply whose id is not in this batch is skipped without counting.
            var byId = batch.ToDictionary(item => item.Id);

            // All replies of one round are settled inside a single InTransaction call, after the
            // network call has returned.
            await this.db.RunAsync(store => store.InTransaction(() =>
            {
                foreach (var result in results)
                {
                    if (!byId.TryGetValue(result.Id, out var item))
                    {
                        continue;
                    }

                    // Any status other than ok counts as turned down. TurnedDown stores the status
                    // string itself as the problem kind.
                    if (result.Status == "ok")
                    {
                        Accepted(store, item, result);
                        sent++;
                    }
                    else
                    {
                        TurnedDown(store, item, result);
                        problems++;
                    }
                }
            }));

            // Without this check, an empty reply would loop forever: nothing would leave the
            // outbox, so the next round would read and send the same rows again.
            if (results.Count == 0)
            {
                break;
            }
        }

        // The totals cover every round, including rows turned down in earlier rounds before a
        // later round stopped the loop.
        return (sent, problems);
    }

    /// <summary>
    /// Takes the next few changes off the queue, putting the server's ids in place of the local ones each names, and names
    /// the ones that can't be sent at all.
    /// </summary>
    private static (List<Outgoing> batch, List<Outgoing> lost) BuildBatch(LocalDatabase store)
    {
        // When server_features is missing, the split yields one empty entry. No optional kind
        // matches, so all four gated kinds stay queued until a pull saves a feature list.
        var features = (store.GetMeta("server_features") ?? "").Split(',');

        // An older server has no home for the kinds added afterwards: they're left in the queue until the server is updated.
        var takesHistory = Array.Exists(features, f => f == SyncEngine.HistoryFeature);
        var takesVaccinations = Array.Exists(features, f => f == SyncEngine.MoreHistoryFeature);
        var takesUsuals = Array.Exists(features, f => f == SyncEngine.UsualFeature);
        var takesReported = Array.Exists(features, f => f == SyncEngine.ReportedFeature);
        // Each gate pairs a 0/1 flag with a type. With the flag at 1 the OR lets every row
        // through; with 0, rows of that type are filtered out of this read but stay in the outbox.
        // The usual-medicines gate ($6) has no type parameter because its prefix is written into
        // the SQL. Rows come ordered by seq.
        var rows = store.Query(
            "SELECT id, type, record_table, record_local_id, payload, base_version FROM outbox\n" +
            "WHERE ($2 = 1 OR type <> $3) AND ($4 = 1 OR type <> $5) AND ($6 = 1 OR type NOT LIKE 'settings.usual.%')\n" +
            "  AND ($7 = 1 OR type <> $8) ORDER BY seq LIMIT $1",
            row => (
                Id: row.TextOr("id", ""),
                Type: row.TextOr("type", ""),
                Table: row.Text("record_table"),
                RecordLocalId: row.Text("record_local_id"),
                Payload: row.TextOr("payload", ""),
                BaseVersion: row.Long("base_version")),
            SyncEngine.Batch, takesHistory ? 1 : 0, SyncEngine.HistoryFeature, takesVaccinations ? 1 : 0,
            SyncEngine.MoreHistoryFeature, takesUsuals ? 1 : 0, takesReported ? 1 : 0, SyncEngine.ReportedFeature);

        var batch = new List<Outgoing>();
        var lost = new List<Outgoing>();

        foreach (var item in rows)
        {
            // The stored object keeps the payload as read, local ids intact, for Describe. The
            // operation is built on a deep clone so that removing and renaming keys never touches
            // it.
            var stored = JsonNode.Parse(item.Payload)!.AsObject();
            var payload = (JsonObject)stored.DeepClone();
            // The id field carries the outbox id so PushAsync can match the reply back to this
            // row. The type field tells the server which kind of change this is.
            payload["id"] = item.Id;
            payload["type"] = item.Type;

            // patientLocalId becomes patient. If the local patient has a server id, patient is
            // that number; otherwise it is an object holding clientId, so a change queued behind
            // an unsent patient can still name it. Example: local id p1 with server_id 42 gives
            // patient: 42.
            if (payload["patientLocalId"]?.GetValue<string>() is { } patientLocal)
            {
                payload.Remove("patientLocalId");
                var serverPatient = store.Scalar<long?>("SELECT server_id FROM patients WHERE local_id = $1", patientLocal);
                payload["patient"] = serverPatient is { } id ? id : new JsonObject { ["clientId"] = patientLocal };
            }

            // Stock gets the same swap: stockLocalId becomes stock, either a server id or a
            // clientId object.
            if (payload["stockLocalId"]?.GetValue<string>() is { } stockLocal)
            {
                payload.Remove("stockLocalId");
                var serverStock = store.Scalar<long?>("SELECT server_id FROM stock_items WHERE local_id = $1", stockLocal);
                payload["stock"] = serverStock is { } id ? id : new JsonObject { ["clientId"] = stockLocal };
            }

            // This is the only place a change can become lost. The recordLocalId must resolve to a
            // server id in the row's record_table; otherwise the change is set aside instead of
            // being sent.
            if (payload["recordLocalId"]?.GetValue<string>() is { } recordLocal && item.Table is { } table)
            {
                payload.Remove("recordLocalId");
                // A change to a record that has no server id: it can't be sent, so it's set aside [PushAsync].
                if (store.Scalar<long?>($"SELECT server_id FROM {table} WHERE local_id = $1", recordLocal) is not { } serverId)
                {
                    // A lost row keeps the partly rebuilt operation, but PushAsync only uses its
                    // Id to delete it from the outbox.
                    lost.Add(new Outgoing(item.Id, item.Type, item.Table, item.RecordLocalId, payload, stored));
                    continue;
                }

                payload["recordId"] = serverId;
            }
            else if (item.Type.EndsWith(".update", StringComparison.Ordinal) && item.Table is { } updatedTable && item.RecordLocalId is { } updatedId)
            {
                // Updates with no recordLocalId in the payload take the record from the row's own
                // columns. Unlike the branch above, a missing server id is not set aside here;
                // recordId is simply sent as null.
                payload["recordId"] = store.Scalar<long?>($"SELECT server_id FROM {updatedTable} WHERE local_id = $1", updatedId);
            }

            // A row with a null base_version sends no baseVersion key at all, rather than a null
            // value.
            if (item.BaseVersion is { } baseVersion)
            {
                payload["baseVersion"] = baseVersion;
            }

            batch.Add(new Outgoing(item.Id, item.Type, item.Table, item.RecordLocalId, payload, stored));
        }

        return (batch, lost);
    }

    /// <summary>
    /// Operation is what goes to the server, with server ids swapped in. Payload is the outbox JSON
    /// as stored, still holding local ids, which Describe reads to find the patient's name.
    /// </summary>
    private sealed record Outgoing(string Id, string Type, string? Table, string? RecordLocalId, JsonObject Operation, JsonObject Payload);

    /// <summary>
    /// Settles a reply with status ok. The outbox row always goes first. A visit update then
    /// refreshes the visit's safety fields. A create that came back with a RecordId gets its server
    /// id and the cleanup for its table. Any other kind needs nothing further here.
    /// </summary>
    private static void Accepted(LocalDatabase store, Outgoing item, PushResult result)
    {
        store.Execute("DELETE FROM outbox WHERE id = $1", item.Id);

        if (item.Type == SyncEngine.VisitUpdateFeature && item.RecordLocalId is { } visitId)
        {
            SyncEngine.VisitUploaded(store, visitId, result.Safety);
            return;
        }

        // A create whose reply has no RecordId is left without a server id. Changes that name it
        // by recordLocalId will keep being set aside by BuildBatch.
        if (!item.Type.EndsWith(".create", StringComparison.Ordinal) || item.Table == null || item.RecordLocalId == null || result.RecordId is not { } serverId)
        {
            return;
        }

        // Done before the cleanup below, so any duplicate row the server matched is folded into
        // this record first.
        SyncEngine.AssignServerId(store, item.Table, item.RecordLocalId, serverId);

        // The patient is on the server now: whatever problem was shown against it goes.
        if (item.Table == "patients")
        {
            store.Execute("UPDATE patients SET problem = NULL WHERE local_id = $1", item.RecordLocalId);
        }

        // Movements estimated here for the new stock item go: the server sends its own.
        if (item.Type == "stock.create")
        {
            // Stock estimates are keyed by a visit_local_id made of stock: plus the item's local
            // id, not by a real visit. For local id s1, the rows removed are those with
            // visit_local_id stock:s1 and no server id.
            store.Execute("DELETE FROM stock_movements WHERE visit_local_id = $1 AND server_id IS NULL",
                "stock:" + item.RecordLocalId);
        }

        if (item.Type == "visit.create")
        {
            VisitUploaded(store, item.RecordLocalId, result.Safety);
        }

        store.LinkParents();
    }

    /// <summary>
    /// The server has taken a visit and checked its prescription: its own version of what was being dispensed replaces whatever was estimated
    /// here before it, and anything there is to say about the visit is shown with it, noted against it.
    /// </summary>
    private static void VisitUploaded(LocalDatabase store, string visitLocalId, SafetyCounts? counts)
    {
        // Estimates: the server's rows take their place.
        store.Execute("DELETE FROM prescriptions WHERE visit_local_id = $1 AND server_id IS NULL", visitLocalId);
        store.Execute("DELETE FROM stock_movements WHERE visit_local_id = $1 AND server_id IS NULL", visitLocalId);

        // Any of the four counts above zero marks the visit for review. Null counts, or all zeros,
        // clear safety_review. Example: Warnings 1, Flags 0, Doses 2, Unresolved 0 sums to 3, so
        // the text from DescribeSafety is stored.
        var warned = counts is not null && (counts.Warnings + counts.Flags + counts.Doses + counts.Unresolved) > 0;

        // safety_pending is cleared in either case, because the server has now run its check on
        // this visit.
        store.Execute("UPDATE visits SET safety_pending = 0, safety_review = $2 WHERE local_id = $1",
            visitLocalId, warned ? DescribeSafety(counts!) : null);
    }

    /// <summary>A plain-language summary of what a safety check turned up.</summary>
    public static string DescribeSafety(SafetyCounts counts)
    {
        // Parts appear in a fixed order, only for counts above zero, and use the singular at
        // exactly 1. Example: Warnings 2 and Doses 1 give "Checked after upload: 2 interaction
        // warnings, 1 dose warning." followed by the closing sentence. VisitUploaded calls it only
        // when some count is above zero.
        var parts = new List<string>();

        if (counts.Warnings > 0)
        {
            parts.Add(counts.Warnings == 1 ? "1 interaction warning" : $"{counts.Warnings} interaction warnings");
        }

        if (counts.Flags > 0)
        {
            parts.Add(counts.Flags == 1 ? "1 safety flag" : $"{counts.Flags} safety flags");
        }

        if (counts.Doses > 0)
        {
            parts.Add(counts.Doses == 1 ? "1 dose warning" : $"{counts.Doses} dose warnings");
        }

        if (counts.Unresolved > 0)
        {
            parts.Add(counts.Unresolved == 1 ? "1 medicine it couldn't identify" : $"{counts.Unresolved} medicines it couldn't identify");
        }

        return "Checked after upload: " + string.Join(", ", parts) + ". Open the visit on ixralio.com to see the details.";
    }

    /// <summary>
    /// Sets server_id on the local row. Before that, it folds in any other local row of the same
    /// table already holding that server id, so this path never leaves one server id on two local
    /// rows.
    /// </summary>
    private static void AssignServerId(LocalDatabase store, string table, string localId, int serverId)
    {
        // The server saying a row already existed and sending back that one: this device's duplicate is set aside and its
        // children pointed at the original, which is what the server did already.
        if (store.Scalar<string>($"SELECT local_id FROM {table} WHERE server_id = $1 AND local_id <> $2", serverId, localId) is { } duplicate)
        {
            // Children move from the duplicate's local id to this row's before the duplicate is
            // deleted, so none are left pointing at a removed row. Patients hand over allergies,
            // notes, appointments and visits; visits hand over prescriptions; stock items hand
            // over movements.
            if (table == "patients")
            {
                foreach (var child in new[] { "allergies", "notes", "appointments", "visits" })
                {
                    store.Execute($"UPDATE {child} SET patient_local_id = $2 WHERE patient_local_id = $1", duplicate, localId);
                }
            }

            if (table == "visits")
            {
                store.Execute("UPDATE prescriptions SET visit_local_id = $2 WHERE visit_local_id = $1", duplicate, localId);
            }

            if (table == "stock_items")
            {
                store.Execute("UPDATE stock_movements SET stock_local_id = $2 WHERE stock_local_id = $1", duplicate, localId);
            }

            store.Execute($"DELETE FROM {table} WHERE local_id = $1", duplicate);
        }

        store.Execute($"UPDATE {table} SET server_id = $2 WHERE local_id = $1", localId, serverId);
    }

    /// <summary>
    /// Settles a refused change. The outbox row goes, and a problem row records the status, the
    /// message and a readable description. Then one of three cleanups runs, depending on whether
    /// the change was a patient create, another create with a table and local id, or anything else.
    /// </summary>
    private static void TurnedDown(LocalDatabase store, Outgoing item, PushResult result)
    {
        store.Execute("DELETE FROM outbox WHERE id = $1", item.Id);
        // Falls back to a fixed message when the server gave no error text. The same text is
        // stored in the problem row and, for patients, on the patient.
        var message = result.Error ?? "The server didn't accept this change.";
        var isCreate = item.Type.EndsWith(".create", StringComparison.Ordinal);

        store.Execute(
            "INSERT INTO problems (id, created_at, kind, message, detail, record_table, record_local_id) VALUES ($1, $2, $3, $4, $5, $6, $7)",
            ClinicStore.NewId(), LocalDatabase.Instant(DateTimeOffset.UtcNow), result.Status, message, SyncEngine.Describe(store, item), item.Table, item.RecordLocalId);

        // A refused patient create keeps its local row with the message in problem, whereas other
        // creates are deleted below. Accepted clears the field after a later success, and
        // ApplyPatient sets it to NULL on every upsert.
        if (isCreate && item.Table == "patients" && item.RecordLocalId != null)
        {
            store.Execute("UPDATE patients SET problem = $2 WHERE local_id = $1", item.RecordLocalId, message);
        }
        else if (isCreate && item.Table != null && item.RecordLocalId != null)
        {
            if (item.Table == "visits")
            {
                // What it took with it doesn't exist on the server either: it's taken from this device.
                store.Execute("DELETE FROM prescriptions WHERE visit_local_id = $1", item.RecordLocalId);
                store.Execute("DELETE FROM stock_movements WHERE visit_local_id = $1 AND server_id IS NULL", item.RecordLocalId);
            }

            // A refused stock item takes its movements with it, along with any queued change whose
            // payload names it as stockLocalId. The LIKE pattern matches the JSON text exactly as
            // stored; for s1 it is "stockLocalId":"s1" with no spaces.
            if (item.Table == "stock_items")
            {
                store.Execute("DELETE FROM stock_movements WHERE stock_local_id = $1", item.RecordLocalId);
                store.Execute("DELETE FROM outbox WHERE payload LIKE $1", "%\"stockLocalId\":\"" + item.RecordLocalId + "\"%");
            }

            // The record itself is deleted last, after its dependents.
            store.Execute($"DELETE FROM {item.Table} WHERE local_id = $1", item.RecordLocalId);
        }
        else
        {
            if (item.Type == SyncEngine.VisitUpdateFeature && item.RecordLocalId is { } editedVisit)
            {
                // The dispensing put up with an edit that didn't take: the server never saw those rows.
                store.Execute("DELETE FROM prescriptions WHERE visit_local_id = $1 AND server_id IS NULL", editedVisit);
                store.Execute("DELETE FROM stock_movements WHERE visit_local_id = $1 AND server_id IS NULL", editedVisit);
                // safety_pending is cleared because no server check will follow for an edit that
                // was refused.
                store.Execute("UPDATE visits SET safety_pending = 0 WHERE local_id = $1", editedVisit);
            }

            // Anything else the server turned down: pull again, rather than keep this device's version, which would
            // write over the change this device is missing.
            store.SetMeta("full_resync", "1");
        }
    }

    /// <summary>
    /// Builds the problem's detail text from the stored payload, which still holds local ids, so
    /// the patient's name is looked up locally. Unknown types fall back to the type with its dots
    /// turned into spaces; foo.bar would give foo bar.
    /// </summary>
    private static string Describe(LocalDatabase store, Outgoing item)
    {
        var payload = item.Payload;
        // patient is null when the payload has no patientLocalId or no local patient matches. Each
        // description then says "a patient" instead.
        var patient = payload["patientLocalId"]?.GetValue<string>() is { } local
            ? store.Scalar<string>("SELECT first_name || ' ' || last_name FROM patients WHERE local_id = $1", local)
            : null;

        // Payload keys that are missing interpolate as empty text in these descriptions, so a
        // description can have gaps but still reads.
        return item.Type switch
        {
            "patient.create" or "patient.update" => $"Patient {payload["data"]?["firstName"]} {payload["data"]?["lastName"]}",
            SyncEngine.HistoryFeature => "Medical history for " + (patient ?? "a patient"),
            SyncEngine.MoreHistoryFeature => "Vaccinations, other allergies and blood group for " + (patient ?? "a patient"),
            SyncEngine.StatusFeature => "Pregnancy / breastfeeding status for " + (patient ?? "a patient"),
            SyncEngine.PatientDeleteFeature => $"Deleting patient {payload["label"]}",
            "appointment.create" or "appointment.update" => $"Appointment for {patient ?? "a patient"} on {payload["date"]} {payload["time"]} — {payload["reason"]}",
            "visit.create" => $"Visit for {patient ?? "a patient"} on {payload["visit"]?["visitDate"]} — {payload["visit"]?["reason"]}",
            SyncEngine.VisitUpdateFeature => $"Changes to the visit for {patient ?? "a patient"} on {payload["visit"]?["visitDate"]} — {payload["visit"]?["reason"]}",
            SyncEngine.VisitDeleteFeature => $"Deleting the visit for {patient ?? "a patient"} on {payload["label"]}",
            "note.create" => $"Note \"{payload["title"]}\" for {patient ?? "a patient"}",
            "note.delete" => "Deleting a note for " + (patient ?? "a patient"),
            "allergy.create" => $"Allergy to {payload["medication"]} for {patient ?? "a patient"}",
            SyncEngine.ReportedFeature => "Allergies " + (patient ?? "a patient") + " reported at the door, checked",
            "allergy.delete" => "Removing an allergy for " + (patient ?? "a patient"),
            "appointment.delete" => "Deleting an appointment for " + (patient ?? "a patient"),
            "settings.update" => "Clinic and practitioner profile",
            "settings.stockpile" => (payload["enabled"]?.GetValue<bool>() ?? false) ? "Switching the stockpile on" : "Switching the stockpile off",
            "stock.create" or "stock.update" => $"Stockpile: {payload["medication"]} {payload["dosage"]}",
            "stock.delete" => $"Removing {payload["label"]} from the stockpile",
            "stock.movement.create" or "stock.movement.update" => $"Stock change of {payload["quantityChange"]} on {payload["recordedAt"]}" + (payload["label"] is { } where ? $" for {where}" : ""),
            "template.update" => "Prescription page setup",
            "settings.usual.save" => $"Saving your usual medicines for {payload["usual"]?["label"]}",
            "settings.usual.delete" => $"Forgetting your usual medicines for {payload["label"] ?? payload["key"]}",
            _ => item.Type.Replace('.', ' ')
        };
    }

    // ---------- Down ----------

    private async Task<(int received, int restored)> PullAsync(CancellationToken cancel)
    {
        // restored counts records that Apply put back. SyncAsync adds it to the problem count, not
        // to the received count.
        var received = 0;
        var restored = 0;
        // The cursor is 0, meaning a full pull, when full_resync is set or no saved cursor parses;
        // otherwise it is the saved cursor. StartRestoringLostDeletes runs first so that its
        // full_resync request applies to this same pull.
        var cursor = await this.db.RunAsync(store =>
        {
            // Once per device, a full pull is asked for so records deleted here that the server never heard of can be
            // found and put back [StartRestoringLostDeletes].
            SyncEngine.StartRestoringLostDeletes(store);

            return store.GetMeta("full_resync") == "1" || !long.TryParse(store.GetMeta("cursor"), out var since)
                ? 0L
                : since;
        });

        PullPage page;
        do
        {
            // Each page is applied and its cursor saved in one InTransaction call before the next
            // page is fetched. An OfflineException between pages keeps the pages already taken,
            // and the next sync resumes from the saved cursor unless full_resync is still set.
            page = await this.api.PullAsync(cursor, cancel);

            await this.db.RunAsync(store => store.InTransaction(() =>
            {
                var (fetched, backed) = SyncEngine.Apply(store, page);
                received += fetched;
                restored += backed;

                // The page's cursor is saved even mid-pull, so it is where the next page, or the
                // next sync, starts reading.
                store.SetMeta("cursor", page.Cursor.ToString(CultureInfo.InvariantCulture));
                store.SetMeta("time_zone", page.TimeZone);
                store.SetMeta("is_admin", page.IsAdmin ? "1" : null);
                // The feature list saved here is what BuildBatch gates on. A newly supported kind
                // is therefore sent by the next push, which in SyncAsync is the second push of the
                // same run.
                store.SetMeta("server_features", page.Features is { Count: > 0 } f ? string.Join(',', f) : null);
                store.SetMeta("counter_in_use", page.CounterInUse == true ? "1" : null);

                if (page.Account is { } account)
                {
                    // When it was fetched, so the page can say how fresh it is rather than leave them to guess.
                    account["asOf"] = LocalDatabase.Instant(DateTimeOffset.UtcNow);
                    store.SetMeta("account", account.ToJsonString());
                }

                // full_resync and restore_up_to are cleared only after the last page. An
                // interrupted full pull therefore starts over from 0, and the lost-delete window
                // stays open for that retry.
                if (!page.HasMore)
                {
                    store.SetMeta("full_resync", null);
                    store.SetMeta("restore_up_to", null);
                }
            }));

            cursor = page.Cursor;
        }
        while (page.HasMore);

        return (received, restored);
    }

    /// <summary>
    /// Runs once per device: where something has been pulled before, notes the cursor reached and asks for a full pull, so
    /// rows at or below it that come back without a local copy can be told apart [Apply].
    /// </summary>
    private static void StartRestoringLostDeletes(LocalDatabase store)
    {
        // lost_deletes_checked is set before anything else, so the check counts as done even on a
        // device that has never pulled.
        if (store.GetMeta("lost_deletes_checked") != null)
        {
            return;
        }

        store.SetMeta("lost_deletes_checked", "1");
        var since = store.GetMeta("cursor");
        if (since == null)
        {
            // Nothing pulled yet: a fresh start reads everything anyway.
            return;
        }

        // restore_up_to holds the cursor reached, for example 5000. Apply then treats a pulled row
        // with syncVersion at or below 5000 and no local copy as a delete that never reached the
        // server.
        store.SetMeta("restore_up_to", since);
        store.SetMeta("full_resync", "1");
    }

    /// <summary>
    /// Takes one page of pulled changes in and returns how many records it applied and how many records deleted here it
    /// found still on the server and put back.
    /// </summary>
    private static (int applied, int restored) Apply(LocalDatabase store, PullPage page)
    {
        // Null outside a restoring pull, in which case Note records nothing.
        long? restoreUpTo = long.TryParse(store.GetMeta("restore_up_to"), out var bound) ? bound : null;
        var restored = new List<(string table, string localId)>();

        // A row the server has that this device didn't, at or below the version the check began at: it was deleted here
        // without the server hearing of it.
        void Note(string table, JsonObject row, string? localId)
        {
            // Only allergies, notes and appointments pass through Note. Their Apply methods return
            // a local id only for a row that was new here; rows already present or skipped give
            // null. With restoreUpTo 5000, a new note at syncVersion 4800 is noted and one at 5200
            // is not.
            if (localId is not null && restoreUpTo is { } upTo && Long(row, "syncVersion") is { } version && version <= upTo)
            {
                restored.Add((table, localId));
            }
        }

        var received = 0;

        // Every row counts once toward received, whatever its Apply method did, including rows
        // that Target told it to skip.
        foreach (var row in Rows(page, "settings"))
        {
            ApplySettings(store, row);
            received++;
        }

        foreach (var row in Rows(page, "patients"))
        {
            ApplyPatient(store, row);
            received++;
        }

        foreach (var row in Rows(page, "allergies"))
        {
            Note("allergies", row, ApplyAllergy(store, row));
            received++;
        }

        foreach (var row in Rows(page, "notes"))
        {
            Note("notes", row, ApplyNote(store, row));
            received++;
        }

        foreach (var row in Rows(page, "appointments"))
        {
            Note("appointments", row, ApplyAppointment(store, row));
            received++;
        }

        foreach (var row in Rows(page, "visits"))
        {
            ApplyVisit(store, row);
            received++;
        }

        foreach (var row in Rows(page, "prescriptions"))
        {
            ApplyPrescription(store, row);
            received++;
        }

        foreach (var row in Rows(page, "stock"))
        {
            ApplyStockItem(store, row);
            received++;
        }

        foreach (var row in Rows(page, "stockMovements"))
        {
            ApplyStockMovement(store, row);
            received++;
        }

        foreach (var row in Rows(page, "template"))
        {
            ApplyTemplate(store, row);
            received++;
        }

        // Deletes are matched by server id. The template is removed by server_id alone and counted
        // whether or not a row matched; other tables count only when a local row was found.
        foreach (var item in page.Deleted)
        {
            if (item.Table == "template")
            {
                store.Execute("DELETE FROM prescription_template WHERE server_id = $1", item.Id);
                received++;
                continue;
            }

            // Only stock and stockMovements are renamed to local tables. Other names are used as
            // they are, then checked against the fixed list below before being put into SQL.
            var localTable = item.Table switch
            {
                "stock" => "stock_items",
                "stockMovements" => "stock_movements",
                _ => item.Table
            };

            if (localTable is "patients" or "allergies" or "notes" or "appointments" or "visits" or "prescriptions" or "stock_items" or "stock_movements"
                && store.Scalar<string>($"SELECT local_id FROM {localTable} WHERE server_id = $1", item.Id) is { } localId)
            {
                if (localTable == "patients")
                {
                    // A patient's prescriptions are removed through its visits before the visits
                    // themselves go; once the visits are gone, this subquery would find nothing.
                    store.Execute("DELETE FROM prescriptions WHERE visit_local_id IN (SELECT local_id FROM visits WHERE patient_local_id = $1)", localId);
                    foreach (var child in new[] { "allergies", "notes", "appointments", "visits" })
                    {
                        store.Execute($"DELETE FROM {child} WHERE patient_local_id = $1", localId);
                    }

                    // Queued changes that name the patient by patientLocalId go too, matched on
                    // the JSON text in the same way as in TurnedDown.
                    store.Execute("DELETE FROM outbox WHERE payload LIKE $1", "%\"patientLocalId\":\"" + localId + "\"%");
                }

                if (localTable == "visits")
                {
                    store.Execute("DELETE FROM prescriptions WHERE visit_local_id = $1", localId);
                }

                if (localTable == "stock_items")
                {
                    store.Execute("DELETE FROM stock_movements WHERE stock_local_id = $1", localId);
                    store.Execute("DELETE FROM outbox WHERE payload LIKE $1", "%\"stockLocalId\":\"" + localId + "\"%");
                }

                // Queued changes for the record itself are removed before the row, so no later
                // push tries to send a change for a record the server has deleted.
                store.Execute("DELETE FROM outbox WHERE record_local_id = $1", localId);
                store.Execute($"DELETE FROM {localTable} WHERE local_id = $1", localId);
                received++;
            }
        }

        // Runs once per page, after every upsert and delete on that page.
        store.LinkParents();

        // Each record put back gets a problem entry, so the user knows to delete it again.
        foreach (var (table, localId) in restored)
        {
            // Written after LinkParents has run. RecordRestored joins on patient_local_id, which
            // the upserts above never set themselves.
            SyncEngine.RecordRestored(store, table, localId);
        }

        return (received, restored.Count);
    }

    /// <summary>
    /// Notes a record put back on this device as a problem, naming what it is, which patient it's for and, for an
    /// appointment, when.
    /// </summary>
    private static void RecordRestored(LocalDatabase store, string table, string localId)
    {
        // Falls back to "a patient" when the join finds no patient. Notes and allergies are named
        // by title or medication; every other table, which from Apply means appointments, goes to
        // Booked.
        var patient = store.Scalar<string>(
            $"SELECT p.first_name || ' ' || p.last_name FROM {table} r JOIN patients p ON p.local_id = r.patient_local_id WHERE r.local_id = $1",
            localId) ?? "a patient";

        var name = table switch
        {
            "notes" => "Note \"" + store.Scalar<string>("SELECT title FROM notes WHERE local_id = $1", localId) + "\" for " + patient,
            "allergies" => "Allergy to " + store.Scalar<string>("SELECT medication FROM allergies WHERE local_id = $1", localId) + " for " + patient,
            _ => SyncEngine.Booked(store, localId, patient)
        };

        // Stored with kind rejected, a fixed value here rather than a status from the server,
        // along with the table and local id of the record put back.
        store.Execute(
            "INSERT INTO problems (id, created_at, kind, message, detail, record_table, record_local_id) VALUES ($1, $2, $3, $4, $5, $6, $7)",
            ClinicStore.NewId(), LocalDatabase.Instant(DateTimeOffset.UtcNow), "rejected",
            "You deleted this on this PC, but an earlier version of the app didn't tell ixralio.com which record it was, so it's still there. It's back on this PC: delete it again.", name, table, localId);
    }

    /// <summary>
    /// Reads the appointment through ClinicStore and shows its start in the server's time zone. The
    /// format is yyyy-MM-dd HH:mm when a time was scheduled and yyyy-MM-dd otherwise. A missing
    /// appointment gives only the patient.
    /// </summary>
    private static string Booked(LocalDatabase store, string localId, string patient)
    {
        var clinic = new ClinicStore(store);
        var appointment = clinic.GetAppointment(localId);
        if (appointment is null)
        {
            return "Appointment for " + patient;
        }

        var when = TimeZoneInfo.ConvertTime(appointment.StartsAt, clinic.ServerTimeZone)
            .ToString(appointment.HasScheduledTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"Appointment for {patient} on {when} — {appointment.Reason}";
    }

    /// <summary>
    /// A page without a table's key gives an empty list, so that table's Apply loop runs zero
    /// times.
    /// </summary>
    private static IEnumerable<JsonObject> Rows(PullPage page, string table) =>
        page.Changes.TryGetValue(table, out var rows) ? rows : new List<JsonObject>();

    /// <summary>
    /// Finds the local row for a server id. It returns a new local id when none exists (exists
    /// false), the existing local id when nothing blocks it, or null when a queued change waits,
    /// telling the caller to skip the row. ignoring names one outbox type that does not block; when
    /// ignoring is null, IS NOT NULL counts every queued row with a type set.
    /// </summary>
    private static string? Target(LocalDatabase store, string table, int serverId, out bool exists, string? ignoring = null)
    {
        var local = store.Scalar<string>($"SELECT local_id FROM {table} WHERE server_id = $1", serverId);
        exists = local != null;
        if (local == null)
        {
            return ClinicStore.NewId();
        }

        // A change to this record still waiting to go up, other than of the kind named to be ignored, wins: the server's
        // copy is skipped until that change has been sent.
        return store.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1 AND type IS NOT $2", local, ignoring) > 0
            ? null
            : local;
    }

    /// <summary>
    /// Used for single-row data with fixed record ids (settings, usuals, template), where any
    /// queued change holds back the pulled copy entirely.
    /// </summary>
    private static bool Waiting(LocalDatabase store, string record) =>
        store.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1", record) > 0;

    /// <summary>
    /// Two parts with separate gates. Usual medicines apply unless a usuals change is queued, and
    /// the rest applies unless a settings change is queued; neither gate holds back the other part.
    /// </summary>
    private static void ApplySettings(LocalDatabase store, JsonObject row)
    {
        if (row.ContainsKey("usualMedicinesJson") && !SyncEngine.Waiting(store, "usuals"))
        {
            // Makes sure row 1 exists before the UPDATE, which would otherwise change nothing on a
            // first pull. An existing row is left as it is.
            store.Execute("INSERT INTO settings (id, clinic_name, currency_code) VALUES (1, 'My Clinic', 'LKR') ON CONFLICT(id) DO NOTHING");
            store.Execute("UPDATE settings SET usual_medicines_json = $1 WHERE id = 1", SyncEngine.Str(row, "usualMedicinesJson"));
        }

        if (SyncEngine.Waiting(store, "settings"))
        {
            return;
        }

        // Settings are kept as a single row with id 1, whatever server id the pulled row carries.
        store.Execute(
            "INSERT INTO settings (id, server_id, clinic_name, clinic_phone, clinic_email, clinic_address, practitioner_name, practitioner_role,\n" +
            "  currency_code, stockpile_enabled, sync_version)\n" +
            "VALUES (1, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10)\n" +
            "ON CONFLICT(id) DO UPDATE SET server_id = excluded.server_id, clinic_name = excluded.clinic_name, clinic_phone = excluded.clinic_phone,\n" +
            "  clinic_email = excluded.clinic_email, clinic_address = excluded.clinic_address, practitioner_name = excluded.practitioner_name,\n" +
            "  practitioner_role = excluded.practitioner_role, currency_code = excluded.currency_code,\n" +
            "  stockpile_enabled = excluded.stockpile_enabled, sync_version = excluded.sync_version",
            SyncEngine.Int(row, "id"), SyncEngine.Str(row, "clinicName"), SyncEngine.Str(row, "clinicPhone"), SyncEngine.Str(row, "clinicEmail"),
            SyncEngine.Str(row, "clinicAddress"), SyncEngine.Str(row, "practitionerName"), SyncEngine.Str(row, "practitionerRole"),
            SyncEngine.Str(row, "currencyCode"), SyncEngine.Bool(row, "stockpileEnabled"), SyncEngine.Long(row, "syncVersion"));
    }

    /// <summary>
    /// Upserts a patient unless a change other than patient.moreHistory waits for it. Three groups
    /// keep their local values instead of being overwritten: vaccinations, other allergies and
    /// blood group while a moreHistory change waits or the row lacks vaccinations; reported
    /// allergies while a reported change waits or the key is missing; address when the row lacks
    /// it.
    /// </summary>
    private static void ApplyPatient(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "patients", SyncEngine.Int(row, "id")!.Value, out _, SyncEngine.MoreHistoryFeature);
        if (target is null)
        {
            return;
        }

        var waitingForVaccinations = !row.ContainsKey("vaccinations")
            || store.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1 AND type = 'patient.moreHistory'", target) > 0;

        // Reported-allergy changes are looked up under ClinicStore.ReportedRecord(target) rather
        // than under target itself, so this count is separate from the check Target made.
        var waitingReported = !row.ContainsKey("reportedAllergies")
            || store.Scalar<long>("SELECT count(*) FROM outbox WHERE record_local_id = $1 AND type = 'patient.reported'",
                ClinicStore.ReportedRecord(target)) > 0;

        // The flags $24, $26 and $28 are 1 to keep the local value; they only matter on conflict,
        // because a fresh insert takes the pulled values. dateOfBirth keeps its first 10
        // characters, the yyyy-MM-dd part of a timestamp; shorter strings store null. problem is
        // cleared on every upsert.
        store.Execute(
            "INSERT INTO patients (local_id, server_id, patient_number, first_name, last_name, date_of_birth, gender, reproductive_status,\n" +
            "  phone, email, past_diseases, medications, past_surgeries, social_history, family_history, allergic_to_unknown,\n" +
            "  created_at, updated_at, sync_version, problem, reproductive_status_updated_at, vaccinations, other_allergies, blood_group,\n" +
            "  reported_allergies, address)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19, NULL, $20, $21, $22, $23, $25, $27)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET patient_number = excluded.patient_number, first_name = excluded.first_name,\n" +
            "  last_name = excluded.last_name, date_of_birth = excluded.date_of_birth, gender = excluded.gender,\n" +
            "  reproductive_status = excluded.reproductive_status, phone = excluded.phone, email = excluded.email,\n" +
            "  past_diseases = excluded.past_diseases, medications = excluded.medications, past_surgeries = excluded.past_surgeries,\n" +
            "  social_history = excluded.social_history, family_history = excluded.family_history,\n" +
            "  allergic_to_unknown = excluded.allergic_to_unknown, updated_at = excluded.updated_at,\n" +
            "  sync_version = excluded.sync_version, problem = NULL,\n" +
            "  reproductive_status_updated_at = excluded.reproductive_status_updated_at,\n" +
            "  vaccinations = CASE WHEN $24 = 1 THEN patients.vaccinations ELSE excluded.vaccinations END,\n" +
            "  other_allergies = CASE WHEN $24 = 1 THEN patients.other_allergies ELSE excluded.other_allergies END,\n" +
            "  blood_group = CASE WHEN $24 = 1 THEN patients.blood_group ELSE excluded.blood_group END,\n" +
            "  reported_allergies = CASE WHEN $26 = 1 THEN patients.reported_allergies ELSE excluded.reported_allergies END,\n" +
            "  address = CASE WHEN $28 = 1 THEN patients.address ELSE excluded.address END",
            target, SyncEngine.Int(row, "id"), SyncEngine.Str(row, "patientNumber"), SyncEngine.Str(row, "firstName"), SyncEngine.Str(row, "lastName"),
            SyncEngine.Str(row, "dateOfBirth") is { Length: >= 10 } dob ? dob[..10] : null, SyncEngine.Str(row, "gender"), SyncEngine.Str(row, "reproductiveStatus"),
            SyncEngine.Str(row, "phone"), SyncEngine.Str(row, "email"), SyncEngine.Str(row, "pastDiseases"), SyncEngine.Str(row, "medications"),
            SyncEngine.Str(row, "pastSurgeries"), SyncEngine.Str(row, "socialHistory"), SyncEngine.Str(row, "familyHistory"),
            SyncEngine.Bool(row, "allergicToUnknownDrugs"), LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")), LocalDatabase.Instant(SyncEngine.Str(row, "updatedAt")),
            SyncEngine.Long(row, "syncVersion"), LocalDatabase.Instant(SyncEngine.Str(row, "reproductiveStatusUpdatedAt")),
            SyncEngine.Str(row, "vaccinations"), SyncEngine.Str(row, "otherAllergies"), SyncEngine.Str(row, "bloodGroup"), waitingForVaccinations ? 1 : 0,
            SyncEngine.Str(row, "reportedAllergies"), waitingReported ? 1 : 0, SyncEngine.Str(row, "address"), row.ContainsKey("address") ? 0 : 1);
    }

    /// <summary>
    /// Returns the local id only when the row was inserted new. Updates and skipped rows return
    /// null, which Apply's Note relies on to spot restored records.
    /// </summary>
    private static string? ApplyAllergy(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "allergies", SyncEngine.Int(row, "id")!.Value, out var exists);
        if (target is null)
        {
            return null;
        }

        store.Execute(
            "INSERT INTO allergies (local_id, server_id, patient_server_id, medication, created_at, sync_version) VALUES ($1, $2, $3, $4, $5, $6)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET patient_server_id = excluded.patient_server_id, medication = excluded.medication,\n" +
            "  sync_version = excluded.sync_version",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "patientId"), SyncEngine.Str(row, "medication"), LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")), SyncEngine.Long(row, "syncVersion"));
        return exists ? null : target;
    }

    /// <summary>
    /// Same contract as ApplyAllergy: the local id comes back only for a newly inserted note.
    /// </summary>
    private static string? ApplyNote(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "notes", SyncEngine.Int(row, "id")!.Value, out var exists);
        if (target is null)
        {
            return null;
        }

        store.Execute(
            "INSERT INTO notes (local_id, server_id, patient_server_id, title, content, important, created_at, updated_at, sync_version)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET patient_server_id = excluded.patient_server_id, title = excluded.title, content = excluded.content,\n" +
            "  important = excluded.important, updated_at = excluded.updated_at, sync_version = excluded.sync_version",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "patientId"), SyncEngine.Str(row, "title"), SyncEngine.Str(row, "content"), SyncEngine.Bool(row, "important"),
            LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")), LocalDatabase.Instant(SyncEngine.Str(row, "updatedAt")), SyncEngine.Long(row, "syncVersion"));
        return exists ? null : target;
    }

    /// <summary>
    /// Same contract as ApplyAllergy. A missing prepaidCents is stored as 0, while the prepaid time
    /// and name stay null.
    /// </summary>
    private static string? ApplyAppointment(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "appointments", SyncEngine.Int(row, "id")!.Value, out var exists);
        if (target is null)
        {
            return null;
        }

        store.Execute(
            "INSERT INTO appointments (local_id, server_id, patient_server_id, starts_at, has_time, reason, notes, status, created_at, updated_at, sync_version,\n" +
            "  prepaid_cents, prepaid_at, prepaid_by)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET patient_server_id = excluded.patient_server_id, starts_at = excluded.starts_at,\n" +
            "  has_time = excluded.has_time, reason = excluded.reason, notes = excluded.notes, status = excluded.status,\n" +
            "  updated_at = excluded.updated_at, sync_version = excluded.sync_version,\n" +
            "  prepaid_cents = excluded.prepaid_cents, prepaid_at = excluded.prepaid_at, prepaid_by = excluded.prepaid_by",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "patientId"), LocalDatabase.Instant(SyncEngine.Str(row, "startsAt")), SyncEngine.Bool(row, "hasScheduledTime"),
            SyncEngine.Str(row, "reason"), SyncEngine.Str(row, "notes"), SyncEngine.Str(row, "status"), LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")),
            LocalDatabase.Instant(SyncEngine.Str(row, "updatedAt")), SyncEngine.Long(row, "syncVersion"),
            SyncEngine.Int(row, "prepaidCents") ?? 0, LocalDatabase.Instant(SyncEngine.Str(row, "prepaidAt")), SyncEngine.Str(row, "prepaidByName"));
        return exists ? null : target;
    }

    /// <summary>
    /// Blocked by any queued change for the visit. tests_requested is overwritten only when the row
    /// carries the key ($18 = 1); unlike the patient flags, 1 here means take the server's value.
    /// Charges default to 0.
    /// </summary>
    private static void ApplyVisit(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "visits", SyncEngine.Int(row, "id")!.Value, out _);
        if (target is null)
        {
            return;
        }

        store.Execute(
            "INSERT INTO visits (local_id, server_id, patient_server_id, appointment_server_id, visited_at, reason, investigation,\n" +
            "  investigation_findings, diagnosis, diagnosis_status, notes, charge_cents, medicine_charge_cents, created_at, updated_at, sync_version,\n" +
            "  tests_requested, counter_at, counter_by, counter_paid_cents)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $19, $20, $21)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET patient_server_id = excluded.patient_server_id,\n" +
            "  appointment_server_id = excluded.appointment_server_id, visited_at = excluded.visited_at, reason = excluded.reason,\n" +
            "  investigation = excluded.investigation, investigation_findings = excluded.investigation_findings, diagnosis = excluded.diagnosis,\n" +
            "  diagnosis_status = excluded.diagnosis_status, notes = excluded.notes, charge_cents = excluded.charge_cents,\n" +
            "  medicine_charge_cents = excluded.medicine_charge_cents, updated_at = excluded.updated_at, sync_version = excluded.sync_version,\n" +
            "  tests_requested = CASE WHEN $18 = 1 THEN excluded.tests_requested ELSE visits.tests_requested END,\n" +
            "  counter_at = excluded.counter_at, counter_by = excluded.counter_by, counter_paid_cents = excluded.counter_paid_cents",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "patientId"), SyncEngine.Int(row, "appointmentId"), LocalDatabase.Instant(SyncEngine.Str(row, "visitedAt")),
            SyncEngine.Str(row, "reason"), SyncEngine.Str(row, "investigation"), SyncEngine.Str(row, "investigationFindings"), SyncEngine.Str(row, "diagnosis"),
            SyncEngine.Str(row, "diagnosisStatus"), SyncEngine.Str(row, "notes"), SyncEngine.Int(row, "chargeCents") ?? 0, SyncEngine.Int(row, "medicineChargeCents") ?? 0,
            LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")), LocalDatabase.Instant(SyncEngine.Str(row, "updatedAt")), SyncEngine.Long(row, "syncVersion"),
            SyncEngine.Str(row, "testsRequested"), row.ContainsKey("testsRequested") ? 1 : 0,
            LocalDatabase.Instant(SyncEngine.Str(row, "counterAt")), SyncEngine.Str(row, "counterByName"), SyncEngine.Int(row, "counterPaidCents"));
    }

    /// <summary>
    /// from_stock is stored as the inverse of needsPharmacy: true gives 0, false or a non-boolean
    /// gives 1, and a row without the key stores null. Quantity defaults to 1 and money fields to
    /// 0.
    /// </summary>
    private static void ApplyPrescription(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "prescriptions", SyncEngine.Int(row, "id")!.Value, out _);
        if (target is null)
        {
            return;
        }

        store.Execute(
            "INSERT INTO prescriptions (local_id, server_id, visit_server_id, medication, dosage, route, frequency, duration, instructions,\n" +
            "  quantity, created_at, sync_version, stock_item_server_id, unit_price_cents, medicine_fee_cents, handed_over, from_stock)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET visit_server_id = excluded.visit_server_id, medication = excluded.medication,\n" +
            "  dosage = excluded.dosage, route = excluded.route, frequency = excluded.frequency, duration = excluded.duration,\n" +
            "  instructions = excluded.instructions, quantity = excluded.quantity, sync_version = excluded.sync_version,\n" +
            "  stock_item_server_id = excluded.stock_item_server_id, unit_price_cents = excluded.unit_price_cents,\n" +
            "  medicine_fee_cents = excluded.medicine_fee_cents, handed_over = excluded.handed_over, from_stock = excluded.from_stock",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "visitId"), SyncEngine.Str(row, "medication"), SyncEngine.Str(row, "dosage"), SyncEngine.Str(row, "route"), SyncEngine.Str(row, "frequency"),
            SyncEngine.Str(row, "duration"), SyncEngine.Str(row, "instructions"), SyncEngine.Int(row, "quantity") ?? 1, LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")),
            SyncEngine.Long(row, "syncVersion"), SyncEngine.Int(row, "stockItemId"), SyncEngine.Int(row, "unitPriceCents") ?? 0, SyncEngine.Int(row, "medicineFeeCents") ?? 0,
            SyncEngine.Int(row, "handedOver"), row.ContainsKey("needsPharmacy") ? (SyncEngine.Bool(row, "needsPharmacy") ? 0 : 1) : null);
    }

    /// <summary>
    /// Missing text fields get fixed defaults rather than null: empty medication and dosage, an
    /// UNSPECIFIED route and an OTHER unit type. Price and threshold default to 0.
    /// </summary>
    private static void ApplyStockItem(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "stock_items", SyncEngine.Int(row, "id")!.Value, out _);
        if (target is null)
        {
            return;
        }

        store.Execute(
            "INSERT INTO stock_items (local_id, server_id, medication, dosage, route, unit_type, unit_price_cents, low_stock_threshold, active,\n" +
            "  created_at, updated_at, sync_version)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET medication = excluded.medication, dosage = excluded.dosage, route = excluded.route,\n" +
            "  unit_type = excluded.unit_type, unit_price_cents = excluded.unit_price_cents, low_stock_threshold = excluded.low_stock_threshold,\n" +
            "  active = excluded.active, updated_at = excluded.updated_at, sync_version = excluded.sync_version",
            target, SyncEngine.Int(row, "id"), SyncEngine.Str(row, "medication") ?? "", SyncEngine.Str(row, "dosage") ?? "",
            SyncEngine.Str(row, "route") ?? "UNSPECIFIED", SyncEngine.Str(row, "unitType") ?? "OTHER", SyncEngine.Int(row, "unitPriceCents") ?? 0,
            SyncEngine.Int(row, "lowStockThreshold") ?? 0, SyncEngine.Bool(row, "active"), LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")),
            LocalDatabase.Instant(SyncEngine.Str(row, "updatedAt")), SyncEngine.Long(row, "syncVersion"));
    }

    /// <summary>
    /// When recordedAt gives no instant, the movement is stamped with the current time. source
    /// defaults to MANUAL and quantityChange to 0.
    /// </summary>
    private static void ApplyStockMovement(LocalDatabase store, JsonObject row)
    {
        var target = SyncEngine.Target(store, "stock_movements", SyncEngine.Int(row, "id")!.Value, out _);
        if (target is null)
        {
            return;
        }

        store.Execute(
            "INSERT INTO stock_movements (local_id, server_id, stock_server_id, prescription_server_id, quantity_change, recorded_at, note, source,\n" +
            "  created_at, sync_version)\n" +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)\n" +
            "ON CONFLICT(local_id) DO UPDATE SET stock_server_id = excluded.stock_server_id, prescription_server_id = excluded.prescription_server_id,\n" +
            "  quantity_change = excluded.quantity_change, recorded_at = excluded.recorded_at, note = excluded.note, source = excluded.source,\n" +
            "  sync_version = excluded.sync_version",
            target, SyncEngine.Int(row, "id"), SyncEngine.Int(row, "stockItemId"), SyncEngine.Int(row, "prescriptionId"), SyncEngine.Int(row, "quantityChange") ?? 0,
            LocalDatabase.Instant(SyncEngine.Str(row, "recordedAt")) ?? LocalDatabase.Instant(DateTimeOffset.UtcNow), SyncEngine.Str(row, "note"), SyncEngine.Str(row, "source") ?? "MANUAL",
            LocalDatabase.Instant(SyncEngine.Str(row, "createdAt")), SyncEngine.Long(row, "syncVersion"));
    }

    /// <summary>
    /// There is one template row with id 1, and it is skipped entirely while a template change is
    /// queued. Each margin defaults to 15 and the paper to A4.
    /// </summary>
    private static void ApplyTemplate(LocalDatabase store, JsonObject row)
    {
        if (SyncEngine.Waiting(store, "template"))
        {
            return;
        }

        store.Execute(
            "INSERT INTO prescription_template (id, server_id, header_html, source_file_name, paper, margin_top, margin_right, margin_bottom,\n" +
            "  margin_left, sync_version)\n" +
            "VALUES (1, $1, $2, $3, $4, $5, $6, $7, $8, $9)\n" +
            "ON CONFLICT(id) DO UPDATE SET server_id = excluded.server_id, header_html = excluded.header_html,\n" +
            "  source_file_name = excluded.source_file_name, paper = excluded.paper, margin_top = excluded.margin_top,\n" +
            "  margin_right = excluded.margin_right, margin_bottom = excluded.margin_bottom, margin_left = excluded.margin_left,\n" +
            "  sync_version = excluded.sync_version",
            SyncEngine.Int(row, "id"), SyncEngine.Str(row, "headerHtml") ?? "", SyncEngine.Str(row, "sourceFileName"), SyncEngine.Str(row, "paper") ?? "A4", SyncEngine.Int(row, "marginTopMm") ?? 15,
            SyncEngine.Int(row, "marginRightMm") ?? 15, SyncEngine.Int(row, "marginBottomMm") ?? 15, SyncEngine.Int(row, "marginLeftMm") ?? 15, SyncEngine.Long(row, "syncVersion"));
    }

    // Reading values out of a pulled row.

    private static string? Str(JsonObject row, string key) => row[key] is JsonValue v && v.TryGetValue<string>(out var value) ? value : null;

    /// <summary>
    /// A value that is not a number or does not fit an int gives null, the same as a missing key.
    /// </summary>
    private static int? Int(JsonObject row, string key) => row[key] is JsonValue v && v.TryGetValue<int>(out var value) ? value : null;

    /// <summary>
    /// Same reading as Int, but with the long range that syncVersion values and cursor comparisons
    /// use.
    /// </summary>
    private static long? Long(JsonObject row, string key) => row[key] is JsonValue v && v.TryGetValue<long>(out var value) ? value : null;

    /// <summary>
    /// Missing, null or non-boolean values read as false, so Bool never gives null.
    /// </summary>
    private static bool Bool(JsonObject row, string key) => row[key] is JsonValue v && v.TryGetValue<bool>(out var value) && value;
}
