using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Tests.Server;

/// <summary>A PC linked to an account on the running stand-in server (stubs/ClinicServer), with its own database.</summary>
public sealed class Linked : IDisposable
{
    public static Uri Server => Environment.GetEnvironmentVariable("IXRALIO_TEST_SERVER") is { Length: > 0 } url ? new Uri(url)
        : throw new InvalidOperationException("IXRALIO_TEST_SERVER is not set. Start the stand-in server as the README says: " +
            "dotnet run --project stubs/ClinicServer -- --urls http://127.0.0.1:5310 and set IXRALIO_TEST_SERVER=http://127.0.0.1:5310/ (.ci/run does both).");

    private Linked(string email, LinkResult link)
    {
        (Email, Link) = (email, link);
        Api = new IxralioApi(Server, link.Token);
        Records = new RecordsApi(Server, link.Token);
        Sync = new SyncEngine(Clinic.Db, Api);
    }

    public string Email { get; }
    public LinkResult Link { get; }
    public Clinic Clinic { get; } = new();
    public IxralioApi Api { get; }
    public RecordsApi Records { get; }
    public SyncEngine Sync { get; }

    /// <summary>Links a PC as the sign-in page does: a code from the web site (with the PC's challenge), redeemed with the verifier.</summary>
    public static async Task<Linked> OpenAsync(string? email = null)
    {
        email ??= $"dr-{Guid.NewGuid():N}@clinic.test";
        var verifier = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var code = await Control("/stub/link-codes", new { email, challenge });
        return new Linked(email, await IxralioApi.RedeemLinkAsync(Server, (string)code["code"]!, verifier, "Test PC", default));
    }

    /// <summary>What the web site or a patient would do, through the stand-in's test controls.</summary>
    public static async Task<JsonObject> Control(string path, object body)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(new Uri(Server, path), body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>A patient made here and synced up; its server id.</summary>
    public async Task<(Patient Patient, int Id)> PatientAsync(string? diseases = null)
    {
        var patient = Clinic.AddPatient();
        if (diseases is not null) Clinic.Store.UpdateHistory(patient.LocalId, new PatientHistory(diseases, "", "", "", ""));
        await Sync.SyncAsync();
        return (patient, Clinic.Store.GetPatient(patient.LocalId)!.ServerId!.Value);
    }

    public void Dispose() => Clinic.Dispose();
}
