/*
 * Exercises the sync client against a running server: redeeming a link code, pushing patients and
 * visits and pulling them on a second PC opened on the same email, turning down a stale edit,
 * rejecting an unknown token, downloading versioned safety data, and running the medicine safety
 * check both locally and on the server. Each test builds its PCs with Linked.OpenAsync, which
 * returns a clinic, its sync engine and an API client. SyncAsync returns a report of sent changes
 * and new problems.
 */
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Core.Sync;

namespace Ixralio.Tests.Server;

/// <summary>Linking, syncing and the safety data, against the running stand-in server.</summary>
public class SyncTests
{
    [Fact]
    public async Task Linking_redeems_a_code_once_for_the_account()
    {
        // A unique email gives each run its own account.
        var email = $"dr-{Guid.NewGuid():N}@clinic.test";
        // The control call returns the code together with the doctorId for that account.
        var code = await Linked.Control("/stub/link-codes", new { email });

        var link = await IxralioApi.RedeemLinkAsync(Linked.Server, (string)code["code"]!, "", "Desk PC", default);

        Assert.NotEmpty(link.Token);
        Assert.Equal((string)code["doctorId"]!, link.DoctorId);
        Assert.Equal(email, link.DoctorEmail);
        // Redeeming the same code a second time is refused with InvalidOperationException, so each
        // code works once.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            IxralioApi.RedeemLinkAsync(Linked.Server, (string)code["code"]!, "", "Desk PC", default));
        Assert.Contains("isn't valid", again.Message);
    }

    [Fact]
    public async Task First_sync_pushes_patients_and_visits_and_a_second_PC_pulls_them()
    {
        using var desk = await Linked.OpenAsync();
        var patient = desk.Clinic.AddPatient("Nimal", "Perera", "Male");
        // 500 is the charge in whole units; the pulled copy below holds it as 50000 cents.
        desk.Clinic.AddVisit(patient.LocalId, "Fever", 500);

        var report = await desk.Sync.SyncAsync();

        // One patient plus one visit make two sent changes; afterwards the outbox is empty and
        // both records carry server ids.
        Assert.Equal((2, 0, false), (report.Sent, report.NewProblems, report.Offline));
        Assert.Empty(desk.Clinic.Outbox());
        var serverId = desk.Clinic.Store.GetPatient(patient.LocalId)!.ServerId;
        Assert.NotNull(serverId);
        Assert.NotNull(desk.Clinic.Store.GetVisits(patient.LocalId).Single().ServerId);

        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        // The second PC looks up its own local id for the server id before reading the patient.
        var pulled = counter.Clinic.Store.GetPatient(counter.Clinic.Store.PatientLocalIdFor(serverId.Value)!)!;
        Assert.Equal("Nimal Perera", pulled.FullName);
        var visit = counter.Clinic.Store.GetVisits(pulled.LocalId).Single();
        Assert.Equal(("Fever", 50000), (visit.Reason, visit.ChargeCents));
    }

    [Fact]
    public async Task A_stale_edit_is_turned_down_as_a_conflict_and_the_server_copy_comes_back()
    {
        using var desk = await Linked.OpenAsync();
        // PatientAsync gives a patient that is already synced, together with its server id.
        var (patient, serverId) = await desk.PatientAsync();
        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        var there = counter.Clinic.Store.PatientLocalIdFor(serverId)!;

        desk.Clinic.Store.UpdatePatient(patient.LocalId, new("Ann", "Fernando", "1990-01-01", "Female", null!, "0771234567", "", ""));
        // The desk edit reaches the server first, which leaves the counter's copy out of date.
        Assert.Equal(1, (await desk.Sync.SyncAsync()).Sent);
        counter.Clinic.Store.UpdatePatient(there, new("Ann", "Jayasuriya", "1990-01-01", "Female", null!, "0771234567", "", ""));
        // The counter's edit is based on the older version, so the server turns it down.
        var report = await counter.Sync.SyncAsync();

        // Nothing counts as sent. The rejection becomes one conflict problem, the server's name
        // replaces the local edit, and the outbox is cleared.
        Assert.Equal((0, 1), (report.Sent, report.NewProblems));
        Assert.Equal("conflict", counter.Clinic.Store.GetProblems().Single().Kind);
        Assert.Equal("Ann Fernando", counter.Clinic.Store.GetPatient(there)!.FullName);
        Assert.Empty(counter.Clinic.Outbox());
    }

    [Fact]
    public async Task A_token_the_server_does_not_know_is_not_linked()
    {
        using var clinic = new Clinic();
        // The engine is built straight on a fresh Clinic's database, with a token the server never
        // issued.
        var engine = new SyncEngine(clinic.Db, new IxralioApi(Linked.Server, "not-a-token"));

        var error = await Assert.ThrowsAsync<NotLinkedException>(() => engine.SyncAsync());

        // The thrown NotLinkedException carries the code "unlinked".
        Assert.Equal("unlinked", error.Code);
    }

    [Fact]
    public async Task Safety_data_downloads_once_then_answers_not_modified()
    {
        using var pc = await Linked.OpenAsync();
        var store = pc.Clinic.Store;

        // A new PC has no stored version yet, so the server returns the full data.
        var data = await pc.Api.GetSafetyDataAsync(store.SafetyDataVersion(), default);
        Assert.NotNull(data);
        // The version the server reports matches the one inside the JSON.
        Assert.Equal(data.Value.Version, SafetyData.Parse(data.Value.Json).Version);
        store.SaveSafetyData(data.Value.Version, data.Value.Json);

        // Asking again with the saved version returns null, the not-modified answer.
        Assert.Null(await pc.Api.GetSafetyDataAsync(store.SafetyDataVersion(), default));
    }

    [Fact]
    public async Task The_safety_job_flags_an_interaction_and_an_allergy_here_on_the_server_and_after_an_offline_visit()
    {
        using var pc = await Linked.OpenAsync();
        var (patient, id) = await pc.PatientAsync();
        var store = pc.Clinic.Store;
        // Warfarin in the patient's history and a penicillin allergy set up one interaction and
        // one allergy flag.
        store.UpdateHistory(patient.LocalId, new PatientHistory("", "Warfarin", "", "", ""));
        store.AddAllergy(patient.LocalId, "Penicillin");
        await pc.Sync.SyncAsync();
        // Found flattens a check result into "drugA + drugB" lines for warnings and "flagType:
        // drug" lines for flags, so local and server results compare as plain strings.
        static string[] Found(JsonObject result) => [
            .. result["warnings"]!.AsArray().Select(warning => $"{warning!["drugA"]!["name"]} + {warning["drugB"]!["name"]}"),
            .. result["safetyFlags"]!.AsArray().Select(flag => $"{flag!["flagType"]}: {flag["drug"]!["name"]}")];

        // With no data on this PC yet, every medicine is one it lacks: the app asks the server.
        var server = await pc.Api.CheckMedicationsAsync(new JsonObject
        {
            ["patientId"] = id, ["medications"] = new JsonArray(new JsonObject { ["id"] = "1", ["name"] = "Aspirin" }, new JsonObject { ["id"] = "2", ["name"] = "Amoxicillin" }),
        }, default);
        // The data is downloaded only after the server check, and the local check then runs on
        // that same data.
        var data = (await pc.Api.GetSafetyDataAsync(store.SafetyDataVersion(), default))!.Value;
        store.SaveSafetyData(data.Version, data.Json);
        var here = new SafetyCheck(SafetyData.Parse(store.SafetyDataJson()!)).Run([new("1", "Aspirin"), new("2", "Amoxicillin")], store.GetSafetyPatient(patient.LocalId));

        // Aspirin meets the Warfarin in the history, and Amoxicillin raises the allergy flag.
        Assert.Equal(["Warfarin + Aspirin", "ALLERGY: Amoxicillin"], Found(here));
        // The server's answer matches the local one line for line, in the same order.
        Assert.Equal(Found(here), Found(server));

        // A visit saved without the check (offline) is checked on upload and waits for review.
        store.CreateVisit(patient.LocalId, new NewVisit(store.Today.ToString("yyyy-MM-dd"), "Pain", "", "", "", "", "", 0,
            [new("Aspirin", "300 mg", "BY_MOUTH", "1x3", "", "")], SafetyChecked: false));
        await pc.Sync.SyncAsync();
        // The visit was saved with SafetyChecked false, so it gets its review note on upload,
        // starting with the interaction count.
        Assert.StartsWith("Checked after upload: 1 interaction warning.", Assert.Single(store.GetVisitsNeedingReview()).Visit.SafetyReview);
    }
}
