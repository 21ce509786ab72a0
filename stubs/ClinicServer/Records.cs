// Part of the stand-in for the clinic's Ixralio server (see Program.cs): the patient records the app
// reads and changes live, and the stand-in's plain AI summary.
using System.Globalization;
using System.Text.Json.Nodes;
using Ixralio.Core.Sync;

/// <summary>The patient records the app reads and changes live (the core's RecordsApi), kept per account.</summary>
static class Records
{
    const string NoPhone = "The patient has no mobile number on record";

    // The care plan of each long-term condition: the checks it asks for and how often.
    static readonly (string Code, string[] Words, (string Item, string Label, bool Exam, int Months)[] Checks)[] Plans =
    [
        ("diabetes", ["diabet"], [("hba1c", "HbA1c", false, 3), ("feet", "Foot check", true, 12)]),
        ("hypertension", ["hypertens", "high blood pressure"], [("bp", "Blood pressure", true, 1), ("creatinine", "Creatinine", false, 12)]),
        ("ckd", ["kidney", "ckd"], [("creatinine", "Creatinine", false, 6)]),
        ("cholesterol", ["cholesterol", "lipid"], [("totalCholesterol", "Total cholesterol", false, 12)]),
    ];

    public static int Patient(Account account, int id) =>
        account.Row("patients", id) is null ? throw new Refusal(404, "This patient isn't on ixralio.com.") : id;

    public static void Map(Action<string, string, Func<Call, object?>> api)
    {
        // MARK: Reports
        api("GET", "patients/{pid}/reports", call => new JsonObject
        {
            ["reports"] = Array(Of(call, "reports").OrderByDescending(report => Str(report["createdAt"]))),
        });
        api("POST", "patients/{pid}/reports", call => Wrap("report", call.Account.Keep("reports", new JsonObject
        {
            ["patientId"] = Pid(call), ["title"] = Str(call.Body["title"]), ["reportDate"] = Str(call.Body["reportDate"]),
            ["status"] = Str(call.Body["status"]), ["conditions"] = Copy(call.Body["conditions"]), ["results"] = Copy(call.Body["results"]),
            ["note"] = Str(call.Body["note"]), ["fileName"] = Str(call.Body["fileName"]), ["sizeBytes"] = 0,
            ["uploadedByName"] = call.Account.Name, ["unreviewed"] = false, ["fromPatient"] = false, ["createdAt"] = Account.Now,
        })));
        api("PUT", "patients/{pid}/reports/{id}", call =>
        {
            var report = Find(call, "reports");
            foreach (var key in new[] { "title", "reportDate", "status", "conditions", "note" })
                if (call.Body.ContainsKey(key)) report[key] = call.Body[key]?.DeepClone();
            return Wrap("report", report);
        });
        api("DELETE", "patients/{pid}/reports/{id}", call =>
        {
            call.Account.Records("reports").Remove((int)Find(call, "reports")["id"]!);
            return null;
        });
        api("POST", "patients/{pid}/reports/{id}/review", call =>
        {
            var report = Find(call, "reports");
            (report["status"], report["unreviewed"]) = ((bool)call.Body["abnormal"]! ? "ABNORMAL" : "NORMAL", false);
            return Wrap("report", report);
        });
        api("POST", "patients/{pid}/reports/{id}/read", call =>
        {
            var report = Find(call, "reports");
            if (Opt(report["file"]) is not { } file)
                return new JsonObject { ["report"] = report.DeepClone(), ["outcome"] = "This report has no stored file to read." };
            if (((JsonArray)report["results"]!).Count > 0 && call.Body["again"] is JsonValue again && !(bool)again)
                return new JsonObject { ["report"] = report.DeepClone(), ["outcome"] = "" };
            var credits = call.Account.Charge(1, 403);
            var values = Reader.Values(file);
            report["results"] = Array(values);
            if (values.Any(value => Str(value["flag"]) != "")) report["status"] = "ABNORMAL";
            return new JsonObject
            {
                ["report"] = report.DeepClone(), ["credits"] = credits,
                ["outcome"] = values.Count == 0 ? "No values could be read from this file." : "",
            };
        });
        api("POST", "patients/{pid}/reports/scan", call =>
        {
            Pid(call);
            var credits = call.Account.Charge(1, 403);
            var text = Reader.Text(Convert.FromBase64String(Str(call.Body["data"])));
            var values = Reader.Values(text);
            return new JsonObject
            {
                ["extraction"] = new JsonObject
                {
                    ["isLabReport"] = values.Count > 0, ["title"] = Reader.Lines(text).FirstOrDefault(), ["reportDate"] = Reader.FirstDay(text),
                    ["patientName"] = Reader.Labelled(text, "Name", "Patient").FirstOrDefault(), ["results"] = Array(values),
                    ["conditions"] = Strings(Reader.Labelled(text, "Diagnosis", "Condition")),
                    ["checkThese"] = Strings(Reader.Lines(text).Where(line => line.Contains('?'))),
                },
                ["aiNote"] = values.Count == 0 ? "No lab values were found in this file." : $"{values.Count} values were read from the file's text.",
                ["credits"] = credits,
            };
        });

        // MARK: Lab values
        api("GET", "patients/{pid}/labs", call => new JsonObject
        {
            ["values"] = Array(Of(call, "labs").OrderByDescending(value => Str(value["measuredAt"]))),
        });
        api("POST", "patients/{pid}/labs", call =>
        {
            var day = Account.Day(DateOnly.ParseExact(Str(call.Body["measuredOn"]), "yyyy-MM-dd", CultureInfo.InvariantCulture));
            var pid = Pid(call);
            return new JsonObject
            {
                ["values"] = Array(Objects(call.Body["values"]).ToList().Select(value =>
                    AddLab(call.Account, pid, Str(value["key"]), Str(value["value"]), Str(value["unit"]), day, call.Account.Name))),
            };
        });
        api("DELETE", "patients/{pid}/labs/{id}", call => call.Account.Records("labs").Remove((int)Find(call, "labs")["id"]!) ? null : null);

        // MARK: Messages and the visit record
        api("GET", "patients/{pid}/messages", call =>
        {
            var replies = Of(call, "replies").OrderByDescending(reply => Str(reply["answeredAt"])).ToList();
            return new JsonObject
            {
                ["attention"] = replies.Count(reply => reply["flag"] is not null || (bool)reply["concerning"]! && !(bool)reply["reviewed"]!),
                ["replies"] = Array(replies),
                ["waiting"] = Array(Waiting(call)),
                ["others"] = Array(Of(call, "others").OrderByDescending(other => Str(other["sentAt"]))),
            };
        });
        api("POST", "patients/{pid}/replies/{id}/review", call =>
        {
            var reply = Find(call, "replies");
            (reply["reviewed"], reply["doctorNote"]) = (true, Opt(call.Body["note"]));
            return null;
        });
        api("POST", "patients/{pid}/replies/{id}/flag", call =>
            Find(call, "replies")["flag"] = Str(call.Body["flag"]) is "URGENT" or "FOLLOW_UP" ? Str(call.Body["flag"]) : null);
        api("POST", "patients/{pid}/requests/{id}/close", call =>
        {
            var request = Find(call, "waiting");
            call.Account.Records("waiting").Remove((int)request["id"]!);
            call.Account.Keep("others", new JsonObject
            {
                ["patientId"] = Pid(call), ["kind"] = "request", ["body"] = Str(request["name"]), ["status"] = "CLOSED",
                ["sentAt"] = Str(request["sentAt"]), ["requestName"] = Str(request["name"]), ["outcome"] = "Closed by " + call.Account.Name,
            });
            return null;
        });
        api("GET", "patients/{pid}/record", call => Record(call));

        // MARK: Calls
        api("GET", "patients/{pid}/calls", call =>
        {
            var from = DateTimeOffset.UtcNow.AddDays(-(int.TryParse(call.Query("days"), out var days) ? days : PhoneCall.BackDays));
            return new JsonObject
            {
                ["calls"] = Array(Of(call, "calls").Where(each => DateTimeOffset.Parse(Str(each["calledAt"]), CultureInfo.InvariantCulture) >= from)
                    .OrderByDescending(each => Str(each["calledAt"]))),
            };
        });
        api("POST", "patients/{pid}/calls", call =>
        {
            if (!DateTimeOffset.TryParse(Str(call.Body["calledAt"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                || at < DateTimeOffset.UtcNow.AddDays(-14) || at > DateTimeOffset.UtcNow.AddMinutes(5))
                throw new Refusal(400, "Give the call's date and time, within the last 14 days.");
            if (Str(call.Body["direction"]) is not ("IN" or "OUT")) throw new Refusal(400, "Say who called whom.");
            if (Str(call.Body["spokeWith"]).Length > PhoneCall.SpokeWithMax || Str(call.Body["reported"]).Length > PhoneCall.TextMax || Str(call.Body["advice"]).Length > PhoneCall.TextMax)
                throw new Refusal(400, "The call's notes are too long.");
            return new JsonObject
            {
                ["call"] = call.Account.Keep("calls", new JsonObject
                {
                    ["patientId"] = Pid(call), ["calledAt"] = at.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
                    ["direction"] = Str(call.Body["direction"]), ["spokeWith"] = Opt(call.Body["spokeWith"]), ["reported"] = Opt(call.Body["reported"]),
                    ["advice"] = Str(call.Body["advice"]), ["loggedByName"] = call.Account.Name, ["loggedFrom"] = "windows",
                }).DeepClone(),
            };
        });
        api("DELETE", "patients/{pid}/calls/{id}", call => call.Account.Records("calls").Remove((int)Find(call, "calls")["id"]!) ? null : null);

        // MARK: Care of long-term conditions
        api("GET", "patients/{pid}/care", call => Care(call.Account, Pid(call)));
        api("POST", "patients/{pid}/care/marks", call =>
        {
            if (!Objects(Care(call.Account, Pid(call))["checks"]).Any(check => Str(check["item"]) == Str(call.Body["item"])))
                throw new Refusal(400, "This check isn't on the patient's care list.");
            if (Str(call.Body["kind"]) is not ("DONE" or "ELSEWHERE" or "NOT_NEEDED")) throw new Refusal(400, "Mark it done, done elsewhere or not needed.");
            call.Account.Keep("marks", new JsonObject
            {
                ["patientId"] = Pid(call), ["item"] = Str(call.Body["item"]), ["kind"] = Str(call.Body["kind"]), ["day"] = Account.Day(call.Account.Today),
            });
            return null;
        });
        api("DELETE", "patients/{pid}/care/marks/{id}", call => call.Account.Records("marks").Remove((int)Find(call, "marks")["id"]!) ? null : null);
        api("POST", "care/due", call => new JsonObject
        {
            ["patients"] = new JsonArray([.. (call.Body["patientIds"] as JsonArray ?? []).Select(id => (int)id!)
                .Where(id => call.Account.Row("patients", id) is not null)
                .Select(id => (Id: id, Due: Objects(Care(call.Account, id)["checks"]).Where(check => Str(check["state"]) is "due" or "overdue").ToList()))
                .Where(patient => patient.Due.Count > 0)
                .Select(patient => (JsonNode)new JsonObject
                {
                    ["patientId"] = patient.Id, ["count"] = patient.Due.Count, ["overdue"] = patient.Due.Count(check => Str(check["state"]) == "overdue"),
                    ["labels"] = Strings(patient.Due.Select(check => Str(check["label"]))),
                })]),
        });
        api("GET", "care/recall", call =>
        {
            var account = call.Account;
            var before = account.Today.AddMonths(-6);
            return new JsonObject
            {
                ["recallMonths"] = 6,
                ["patients"] = new JsonArray([.. account.Table("patients")
                    .Where(patient => !account.Records("recall").ContainsKey((int)patient["id"]!) && Conditions(patient).Count > 0)
                    .Select(patient => (Patient: patient, Last: LastVisit(account, (int)patient["id"]!)))
                    .Where(each => each.Last is null || each.Last < before)
                    .Select(each => (JsonNode)new JsonObject
                    {
                        ["patientId"] = (int)each.Patient["id"]!, ["name"] = Name(each.Patient), ["conditions"] = Strings(Conditions(each.Patient)),
                        ["lastVisitDay"] = each.Last is { } last ? Account.Day(last) : "", ["lastSeen"] = each.Last is { } seen ? seen.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "Never",
                        ["ago"] = each.Last is { } then ? $"{(account.Today.Year - then.Year) * 12 + account.Today.Month - then.Month} months ago" : "",
                    })]),
            };
        });
        api("POST", "care/recall/{pid}", call =>
        {
            var pid = Pid(call);
            if (call.Body["undo"] is JsonValue undo && (bool)undo) call.Account.Records("recall").Remove(pid);
            else call.Account.Records("recall")[pid] = new JsonObject { ["day"] = Account.Day(call.Account.Today) };
            return null;
        });

        // MARK: Dengue watch
        api("GET", "patients/{pid}/dengue", call => new JsonObject
        {
            ["watch"] = Watch(call.Account, Pid(call)), ["today"] = Account.Day(call.Account.Today),
        });
        api("POST", "patients/{pid}/dengue", call =>
        {
            if (call.Account.Records("dengue").ContainsKey(Pid(call))) throw new Refusal(409, "A dengue watch is already open for this patient.");
            call.Account.Records("dengue")[Pid(call)] = new JsonObject
            {
                ["onsetDay"] = Onset(call), ["fbcDays"] = new JsonArray(), ["askResults"] = false,
                ["startedDay"] = Account.Day(call.Account.Today), ["startedByName"] = call.Account.Name,
            };
            return null;
        });
        api("PATCH", "patients/{pid}/dengue", call =>
        {
            var watch = Dengue(call);
            if (call.Body.ContainsKey("onset")) watch["onsetDay"] = Onset(call);
            if (call.Body["fbcDays"] is JsonArray days) watch["fbcDays"] = new JsonArray([.. days.Select(day => (JsonNode)(int)day!).DistinctBy(day => (int)day!).OrderBy(day => (int)day!)]);
            if (call.Body["askResults"] is JsonValue ask) watch["askResults"] = (bool)ask;
            return null;
        });
        api("DELETE", "patients/{pid}/dengue", call => Dengue(call) is var _ && call.Account.Records("dengue").Remove(Pid(call)) ? null : null);
        api("POST", "patients/{pid}/dengue/send", call =>
        {
            var watch = Dengue(call);
            Message(call, "dengue", "The dengue fever plan, with the days for blood counts.");
            watch["sentDay"] = Account.Day(call.Account.Today);
            return new JsonObject { ["how"] = "WhatsApp" };
        });
        api("GET", "patients/{pid}/dengue/sheet", call =>
        {
            if (Watch(call.Account, Pid(call)) is not { } watch) return new JsonObject { ["watch"] = null };
            var language = call.Query("language") is "si" or "ta" ? call.Query("language")! : "en";
            var url = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}/dengue/{Pid(call)}";
            return new JsonObject
            {
                ["watch"] = watch,
                ["sheet"] = new JsonObject
                {
                    ["language"] = language, ["text"] = new JsonObject { ["title"] = "Dengue fever: what to do at home" },
                    ["warningSigns"] = Strings(["Bleeding from the gums or nose", "Vomiting again and again", "Belly pain", "Drowsy or restless", "Passing little urine"]),
                    ["advice"] = Strings(["Drink plenty of fluids", "Take paracetamol only, no other painkillers", "Rest", "Come for each blood count on its day"]),
                    ["partlyEnglish"] = language != "en", ["reviewed"] = false,
                    ["url"] = url, ["qrSvg"] = Qr.Svg(url),
                },
            };
        });
        api("GET", "patients/{pid}/dengue/notice", call => new JsonObject { ["notice"] = Notice(call) });
        api("POST", "patients/{pid}/dengue/notified", call => Dengue(call)["notifiedDay"] = Account.Day(call.Account.Today));

        // MARK: Requested tests
        api("GET", "patients/{pid}/tests", call => new JsonObject
        {
            ["visits"] = new JsonArray([.. TestRows(call.Account).Where(test => (int)test["patientId"]! == Pid(call))
                .GroupBy(test => (int)test["visitId"]!)
                .Select(visit => (JsonNode)new JsonObject
                {
                    ["visitId"] = visit.Key, ["requestedAt"] = Str(visit.First()["requestedAt"]), ["tests"] = Array(visit),
                })]),
            ["cannotMessage"] = Phone(call.Account, Pid(call)) is null ? NoPhone : null,
        });
        api("POST", "visits/{vid}/tests/{id}/seen", call => Test(call, test => (int)test["visitId"]! == call.Route("vid"))["status"] = "DONE");
        api("POST", "tests/{id}/cancel", call =>
        {
            var test = Test(call, _ => true);
            (test["status"], test["closedBy"]) = ("CLOSED", call.Account.Name);
            return null;
        });
        api("POST", "tests/{id}/reopen", call =>
        {
            var test = Test(call, _ => true);
            (test["status"], test["closedBy"]) = ("OPEN", null);
            return null;
        });
        api("POST", "patients/{pid}/visits/{vid}/tests/ask", call =>
        {
            var waiting = TestRows(call.Account).Where(test => (int)test["visitId"]! == call.Route("vid") && (int)test["patientId"]! == Pid(call)
                && Str(test["status"]) == "OPEN").Select(test => call.Account.Records("tests")[(int)test["id"]!]).ToList();
            if (waiting.Count == 0) throw new Refusal(400, "No test of this visit is waiting for a result.");
            var labels = string.Join(", ", waiting.Select(test => Str(test["label"])));
            Message(call, "request", "Please send a photo or PDF of your results: " + labels + ".");
            waiting.ForEach(test => test["askedAt"] = Account.Now);
            call.Account.Keep("waiting", new JsonObject
            {
                ["patientId"] = Pid(call), ["name"] = "Results: " + labels, ["sentAt"] = Account.Now,
                ["dueAt"] = DateTimeOffset.UtcNow.AddDays(7).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            });
            return new JsonObject { ["message"] = $"Asked by WhatsApp for {labels}." };
        });

        // MARK: Papers
        api("POST", "patients/{pid}/papers/read", call =>
        {
            Pid(call);
            var files = Objects(call.Body["files"]).ToList();
            var credits = call.Account.Charge(Math.Max(1, files.Count), 403);
            var read = files.Select((file, index) => (Paper: index + 1, Name: Str(file["fileName"]), Type: Str(file["mediaType"]),
                Text: Reader.Text(Convert.FromBase64String(Str(file["data"]))))).ToList();
            JsonArray Items(Func<(int Paper, string Name, string Type, string Text), IEnumerable<(string Line, JsonObject Item)>> find) =>
                new([.. read.SelectMany(paper => find(paper).Select(found =>
                {
                    found.Item["source"] = new JsonObject { ["paper"] = paper.Paper, ["where"] = "", ["unclear"] = found.Line.Contains('?') };
                    return (JsonNode)found.Item;
                }))]);
            return new JsonObject
            {
                ["reading"] = new JsonObject
                {
                    ["papers"] = new JsonArray([.. read.Select(paper => (JsonNode)new JsonObject { ["id"] = paper.Paper, ["title"] = paper.Name })]),
                    ["patientNames"] = Strings(read.SelectMany(paper => Reader.Labelled(paper.Text, "Name", "Patient")).Distinct()),
                    ["conditions"] = Items(paper => Reader.Labelled(paper.Text, "Diagnosis", "Condition").Select(line =>
                        (line, new JsonObject { ["name"] = Reader.WithoutYear(line), ["sinceYear"] = Reader.Year(line) }))),
                    ["medicines"] = Items(paper => Reader.Labelled(paper.Text, "Medicine", "Rx").Select(line =>
                    {
                        var (drug, dose, frequency) = Reader.Medicine(line);
                        return (line, new JsonObject { ["drug"] = drug, ["dose"] = dose, ["frequency"] = frequency, ["written"] = line });
                    })),
                    // "Allergy:" is to a medicine, "Other allergy:" to anything else; " - " comes before the reaction.
                    ["allergies"] = Items(paper => Reader.Labelled(paper.Text, "Allergy", "Other allergy").Select(line =>
                    {
                        var parts = line.Split(" - ", 2);
                        return (line, new JsonObject
                        {
                            ["substance"] = parts[0].Trim(), ["medicine"] = !Reader.Labelled(paper.Text, "Other allergy").Contains(line),
                            ["reaction"] = parts.Length > 1 ? parts[1].Trim() : "",
                        });
                    })),
                    ["operations"] = Items(paper => Reader.Labelled(paper.Text, "Surgery", "Operation").Select(line =>
                        (line, new JsonObject { ["name"] = Reader.WithoutYear(line), ["year"] = Reader.Year(line) }))),
                    ["readings"] = Items(paper => Reader.Values(paper.Text).Select(value => (Str(value["label"]), new JsonObject
                    {
                        ["key"] = Str(value["key"]), ["value"] = Str(value["value"]), ["unit"] = Str(value["unit"]),
                        ["date"] = Reader.FirstDay(paper.Text) ?? Account.Day(call.Account.Today),
                    }))),
                    ["checkThese"] = Strings(read.SelectMany(paper => Reader.Lines(paper.Text).Where(line => line.Contains('?')))),
                },
                ["pages"] = read.Sum(paper => Reader.Pages(paper.Text, paper.Type)),
                ["credits"] = credits,
            };
        });
        api("POST", "patients/{pid}/papers/keep", call =>
        {
            var pid = Pid(call);
            var readings = Objects(call.Body["readings"]).ToList();
            foreach (var reading in readings)
                AddLab(call.Account, pid, Str(reading["key"]), Str(reading["value"]), Str(reading["unit"]), Str(reading["date"]), call.Account.Name + " (from papers)");
            return new JsonObject { ["kept"] = readings.Count };
        });

        // MARK: Directions
        api("GET", "patients/{pid}/visits/{vid}/directions", call =>
        {
            var url = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}/directions/{Visit(call)}";
            return new JsonObject
            {
                ["language"] = "en", ["url"] = url, ["qrSvg"] = Qr.Svg(url), ["cannotMessage"] = Phone(call.Account, Pid(call)) is null ? NoPhone : null,
            };
        });
        api("POST", "patients/{pid}/visits/{vid}/directions/send", call =>
        {
            Message(call, "directions", $"How to take the medicines of visit {Visit(call)}.");
            return new JsonObject { ["outcome"] = "Sent by WhatsApp." };
        });
    }

    /// <summary>The tests with where they stand: one still open is back once a value with its key is entered after it was asked for.</summary>
    public static IEnumerable<JsonObject> TestRows(Account account) => account.Records("tests").Values.Select(test =>
    {
        var row = (JsonObject)test.DeepClone();
        var result = Str(test["status"]) == "OPEN" ? account.Records("labs").Values
            .Where(lab => (int)lab["patientId"]! == (int)test["patientId"]! && Str(lab["key"]) == Str(test["key"])
                && string.CompareOrdinal(Str(lab["measuredAt"]), Str(test["requestedAt"])[..10]) >= 0)
            .MaxBy(lab => Str(lab["measuredAt"])) : null;
        if (result is not null)
            (row["status"], row["resultAt"], row["resultText"]) = ("BACK", Str(result["measuredAt"]), $"{Str(result["value"])} {Str(result["unit"])}".Trim());
        return row;
    });

    static JsonObject AddLab(Account account, int pid, string key, string value, string unit, string day, string by) => account.Keep("labs", new JsonObject
    {
        ["patientId"] = pid, ["key"] = key, ["value"] = value, ["unit"] = unit, ["measuredAt"] = day, ["enteredByName"] = by,
    });

    static JsonObject Record(Call call)
    {
        var (account, pid) = (call.Account, Pid(call));
        var visitId = int.TryParse(call.Query("visitId"), out var visit) ? visit : 0;
        var since = account.Table("visits").Where(row => (int)row["patientId"]! == pid && (int)row["id"]! != visitId)
            .Select(row => Str(row["visitedAt"])).Max() ?? "";
        var reports = Of(call, "reports").ToList();
        var replies = Of(call, "replies").ToList();
        var upcoming = account.Table("appointments")
            .Where(row => (int)row["patientId"]! == pid && Str(row["status"]) == "Scheduled" && string.CompareOrdinal(Str(row["startsAt"]), Account.Now) > 0)
            .MinBy(row => Str(row["startsAt"]));
        return new JsonObject
        {
            ["sent"] = new JsonObject
            {
                ["since"] = since == "" ? null : since,
                ["reports"] = new JsonArray([.. reports.Where(report => (bool)report["fromPatient"]! && string.CompareOrdinal(Str(report["createdAt"]), since) >= 0)
                    .Select(report => (JsonNode)new JsonObject
                    {
                        ["id"] = report["id"]!.DeepClone(), ["title"] = Str(report["title"]), ["reportDate"] = Str(report["reportDate"]),
                        ["sentAt"] = Str(report["createdAt"]), ["status"] = Str(report["status"]), ["seen"] = !(bool)report["unreviewed"]!,
                        ["hasFile"] = (int)report["sizeBytes"]! > 0, ["conditions"] = Copy(report["conditions"]), ["reviewNote"] = Opt(report["note"]),
                        ["results"] = new JsonArray([.. Objects(report["results"]).Select(result => (JsonNode)new JsonObject
                        {
                            ["text"] = $"{Str(result["key"])} {Str(result["value"])} {Str(result["unit"])}".Trim(), ["abnormal"] = Str(result["flag"]) != "",
                        })]),
                    })]),
                ["replies"] = Array(replies.Where(reply => string.CompareOrdinal(Str(reply["answeredAt"]), since) >= 0)),
                ["waiting"] = Array(Waiting(call)),
            },
            ["labs"] = new JsonArray([.. Of(call, "labs").GroupBy(lab => Str(lab["key"])).Select(labs => labs.MaxBy(lab => Str(lab["measuredAt"]))!)
                .Select(lab => (JsonNode)new JsonObject
                {
                    ["label"] = Str(lab["key"]), ["value"] = Str(lab["value"]), ["unit"] = Str(lab["unit"]), ["date"] = Str(lab["measuredAt"]),
                    ["flag"] = "", ["source"] = Str(lab["enteredByName"]),
                })]),
            ["reports"] = new JsonArray([.. reports.Select(report => (JsonNode)new JsonObject
            {
                ["id"] = report["id"]!.DeepClone(), ["title"] = Str(report["title"]), ["date"] = Str(report["reportDate"]), ["status"] = Str(report["status"]),
                ["conditions"] = Copy(report["conditions"]), ["fromPatient"] = report["fromPatient"]!.DeepClone(), ["hasFile"] = (int)report["sizeBytes"]! > 0,
            })]),
            ["alerts"] = new JsonArray([
                .. reports.Where(report => (bool)report["unreviewed"]! && Str(report["status"]) == "ABNORMAL").Select(report => (JsonNode)new JsonObject
                {
                    ["id"] = $"report-{report["id"]}", ["level"] = "high", ["text"] = $"{Str(report["title"])} is abnormal and not reviewed", ["section"] = "reports",
                }),
                .. replies.Where(reply => Str(reply["flag"]) == "URGENT").Select(reply => (JsonNode)new JsonObject
                {
                    ["id"] = $"reply-{reply["id"]}", ["level"] = "high", ["text"] = $"Urgent reply: {Str(reply["name"])}", ["section"] = "messages",
                }),
            ]),
            ["upcoming"] = upcoming is null ? null : new JsonObject { ["date"] = Str(upcoming["startsAt"])[..10], ["reason"] = Str(upcoming["reason"]) },
            ["calls"] = Array(Of(call, "calls")),
        };
    }

    /// <summary>The checks of the patient's conditions, each due from when it was last done (a value entered or a mark).</summary>
    static JsonObject Care(Account account, int pid)
    {
        var patient = account.Row("patients", pid)!;
        var today = account.Today;
        var codes = Conditions(patient);
        var checks = Plans.Where(plan => codes.Contains(plan.Code)).SelectMany(plan => plan.Checks).DistinctBy(check => check.Item).Select(check =>
        {
            var marks = account.Records("marks").Values.Where(mark => (int)mark["patientId"]! == pid && Str(mark["item"]) == check.Item).ToList();
            var done = marks.Select(mark => (Day: Str(mark["day"]), How: Str(mark["kind"])))
                .Concat(account.Records("labs").Values.Where(lab => (int)lab["patientId"]! == pid && Str(lab["key"]) == check.Item)
                    .Select(lab => (Day: Str(lab["measuredAt"]), How: "DONE")))
                .OrderByDescending(each => each.Day).FirstOrDefault();
            var last = done.Day is { Length: >= 10 } day ? DateOnly.ParseExact(day[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateOnly?)null;
            var requested = TestRows(account).Any(test => (int)test["patientId"]! == pid && Str(test["key"]) == check.Item && Str(test["status"]) == "OPEN");
            var state = requested ? "requested" : last is not { } at ? "due" : at.AddMonths(check.Months) < today ? "overdue"
                : at.AddMonths(check.Months).AddDays(-14) <= today ? "due" : "ok";
            var markedToday = marks.FirstOrDefault(mark => Str(mark["day"]) == Account.Day(today));
            return (JsonNode)new JsonObject
            {
                ["item"] = check.Item, ["label"] = check.Label, ["exam"] = check.Exam, ["every"] = check.Months == 1 ? "every month" : $"every {check.Months} months",
                ["state"] = state, ["lastText"] = last is { } when ? "Last " + when.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "Not recorded yet",
                ["stateText"] = state switch { "overdue" => "Overdue", "due" => "Due", "requested" => "Requested", _ => "Up to date" },
                ["requestKey"] = check.Exam ? null : check.Item, ["markId"] = markedToday?["id"]?.DeepClone(), ["lastHow"] = done.How ?? "",
                ["markedToday"] = markedToday is not null,
            };
        });
        return new JsonObject { ["conditions"] = Strings(codes), ["checks"] = new JsonArray([.. checks]) };
    }

    static List<string> Conditions(JsonObject patient) =>
        [.. Plans.Where(plan => plan.Words.Any(Str(patient["pastDiseases"]).ToLowerInvariant().Contains)).Select(plan => plan.Code)];

    static DateOnly? LastVisit(Account account, int pid) => account.Table("visits").Where(row => (int)row["patientId"]! == pid)
        .Select(row => (DateOnly?)DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(Str(row["visitedAt"]), CultureInfo.InvariantCulture), account.Zone).DateTime))
        .Max();

    /// <summary>The open watch as the app reads it: the fever day, the blood-count days and the counts entered since the onset.</summary>
    static JsonObject? Watch(Account account, int pid)
    {
        if (account.Records("dengue").GetValueOrDefault(pid) is not { } watch) return null;
        var onset = DateOnly.ParseExact(Str(watch["onsetDay"]), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var today = account.Today;
        int FeverDay(string day) => DateOnly.ParseExact(day[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber - onset.DayNumber + 1;
        var counts = account.Records("labs").Values.Where(lab => (int)lab["patientId"]! == pid && Str(lab["key"]) is "platelets" or "pcv" or "wbc"
            && string.CompareOrdinal(Str(lab["measuredAt"]), Account.Day(onset)) >= 0).ToList();
        JsonArray Points(string key) => new([.. counts.Where(lab => Str(lab["key"]) == key).OrderBy(lab => Str(lab["measuredAt"])).Select(lab => (JsonNode)new JsonObject
        {
            ["day"] = Str(lab["measuredAt"]), ["feverDay"] = FeverDay(Str(lab["measuredAt"])),
            ["value"] = double.TryParse(Str(lab["value"]), CultureInfo.InvariantCulture, out var value) ? value : 0, ["text"] = Str(lab["value"]),
        })]);
        string Count(IEnumerable<JsonObject> day, string key) => day.Where(lab => Str(lab["key"]) == key).Select(lab => Str(lab["value"])).LastOrDefault() ?? "";
        var answer = (JsonObject)watch.DeepClone();
        Merge(answer, new JsonObject
        {
            ["today"] = Account.Day(today), ["feverDay"] = today.DayNumber - onset.DayNumber + 1,
            ["schedule"] = new JsonArray([.. ((JsonArray)watch["fbcDays"]!).Select(node => (int)node!).Select(day => (JsonNode)new JsonObject
            {
                ["feverDay"] = day, ["day"] = Account.Day(onset.AddDays(day - 1)),
                ["when"] = onset.AddDays(day - 1) < today ? "past" : onset.AddDays(day - 1) == today ? "today" : "ahead",
            })]),
            ["cannotMessage"] = Phone(account, pid) is null ? NoPhone : null,
            ["rows"] = new JsonArray([.. counts.GroupBy(lab => Str(lab["measuredAt"])).OrderBy(day => day.Key).Select(day => (JsonNode)new JsonObject
            {
                ["day"] = day.Key, ["feverDay"] = FeverDay(day.Key), ["platelets"] = Count(day, "platelets"), ["pcv"] = Count(day, "pcv"), ["wbc"] = Count(day, "wbc"),
            })]),
            ["platelets"] = Points("platelets"), ["pcv"] = Points("pcv"), ["wbc"] = Points("wbc"),
            ["reportsToRead"] = account.Records("reports").Values.Count(report => (int)report["patientId"]! == pid && (bool)report["unreviewed"]!),
        });
        return answer;
    }

    static JsonObject? Notice(Call call)
    {
        if (Watch(call.Account, Pid(call)) is not { } watch) return null;
        var (account, patient) = (call.Account, call.Account.Row("patients", Pid(call))!);
        var settings = account.Table("settings").First();
        var born = DateOnly.TryParseExact(Str(patient["dateOfBirth"]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birth) ? birth : (DateOnly?)null;
        var age = born is { } day ? (account.Today.DayNumber - day.DayNumber) / 365 : (int?)null;
        var platelets = Objects(watch["platelets"]).ToList();
        var latest = platelets.LastOrDefault();
        return new JsonObject
        {
            ["clinicName"] = Str(settings["clinicName"]), ["clinicAddress"] = Str(settings["clinicAddress"]), ["clinicPhone"] = Str(settings["clinicPhone"]),
            ["doctorName"] = Str(settings["practitionerName"]), ["doctorRole"] = Str(settings["practitionerRole"]), ["patientName"] = Name(patient),
            ["age"] = age is { } years ? $"{years} years" : "", ["gender"] = Str(patient["gender"]), ["address"] = Str(patient["address"]),
            ["phone"] = Str(patient["phone"]), ["child"] = age < 12, ["onsetDay"] = Str(watch["onsetDay"]), ["firstSeenDay"] = Str(watch["startedDay"]),
            ["firstSeenFeverDay"] = DateOnly.ParseExact(Str(watch["startedDay"]), "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber
                - DateOnly.ParseExact(Str(watch["onsetDay"]), "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber + 1,
            ["lowest"] = platelets.MinBy(point => (double)point["value"]!)?.DeepClone(), ["latestDay"] = latest?["day"]?.DeepClone(),
            ["latestFeverDay"] = latest?["feverDay"]?.DeepClone(), ["latestText"] = latest is null ? "" : Str(latest["text"]),
            ["today"] = Account.Day(account.Today), ["notifiedDay"] = watch["notifiedDay"]?.DeepClone(),
        };
    }

    static string Onset(Call call) =>
        Account.Day(DateOnly.ParseExact(Str(call.Body["onset"]), "yyyy-MM-dd", CultureInfo.InvariantCulture) is var day && day <= call.Account.Today
            ? day : throw new Refusal(400, "The fever can't begin after today."));

    static JsonObject Dengue(Call call) =>
        call.Account.Records("dengue").GetValueOrDefault(Pid(call)) ?? throw new Refusal(404, "No dengue watch is open for this patient.");

    static string? Phone(Account account, int pid) => Opt(account.Row("patients", pid)!["phone"]);

    /// <summary>A message to the patient's phone, listed among the thread's others.</summary>
    static void Message(Call call, string kind, string body)
    {
        if (Phone(call.Account, Pid(call)) is null) throw new Refusal(400, NoPhone + ".");
        call.Account.Keep("others", new JsonObject
        {
            ["patientId"] = Pid(call), ["kind"] = kind, ["body"] = body, ["status"] = "SENT", ["sentAt"] = Account.Now,
        });
    }

    static int Visit(Call call) =>
        call.Account.Row("visits", call.Route("vid")) is { } visit && (int)visit["patientId"]! == Pid(call) ? call.Route("vid")
        : throw new Refusal(404, "This visit isn't on ixralio.com yet.");

    static JsonObject Test(Call call, Func<JsonObject, bool> belongs) =>
        call.Account.Records("tests").GetValueOrDefault(call.Route("id")) is { } test && belongs(test) ? test
        : throw new Refusal(404, "This test request isn't on ixralio.com.");

    static IEnumerable<JsonObject> Waiting(Call call) => Of(call, "waiting").Select(request =>
    {
        var row = (JsonObject)request.DeepClone();
        row["overdue"] = string.CompareOrdinal(Str(request["dueAt"]), Account.Now) < 0;
        row["state"] = "waiting";
        return row;
    });

    static int Pid(Call call) => Patient(call.Account, call.Route("pid"));

    static IEnumerable<JsonObject> Of(Call call, string kind) =>
        call.Account.Records(kind).Values.Where(record => (int)record["patientId"]! == Pid(call));

    static JsonObject Find(Call call, string kind) =>
        call.Account.Records(kind).GetValueOrDefault(call.Route("id")) is { } record && (int)record["patientId"]! == Pid(call) ? record
        : throw new Refusal(404, "This isn't on ixralio.com any more.");

    static string Name(JsonObject patient) => $"{Str(patient["firstName"])} {Str(patient["lastName"])}".Trim();

    static JsonObject Wrap(string name, JsonObject record) => new() { [name] = record.DeepClone() };

    static JsonArray Array(IEnumerable<JsonNode> items) => new([.. items.Select(item => item.DeepClone())]);

    static JsonArray Strings(IEnumerable<string> items) => new([.. items.Select(item => (JsonNode)item)]);

    static JsonArray Copy(JsonNode? node) => (JsonArray)(node as JsonArray ?? []).DeepClone();
}

/// <summary>What stands in for the AI summary: the record's own lists, no model.</summary>
static class Summary
{
    /// <summary>Moves on whenever anything in the patient's record changes.</summary>
    public static long Version(Account account, int pid) => account.Rows.Values
        .Where(row => (int?)row["patientId"] == pid || (account.Row("patients", pid) == row))
        .Select(row => (long)row["syncVersion"]!).DefaultIfEmpty().Max()
        + account.Records("labs").Values.Count(lab => (int)lab["patientId"]! == pid);

    public static JsonObject Make(Account account, int pid)
    {
        var patient = account.Row("patients", pid)!;
        var visits = account.Table("visits").Where(row => (int)row["patientId"]! == pid).OrderByDescending(row => Str(row["visitedAt"])).ToList();
        var allergies = account.Table("allergies").Where(row => (int)row["patientId"]! == pid).Select(row => Str(row["medication"])).ToList();
        JsonArray Items(IEnumerable<string> names, string key) =>
            new([.. names.Select(name => (JsonNode)new JsonObject { [key] = name, ["detail"] = "" })]);
        return new JsonObject
        {
            ["summary"] = new JsonObject
            {
                ["headline"] = $"{Str(patient["firstName"])} {Str(patient["lastName"])}".Trim(),
                ["overview"] = $"{visits.Count} visit{(visits.Count == 1 ? "" : "s")} on record.",
                ["activeProblems"] = Items(History(Str(patient["pastDiseases"]), "name"), "problem"),
                ["medications"] = Items(History(Str(patient["medications"]), "drug"), "name"),
                ["recentCourse"] = new JsonArray([.. visits.Take(3).Select(visit => (JsonNode)new JsonObject
                {
                    ["date"] = Str(visit["visitedAt"])[..10], ["summary"] = Opt(visit["diagnosis"]) ?? Str(visit["reason"]),
                })]),
                ["needsAttention"] = new JsonArray([.. allergies.Select(allergy => (JsonNode)new JsonObject
                {
                    ["kind"] = "allergy", ["title"] = "Allergy", ["detail"] = allergy,
                })]),
            },
            ["generatedAt"] = Account.Now,
        };
    }

    /// <summary>The names in a history section: its JSON entries, or the typed text as one.</summary>
    static IEnumerable<string> History(string text, string field)
    {
        try
        {
            if (JsonNode.Parse(text)?["entries"] is JsonArray entries) return [.. Objects(entries).Select(entry => Str(entry[field])).Where(name => name != "")];
        }
        catch (System.Text.Json.JsonException) { }
        return text.Trim() == "" ? [] : [text.Trim()];
    }
}
