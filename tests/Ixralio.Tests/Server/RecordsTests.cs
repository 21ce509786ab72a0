/*
 * Runs RecordsApi calls against the running server. Each test links its own PC through
 * Linked.OpenAsync and first syncs a patient up, because these calls take the server's patient and
 * visit ids. Each test walks one group of records through its life: reports, lab values, patient
 * replies, calls, care checks and recall, a dengue watch, requested tests, visit directions, and
 * papers. Actions a patient or the web site would take go through Linked.Control.
 */
using System.Text;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Tests.Server;

/// <summary>The records the app reads live (RecordsApi), one job group each, against the running stand-in server.</summary>
public class RecordsTests
{
    /// <summary>
    /// Formats a day counted back from the store's today in the yyyy-MM-dd form the API takes.
    /// </summary>
    private static string Day(Linked pc, int daysAgo = 0) => pc.Clinic.Store.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");

    /// <summary>A synced visit of a synced patient, with the given tests asked for; the server ids.</summary>
    private static async Task<(int Patient, int Visit)> VisitAsync(Linked pc, params RequestedTest[] tests)
    {
        // The patient is synced first so the visit belongs to a known patient. A second sync sends
        // the visit, and its server id is read back from the local row the sync filled in.
        var (patient, id) = await pc.PatientAsync();
        pc.Clinic.Store.CreateVisit(patient.LocalId, new NewVisit(Day(pc), "Check-up", "", "", "", "", "", 0, [], true) { TestsRequested = tests });
        await pc.Sync.SyncAsync();
        return (id, pc.Clinic.Store.GetVisits(patient.LocalId).Single().ServerId!.Value);
    }

    [Fact]
    public async Task Reports_are_scanned_saved_reviewed_and_a_patients_file_is_read()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();

        // The scan sends a small text file. The extraction is expected to take it as a lab report
        // with a title, a date and results, with the L marking the haemoglobin as low.
        var scan = await pc.Records.ScanAsync(pid, "fbc.txt", Encoding.UTF8.GetBytes("Full blood count\n2025-03-01\nHaemoglobin 9.1 g/dL L"));
        Assert.True(scan.Extraction.IsLabReport);
        var saved = await pc.Records.SaveReportAsync(pid, new NewReport("fbc.txt", scan.Extraction.Title!, scan.Extraction.ReportDate!,
            scan.Extraction.Results, [], ""));
        // The report is saved as abnormal because of its flagged result, and a review with
        // abnormal false clears the mark.
        Assert.True(saved.Abnormal);
        Assert.False((await pc.Records.ReviewAsync(pid, saved.Id, abnormal: false)).Abnormal);

        // A report the patient sends through the server controls is read on request. An empty
        // outcome means it was read, and FromPatient sets it apart from reports saved here.
        var sent = await Linked.Control($"/stub/patients/{pid}/reports", new { email = pc.Email, title = "Sugar", text = "HbA1c 8.2 % H" });
        var (read, outcome) = await pc.Records.ReadStoredAsync(pid, (int)sent["id"]!, again: false);
        Assert.Equal(("", "hba1c", true, true), (outcome, read.Results.Single().Key, read.Abnormal, read.FromPatient));
        // Two reports are listed: the one saved here and the one the patient sent.
        Assert.Equal(2, (await pc.Records.GetReportsAsync(pid)).Count);
    }

    [Fact]
    public async Task Lab_values_are_added_listed_and_deleted()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();

        // AddLabValuesAsync takes key, value and unit triples and returns the rows it made. The
        // one row's id is used to delete it below.
        var added = (await pc.Records.AddLabValuesAsync(pid, Day(pc), [("hba1c", "6.8", "%")])).Single();

        // The listed text joins the display label, the value and the unit.
        Assert.Equal("HbA1c 6.8 %", (await pc.Records.GetLabValuesAsync(pid)).Single().Text);
        await pc.Records.DeleteLabValueAsync(pid, added.Id);
        Assert.Empty(await pc.Records.GetLabValuesAsync(pid));
    }

    [Fact]
    public async Task A_concerning_reply_needs_a_look_until_reviewed_and_an_urgent_one_is_an_alert()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();
        await Linked.Control($"/stub/patients/{pid}/replies", new
        {
            email = pc.Email, name = "How are you feeling?", answers = new[] { new { label = "Chest pain", value = "Yes", concerning = true } },
        });

        var reply = (await pc.Records.GetMessagesAsync(pid)).Replies.Single();
        // A reply with a concerning answer needs a look. Reviewing it with a note brings the
        // attention count to zero.
        Assert.True(reply.NeedsLook);
        await pc.Records.ReviewReplyAsync(pid, reply.Id, "Called her");
        var thread = await pc.Records.GetMessagesAsync(pid);
        Assert.Equal((0, "Called her"), (thread.Attention, thread.Replies.Single().DoctorNote));

        // Flagging the reply URGENT raises a high alert in the messages section of the visit
        // record.
        await pc.Records.FlagReplyAsync(pid, reply.Id, "URGENT");
        var alert = (await pc.Records.GetVisitRecordAsync(pid, null)).Alerts.Single();
        Assert.Equal(("high", "messages"), (alert.Level, alert.Section));
    }

    [Fact]
    public async Task Calls_are_logged_listed_for_two_weeks_and_deleted()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();
        // One day ago is inside the two-week window, while the server-side call thirty days ago is
        // outside it, so only the call logged here lists.
        var calledAt = DateTimeOffset.UtcNow.AddDays(-1).ToString("o");
        var logged = await pc.Records.AddCallAsync(pid, calledAt, "OUT", "Nurse", "", "Rest");
        // Calls logged from this app are marked as coming from windows.
        Assert.Equal("windows", logged.LoggedFrom);
        await Linked.Control($"/stub/patients/{pid}/calls", new { email = pc.Email, calledAt = DateTimeOffset.UtcNow.AddDays(-30).ToString("o"), advice = "Old" });

        var call = (await pc.Records.GetCallsAsync(pid)).Single();

        // An outgoing call with a named contact is headed as the doctor's call and names who was
        // spoken with.
        Assert.Equal(("You called · spoke with Nurse", "Rest"), (call.Heading, call.Advice));
        await pc.Records.DeleteCallAsync(pid, call.Id);
        Assert.Empty(await pc.Records.GetCallsAsync(pid));
    }

    [Fact]
    public async Task Care_checks_follow_the_conditions_and_the_recall_list_can_drop_a_patient()
    {
        using var pc = await Linked.OpenAsync();
        // The history names diabetes, which the server is expected to read as a condition with its
        // own checks.
        var (_, pid) = await pc.PatientAsync(diseases: "Diabetes since 2015");

        var care = await pc.Records.GetCareAsync(pid);
        Assert.Equal(["diabetes"], care.Conditions);
        Assert.True(care.Checks.Single(check => check.Item == "hba1c").Due);
        await pc.Records.MarkCareAsync(pid, "hba1c", "DONE");
        var marked = (await pc.Records.GetCareAsync(pid)).Checks.Single(check => check.Item == "hba1c");
        // Marking hba1c done today makes it not due. The foot check stays the only due label.
        Assert.Equal((false, true, "DONE"), (marked.Due, marked.MarkedToday, marked.LastHow));
        Assert.Equal(["Foot check"], (await pc.Records.GetCareDueAsync([pid])).Single().Labels);

        // RecallPatient.Short shortens the condition to its display name. Taking the patient off
        // recall with undo false empties the list.
        Assert.Equal("Diabetes", RecallPatient.Short((await pc.Records.GetRecallAsync()).Patients.Single().Conditions.Single()));
        await pc.Records.TakeOffRecallAsync(pid, undo: false);
        Assert.Empty((await pc.Records.GetRecallAsync()).Patients);
    }

    [Fact]
    public async Task A_dengue_watch_counts_fever_days_and_plots_platelets()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();

        // Fever began two days ago, so today is fever day 3, counting the onset as day one. The
        // platelet count added today is plotted on day 3.
        await pc.Records.StartDengueAsync(pid, Day(pc, 2));
        // Of the full blood counts set for days 3 and 5, day 3 is today's and day 5 is ahead.
        await pc.Records.ChangeDengueAsync(pid, fbcDays: [3, 5]);
        await pc.Records.AddLabValuesAsync(pid, Day(pc), [("platelets", "95", "")]);
        var (watch, today) = await pc.Records.GetDengueAsync(pid);

        Assert.Equal((Day(pc), 3), (today, watch!.FeverDay));
        Assert.Equal(["today", "ahead"], watch.Schedule.Select(date => date.When));
        Assert.Equal((3, 95.0), (watch.Platelets.Single().FeverDay, watch.Platelets.Single().Value));
        await pc.Records.SendDengueAsync(pid);
        Assert.Equal("Ann Silva", (await pc.Records.GetDengueNoticeAsync(pid))!.PatientName);
        // Ending the watch removes both the watch and its sheet.
        await pc.Records.EndDengueAsync(pid);
        Assert.Null((await pc.Records.GetDengueAsync(pid)).Watch);
        Assert.Null(await pc.Records.GetDengueSheetAsync(pid));
    }

    [Fact]
    public async Task A_requested_test_waits_is_asked_for_and_comes_back()
    {
        using var pc = await Linked.OpenAsync();
        // The visit carries one requested test. Its state goes from Waiting, to asked once
        // AskForResultsAsync sends a message naming the test, to result in once a matching lab
        // value arrives, and to Seen once marked.
        var (pid, vid) = await VisitAsync(pc, new RequestedTest("hba1c", "HbA1c"));

        Assert.Equal("Waiting", (await pc.Records.GetTestsAsync(pid, vid)).Visits.Single().Tests.Single().State);
        Assert.Contains("HbA1c", await pc.Records.AskForResultsAsync(pid, vid));
        Assert.StartsWith("Waiting · patient asked", (await pc.Records.GetTestsAsync(pid, vid)).Visits.Single().Tests.Single().State);
        // A lab value under the same hba1c key is what counts as the result coming back.
        await pc.Records.AddLabValuesAsync(pid, Day(pc), [("hba1c", "7.1", "%")]);

        var back = (await pc.Records.GetTestsAsync(pid, vid)).Visits.Single().Tests.Single();
        Assert.Equal(("Result in, not seen", "7.1 %"), (back.State, back.ResultText));
        await pc.Records.SeenTestAsync(vid, back.Id);
        Assert.Equal("Seen", (await pc.Records.GetTestsAsync(pid, vid)).Visits.Single().Tests.Single().State);
    }

    [Fact]
    public async Task Directions_of_a_visit_have_a_link_and_are_sent_to_the_patient()
    {
        using var pc = await Linked.OpenAsync();
        var (pid, vid) = await VisitAsync(pc);

        var directions = await pc.Records.GetDirectionsAsync(pid, vid);

        Assert.Equal("en", directions.Language);
        // Directions default to English, and the link ends with the visit's server id.
        Assert.EndsWith($"/directions/{vid}", directions.Url);
        Assert.NotEmpty(await pc.Records.SendDirectionsAsync(pid, vid));
        // Sending the directions adds a message of kind directions to the patient's thread.
        Assert.Equal("directions", (await pc.Records.GetMessagesAsync(pid)).Others.Single().Kind);
    }

    [Fact]
    public async Task Papers_are_read_and_their_readings_kept_as_lab_values()
    {
        using var pc = await Linked.OpenAsync();
        var (_, pid) = await pc.PatientAsync();
        // Each line holds one item: a diagnosis with its year, a medicine with dose and frequency,
        // an allergy with its reaction after a dash, and a reading with its date on the next line.
        var letter = "Name: Ann Silva\nDiagnosis: Diabetes since 2015\nMedicine: Metformin 500 mg twice a day\nAllergy: Penicillin - rash\nHbA1c 7.4 %\n2024-11-02";

        var read = await pc.Records.ReadPapersAsync(pid, [new PaperFile("letter.txt", Encoding.UTF8.GetBytes(letter), "text/plain")]);

        var reading = read.Reading;
        Assert.Equal(("Diabetes", "2015"), (reading.Conditions.Single().Name, reading.Conditions.Single().SinceYear));
        Assert.Equal(("Metformin", "500 mg"), (reading.Medicines.Single().Drug, reading.Medicines.Single().Dose));
        Assert.Equal(("Penicillin", "rash"), (reading.Allergies.Single().Substance, reading.Allergies.Single().Reaction));
        Assert.Equal(("HbA1c", "2024-11-02"), (reading.Readings.Single().Label, reading.Readings.Single().Date));
        // Reading the papers charges one credit.
        Assert.Equal(1, read.Credits.Charged);
        // Keeping the readings stores each one as a lab value and returns how many were kept.
        Assert.Equal(1, await pc.Records.KeepPaperReadingsAsync(pid, reading.Readings));
        Assert.Equal("7.4", (await pc.Records.GetLabValuesAsync(pid)).Single().Value);
    }
}
