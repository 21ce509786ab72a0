/*
 * Calls the server's JSON endpoints for patient records, one request per method, through a single
 * HttpClient that holds the base path, a bearer token and a 150-second timeout. Each public method
 * builds a path from the ids it is given, passes an optional anonymous object to Send as the JSON
 * body, and turns the JsonObject it gets back into the app's record types. Send alone talks to the
 * network and turns transport failures and status codes into NotLinkedException or RecordsProblem.
 * The private readers at the end never throw on missing or mistyped fields; they fall back to "",
 * 0, false, null or an empty list.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

/// <summary>The patient records kept on the server (reports, lab values, messages, calls, care,
/// dengue, tests, papers, directions), read and changed one request at a time.</summary>
public sealed class RecordsApi
{
    /// <summary>
    /// Created once in the constructor and used by every request; its default headers carry the
    /// token and the user agent.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// A supplied handler is used in place of a new HttpClientHandler. Because the relative part
    /// starts with '/', any path already in server is replaced by /api/native/v1/. Its trailing
    /// slash makes a relative path such as "patients/5/reports" land under it instead of replacing
    /// the last segment.
    /// </summary>
    public RecordsApi(Uri server, string token, HttpMessageHandler? handler = null)
    {
        // Reading reports and papers goes through the AI, so the timeout matches AiApi's.
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri(server, "/api/native/v1/"),
            Timeout = TimeSpan.FromSeconds(150),
        };
        // Set once on the client, so every request carries the token. When the server rejects it
        // with a 401, Send raises NotLinkedException.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // ParseAdd throws FormatException when the combined text is not a valid product token, so
        // AppInfo.Version must contain no spaces.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("IxralioWindows/" + AppInfo.Version);
    }

    // MARK: - Reports

    public async Task<List<PatientReport>> GetReportsAsync(int patientId, CancellationToken cancel = default) =>
        [.. Objects((await Send(HttpMethod.Get, $"patients/{patientId}/reports", null, cancel))["reports"]).Select(ReadReport)];

    /// <summary>A report entered by hand; only the file's name goes with it.</summary>
    public async Task<PatientReport> AddReportAsync(int patientId, string fileName, string title, string reportDate,
        string status, IEnumerable<string> conditions, string note, CancellationToken cancel = default) =>
        ReadReport(Object((await Send(HttpMethod.Post, $"patients/{patientId}/reports",
            new { fileName, title, reportDate, status, conditions, note }, cancel))["report"]));

    /// <summary>
    /// Unlike adding, an update sends no file name; the answer is read the same way as for a new
    /// report.
    /// </summary>
    public async Task<PatientReport> UpdateReportAsync(int patientId, int reportId, string title, string reportDate,
        string status, IEnumerable<string> conditions, string note, CancellationToken cancel = default) =>
        ReadReport(Object((await Send(HttpMethod.Put, $"patients/{patientId}/reports/{reportId}",
            new { title, reportDate, status, conditions, note }, cancel))["report"]));

    /// <summary>
    /// Nothing is read from the answer, but Send still turns any failure status into an exception
    /// before the task completes.
    /// </summary>
    public Task DeleteReportAsync(int patientId, int reportId, CancellationToken cancel = default) =>
        Send(HttpMethod.Delete, $"patients/{patientId}/reports/{reportId}", null, cancel);

    /// <summary>Marks a report reviewed, normal or abnormal.</summary>
    public async Task<PatientReport> ReviewAsync(int patientId, int reportId, bool abnormal, CancellationToken cancel = default) =>
        ReadReport(Object((await Send(HttpMethod.Post, $"patients/{patientId}/reports/{reportId}/review",
            new { abnormal }, cancel))["report"]));

    /// <summary>Reads the values out of a stored file; the outcome is "" when there is nothing to say.</summary>
    public async Task<(PatientReport Report, string Outcome)> ReadStoredAsync(int patientId, int reportId, bool again,
        CancellationToken cancel = default)
    {
        // The refreshed report and the outcome arrive in one answer. A missing outcome reads as ""
        // through Str, the same as an empty one.
        var body = await Send(HttpMethod.Post, $"patients/{patientId}/reports/{reportId}/read", new { again }, cancel);
        // Both parts come from the top level of the body; a missing report object yields a report
        // filled with zeros and empty strings.
        return (ReadReport(Object(body["report"])), Str(body["outcome"]));
    }

    /// <summary>Reads a report file for its values. The file is not kept.</summary>
    public async Task<ReportScan> ScanAsync(int patientId, string fileName, byte[] bytes, CancellationToken cancel = default)
    {
        // The file goes inline as base64 text in the JSON body, so the request is about a third
        // larger than the file: every 3 bytes become 4 characters.
        var body = await Send(HttpMethod.Post, $"patients/{patientId}/reports/scan",
            new { fileName, data = Convert.ToBase64String(bytes) }, cancel);
        // A missing extraction object reads as empty. The result is then a ReportExtraction with
        // false, nulls and empty lists rather than an exception.
        var read = Object(body["extraction"]);
        // aiNote and credits sit beside extraction at the top level of the answer, not inside it.
        return new ReportScan(
            new ReportExtraction(Bool(read["isLabReport"]), Opt(read["title"]), Opt(read["reportDate"]),
                Opt(read["patientName"]), Results(read["results"]), Strings(read["conditions"]), Strings(read["checkThese"])),
            Str(body["aiNote"]), Credits(body["credits"]));
    }

    /// <summary>Saves the reviewed values of a scanned report.</summary>
    public async Task<PatientReport> SaveReportAsync(int patientId, NewReport report, CancellationToken cancel = default) =>
        ReadReport(Object((await Send(HttpMethod.Post, $"patients/{patientId}/reports", new
        {
            report.FileName, report.Title, report.ReportDate, status = report.Abnormal ? "ABNORMAL" : "NORMAL",
            results = report.Results.Select(result => new { result.Key, result.Value, result.Unit, result.Flag, result.Range }),
            report.Conditions, report.Note,
        }, cancel))["report"]));

    // MARK: - Lab values

    public async Task<List<LabValue>> GetLabValuesAsync(int patientId, CancellationToken cancel = default) =>
        [.. Objects((await Send(HttpMethod.Get, $"patients/{patientId}/labs", null, cancel))["values"]).Select(ReadLabValue)];

    /// <summary>Values measured on one day (yyyy-MM-dd); a unit of "" means the catalogue's.</summary>
    public async Task<List<LabValue>> AddLabValuesAsync(int patientId, string measuredOn,
        IEnumerable<(string Key, string Value, string Unit)> values, CancellationToken cancel = default) =>
        [.. Objects((await Send(HttpMethod.Post, $"patients/{patientId}/labs", new
        {
            measuredOn,
            values = values.Select(value => new { key = value.Key, value = value.Value, unit = value.Unit }),
        }, cancel))["values"]).Select(ReadLabValue)];

    /// <summary>
    /// Deletes one stored value by its id; the answer is not read beyond Send's status checks.
    /// </summary>
    public Task DeleteLabValueAsync(int patientId, int valueId, CancellationToken cancel = default) =>
        Send(HttpMethod.Delete, $"patients/{patientId}/labs/{valueId}", null, cancel);

    // MARK: - Messages and the visit record

    public async Task<PatientThread> GetMessagesAsync(int patientId, CancellationToken cancel = default) =>
        PatientThread.Read(await Send(HttpMethod.Get, $"patients/{patientId}/messages", null, cancel));

    /// <summary>
    /// The note is the only body field. Send attaches a JSON body only when one is given, which is
    /// why the POSTs without fields pass new { } instead of null.
    /// </summary>
    public Task ReviewReplyAsync(int patientId, int replyId, string note, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/replies/{replyId}/review", new { note }, cancel);

    /// <summary>Flags a reply URGENT or FOLLOW_UP.</summary>
    public Task FlagReplyAsync(int patientId, int replyId, string flag, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/replies/{replyId}/flag", new { flag }, cancel);

    /// <summary>Stops a request waiting for the patient's answer.</summary>
    public Task CloseRequestAsync(int patientId, int requestId, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/requests/{requestId}/close", new { }, cancel);

    /// <summary>The latest-visit record, or the one for a given visit.</summary>
    public async Task<ServerVisitRecord> GetVisitRecordAsync(int patientId, int? visitId, CancellationToken cancel = default) =>
        ServerVisitRecord.Read(await Send(HttpMethod.Get,
            $"patients/{patientId}/record" + (visitId is { } visit ? $"?visitId={visit}" : ""), null, cancel));

    // MARK: - Calls

    public async Task<List<PhoneCall>> GetCallsAsync(int patientId, CancellationToken cancel = default) =>
        [.. Objects((await Send(HttpMethod.Get, $"patients/{patientId}/calls?days={PhoneCall.BackDays}", null, cancel))["calls"])
            .Select(PhoneCall.Read)];

    public Task DeleteCallAsync(int patientId, int callId, CancellationToken cancel = default) =>
        Send(HttpMethod.Delete, $"patients/{patientId}/calls/{callId}", null, cancel);

    /// <summary>Logs a call (direction IN or OUT); the server answers with the call as kept.</summary>
    public async Task<PhoneCall> AddCallAsync(int patientId, string calledAt, string direction, string spokeWith,
        string reported, string advice, CancellationToken cancel = default) =>
        PhoneCall.Read(Object((await Send(HttpMethod.Post, $"patients/{patientId}/calls",
            new { calledAt, direction, spokeWith, reported, advice }, cancel))["call"]));

    // MARK: - Care

    public async Task<PatientCare> GetCareAsync(int patientId, CancellationToken cancel = default)
    {
        // The whole care view comes from one GET; conditions and checks are read from the same
        // answer.
        var body = await Send(HttpMethod.Get, $"patients/{patientId}/care", null, cancel);
        // Each check's fields are passed in order to CareCheck. Opt(...)! still yields null when
        // requestKey is absent or empty; the ! only silences the nullable warning.
        return new PatientCare(Strings(body["conditions"]), [.. Objects(body["checks"]).Select(check => new CareCheck(
            Str(check["item"]), Str(check["label"]), Bool(check["exam"]), Str(check["every"]), Str(check["state"]),
            Str(check["lastText"]), Str(check["stateText"]), Opt(check["requestKey"])!, IntOpt(check["markId"]),
            Str(check["lastHow"]), Bool(check["markedToday"])))]);
    }

    /// <summary>Marks a check DONE, ELSEWHERE or NOT_NEEDED.</summary>
    public Task MarkCareAsync(int patientId, string item, string kind, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/care/marks", new { item, kind }, cancel);

    public Task UndoCareAsync(int patientId, int markId, CancellationToken cancel = default) =>
        Send(HttpMethod.Delete, $"patients/{patientId}/care/marks/{markId}", null, cancel);

    /// <summary>
    /// The ids travel in a POST body rather than the query string. Each answer row becomes a
    /// CareDue, with absent counts read as 0 and empty labels dropped by Strings.
    /// </summary>
    public async Task<List<CareDue>> GetCareDueAsync(IEnumerable<int> patientIds, CancellationToken cancel = default) =>
        [.. Objects((await Send(HttpMethod.Post, "care/due", new { patientIds }, cancel))["patients"]).Select(due =>
            new CareDue(Int(due["patientId"]), Int(due["count"]), Int(due["overdue"]), Strings(due["labels"])))];

    public async Task<RecallList> GetRecallAsync(CancellationToken cancel = default)
    {
        // The recall list is clinic-wide, so no patient id goes into the path.
        var body = await Send(HttpMethod.Get, "care/recall", null, cancel);
        // recallMonths and every patient field fall back to 0 or "" when missing; rows that are
        // not objects are skipped.
        return new RecallList(Int(body["recallMonths"]), [.. Objects(body["patients"]).Select(row => new RecallPatient(
            Int(row["patientId"]), Str(row["name"]), Strings(row["conditions"]),
            Str(row["lastVisitDay"]), Str(row["lastSeen"]), Str(row["ago"])))]);
    }

    /// <summary>Takes a patient off the recall list, or puts them back with <paramref name="undo"/>.</summary>
    public Task TakeOffRecallAsync(int patientId, bool undo, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"care/recall/{patientId}", new { undo }, cancel);

    // MARK: - Dengue watch

    /// <summary>The patient's watch (null when none is open) and the clinic's today.</summary>
    public async Task<(DengueWatch? Watch, string Today)> GetDengueAsync(int patientId, CancellationToken cancel = default)
    {
        // The watch and the clinic's today come from the same answer.
        var body = await Send(HttpMethod.Get, $"patients/{patientId}/dengue", null, cancel);
        // A watch that is absent or JSON null fails the JsonObject test and gives a null watch,
        // while today is still read.
        return (body["watch"] is JsonObject watch ? ReadWatch(watch) : null, Str(body["today"]));
    }

    /// <summary>
    /// The body field is named onset, not onsetDay.
    /// </summary>
    public Task StartDengueAsync(int patientId, string onsetDay, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/dengue", new { onset = onsetDay }, cancel);

    /// <summary>Changes only what is given: the onset day, the blood-count days, asking for results.</summary>
    public Task ChangeDengueAsync(int patientId, string? onset = null, IEnumerable<int>? fbcDays = null,
        bool? askResults = null, CancellationToken cancel = default) =>
        Send(HttpMethod.Patch, $"patients/{patientId}/dengue", new { onset, fbcDays, askResults }, cancel);

    /// <summary>Messages the plan to the patient; returns how it went.</summary>
    public async Task<string> SendDengueAsync(int patientId, CancellationToken cancel = default) =>
        Str((await Send(HttpMethod.Post, $"patients/{patientId}/dengue/send", new { }, cancel))["how"]);

    public Task EndDengueAsync(int patientId, CancellationToken cancel = default) =>
        Send(HttpMethod.Delete, $"patients/{patientId}/dengue", null, cancel);

    /// <summary>The printable plan, in the given language or the patient's; null when no watch is open.</summary>
    public async Task<(DengueWatch Watch, DengueSheet Sheet)?> GetDengueSheetAsync(int patientId, string? language = null,
        CancellationToken cancel = default)
    {
        // The language is escaped before it goes into the query string, so a value with '&' or
        // spaces stays one parameter. With no language, the query part is left off entirely.
        var body = await Send(HttpMethod.Get, $"patients/{patientId}/dengue/sheet"
            + (language is null ? "" : "?language=" + Uri.EscapeDataString(language)), null, cancel);
        // Both objects must be present; if either is missing, the whole result is null.
        if (body["watch"] is not JsonObject watch || body["sheet"] is not JsonObject sheet) return null;
        // text is read as a name-to-string map: a missing text object gives an empty dictionary,
        // and values that are not strings become "".
        return (ReadWatch(watch), new DengueSheet(Str(sheet["language"]),
            (sheet["text"] as JsonObject ?? []).ToDictionary(pair => pair.Key, pair => Str(pair.Value)),
            Strings(sheet["warningSigns"]), Strings(sheet["advice"]), Bool(sheet["partlyEnglish"]),
            Bool(sheet["reviewed"]), Str(sheet["url"]), Opt(sheet["qrSvg"])!));
    }

    public async Task<DengueNotice?> GetDengueNoticeAsync(int patientId, CancellationToken cancel = default)
    {
        // A notice that is absent or not an object gives null before any field is read.
        if ((await Send(HttpMethod.Get, $"patients/{patientId}/dengue/notice", null, cancel))["notice"] is not JsonObject notice)
            return null;
        // lowest is read only when it is an object; otherwise null is passed despite the !, so
        // whatever uses DengueNotice must allow a null lowest. firstSeenFeverDay reads 0 when
        // missing, while latestFeverDay stays null.
        return new DengueNotice(Str(notice["clinicName"]), Str(notice["clinicAddress"]), Str(notice["clinicPhone"]),
            Str(notice["doctorName"]), Str(notice["doctorRole"]), Str(notice["patientName"]), Str(notice["age"]),
            Str(notice["gender"]), Str(notice["address"]), Str(notice["phone"]), Bool(notice["child"]),
            Str(notice["onsetDay"]), Str(notice["firstSeenDay"]), Int(notice["firstSeenFeverDay"]),
            notice["lowest"] is JsonObject lowest ? ReadPoint(lowest) : null!,
            Opt(notice["latestDay"])!, IntOpt(notice["latestFeverDay"]), Str(notice["latestText"]),
            Str(notice["today"]), Opt(notice["notifiedDay"])!);
    }

    /// <summary>Records that the notification was printed.</summary>
    public Task MarkDengueNotifiedAsync(int patientId, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"patients/{patientId}/dengue/notified", new { }, cancel);

    // MARK: - Requested tests

    public async Task<PatientTests> GetTestsAsync(int patientId, int visitId, CancellationToken cancel = default)
    {
        // Only one visit id is sent, yet the answer holds a list of visits, each read in full.
        var body = await Send(HttpMethod.Get, $"patients/{patientId}/tests?visitId={visitId}", null, cancel);
        // Visits and their tests are read in nested passes, and a visit without a tests array gets
        // an empty list. cannotMessage is null when absent or empty.
        return new PatientTests([.. Objects(body["visits"]).Select(visit => new VisitTestRequests(
            Int(visit["visitId"]), Opt(visit["requestedAt"]), [.. Objects(visit["tests"]).Select(test => new TestRequestRow(
                Int(test["id"]), Str(test["label"]), Str(test["status"]), Opt(test["requestedAt"]), Opt(test["resultAt"]),
                Opt(test["resultText"]), Bool(test["abnormal"]), IntOpt(test["reportId"]), Opt(test["askedAt"]),
                Bool(test["askFailed"]), Opt(test["closedBy"])))]))], Opt(body["cannotMessage"]));
    }

    /// <summary>
    /// This one is addressed by visit and test rather than by patient.
    /// </summary>
    public Task SeenTestAsync(int visitId, int testId, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"visits/{visitId}/tests/{testId}/seen", new { }, cancel);

    /// <summary>Stops waiting for a test.</summary>
    public Task CancelTestAsync(int testId, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"tests/{testId}/cancel", new { }, cancel);

    /// <summary>
    /// Like cancelling, reopening is addressed by the test id alone.
    /// </summary>
    public Task ReopenTestAsync(int testId, CancellationToken cancel = default) =>
        Send(HttpMethod.Post, $"tests/{testId}/reopen", new { }, cancel);

    /// <summary>Messages the patient for the results of a visit's waiting tests; returns what was done.</summary>
    public async Task<string?> AskForResultsAsync(int patientId, int visitId, CancellationToken cancel = default) =>
        Opt((await Send(HttpMethod.Post, $"patients/{patientId}/visits/{visitId}/tests/ask", new { }, cancel))["message"]);

    // MARK: - Papers

    /// <summary>Reads up to <see cref="Papers.MaxFiles"/> papers in one request.</summary>
    public async Task<PapersRead> ReadPapersAsync(int patientId, IEnumerable<PaperFile> files, CancellationToken cancel = default)
    {
        // Every file goes as base64 in a single body, so the request grows with the total size of
        // all files. The file name and media type travel with each file.
        var body = await Send(HttpMethod.Post, $"patients/{patientId}/papers/read", new
        {
            files = files.Select(file => new { file.FileName, file.MediaType, data = Convert.ToBase64String(file.Bytes) }),
        }, cancel);
        // A missing reading object reads as empty, so each list below becomes empty rather than
        // failing.
        var read = Object(body["reading"]);
        // Each list under reading is read on its own, so one missing list comes back empty while
        // the others are kept. Reading labels come from Papers.ReadingLabel for each key, not from
        // the answer. pages and credits are taken from the top level of the body.
        return new PapersRead(new PapersReading(
            [.. Objects(read["papers"]).Select(paper => (Int(paper["id"]), Str(paper["title"])))],
            Strings(read["patientNames"]),
            [.. Objects(read["conditions"]).Select(item => new PaperCondition(Str(item["name"]), Str(item["sinceYear"]), Source(item)))],
            [.. Objects(read["medicines"]).Select(item => new PaperMedicine(Str(item["drug"]), Str(item["dose"]),
                Str(item["frequency"]), Str(item["written"]), Source(item)))],
            [.. Objects(read["allergies"]).Select(item => new PaperAllergy(Str(item["substance"]), Bool(item["medicine"]),
                Str(item["reaction"]), Source(item)))],
            [.. Objects(read["operations"]).Select(item => new PaperOperation(Str(item["name"]), Str(item["year"]), Source(item)))],
            [.. Objects(read["readings"]).Select(item => new PaperReading(Str(item["key"]), Papers.ReadingLabel(Str(item["key"])),
                Str(item["value"]), Str(item["unit"]), Str(item["date"]), Source(item)))],
            Strings(read["checkThese"])), Int(body["pages"]), Credits(body["credits"]));
    }

    /// <summary>Keeps readings as the patient's lab values; returns how many were kept.</summary>
    public async Task<int> KeepPaperReadingsAsync(int patientId, IEnumerable<PaperReading> readings, CancellationToken cancel = default) =>
        Int((await Send(HttpMethod.Post, $"patients/{patientId}/papers/keep", new
        {
            readings = readings.Select(reading => new { reading.Key, reading.Value, reading.Unit, reading.Date }),
        }, cancel))["kept"]);

    // MARK: - Directions

    public async Task<DirectionsLinkInfo> GetDirectionsAsync(int patientId, int visitId, CancellationToken cancel = default)
    {
        // A GET, so nothing is sent to the patient; SendDirectionsAsync does that.
        var body = await Send(HttpMethod.Get, $"patients/{patientId}/visits/{visitId}/directions", null, cancel);
        // language and url fall back to "", while qrSvg and cannotMessage stay null when absent
        // despite the !.
        return new DirectionsLinkInfo(Str(body["language"]), Str(body["url"]), Opt(body["qrSvg"])!, Opt(body["cannotMessage"])!);
    }

    /// <summary>Messages the directions to the patient; returns how they went.</summary>
    public async Task<string> SendDirectionsAsync(int patientId, int visitId, CancellationToken cancel = default) =>
        Str((await Send(HttpMethod.Post, $"patients/{patientId}/visits/{visitId}/directions/send", new { }, cancel))["outcome"]);

    // MARK: - Plumbing

    /// <summary>
    /// 401 = unlinked; no connection, an answer that isn't JSON, 429 or 5xx = offline; 402/403 =
    /// refused for the account (no credits, not switched on); anything else carries the server's text.
    /// </summary>
    private async Task<JsonObject> Send(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        // The path is relative to the client's BaseAddress; the request is disposed when Send
        // finishes.
        using var request = new HttpRequestMessage(method, path);
        // The body is serialised by its runtime type, so all of an anonymous object's properties
        // are written. With a null body the request has no content, which is what GET and DELETE
        // use.
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: IxralioApi.Json);
        HttpResponseMessage response;
        // Transport failures, and the client's own timeout (a TaskCanceledException while cancel
        // is still unset), become an offline RecordsProblem. A cancellation the caller asked for
        // is not caught and propagates as it was.
        try { response = await http.SendAsync(request, cancel); }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            throw new RecordsProblem("Ixralio couldn't be reached. Check the internet connection and try again.", offline: true, inner: error);
        }
        // The response is disposed however this block ends, including on every throw below.
        using (response)
        {
            JsonObject? answer = null;
            // An empty or non-JSON answer makes ReadFromJsonAsync throw JsonException. That is
            // swallowed and leaves answer null, so the status code still decides; a literal JSON
            // null becomes an empty object through ?? [].
            try { answer = await response.Content.ReadFromJsonAsync<JsonObject>(IxralioApi.Json, cancel) ?? []; }
            catch (JsonException) { }
            // The server's error text, when present and non-empty, replaces each default message
            // below.
            var message = Opt(answer?["error"]);
            var status = (int)response.StatusCode;
            // Checked first, so a 401 without a JSON body still reports "unlinked" rather than
            // offline; the code defaults to "unlinked".
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new NotLinkedException(Opt(answer?["code"]) ?? "unlinked", message ?? "This PC is no longer linked.");
            // Reached only for answers other than 401. A missing JSON body, any 5xx or a 429
            // counts as offline, whatever else the status says.
            if (answer is null || status >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new RecordsProblem(message ?? "Ixralio is busy. Try again in a moment.", offline: true);
            // 402 and 403 set blocked rather than offline, so they can be told apart from network
            // trouble.
            if (response.StatusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden)
                throw new RecordsProblem(message ?? "Your Ixralio account doesn't allow this.", blocked: true);
            // Any other non-2xx, such as 400 or 404, carries its status number when the server
            // gave no error text.
            if (!response.IsSuccessStatusCode)
                throw new RecordsProblem(message ?? $"The server refused the request ({status}).");
            // Only a 2xx with a JSON body gets here; a JSON null body arrives as an empty object.
            return answer;
        }
    }

    /// <summary>
    /// Unreviewed, FromPatient and CreatedAt are set through the initialiser. Absent fields become
    /// 0, "" or false rather than failing the read.
    /// </summary>
    private static PatientReport ReadReport(JsonObject row) => new(
        Int(row["id"]), Str(row["title"]), Str(row["status"]), Strings(row["conditions"]), Results(row["results"]),
        Str(row["note"]), Str(row["reportDate"]), Str(row["fileName"]), Int(row["sizeBytes"]), Str(row["uploadedByName"]))
    {
        Unreviewed = Bool(row["unreviewed"]),
        FromPatient = Bool(row["fromPatient"]),
        CreatedAt = Str(row["createdAt"]),
    };

    /// <summary>
    /// A missing results array gives an empty list, and entries that are not objects are skipped by
    /// Objects.
    /// </summary>
    private static List<LabResult> Results(JsonNode? node) => [.. Objects(node).Select(result => new LabResult(
        Str(result["key"]), Str(result["value"]), Str(result["unit"]), Str(result["flag"]), Str(result["range"])))];

    /// <summary>
    /// Every field falls back to 0 or "" when absent.
    /// </summary>
    private static LabValue ReadLabValue(JsonObject row) => new(
        Int(row["id"]), Str(row["key"]), Str(row["value"]), Str(row["unit"]), Str(row["measuredAt"]), Str(row["enteredByName"]));

    /// <summary>
    /// fbcDays entries that are not integers read as 0 rather than being dropped, unlike Objects,
    /// which drops entries that are not objects.
    /// </summary>
    private static DengueWatch ReadWatch(JsonObject watch) => new(
        Str(watch["onsetDay"]), Str(watch["today"]), Int(watch["feverDay"]),
        [.. (watch["fbcDays"] as JsonArray ?? []).Select(day => Int(day))],
        [.. Objects(watch["schedule"]).Select(date => new FbcDate(Int(date["feverDay"]), Str(date["day"]), Str(date["when"])))],
        Bool(watch["askResults"]), Opt(watch["cannotMessage"])!, Opt(watch["sentDay"])!, Opt(watch["notifiedDay"])!,
        Str(watch["startedDay"]), Str(watch["startedByName"]),
        [.. Objects(watch["rows"]).Select(row => new FbcRow(Str(row["day"]), Int(row["feverDay"]),
            Str(row["platelets"]), Str(row["pcv"]), Str(row["wbc"])))],
        Points(watch["platelets"]), Points(watch["pcv"]), Points(watch["wbc"]), Int(watch["reportsToRead"]));

    /// <summary>
    /// Used for the three blood-count series; an absent series gives an empty list.
    /// </summary>
    private static List<FbcPoint> Points(JsonNode? node) => [.. Objects(node).Select(ReadPoint)];

    /// <summary>
    /// value is read as a double, so 150 and 150.5 both read as numbers, while a missing or
    /// non-numeric value becomes 0.
    /// </summary>
    private static FbcPoint ReadPoint(JsonObject point) => new(Str(point["day"]), Int(point["feverDay"]),
        point["value"] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0, Str(point["text"]));

    /// <summary>Where on the papers an item was read. Whether the record already holds it is decided here, later.</summary>
    private static PaperSource Source(JsonObject item)
    {
        // A missing source object reads as empty, giving paper 0, where "" and unclear false.
        var source = Object(item["source"]);
        return new PaperSource(Int(source["paper"]), Str(source["where"]), Bool(source["unclear"]), false);
    }

    private static CreditsLeft Credits(JsonNode? node)
    {
        // A missing credits object gives zero for all three counts.
        var credits = Object(node);
        return new CreditsLeft(Int(credits["leftToday"]), Int(credits["extraCredits"]), Int(credits["charged"]));
    }

    /// <summary>
    /// Anything other than an object, null included, becomes a new empty object, so indexing the
    /// result never throws.
    /// </summary>
    private static JsonObject Object(JsonNode? node) => node as JsonObject ?? [];

    /// <summary>
    /// Entries that are not objects, JSON nulls included, are dropped without notice.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? node) => (node as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// Empty strings and non-string entries, which Str turns into "", are both removed: ["a", 3,
    /// ""] gives ["a"].
    /// </summary>
    private static List<string> Strings(JsonNode? node) => [.. (node as JsonArray ?? []).Select(Str).Where(text => text != "")];

    /// <summary>
    /// Only a JSON string counts; the number 5 reads as "", not "5".
    /// </summary>
    private static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>An absent or empty string is null.</summary>
    private static string? Opt(JsonNode? node) => Str(node) is { Length: > 0 } text ? text : null;

    /// <summary>
    /// A missing, null, fractional or string value reads as 0.
    /// </summary>
    private static int Int(JsonNode? node) => IntOpt(node) ?? 0;

    /// <summary>
    /// A fractional number, a number outside int's range or a quoted number gives null.
    /// </summary>
    private static int? IntOpt(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    /// <summary>
    /// Only a JSON true is true; 1 or "true" reads as false.
    /// </summary>
    private static bool Bool(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
