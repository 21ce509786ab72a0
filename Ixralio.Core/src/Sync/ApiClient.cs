using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

public enum AiProblemKind { Offline, NoCredits, Limited, NotSetUp, Failed }

/// <summary>
/// Every call takes a token, so a caller can abandon a request it no longer needs.
/// </summary>
public interface IIxralioApi
{
    Task<PullPage> PullAsync(long cursor, CancellationToken cancel);
    /// <summary>
    /// Operations go up as raw JSON objects in one batch, and results come back as a list.
    /// </summary>
    Task<IReadOnlyList<PushResult>> PushAsync(
        IReadOnlyList<JsonObject> operations, CancellationToken cancel);
    Task<JsonObject> CheckMedicationsAsync(JsonObject request, CancellationToken cancel = default);
    Task<JsonObject> CheckAlternativesAsync(JsonObject request, CancellationToken cancel = default);
    Task<JsonObject?> GetDrugGuideAsync(string? name = null, CancellationToken cancel = default);

    /// <summary>A short code that lets the signed-in app sign a browser into the
    /// same account.</summary>
    Task<string> CreateWebSessionCodeAsync(CancellationToken cancel);

    /// <summary>The safety dataset and its version, or null when nothing newer than
    /// the version the client already has.</summary>
    Task<(string Version, string Json)?> GetSafetyDataAsync(string? haveVersion, CancellationToken cancel = default);
}
