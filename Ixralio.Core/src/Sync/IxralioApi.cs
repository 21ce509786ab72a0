/*
 * Wraps one authenticated HttpClient that talks to the server's native API and turns its JSON
 * replies into records such as PullPage and PushResult. Most calls go through Send, which maps the
 * outcome to errors. A network failure or timeout becomes OfflineException, 401/403 becomes
 * NotLinkedException, and 429/5xx becomes OfflineException. Other non-2xx replies become
 * InvalidOperationException carrying the server's "error" text. RedeemLinkAsync is static and uses
 * its own client without a token, since it is how a token is first obtained. The drug guide and
 * safety data calls check statuses themselves because 404 and 304 there are normal answers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixralio.Core.Sync;

/// <summary>
/// The Windows app's connection to the server's versioned API (api/native/v1).
/// </summary>
public sealed class IxralioApi : IIxralioApi
{
    // camelCase fields, and null fields left out of what is sent.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Created once per instance and reused for every call, carrying the token and base address set
    /// in the constructor.
    /// </summary>
    private readonly HttpClient http;

    public IxralioApi(Uri server, string token, HttpMessageHandler? handler = null)
    {
        // The path starts with '/', so any path already on server is dropped. The trailing '/'
        // makes relative paths such as "pull" resolve to /api/native/v1/pull instead of replacing
        // the "v1" segment.
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri(server, "/api/native/v1/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
        // Sent on every request made through this client, so the instance is tied to one linked
        // device token.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"IxralioWindows/{AppInfo.Version}");
    }

    /// <summary>Exchange a sign-in code for a device token. No auth needed.</summary>
    public static async Task<LinkResult> RedeemLinkAsync(Uri server, string code, string verifier,
        string deviceName, CancellationToken cancel = default)
    {
        // A throwaway client with no base address and no Authorization header, so the redeem call
        // uses an absolute URI.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(new Uri(server, "/api/native/v1/link/redeem"),
                new { code, verifier, deviceName, appVersion = AppInfo.Version }, Json, cancel);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Any connection failure or timeout is reported as offline, with a message that asks
            // the user to sign in again.
            throw new OfflineException("Ixralio couldn't be reached. Check the internet connection and sign in again.", error);
        }
        // The body is read before the status check so that a failed sign-in can show the server's
        // own error text.
        var body = await ReadObject(response, cancel);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorText(body, "Signing in didn't work. Try again."));
        // Name and email fall back to empty strings, but token, doctor and doctor id have no
        // fallback and must be present in a successful reply.
        var doctor = body["doctor"]!.AsObject();
        return new LinkResult(
            body["token"]!.GetValue<string>(),
            doctor["id"]!.GetValue<string>(),
            doctor["name"]?.GetValue<string>() ?? "",
            doctor["email"]?.GetValue<string>() ?? "");
    }

    // MARK: - The calls (GET /api/native/v1/pull, POST /api/native/v1/push)

    public async Task<PullPage> PullAsync(long cursor, CancellationToken cancel)
    {
        // The cursor from the previous page goes in the query string, and Send maps any failure
        // status.
        var response = await Send(() => http.GetAsync($"pull?cursor={cursor}", cancel), cancel);
        // Maps each table name under "changes" to its rows, kept as raw JSON objects for the
        // caller to apply.
        var changes = new Dictionary<string, List<JsonObject>>();
        foreach (var (name, rows) in response["changes"]!.AsObject())
            changes[name] = rows!.AsArray()
                .Select(row => row!.AsObject())
                .ToList();
        // Each deletion pairs a table name with an integer row id.
        var deleted = response["deleted"]!.AsArray()
            .Select(row => new DeletedRow(row!["table"]!.GetValue<string>(), row!["id"]!.GetValue<int>()))
            .ToList();
        // A missing isAdmin flag counts as false.
        var isAdmin = response["isAdmin"]?.GetValue<bool>() ?? false;
        // The hasMore flag is required, while a missing time zone defaults to "UTC". If "features"
        // is absent, null is passed, and null or empty feature entries are dropped. The
        // counterInUse value stays null unless it is a JSON boolean.
        return new PullPage(
            long.Parse(response["cursor"]!.GetValue<string>()!),   // a string, not a JS number
            response["hasMore"]!.GetValue<bool>(),
            response["timeZone"]?.GetValue<string>() ?? "UTC",
            isAdmin,
            changes, deleted,
            // The linked doctor's own profile.
            (response["account"] as JsonObject)!,
            // The enabled feature ids.
            (response["features"] as JsonArray)?.Select(feature => feature?.ToString() ?? "")
                .Where(feature => feature != "").ToList()!,
            // Whether the dispensing counter is in use elsewhere; null when the server doesn't say.
            (response["counterInUse"] as System.Text.Json.Nodes.JsonValue)?
                .TryGetValue(out bool counterInUse) == true ? counterInUse : null);
    }

    public async Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<JsonObject> operations,
        CancellationToken cancel)
    {
        // Each operation is deep-cloned because a JsonNode can belong to only one parent, so
        // adding the caller's nodes to this array directly would fail or detach them from where
        // they live.
        var request = new JsonObject { ["operations"] = new JsonArray(operations.Select(op => op.DeepClone()).ToArray()) };
        var response = await Send(() => http.PostAsJsonAsync("push", request, Json, cancel), cancel);
        // Results are returned one per entry, in the order the server lists them, and each is
        // matched to its operation by "id".
        return response["results"]!.AsArray()
            .Select(node =>
            {
                var result = node!.AsObject();
                // The safety block is optional, but when present its warnings, flags and
                // unresolved counts must exist, while doses defaults to 0. The recordId and error
                // fields are read as optional.
                var safety = result["safety"]?.AsObject();
                return new PushResult(
                    result["id"]!.GetValue<string>(),
                    result["status"]!.GetValue<string>(),
                    result["recordId"]?.GetValue<int>(),
                    result["error"]?.GetValue<string>(),
                    safety == null ? null : new SafetyCounts(
                        safety["warnings"]!.GetValue<int>(),
                        safety["flags"]!.GetValue<int>(),
                        safety["unresolved"]!.GetValue<int>(),
                        // ...and the count of individual doses involved.
                        safety["doses"]?.GetValue<int>() ?? 0));
            })
            .ToList();
    }

    // MARK: - Safety calls

    public Task<JsonObject> CheckMedicationsAsync(JsonObject request, CancellationToken cancel)
        => Send(() => http.PostAsJsonAsync("medication-check", request, Json, cancel), cancel);

    /// <summary>
    /// Like the medication check, this sends the request unchanged and returns the server's JSON
    /// object as is, with errors mapped by Send.
    /// </summary>
    public Task<JsonObject> CheckAlternativesAsync(JsonObject request, CancellationToken cancel)
        => Send(() => http.PostAsJsonAsync("medication-alternatives", request, Json, cancel), cancel);

    /// <summary>
    /// Does not use Send because a 404 here means no entry and must become null rather than an
    /// error.
    /// </summary>
    public async Task<JsonObject?> GetDrugGuideAsync(string? name = null, CancellationToken cancel = default)
    {
        // With a name, the name is escaped so spaces or '&' survive the query string. For example,
        // "a b" becomes "drug-guide?name=a%20b".
        var path = name is null ? "drug-guide" : "drug-guide?name=" + Uri.EscapeDataString(name);
        HttpResponseMessage response;
        try { response = await http.GetAsync(path, cancel); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // A cancellation the caller asked for is rethrown. A timeout also arrives as
            // TaskCanceledException but without the token set, so it becomes offline.
            if (cancel.IsCancellationRequested) throw;
            throw new OfflineException("Ixralio couldn't be reached.", error);
        }
        using (response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null; // no matching entry
            // Unlike Send, the server's code and message are not read; the code is always
            // "unlinked".
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new NotLinkedException("unlinked", "This PC is no longer linked.");
            // Any other non-2xx reply, 4xx included, is treated as offline here rather than as a
            // refused request.
            if (!response.IsSuccessStatusCode)
                throw new OfflineException($"The drug guide didn't load ({(int)response.StatusCode}).");
            return await ReadObject(response, cancel);
        }
    }

    /// <summary>
    /// The current medication-safety dataset. Returns null when the caller's version still
    /// matches the server's.
    /// </summary>
    public async Task<(string Version, string Json)?> GetSafetyDataAsync(string? haveVersion,
        CancellationToken cancel)
    {
        // A request message is built by hand so the conditional header can be attached to this one
        // call only.
        using var request = new HttpRequestMessage(HttpMethod.Get, "safety-data");
        // Without a version the full dataset is always sent. With one, such as abc, the header
        // reads If-None-Match: "abc".
        if (haveVersion != null)
            // The version goes as a quoted entity tag.
            request.Headers.TryAddWithoutValidation("If-None-Match", $"\"{haveVersion}\"");
        HttpResponseMessage response;
        try { response = await http.SendAsync(request, cancel); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            if (cancel.IsCancellationRequested) throw;
            throw new OfflineException("Ixralio couldn't be reached.", error);
        }
        using (response)
        {
            // A 304 means the caller's copy matches, so nothing is downloaded.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified) return null;   // already current
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new NotLinkedException("unlinked", "This PC is no longer linked.");
            if (!response.IsSuccessStatusCode)
                throw new OfflineException($"The safety data didn't download ({(int)response.StatusCode}).");
            // The body is kept as the raw string and returned whole. It is parsed only to pull out
            // its version.
            var body = await response.Content.ReadAsStringAsync(cancel);
            var version = System.Text.Json.Nodes.JsonNode.Parse(body)?["version"]?.GetValue<string>()
                ?? throw new OfflineException("The safety data was incomplete.");
            return (version, body);
        }
    }

    /// <summary>Create a one-use code for logging this device into the website under
    /// the same doctor account.</summary>
    public async Task<string> CreateWebSessionCodeAsync(CancellationToken cancel)
    {
        // The leading '/' resolves from the server root, outside /api/native/v1/, but the bearer
        // token and error mapping still apply.
        var body = await Send(() => http.PostAsJsonAsync(
            "/api/auth/native/web-session", new JsonObject(), Json, cancel), cancel);
        // A reply without "code" is treated as offline rather than returning null.
        return body["code"]?.GetValue<string>()
            ?? throw new OfflineException("The website didn't answer as expected.");
    }

    // MARK: - Plumbing

    /// <summary>Perform a request, mapping network failure and the server's status contract to
    /// the transport's own error types: 401/403 = unlinked, 429/5xx = back off, anything else
    /// non-2xx = a real error carrying the server's own message.</summary>
    private static async Task<JsonObject> Send(Func<Task<HttpResponseMessage>> call, CancellationToken cancel)
    {
        HttpResponseMessage response;
        // The request is passed as a delegate so that it starts inside the try and its network
        // errors are caught here.
        try { response = await call(); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            if (cancel.IsCancellationRequested) throw;   // the caller asked to stop — not a failure
            throw new OfflineException("Ixralio couldn't be reached.", error);
        }
        using (response)
        {
            // The body is read before the status is checked so that error replies can supply
            // "code" and "error". This means a non-JSON page on any status, even 401, ends as
            // OfflineException.
            var body = await ReadObject(response, cancel);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new NotLinkedException(body["code"]?.GetValue<string>() ?? "unlinked",
                    ErrorText(body, "This PC is no longer linked."));
            // Server errors and rate limiting become OfflineException so the caller treats them as
            // temporary.
            if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                throw new OfflineException(ErrorText(body, "Ixralio is busy. It will try again shortly."));
            // The remaining failures, such as 400 or 404, and also 3xx, become
            // InvalidOperationException.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorText(body, $"The server refused the request ({(int)response.StatusCode})."));
            return body;
        }
    }

    /// <summary>
    /// A body that isn't JSON (a proxy or block page, say) surfaces as an offline error rather
    /// than a JSON error; a null JSON body reads as an empty object.
    /// </summary>
    private static async Task<JsonObject> ReadObject(HttpResponseMessage response, CancellationToken cancel)
    {
        // An empty JSON null body reads as an empty object, so lookups on it give null instead of
        // throwing.
        try { return await response.Content.ReadFromJsonAsync<JsonObject>(Json, cancel) ?? new JsonObject(); }
        catch (JsonException) { throw new OfflineException("Ixralio couldn't be reached (the network returned something else)."); }
    }

    /// <summary>
    /// Uses the server's "error" string when there is one, otherwise the given fallback message.
    /// </summary>
    private static string ErrorText(JsonObject body, string fallback) => body["error"]?.GetValue<string>() ?? fallback;
}
