using Ixralio.Core.Safety;
using Ixralio.Core.Sync;

namespace Ixralio.Tests.Server;

/// <summary>Linking, syncing and the safety data, against the running stand-in server.</summary>
public class SyncTests
{
    [Fact]
    public async Task Linking_redeems_a_code_once_for_the_account()
    {
        var email = $"dr-{Guid.NewGuid():N}@clinic.test";
        var code = await Linked.Control("/stub/link-codes", new { email });

        var link = await IxralioApi.RedeemLinkAsync(Linked.Server, (string)code["code"]!, "", "Desk PC", default);

        Assert.NotEmpty(link.Token);
        Assert.Equal((string)code["doctorId"]!, link.DoctorId);
        Assert.Equal(email, link.DoctorEmail);
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            IxralioApi.RedeemLinkAsync(Linked.Server, (string)code["code"]!, "", "Desk PC", default));
        Assert.Contains("isn't valid", again.Message);
    }

    [Fact]
    public async Task First_sync_pushes_patients_and_visits_and_a_second_PC_pulls_them()
    {
        using var desk = await Linked.OpenAsync();
        var patient = desk.Clinic.AddPatient("Nimal", "Perera", "Male");
        desk.Clinic.AddVisit(patient.LocalId, "Fever", 500);

        var report = await desk.Sync.SyncAsync();

        Assert.Equal((2, 0, false), (report.Sent, report.NewProblems, report.Offline));
        Assert.Empty(desk.Clinic.Outbox());
        var serverId = desk.Clinic.Store.GetPatient(patient.LocalId)!.ServerId;
        Assert.NotNull(serverId);
        Assert.NotNull(desk.Clinic.Store.GetVisits(patient.LocalId).Single().ServerId);

        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        var pulled = counter.Clinic.Store.GetPatient(counter.Clinic.Store.PatientLocalIdFor(serverId.Value)!)!;
        Assert.Equal("Nimal Perera", pulled.FullName);
        var visit = counter.Clinic.Store.GetVisits(pulled.LocalId).Single();
        Assert.Equal(("Fever", 50000), (visit.Reason, visit.ChargeCents));
    }

    [Fact]
    public async Task A_stale_edit_is_turned_down_as_a_conflict_and_the_server_copy_comes_back()
    {
        using var desk = await Linked.OpenAsync();
        var (patient, serverId) = await desk.PatientAsync();
        using var counter = await Linked.OpenAsync(desk.Email);
        await counter.Sync.SyncAsync();
        var there = counter.Clinic.Store.PatientLocalIdFor(serverId)!;

        desk.Clinic.Store.UpdatePatient(patient.LocalId, new("Ann", "Fernando", "1990-01-01", "Female", null!, "0771234567", "", ""));
        Assert.Equal(1, (await desk.Sync.SyncAsync()).Sent);
        counter.Clinic.Store.UpdatePatient(there, new("Ann", "Jayasuriya", "1990-01-01", "Female", null!, "0771234567", "", ""));
        var report = await counter.Sync.SyncAsync();

        Assert.Equal((0, 1), (report.Sent, report.NewProblems));
        Assert.Equal("conflict", counter.Clinic.Store.GetProblems().Single().Kind);
        Assert.Equal("Ann Fernando", counter.Clinic.Store.GetPatient(there)!.FullName);
        Assert.Empty(counter.Clinic.Outbox());
    }

    [Fact]
    public async Task A_token_the_server_does_not_know_is_not_linked()
    {
        using var clinic = new Clinic();
        var engine = new SyncEngine(clinic.Db, new IxralioApi(Linked.Server, "not-a-token"));

        var error = await Assert.ThrowsAsync<NotLinkedException>(() => engine.SyncAsync());

        Assert.Equal("unlinked", error.Code);
    }

    [Fact]
    public async Task Safety_data_downloads_once_then_answers_not_modified()
    {
        using var pc = await Linked.OpenAsync();
        var store = pc.Clinic.Store;

        var data = await pc.Api.GetSafetyDataAsync(store.SafetyDataVersion(), default);
        Assert.NotNull(data);
        Assert.Equal(data.Value.Version, SafetyData.Parse(data.Value.Json).Version);
        store.SaveSafetyData(data.Value.Version, data.Value.Json);

        Assert.Null(await pc.Api.GetSafetyDataAsync(store.SafetyDataVersion(), default));
    }
}
