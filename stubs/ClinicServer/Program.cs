// Stand-in for the clinic's Ixralio server, the one the Windows app links to: the native API
// (/api/native/v1/: link, pull/push sync, safety data, AI, staff, patient records) and the
// web-session code with the site's areas as plain pages. Everything lives in memory per account;
// "AI" answers are read from the text of what is sent; drug checks are the core's own SafetyCheck
// over the small data file safety-data.json, and the drug guide's cards are drug-guide.json.
// Start: dotnet run --project stubs/ClinicServer -- --urls http://127.0.0.1:5123
// Browser sign-in: GET /api/auth/native/link|google?challenge=… redirects to ixralio://link?code=….
// Test controls (what the web site or a patient would do): POST /stub/link-codes, /stub/account,
// /stub/patients/{pid}/reports, /stub/patients/{pid}/replies, /stub/patients/{pid}/calls.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixralio.Core.Safety;

var hub = new Hub();
var app = WebApplication.CreateBuilder(args).Build();

void Api(string method, string path, Func<Call, object?> work, bool anonymous = false) =>
    app.MapMethods(path.StartsWith('/') ? path : "/api/native/v1/" + path, [method], async (HttpContext http) =>
    {
        JsonObject body;
        try
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            body = text.Trim() == "" ? [] : JsonNode.Parse(text) as JsonObject ?? [];
        }
        catch (JsonException) { return Answer(Error("The request wasn't JSON.", null), 400); }
        var authorization = http.Request.Headers.Authorization.ToString();
        lock (hub)
        {
            try
            {
                var account = hub.Tokens.GetValueOrDefault(authorization.StartsWith("Bearer ") ? authorization[7..] : "");
                if (account is null && !anonymous) throw new Refusal(401, "This PC is no longer linked.", "unlinked");
                var answer = work(new Call(http, account!, body));
                // Only an object is an answer; a handler that ends on an assignment answers {}.
                return answer as IResult ?? Answer(answer as JsonObject ?? new JsonObject());
            }
            catch (Refusal refusal) { return Answer(Error(refusal.Message, refusal.Code), refusal.Status); }
            catch (Exception error) when (error is InvalidOperationException or FormatException or InvalidCastException)
            {
                return Answer(Error("The request wasn't in the expected shape: " + error.Message, "shape"), 400);
            }
            catch (Exception error) { return Answer(Error("The stand-in failed: " + error.Message, "server"), 500); }
        }
    });

// MARK: - Linking

Api("POST", "link/redeem", call =>
{
    if (!hub.Codes.Remove(Str(call.Body["code"]), out var link) || link.Until < DateTimeOffset.UtcNow)
        throw new Refusal(400, "This sign-in code isn't valid any more. Start again from the website.", "code");
    if (link.Challenge is { } challenge && Hub.Challenge(Str(call.Body["verifier"])) != challenge)
        throw new Refusal(400, "This sign-in was started somewhere else. Start again.", "verifier");
    var token = Hub.Random(32);
    hub.Tokens[token] = link.Account;
    return new JsonObject
    {
        ["token"] = token,
        ["doctor"] = new JsonObject { ["id"] = link.Account.Id, ["name"] = link.Account.Name, ["email"] = link.Account.Email },
    };
}, anonymous: true);

Api("POST", "/api/auth/native/web-session", call =>
{
    var code = Hub.Random(16);
    hub.WebCodes[code] = (call.Account, DateTimeOffset.UtcNow.AddMinutes(5));
    return new JsonObject { ["code"] = code };
});

// The web site signed in with that code, once: a session cookie, then the area asked for. The site's
// pages are not rebuilt: each area the app opens answers a plain page naming it and the account.
app.MapGet("/api/auth/native/web", (HttpContext http, string? code, string? to) =>
{
    lock (hub)
    {
        if (!hub.WebCodes.Remove(code ?? "", out var web) || web.Until < DateTimeOffset.UtcNow)
            return Results.Content("<!doctype html><title>Sign-in</title><p>This sign-in link was used or has run out. Open the page again from the app.</p>", "text/html", null, 400);
        var session = Hub.Random(24);
        hub.Sessions[session] = web.Account;
        http.Response.Cookies.Append("session", session, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });
        return Results.Redirect(to is { Length: > 0 } ? to : "/dashboard");
    }
});
foreach (var (path, title) in new[] { ("queue", "Queue"), ("results", "Results"), ("messages", "Messages"), ("billing", "Billing"), ("settings", "Settings"), ("dashboard", "Dashboard") })
    foreach (var pattern in new[] { "/" + path, "/" + path + "/{**rest}" })
        app.MapGet(pattern, (HttpContext http) =>
        {
            lock (hub)
            {
                if (hub.Sessions.GetValueOrDefault(http.Request.Cookies["session"] ?? "") is not { } account)
                    return Results.Content($"<!doctype html><title>{title}</title><p>Not signed in. Open {title} from the app.</p>", "text/html", null, 401);
                var who = System.Net.WebUtility.HtmlEncode($"{account.Name} ({account.Email})");
                return Results.Content($"<!doctype html><title>{title}</title><h1>{title}</h1><p>Signed in as {who}.</p>", "text/html");
            }
        });

// MARK: - Sync

Api("GET", "pull", call =>
{
    var account = call.Account;
    var cursor = long.TryParse(call.Query("cursor"), out var asked) ? asked : 0;
    var waiting = account.Rows.Select(pair => (Version: (long)pair.Value["syncVersion"]!, pair.Key.Table, pair.Key.Id, Row: (JsonObject?)pair.Value))
        .Concat(account.Gone.Select(gone => (gone.Version, gone.Table, gone.Id, Row: (JsonObject?)null)))
        .Where(item => item.Version > cursor).OrderBy(item => item.Version).ToList();
    var page = waiting.Take(500).ToList();
    JsonObject changes = [];
    JsonArray deleted = [];
    foreach (var item in page)
    {
        if (item.Row is null) deleted.Add(new JsonObject { ["table"] = item.Table, ["id"] = item.Id });
        else ((JsonArray)(changes[item.Table] ??= new JsonArray())).Add(item.Row.DeepClone());
    }
    return new JsonObject
    {
        ["cursor"] = (page.Count > 0 ? page[^1].Version : cursor).ToString(CultureInfo.InvariantCulture),
        ["hasMore"] = waiting.Count > page.Count,
        ["timeZone"] = account.Zone.Id,
        ["isAdmin"] = false,
        ["changes"] = changes,
        ["deleted"] = deleted,
        ["account"] = account.Billing.DeepClone(),
        ["features"] = new JsonArray([.. account.Features.Select(feature => (JsonNode)feature)]),
        ["counterInUse"] = false,
    };
});

Api("POST", "push", call =>
{
    JsonArray results = [];
    foreach (var op in Objects(call.Body["operations"]))
    {
        var result = new JsonObject { ["id"] = Str(op["id"]) };
        try
        {
            var recordId = Push.Apply(call.Account, op);
            result["status"] = "ok";
            if (recordId is { } id) result["recordId"] = id;
            // A visit the PC could not check (offline) is checked here; its counts come back for review.
            if (Str(op["type"]) is "visit.create" or "visit.update" && op["safetyChecked"] is JsonValue done && !(bool)done)
                result["safety"] = Drugs.Counts(Drugs.Visit(call.Account, recordId ?? (int)op["recordId"]!));
        }
        catch (Refusal refusal)
        {
            result["status"] = refusal.Code ?? "rejected";
            result["error"] = refusal.Message;
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException or InvalidCastException)
        {
            result["status"] = "rejected";
            result["error"] = "This change wasn't in the expected shape: " + error.Message;
        }
        results.Add(result);
    }
    return new JsonObject { ["results"] = results };
});

// MARK: - Medication safety: the core's own check over the stand-in's small drug data file

Api("GET", "safety-data", call => call.Http.Request.Headers.IfNoneMatch.ToString() == $"\"{Drugs.Data.Version}\""
    ? (object)Results.StatusCode(304)
    : Results.Content(Drugs.Json, "application/json"));

Api("POST", "medication-check", call => Drugs.Check(call.Account, (int?)call.Body["patientId"], [.. Objects(call.Body["medications"]).Select(Drugs.Medicine)],
    (double?)call.Body["weightKg"], call.Body["historyList"] is JsonValue list && (bool)list));

Api("POST", "medication-alternatives", call => new JsonObject
{
    ["results"] = new JsonArray([.. SafetyAlternatives.Check(Drugs.Data, [.. Objects(call.Body["medications"]).Select(Drugs.Medicine)], Str(call.Body["replaceId"]),
        [.. (call.Body["candidates"] as JsonArray ?? []).Select(Str)], Drugs.Patient(call.Account, (int?)call.Body["patientId"])!)
        .Select(result => (JsonNode)new JsonObject
        {
            ["name"] = result.Name, ["status"] = result.Status, ["reasons"] = new JsonArray([.. result.Reasons.Select(reason => (JsonNode)reason)]),
        })]),
});

Api("GET", "drug-guide", call => call.Query("name") is not { } name
    ? new JsonObject { ["names"] = new JsonArray([.. Drugs.Guide.Select(card => (JsonNode)card.Key)]) }
    : Drugs.Guide[string.Join(' ', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))] is JsonObject card
        ? new JsonObject { ["details"] = card.DeepClone() }
        : throw new Refusal(404, "There is no guide for this medicine."));

// MARK: - AI and what is waiting

Api("GET", "ai/credits", call => new JsonObject
{
    ["enabled"] = call.Account.AiEnabled,
    ["credits"] = new JsonObject
    {
        ["dailyCredits"] = call.Account.DailyCredits, ["usedToday"] = call.Account.DailyCredits - call.Account.LeftToday,
        ["leftToday"] = call.Account.LeftToday, ["extraCredits"] = call.Account.ExtraCredits, ["creditPriceCents"] = 10, ["unlimited"] = false,
    },
});

Api("GET", "attention", call => new JsonObject
{
    ["messages"] = call.Account.Records("replies").Values.Count(reply => !(bool)reply["reviewed"]!),
    ["reports"] = call.Account.Records("reports").Values.Count(report => (bool)report["unreviewed"]!),
    ["tests"] = Records.TestRows(call.Account).Count(test => Str(test["status"]) == "BACK"),
    ["notices"] = new JsonArray(),
});

Api("GET", "ai/patient-summary", call =>
{
    var patientId = int.TryParse(call.Query("patientId"), out var id) ? id : 0;
    if (call.Account.Records("summaries").GetValueOrDefault(patientId) is not { } kept) return new JsonObject();
    var answer = (JsonObject)kept.DeepClone();
    answer["upToDate"] = (long)answer["version"]! == Summary.Version(call.Account, patientId);
    answer["reused"] = true;
    return answer;
});

Api("POST", "ai/patient-summary", call =>
{
    var patientId = (int?)call.Body["patientId"] ?? 0;
    var kept = call.Account.Records("summaries").GetValueOrDefault(patientId);
    if (kept is not null && (long)kept["version"]! == Summary.Version(call.Account, patientId))
        return Merge((JsonObject)kept.DeepClone(), new JsonObject { ["upToDate"] = true, ["reused"] = true });
    var made = Summary.Make(call.Account, Records.Patient(call.Account, patientId));
    made["version"] = Summary.Version(call.Account, patientId);
    call.Account.Records("summaries")[patientId] = made;
    return Merge((JsonObject)made.DeepClone(), new JsonObject { ["upToDate"] = true, ["reused"] = false, ["credits"] = call.Account.Charge(1) });
});

Api("POST", "ai/differential", call =>
{
    var credits = call.Account.Charge(1);
    var asked = (call.Body["alreadyAsked"] as JsonArray ?? []).Select(Str).ToHashSet();
    var complaint = Str(call.Body["complaint"]);
    string[] questions = [$"How long has the {complaint} lasted?", $"Is the {complaint} getting better or worse?"];
    return new JsonObject
    {
        ["alternatives"] = Str(call.Body["diagnosis"]) is { Length: > 0 } diagnosis
            ? new JsonArray(new JsonObject { ["diagnosis"] = diagnosis, ["reason"] = "The diagnosis written in the visit.", ["dontMiss"] = false, ["fit"] = "likely" })
            : new JsonArray(),
        ["questions"] = new JsonArray([.. questions.Where(question => complaint != "" && !asked.Contains(question))
            .Select(question => (JsonNode)new JsonObject { ["question"] = question, ["why"] = "It is not in the findings yet." })]),
        ["logId"] = call.Account.NextId(),
        ["credits"] = credits,
    };
});

Api("POST", "ai/differential/feedback", call => new JsonObject());

Api("POST", "ai/search", call =>
{
    call.Account.Charge(1);
    var words = Str(call.Body["query"]).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    return new JsonObject { ["filter"] = new JsonObject { ["terms"] = new JsonArray([.. words.Select(word => (JsonNode)word.ToLowerInvariant())]) } };
});

// MARK: - Staff

Api("POST", "staff", call =>
{
    var account = call.Account;
    if (Str(call.Body["deletionPin"]) != account.Pin) throw new Refusal(400, "That PIN isn't right.", "pin");
    var staff = account.Records("staff");
    var member = staff.GetValueOrDefault((int?)call.Body["staffId"] ?? 0);
    JsonObject? link = null;
    switch (Str(call.Body["action"]))
    {
        case "list": break;
        case "add":
            if (staff.Count >= 20) throw new Refusal(400, "This clinic already has 20 staff.");
            member = account.Keep("staff", new JsonObject { ["name"] = Str(call.Body["name"]), ["devices"] = new JsonArray() });
            Merge(member, (JsonObject)Object(call.Body["permissions"]).DeepClone());
            break;
        case "permissions":
            Merge(member ?? throw new Refusal(400, "No such staff member."), (JsonObject)Object(call.Body["permissions"]).DeepClone());
            break;
        case "link":
            (member ?? throw new Refusal(400, "No such staff member."))["linkWaiting"] = true;
            var url = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}/staff/link/{Hub.Random(12)}";
            link = new JsonObject { ["staffName"] = member["name"]!.DeepClone(), ["url"] = url, ["qrDataUrl"] = Qr.Png(url), ["minutes"] = 15 };
            break;
        case "remove":
            staff.Remove((int?)call.Body["staffId"] ?? 0);
            break;
        case "remove-device":
            foreach (var each in staff.Values)
                ((JsonArray)each["devices"]!).Where(device => (int?)device!["id"] == (int?)call.Body["deviceId"]).ToList().ForEach(device => ((JsonArray)each["devices"]!).Remove(device));
            break;
        default: throw new Refusal(400, "Unknown staff action.");
    }
    var answer = new JsonObject
    {
        ["staff"] = new JsonArray([.. staff.Values.Select(each => each.DeepClone())]),
        ["limits"] = new JsonObject { ["linkMinutes"] = 15, ["deviceIdleDays"] = 14, ["maxDevices"] = 5, ["maxStaff"] = 20 },
    };
    if (link is not null) answer["link"] = link;
    return answer;
});

Records.Map((method, path, work) => Api(method, path, work));

// MARK: - Test controls: what the web site (a signed-in doctor) or a patient would do

Api("POST", "/stub/link-codes", call =>
{
    var account = hub.Open(Opt(call.Body["email"]), Opt(call.Body["name"]));
    var code = Hub.Random(6).ToUpperInvariant();
    hub.Codes[code] = (account, Opt(call.Body["challenge"]), DateTimeOffset.UtcNow.AddMinutes(10));
    return new JsonObject { ["code"] = code, ["doctorId"] = account.Id, ["email"] = account.Email };
}, anonymous: true);

// The browser's sign-in page (a sign-in service, not rebuilt): it signs the stand-in's doctor in at
// once and sends the browser back to the app with a code for the challenge the app gave it.
foreach (var page in new[] { "link", "google" })
    app.MapGet("/api/auth/native/" + page, (string challenge, string? email) =>
    {
        lock (hub)
        {
            var code = Hub.Random(6).ToUpperInvariant();
            hub.Codes[code] = (hub.Open(email, null), challenge, DateTimeOffset.UtcNow.AddMinutes(10));
            return Results.Redirect("ixralio://link?code=" + code);
        }
    });

Api("POST", "/stub/account", call =>
{
    var account = hub.Find(Opt(call.Body["email"]));
    foreach (var key in new[] { "subscription", "exempt", "monthlyCents", "cardFeeCents", "onboarded" })
        if (call.Body.ContainsKey(key)) account.Billing[key] = call.Body[key]?.DeepClone();
    if (call.Body["features"] is JsonArray features) account.Features = [.. features.Select(Str)];
    if (Opt(call.Body["deletionPin"]) is { } pin) account.Pin = pin;
    if (call.Body["aiEnabled"] is JsonValue enabled) account.AiEnabled = (bool)enabled;
    if (call.Body["dailyCredits"] is JsonValue daily) account.DailyCredits = (int)daily;
    if (call.Body["extraCredits"] is JsonValue extra) account.ExtraCredits = (int)extra;
    return new JsonObject
    {
        ["email"] = account.Email, ["account"] = account.Billing.DeepClone(), ["features"] = new JsonArray([.. account.Features.Select(f => (JsonNode)f)]),
        ["aiEnabled"] = account.AiEnabled, ["leftToday"] = account.LeftToday, ["extraCredits"] = account.ExtraCredits,
    };
}, anonymous: true);

Api("POST", "/stub/patients/{pid}/reports", call =>
{
    var account = hub.Find(Opt(call.Body["email"]));
    var text = Str(call.Body["text"]);
    return account.Keep("reports", new JsonObject
    {
        ["patientId"] = Records.Patient(account, call.Route("pid")), ["title"] = Str(call.Body["title"]), ["status"] = "",
        ["conditions"] = new JsonArray(), ["results"] = new JsonArray(), ["note"] = "", ["reportDate"] = Reader.FirstDay(text) ?? Account.Day(account.Today),
        ["fileName"] = Str(call.Body["fileName"]), ["sizeBytes"] = text.Length, ["uploadedByName"] = "The patient",
        ["unreviewed"] = true, ["fromPatient"] = true, ["createdAt"] = Account.Now, ["file"] = text,
    }).DeepClone();
}, anonymous: true);

Api("POST", "/stub/patients/{pid}/replies", call =>
{
    var account = hub.Find(Opt(call.Body["email"]));
    var answers = (JsonArray)(call.Body["answers"] ?? new JsonArray()).DeepClone();
    return account.Keep("replies", new JsonObject
    {
        ["patientId"] = Records.Patient(account, call.Route("pid")), ["name"] = Str(call.Body["name"]), ["sentAt"] = Account.Now,
        ["answeredAt"] = Account.Now, ["answers"] = answers, ["files"] = new JsonArray(),
        ["concerning"] = answers.Any(answer => answer?["concerning"] is JsonValue flag && (bool)flag),
        ["reviewed"] = false, ["flag"] = null, ["doctorNote"] = null,
    }).DeepClone();
}, anonymous: true);

Api("POST", "/stub/patients/{pid}/calls", call =>
{
    var account = hub.Find(Opt(call.Body["email"]));
    return account.Keep("calls", new JsonObject
    {
        ["patientId"] = Records.Patient(account, call.Route("pid")), ["calledAt"] = Opt(call.Body["calledAt"]) ?? Account.Now,
        ["direction"] = Str(call.Body["direction"]) == "OUT" ? "OUT" : "IN", ["spokeWith"] = Opt(call.Body["spokeWith"]),
        ["reported"] = Opt(call.Body["reported"]), ["advice"] = Str(call.Body["advice"]), ["loggedByName"] = account.Name, ["loggedFrom"] = "pocket",
    }).DeepClone();
}, anonymous: true);

app.Run();

static IResult Answer(JsonNode body, int status = 200) => Results.Content(body.ToJsonString(), "application/json", null, status);

static JsonObject Error(string message, string? code)
{
    var error = new JsonObject { ["error"] = message };
    if (code is not null) error["code"] = code;
    return error;
}

/// <summary>One request: who made it, its JSON body, its route and query values.</summary>
sealed record Call(HttpContext Http, Account Account, JsonObject Body)
{
    public int Route(string name) => int.TryParse(Http.GetRouteValue(name)?.ToString(), out var id) ? id : 0;
    public string? Query(string name) => Http.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;
}
