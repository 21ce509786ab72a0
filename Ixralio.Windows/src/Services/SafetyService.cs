/*
 * Keeps a stored copy of medication safety data up to date and uses it to check a patient's
 * medicines, turning to the server for what the local data cannot settle. RefreshAsync fetches new
 * data when it is due and saves it only if it parses. LocalAsync parses the stored data into a
 * SafetyCheck that is cached by data version, and CheckAsync, AlternativesAsync, InteractsWith and
 * ListsAsync all rely on that cache. The state lives in static fields, so all callers in the
 * process share it. When the data version changes, the cached name lists are cleared so that
 * ListsAsync rebuilds them.
 */
using System.Threading;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Services;

public static class SafetyService
{
    // The safety data is fetched from the server at most every six hours,
    // and is validated before it replaces the stored copy.
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);
    /// <summary>
    /// Starting at MinValue means the first call is never skipped for being too recent.
    /// </summary>
    private static DateTimeOffset lastRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// This gate has one slot, and WaitAsync(0) does not wait, so a call made while a refresh is
    /// running returns at once instead of queueing.
    /// </summary>
    private static readonly SemaphoreSlim refreshing = new(1, 1);

    public static async Task RefreshAsync(IIxralioApi api, bool force = false)
    {
        // The force flag skips only this interval check and not the gate below.
        if (!force && DateTimeOffset.Now - lastRefresh < RefreshEvery) return;
        if (!await refreshing.WaitAsync(0)) return;
        try
        {
            // The stored version is passed to the server, and a null reply leaves the stored data
            // as it is.
            var current = await App.Data(store => store.SafetyDataVersion());
            var update = await api.GetSafetyDataAsync(current);
            if (update is { } data)
            {
                // If the data is bad, Parse throws, the code jumps to a catch and the save is
                // skipped, so the previous copy stays in place.
                SafetyData.Parse(data.Json); // validate before committing
                await App.Data(store => store.SaveSafetyData(data.Version, data.Json));
            }
            // This is set only after success, so after an exception the next call tries again
            // instead of waiting six hours.
            lastRefresh = DateTimeOffset.Now;
        }
        catch (Exception e) when (e is OfflineException or HttpRequestException) { }
        catch (Exception e) { App.Log(e); }
        finally { refreshing.Release(); }
    }

    /// <summary>
    /// Complete is true when every medicine was checked, NotCheckedYet names the medicines left for
    /// a manual check, and FromServer says which side produced Result.
    /// </summary>
    public sealed record Outcome(JsonObject? Result, bool Complete,
        IReadOnlyList<string> NotCheckedYet, bool FromServer);

    public static async Task<Outcome> CheckAsync(string patientLocalId,
        IReadOnlyList<SafetyCheck.Medication> medications, IIxralioApi api,
        bool online, int? patientServerId, double? weightKg = null,
        bool historyList = false)
    {
        // This is null when no safety data is stored.
        JsonObject? local = await LocalAsync(patientLocalId, medications, weightKg, historyList);

        // Medicines that could not be checked here (not on this PC) are
        // checked on the server when it can be reached; otherwise they go
        // in "not checked" for the doctor to do by hand.
        var missing = (local?["unresolved"]?.AsArray()
            .Where(u => u?["reason"]?.GetValue<string>() == "NOT_ON_THIS_PC")
            .Select(u => u?["name"]?.GetValue<string>() ?? "").ToList())
            ?? [];
        // The server is asked when there is no local data or when some medicine is not on this PC.
        // For example, with three medicines of which one is unresolved as NOT_ON_THIS_PC, missing
        // holds one name; offline, the result is Outcome(local, false, [that name], false).
        if ((local is null || missing.Count > 0) && online)
            try
            {
                // patientServerId may be null, and then it is sent as JSON null.
                var request = new JsonObject
                {
                    ["patientId"] = patientServerId,
                    ["record"] = false,
                    ["medications"] = new JsonArray([.. medications.Select(SafetyService.ServerMedication)])
                };
                if (weightKg is double w) request["weightKg"] = w;
                if (historyList) request["historyList"] = true;

                var result = await api.CheckMedicationsAsync(request);
                // The forced refresh is started without being awaited, so the server's result is
                // returned straight away.
                RefreshAsync(api, force: true);
                return new Outcome(result, true, [], true);
            }
            catch (OfflineException) { }

        if (local is null) return null;
        return new Outcome(local, missing.Count == 0, missing, false);
    }

    // Names from the safety data, for choosing from rather than typing:
    // drugs, conditions, and the stages each condition is recorded under.
    private static Dictionary<string, List<string>> stages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until ListsAsync fills it, and LocalAsync clears it when the data version
    /// changes.
    /// </summary>
    private static (List<string> drugs, List<string> conditions)? lists;

    /// <summary>
    /// The lookup trims the name and ignores case, and an unknown condition gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> StagesFor(string disease) =>
        stages.GetValueOrDefault(disease.Trim()) ?? [];

    // What the safety data lists a medicine as interacting with, each with its text.
    public static List<(string with, string severity)>? InteractsWith(string medicine) =>
        checkData?.InteractsWith(medicine);

    /// <summary>
    /// Builds the lists once per data version, parsing on a worker thread. With no stored data it
    /// returns empty lists without caching them, so a later call tries again.
    /// </summary>
    public static async Task<(List<string> drugs, List<string> conditions)> ListsAsync()
    {
        if (lists is { } done) return done;
        var json = await App.Data(store => store.SafetyDataJson());
        if (json is null) return ([], []);

        var (drugs, conditions, stageMap) = await Task.Run(() =>
        {
            var data = SafetyData.Parse(json);
            // Only names whose entry is Matched are offered.
            var drugs = data.Names.Where(entry => entry.Value.Matched)
                .Select(entry => Name(entry.Key)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            var conditions = data.RulesByIngredient.Values.SelectMany(rules => rules)
                .Where(rule => rule.RuleType == "CONTRAINDICATION" && rule.Condition != "")
                .Select(rule => Name(rule.Condition)).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            // Conditions that have no stage in any rule are left out of this map, so StagesFor
            // returns an empty list for them.
            var stageMap = data.RulesByIngredient.Values.SelectMany(rules => rules)
                .Where(rule => rule.RuleType == "CONTRAINDICATION" && rule.Condition != "" && rule.Stage != "")
                .GroupBy(rule => rule.Condition, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key,
                    group => group.Select(rule => rule.Stage).Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(stage => stage, StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase);
            return (drugs, conditions, stageMap);
        });
        stages = stageMap;
        lists = (drugs, conditions);
        return lists.Value;
    }

    // Names are shown with a capital first letter.
    internal static string Name(string name) =>
        name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];

    // Whatever about the dose is known rides along; empty or overlong
    // fields are left out.
    private static JsonObject ServerMedication(SafetyCheck.Medication medication)
    {
        var node = new JsonObject { ["id"] = medication.Id, ["name"] = medication.Name };
        // For example, " 500 mg " is sent as "500 mg", while a value that is empty, only
        // whitespace or longer than 80 characters after trimming leaves its key out.
        void Add(string key, string value) { if (value.Trim() is { Length: > 0 and <= 80 } trimmed) node[key] = trimmed; }
        Add("dosage", medication.Dosage);
        Add("frequency", medication.Frequency);
        Add("route", medication.Route);
        Add("strength", medication.Strength);
        return node;
    }

    // One checker, parsed once and reused until the data version changes.
    private static SafetyCheck? check;
    private static SafetyData? checkData;
    private static string? checkVersion;

    private static async Task<JsonObject?> LocalAsync(string patientLocalId,
        IReadOnlyList<SafetyCheck.Medication> medications, double? weightKg, bool historyList)
    {
        var (version, patient) = await App.Data(store =>
            (store.SafetyDataVersion(), store.GetSafetyPatient(patientLocalId)));
        if (version is null) return null;

        // The data is parsed again only when there is no checker yet or the stored version differs
        // from the cached one.
        if (check is null || checkVersion != version)
        {
            var json = await App.Data(store => store.SafetyDataJson());
            if (json is null) return null;
            var data = await Task.Run(() => SafetyData.Parse(json));
            check = new SafetyCheck(data);
            checkData = data;
            checkVersion = version;
            lists = null; // rebuilt from the new data on next use
        }

        // Copying the checker to a local variable means the worker thread keeps using this one
        // even if another call replaces the static field in the meantime.
        var current = check;
        return await Task.Run(() => current.Run(medications, patient, weightKg: weightKg, skipRecordedMedications: historyList));
    }

    // ----- alternatives ------------------------------------------------

    public static async Task<List<AlternativeResult>> AlternativesAsync(string patientLocalId,
        IReadOnlyList<(string id, string name)> medications, string replaceId,
        IReadOnlyList<string> candidates, IIxralioApi api, bool online, int? patientServerId)
    {
        // Only id and name are known here, so the dose fields are empty strings.
        var list = medications.Select(m => new SafetyCheck.Medication(m.id, m.name, "", "", "", "")).ToList();
        List<AlternativeResult>? local = null;
        // LocalAsync loads or refreshes checker and checkData here, and a non-null result shows
        // that data is stored.
        if (await LocalAsync(patientLocalId, list, null, false) is not null && checkData is { } data)
        {
            var patient = await App.Data(store => store.GetSafetyPatient(patientLocalId));
            local = await Task.Run(() => SafetyAlternatives.Check(data, list, replaceId, candidates, patient));
        }
        // The local answer is used only when no candidate came back unchecked, and an empty list
        // also passes this test.
        if (local is not null && local.All(result => result.Status != "unchecked")) return local;

        // When offline, local is returned, which may be null or contain unchecked entries.
        if (!online) return local;
        try
        {
            var result = await api.CheckAlternativesAsync(new JsonObject
            {
                ["patientId"] = patientServerId,
                ["medications"] = new JsonArray([.. medications.Select(m =>
                    (JsonNode)new JsonObject { ["id"] = m.id, ["name"] = m.name })]),
                ["replaceId"] = replaceId,
                ["candidates"] = new JsonArray([.. candidates.Select(name => (JsonNode)name)])
            });
            // Missing fields take default values: the name becomes "", the status becomes
            // "unchecked", and empty reasons are dropped.
            return [.. (result["results"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().Select(result => new AlternativeResult(
                    result["name"]?.GetValue<string>() ?? "",
                    result["status"]?.GetValue<string>() ?? "unchecked",
                    [.. (result["reasons"] as JsonArray ?? new JsonArray())
                        .Select(reason => reason?.GetValue<string>() ?? "")
                        .Where(reason => reason != "")]))];
        }
        catch (Exception e) when (e is OfflineException or InvalidOperationException or HttpRequestException)
        {
            // InvalidOperationException is caught as well, since GetValue<string> throws it when a
            // field holds a value that is not a string.
            return local;
        }
    }
}
