/*
 * StaffApi sends each staff-management action as one JSON POST to the "staff" endpoint, carrying
 * the action name and the deletion pin, and turns the reply into a StaffAnswer of members, limits
 * and an optional sign-in link. Every public method funnels through SendAsync, which maps
 * transport failures, 404, 401 and other refusals to distinct exceptions before anything is parsed
 * into records. Read and the small node helpers parse leniently, so absent or mistyped fields
 * become fallbacks instead of throwing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

/// <summary>Staff access management. One network request per action; the server decides and persists everything
/// before answering, nothing is drafted here.</summary>
public sealed class StaffApi
{
    public const string Feature = "staff";
    /// <summary>The same endpoint's other side: the counter reader adding a patient whose practice has staff access
    /// switched on.</summary>
    public const string CounterFeature = "counter";
    private readonly HttpClient http;

    public StaffApi(Uri server, string token, HttpMessageHandler? handler = null)
    {
        // The leading slash makes the path replace any path already on the server URI, and the
        // trailing slash lets the relative "staff" resolve to ".../v1/staff" rather than replacing
        // "v1".
        http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = new Uri(server, "/api/native/v1/"), Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("IxralioWindows/" + AppInfo.Version);
    }

    /// <summary>
    /// Listing adds no fields of its own, so the body holds only the action and the pin.
    /// </summary>
    public Task<StaffAnswer> ListAsync(string pin, CancellationToken cancel = default) => SendAsync("list", pin, null, cancel);

    /// <summary>The name and the three switches, sent whole. <paramref name="canDispense"/> travels only when it
    /// has a value.</summary>
    public Task<StaffAnswer> AddAsync(string pin, string name, bool canAddPatients, bool canBookAppointments, bool? canDispense, CancellationToken cancel = default) =>
        SendAsync("add", pin, new JsonObject { ["name"] = name, ["permissions"] = Permissions(canAddPatients, canBookAppointments, canDispense) }, cancel);

    public Task<StaffAnswer> NewLinkAsync(string pin, int staffId, CancellationToken cancel = default) =>
        SendAsync("link", pin, new JsonObject { ["staffId"] = staffId }, cancel);

    public Task<StaffAnswer> SetPermissionsAsync(string pin, int staffId, bool canAddPatients, bool canBookAppointments, bool? canDispense, CancellationToken cancel = default) =>
        SendAsync("permissions", pin, new JsonObject { ["staffId"] = staffId, ["permissions"] = Permissions(canAddPatients, canBookAppointments, canDispense) }, cancel);

    public Task<StaffAnswer> RemoveAsync(string pin, int staffId, CancellationToken cancel = default) =>
        SendAsync("remove", pin, new JsonObject { ["staffId"] = staffId }, cancel);

    public Task<StaffAnswer> SignOutDeviceAsync(string pin, int deviceId, CancellationToken cancel = default) =>
        SendAsync("remove-device", pin, new JsonObject { ["deviceId"] = deviceId }, cancel);

    private static JsonObject Permissions(bool canAddPatients, bool canBookAppointments, bool? canDispense)
    {
        JsonObject body = new() { ["canAddPatients"] = canAddPatients, ["canBookAppointments"] = canBookAppointments };
        // A null canDispense leaves the key out entirely rather than sending false.
        if (canDispense is { } allowed) body["canDispense"] = allowed;
        return body;
    }

    private async Task<StaffAnswer> SendAsync(string action, string pin, JsonObject? more, CancellationToken cancel)
    {
        // The action and pin are written after the caller's fields, so they override any
        // same-named keys in the object passed in.
        JsonObject body = more ?? [];
        body["action"] = action;
        body["deletionPin"] = pin;
        HttpResponseMessage response;
        try
        {
            // Timeouts surface as TaskCanceledException, so the filter treats them as offline only
            // when the caller's own token isn't cancelled; a real cancellation propagates
            // unchanged.
            response = await http.PostAsJsonAsync(Feature, body, IxralioApi.Json, cancel);
        }
        catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            throw new StaffProblem("Ixralio couldn't be reached. Staff access needs an internet connection.", offline: true, wrongPin: false, unsupported: false, exception);
        }
        using (response)
        {
            JsonObject? answer = null;
            try
            {
                // Parsing runs before the status checks so that error replies can still supply the
                // server's message. An empty or malformed body throws JsonException and leaves
                // answer null, and a JSON array or scalar also yields null through the "as" cast.
                string text = await response.Content.ReadAsStringAsync(cancel);
                answer = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException) { }
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new StaffProblem("Staff access from this app isn't switched on at ixralio.com yet.", offline: false, wrongPin: false, unsupported: true);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new NotLinkedException("unlinked", Text(answer?["error"], "This PC is no longer linked."));
            // A success status with an unreadable body still counts as a failure. wrongPin is set
            // only when the reply's "code" is the string "pin".
            if (!response.IsSuccessStatusCode || answer is null)
                throw new StaffProblem(Text(answer?["error"], "Staff access couldn't be changed just now. Try again in a moment."), offline: false, wrongPin: Text(answer?["code"]) == "pin", unsupported: false);
            return Read(answer);
        }
    }

    private static StaffAnswer Read(JsonObject body)
    {
        // Entries in "staff" or "devices" that aren't JSON objects are skipped. When "limits" is
        // missing, the defaults are 15 link minutes, 14 idle days, 5 devices and 20 staff.
        List<StaffMember> members = [.. Objects(body[Feature]).Select(member =>
            new StaffMember(
                Id: Int(member["id"]),
                Name: Text(member["name"]),
                CanAddPatients: Flag(member["canAddPatients"]),
                CanBookAppointments: Flag(member["canBookAppointments"]),
                LinkWaiting: Flag(member["linkWaiting"]),
                Devices: [.. Objects(member["devices"]).Select(device =>
                    new StaffDevice(Int(device["id"]), Text(device["browser"], "Unknown browser"), Time(device["signedInAt"]), Time(device["lastActiveAt"])))],
                CanDispense: Flag(member["canDispense"])))];
        JsonObject? limits = body["limits"] as JsonObject;
        JsonObject? link = body["link"] as JsonObject;
        return new StaffAnswer(members,
            new StaffLimits(Int(limits?["linkMinutes"], 15), Int(limits?["deviceIdleDays"], 14), Int(limits?["maxDevices"], 5), Int(limits?["maxStaff"], 20)),
            link is null ? null : new StaffLink(Text(link["staffName"]), Text(link["url"]), Text(link["qrDataUrl"]), Int(link["minutes"], 15)));
    }

    /// <summary>
    /// Only a JSON string counts, so a numeric or boolean value gives the fallback.
    /// </summary>
    private static string Text(JsonNode? node, string fallback = "") => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : fallback;

    internal static IEnumerable<JsonObject> Objects(JsonNode? node) => (node as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// True only for a JSON true; the string "true", null or a missing key all give false.
    /// </summary>
    internal static bool Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out bool flag) && flag;

    /// <summary>
    /// Non-integer or out-of-range numbers, strings and nulls all fall back, for example 2.5 gives
    /// the fallback rather than 2.
    /// </summary>
    internal static int Int(JsonNode? node, int fallback = 0) => node is JsonValue value && value.TryGetValue<int>(out int number) ? number : fallback;

    /// <summary>
    /// A timestamp without an offset is read as UTC, and anything unparseable becomes
    /// default(DateTimeOffset) rather than throwing.
    /// </summary>
    internal static DateTimeOffset Time(JsonNode? node) => DateTimeOffset.TryParse(Text(node), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset time) ? time : default;
}
