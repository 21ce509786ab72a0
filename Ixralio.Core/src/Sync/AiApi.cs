/*
 * Calls the server's AI endpoints over HTTP with a bearer token and turns their JSON replies into
 * typed results for credits, attention counts, patient summaries, differential ideas and search
 * filters. Every call except the question feedback goes through Send, which turns transport
 * failures, unreadable bodies and error statuses into AiProblem or NotLinkedException and
 * otherwise hands back the parsed object. The readers fall back to empty strings, zero or null for
 * missing or mistyped fields, and drop list items that lack their key field. Attention turns
 * free-text attention sentences into items with a guessed kind and short dates, and puts allergies
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Ixralio.Core.Sync;

/// <summary>The AI endpoints of the native API.</summary>
public sealed class AiApi
{
    /// <summary>
    /// One client per AiApi; its base address and headers are set once in the constructor, and
    /// every request path is relative to that base.
    /// </summary>
    private readonly HttpClient http;

    public AiApi(Uri server, string token, HttpMessageHandler? handler = null)
    {
        // The base path starts with a slash, so it replaces any path already on server; the
        // trailing slash makes relative paths like "credits" resolve under .../ai/.
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri(server, "/api/native/v1/ai/"),
            Timeout = TimeSpan.FromSeconds(150),
        };
        // Default headers go on every request, including the fire-and-forget feedback post.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("IxralioWindows/" + AppInfo.Version);
    }

    public async Task<AiStatus> GetStatusAsync(CancellationToken cancel = default)
    {
        // Send takes a lambda rather than a started task so the request runs inside Send's try
        // block and a transport failure becomes an Offline problem.
        var payload = await Send(() => http.GetAsync("credits", cancel),
            "The AI credits couldn't be read.", cancel);
        // Credits are null when the reply has no credits object; enabled defaults to false.
        return new AiStatus(
            payload["enabled"]?.GetValue<bool>() ?? false,
            payload["credits"] is JsonObject credits ? ReadCredits(credits) : null);
    }

    /// <summary>What the server has waiting for this PC: messages, reports, notices
    /// and tests.</summary>
    public async Task<ServerAttention> GetAttentionAsync(CancellationToken cancel = default)
    {
        // The "../" climbs out of the ai/ base, so this reads /api/native/v1/attention.
        var payload = await Send(() => http.GetAsync("../attention", cancel),
            "What is waiting couldn't be read.", cancel);
        // A notices value that isn't an array gives an empty list, and notices without an id or a
        // title are dropped.
        return new ServerAttention(
            payload["messages"]?.GetValue<int>() ?? 0,
            payload["reports"]?.GetValue<int>() ?? 0,
            (payload["notices"] as JsonArray)?.OfType<JsonObject>()
                .Select(notice => new CompanyNotice(
                    notice["id"]?.GetValue<string>() ?? "",
                    notice["title"]?.GetValue<string>() ?? "",
                    notice["description"]?.GetValue<string>() ?? "",
                    notice["href"]?.GetValue<string>() ?? ""))
                .Where(notice => notice.Id != "" && notice.Title != "")
                .ToList()
                ?? [])
        {
            // TryGetValue gives 0 for a tests value that can't be read as an int, where GetValue
            // would throw.
            Tests = payload["tests"] is JsonValue value && value.TryGetValue<int>(out var count) ? count : 0,
        };
    }

    /// <summary>
    /// Returns null when the reply has no summary object or no generatedAt.
    /// </summary>
    public async Task<SummaryResult?> GetSummaryAsync(int patientId, CancellationToken cancel)
    {
        var payload = await Send(() => http.GetAsync($"patient-summary?patientId={patientId}", cancel),
            "The summary couldn't be read.", cancel);
        return ReadSummaryResult(payload);
    }

    /// <summary>Make a fresh overview of the patient's record.</summary>
    public async Task<SummaryResult> SummarizeAsync(int patientId, CancellationToken cancel)
    {
        // A success reply without a usable summary still counts as a failure and throws a Failed
        // problem with the same message.
        var payload = await Send(() => http.PostAsJsonAsync("patient-summary", new { patientId }, IxralioApi.Json, cancel),
            "The summary could not be created. Try again in a moment.", cancel);
        return ReadSummaryResult(payload)
            ?? throw new AiProblem(AiProblemKind.Failed, "The summary could not be created. Try again in a moment.");
    }

    public async Task<DifferentialResult> CheckDifferentialAsync(
        DifferentialRequest request, CancellationToken cancel)
    {
        var payload = await Send(() => http.PostAsJsonAsync("differential", request, IxralioApi.Json, cancel),
            "The AI guide could not be reached. Try again in a moment.", cancel);
        // Ideas without a diagnosis are dropped; a missing or blank fit becomes "possible" and a
        // missing dontMiss becomes false.
        var alternatives = Array(payload["alternatives"])
            .Select(item => new DifferentialIdea(
                Str(item["diagnosis"]), Str(item["reason"]),
                item["dontMiss"]?.GetValue<bool>() ?? false,
                Str(item["fit"]) is { Length: > 0 } fit ? fit : "possible"))
            .Where(item => item.Diagnosis != "").ToList();
        // Questions with blank text are dropped, while the why text may be empty.
        var questions = Array(payload["questions"])
            .Select(item => new DifferentialQuestion(Str(item["question"]), Str(item["why"])))
            .Where(item => item.Question != "").ToList();
        // The log id is null when the server sends none, and credits are null unless the reply
        // carries a credits object.
        return new DifferentialResult(
            alternatives, questions, Int(payload["logId"]),
            ReadCreditsLeft(payload["credits"]));
    }

    /// <summary>Read a typed search as a patient-list filter.</summary>
    public async Task<JsonObject?> ReadSearchAsync(string query, CancellationToken cancel)
    {
        // A reply without a filter object yields null rather than an error.
        var payload = await Send(() => http.PostAsJsonAsync("search", new { query }, IxralioApi.Json, cancel),
            "The search couldn't be read just now.", cancel);
        return payload["filter"] as JsonObject;
    }

    /// <summary>Mark a suggested question as not used. Best-effort: nothing to lose if
    /// it doesn't arrive.</summary>
    public async Task SkipQuestionAsync(int logId, string question)
    {
        // Bypasses Send and takes no token: error statuses go unnoticed, transport failures and
        // timeouts are swallowed, and any other exception still propagates.
        try
        {
            // The response is disposed straight away; its body is never read.
            using var response = await http.PostAsJsonAsync(
                "differential/feedback", new { logId, question }, IxralioApi.Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// The failed text is used only for statuses without a specific case when the server sends no
    /// error message of its own.
    /// </summary>
    private static async Task<JsonObject> Send(
        Func<Task<HttpResponseMessage>> call, string failed, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            // The filter lets exceptions through when the caller cancelled, so cancellation
            // surfaces as cancellation, while an HttpClient timeout, with the caller's token
            // untouched, becomes Offline.
            response = await call();
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            throw new AiProblem(AiProblemKind.Offline, "AI needs a connection to Ixralio.", ex);
        }

        using (response)
        {
            JsonObject payload;
            try
            {
                // Error bodies are parsed too, so their error and code fields can shape the
                // problem below; a literal JSON null becomes an empty object.
                payload = await response.Content.ReadFromJsonAsync<JsonObject>(IxralioApi.Json, cancel) ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException ex)
            {
                // A body that isn't JSON on success, on a 404 or on a server error
                // counts as no connection.
                if (response.IsSuccessStatusCode || (int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new AiProblem(AiProblemKind.Offline, "AI needs a connection to Ixralio.", ex);
                // Other statuses, such as 401, 402 or 429, carry on with an empty payload, so the
                // switch uses its default messages.
                payload = new JsonObject();
            }

            if (response.IsSuccessStatusCode) return payload;
            var message = payload["error"]?.GetValue<string>();
            var code = payload["code"]?.GetValue<string>();
            switch (response.StatusCode)
            {
                // A 402 without a code means the credits ran out; a 402 with a code falls through
                // to the 401 case and is treated as unlinked, passing that code along.
                case System.Net.HttpStatusCode.PaymentRequired when code == null:
                    throw new AiProblem(AiProblemKind.NoCredits, message ?? "No AI credits are left today.");
                case System.Net.HttpStatusCode.PaymentRequired:
                case System.Net.HttpStatusCode.Unauthorized:
                    throw new NotLinkedException(code ?? "unlinked", message ?? "This PC is no longer linked.");
                case System.Net.HttpStatusCode.TooManyRequests:
                    throw new AiProblem(AiProblemKind.Limited,
                        message ?? "Too many requests. Please wait a moment and try again.");
                case System.Net.HttpStatusCode.ServiceUnavailable:
                    // A 503 means AI is not set up on the server; the server's own message wins
                    // when it sends one.
                    throw new AiProblem(AiProblemKind.NotSetUp, message ?? "AI assistance is not set up on this server yet.");
                case System.Net.HttpStatusCode.NotFound:
                    // A 404 without an error message comes from a server that doesn't
                    // know this endpoint at all.
                    if (message == null)
                        throw new AiProblem(AiProblemKind.NotSetUp,
                            "This Ixralio server doesn't offer AI to the Windows app yet.");
                    // A 404 with a message is an ordinary failure, reported with the server's
                    // message.
                    goto default;
                default:
                    throw new AiProblem(AiProblemKind.Failed, message ?? failed);
            }
        }
    }

    /// <summary>
    /// Each count missing from the reply becomes 0 and unlimited becomes false.
    /// </summary>
    public static AiCredits ReadCredits(JsonObject credits) => new(
        Int(credits["dailyCredits"]) ?? 0,
        Int(credits["usedToday"]) ?? 0,
        Int(credits["leftToday"]) ?? 0,
        Int(credits["extraCredits"]) ?? 0,
        Int(credits["creditPriceCents"]) ?? 0,
        credits["unlimited"]?.GetValue<bool>() ?? false);

    /// <summary>
    /// Gives null unless node is an object; charged is read here, on top of what ReadCredits
    /// covers.
    /// </summary>
    private static CreditsLeft? ReadCreditsLeft(JsonNode? node) => node is not JsonObject credits ? null
        : new CreditsLeft(Int(credits["leftToday"]) ?? 0, Int(credits["extraCredits"]) ?? 0,
            Int(credits["charged"]) ?? 0);

    /// <summary>The summary plus when it was made — a server that isn't ready gives none.</summary>
    private static SummaryResult? ReadSummaryResult(JsonObject body)
    {
        // Both a summary object and a non-blank generatedAt are needed before anything is built.
        if (body["summary"] is not JsonObject summary || Str(body["generatedAt"]) is not { Length: > 0 } generatedAt)
            return null;
        // generatedAt is parsed with the invariant culture; text that isn't a date makes Parse
        // throw a FormatException.
        return new SummaryResult(
            ReadSummary(summary),
            DateTimeOffset.Parse(generatedAt, System.Globalization.CultureInfo.InvariantCulture),
            body["upToDate"]?.GetValue<bool>() ?? false,
            body["reused"]?.GetValue<bool>() ?? false,
            ReadCreditsLeft(body["credits"]));
    }

    /// <summary>
    /// Problems and medicines without a name are dropped, course entries are all kept, and
    /// attention entries may be objects, whose blank kind becomes "other", or bare strings, which
    /// go through Attention.FromSentence; anything else, and any item with an empty title, is
    /// dropped.
    /// </summary>
    public static PatientSummary ReadSummary(JsonObject summary) => new(
        Str(summary["headline"]),
        Str(summary["overview"]),
        Array(summary["activeProblems"])
            .Select(item => new SummaryProblem(Str(item["problem"]), Str(item["detail"])))
            .Where(item => item.Problem != "").ToList(),
        Array(summary["medications"])
            .Select(item => new SummaryMedicine(Str(item["name"]), Str(item["detail"])))
            .Where(item => item.Name != "").ToList(),
        Array(summary["recentCourse"])
            .Select(item => new SummaryCourse(Str(item["date"]), Str(item["summary"])))
            .ToList(),
        ((summary["needsAttention"] as JsonArray) ?? new JsonArray())
            .Select(node => node switch
            {
                JsonObject item => new AttentionItem(
                    Str(item["kind"]) is { Length: > 0 } kind ? kind : "other",
                    Str(item["title"]), Str(item["detail"])),
                JsonValue value when value.TryGetValue<string>(out var text) => Attention.FromSentence(text),
                _ => null,
            })
            .OfType<AttentionItem>()
            .Where(item => item.Title != "")
            .ToList());

    /// <summary>
    /// Non-object elements are skipped, and a missing or non-array node gives an empty sequence.
    /// </summary>
    private static IEnumerable<JsonObject> Array(JsonNode? node) => (node as JsonArray)?.OfType<JsonObject>() ?? [];

    /// <summary>
    /// Numbers, booleans and missing nodes all give ""; strings come back trimmed.
    /// </summary>
    private static string Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

    /// <summary>
    /// Reading as double accepts 3 and 3.0 alike and truncates toward zero, so 2.9 gives 2; a
    /// quoted "5" gives null.
    /// </summary>
    private static int? Int(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<double>(out var number) ? (int)number : null;
}

/// <summary>Housekeeping for the attention items the AI writes: a kind guessed from
/// the text, and ISO dates such as "2026-07-02" made readable.</summary>
public static partial class Attention
{
    /// <summary>
    /// Indexed by month minus one, so month 7 gives "Jul".
    /// </summary>
    private static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// The current year comes from now, or the local clock when now is null.
    /// </summary>
    public static string ShortDates(string text, DateTime? now = null)
    {
        var year = (now ?? DateTime.Now).Year;
        return IsoDate().Replace(text, match =>
        {
            var month = int.Parse(match.Groups[2].Value);
            var day = int.Parse(match.Groups[3].Value);
            // A month or day out of range leaves the match unchanged, so "2026-13-02" stays as
            // written.
            if (month is < 1 or > 12 || day is < 1 or > 31) return match.Value;
            var datedYear = int.Parse(match.Groups[1].Value);
            // With the year 2026, "2026-07-02" gives "2 Jul" and "2025-07-02" gives "2 Jul 2025";
            // int.Parse drops leading zeros.
            return $"{day} {Months[month - 1]}{(datedYear == year ? "" : $" {datedYear}")}"; // "2 Jul", other years get the year
        });
    }

    /// <summary>
    /// The first match wins, so "missed lab results" counts as appointment because that pattern
    /// runs before the report one, and anything mentioning an allergy is allergy.
    /// </summary>
    public static string GuessKind(string text)
    {
        var lower = text.ToLowerInvariant();
        if (lower.Contains("allerg")) return "allergy";
        if (Pregnancy().IsMatch(lower)) return "pregnancy";
        if (Appointment().IsMatch(lower)) return "appointment";
        if (Report().IsMatch(lower)) return "report";
        if (Note().IsMatch(lower)) return "note";
        if (Medication().IsMatch(lower)) return "medication";
        if (Diagnosis().IsMatch(lower)) return "diagnosis";
        return "other";
    }

    public static AttentionItem FromSentence(string sentence)
    {
        // Dates are shortened and trailing periods removed before the colon is looked for.
        var text = ShortDates(sentence.Trim()).TrimEnd('.');
        var split = text.IndexOf(':');
        // The kind is guessed from the whole text, so a colon at the start or beyond position 45
        // leaves everything as the title; "eGFR falling: 52 on 2 Jul" gives the title "eGFR
        // falling" and the detail "52 on 2 Jul".
        if (split <= 0 || split > 45) return new AttentionItem(GuessKind(text), text, "");
        return new AttentionItem(GuessKind(text), text[..split].Trim(), text[(split + 1)..].Trim());
    }

    /// <summary>Allergies first, dates readable.</summary>
    public static List<AttentionItem> Sorted(IEnumerable<AttentionItem> items) => items
        .Select(item => item with { Title = ShortDates(item.Title), Detail = ShortDates(item.Detail) })
        .OrderBy(item => item.Kind == "allergy" ? 0 : 1)
        .ToList();

    /// <summary>
    /// Group 1 is the year, 2 the month and 3 the day; the word boundaries keep it from matching
    /// digits inside longer numbers.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(\d{4})-(\d{2})-(\d{2})\b")] private static partial System.Text.RegularExpressions.Regex IsoDate();
    /// <summary>
    /// GuessKind lowercases text first, so these patterns only need lowercase forms.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"pregnan|breastfeed|lactat")] private static partial System.Text.RegularExpressions.Regex Pregnancy();
    [System.Text.RegularExpressions.GeneratedRegex(@"appointment|missed|follow-up|follow up")] private static partial System.Text.RegularExpressions.Regex Appointment();
    [System.Text.RegularExpressions.GeneratedRegex(@"\breports?\b|\bresults?\b|abnormal|\blab\b|egfr|cholesterol|haemoglobin|hemoglobin")] private static partial System.Text.RegularExpressions.Regex Report();
    [System.Text.RegularExpressions.GeneratedRegex(@"\bnotes?\b")] private static partial System.Text.RegularExpressions.Regex Note();
    [System.Text.RegularExpressions.GeneratedRegex(@"prescri|medication|medicine|\bdrug|\bdose")] private static partial System.Text.RegularExpressions.Regex Medication();
    [System.Text.RegularExpressions.GeneratedRegex(@"diagnos|confirm|provisional")] private static partial System.Text.RegularExpressions.Regex Diagnosis();
}
