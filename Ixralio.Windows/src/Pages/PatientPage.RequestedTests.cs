/*
 * Builds the "Tests requested" block of a visit on the patient page, and holds the page's
 * constructor, navigation entry and refresh. When no server answer is cached for a visit,
 * RequestedTestsPart shows the locally stored tests as chips and starts LoadVisitTestsAsync once
 * per server visit id. That load fills visitTests and re-renders, so the next render draws a
 * TestRow per test plus the ask-for-results control instead. Row buttons go through
 * ChangeTestsAsync, which puts ids in testsBusy, re-renders, runs the server call, clears the ids,
 * reloads the visit's tests and renders again. testsSaid carries the last outcome message and the
 * visit id it belongs to.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Ixralio.Core.Sync;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Microsoft.UI.Xaml.Controls.Page, IRefreshable
{
    private StackPanel RequestedTestsPart(Visit visit)
    {
        // Server data counts only when it holds at least one test; an empty list from the server
        // falls back to the local chips below.
        VisitTestRequests? fromServer = visit.ServerId is { } server
            && visitTests.TryGetValue(server, out VisitTestRequests? tests) && tests.Tests.Count > 0
            ? tests : null;
        // Returns null, not an empty panel, when neither local nor server tests exist, so callers
        // must handle a missing part.
        if (visit.TestsRequested.Count == 0 && fromServer == null) return null;

        StackPanel part = new() { Spacing = 8 };
        part.Children.Add(PartTitle("Tests requested"));

        // Server rows take precedence over the local chips, since they carry status and actions.
        if (fromServer != null && visit.ServerId is { } found)
        {
            // One row each, with the button that acts on it.
            StackPanel rows = new() { Spacing = 6, MaxWidth = 760, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
            foreach (TestRequestRow test in fromServer.Tests) rows.Children.Add(TestRow(found, test));
            part.Children.Add(rows);

            // Every line carries its own button above; this one asks for every result that is
            // still being sought.
            StackPanel actions = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12 };
            // AskForResults returns null when no test is OPEN, leaving the actions row empty in
            // that case.
            if (AskForResults(found, fromServer.Tests) is { } ask) actions.Children.Add(ask);

            // Said out loud here too, where the row itself sits — so a failure is where the nurse
            // is looking, and never over on another part of the page.
            if (testsSaid is { } said && said.VisitId == found)
                actions.Children.Add(new TextBlock { Text = said.Text, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Ui.Brush(said.Worked ? "#047857" : "#B91C1C"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            // The actions row is added only if it got the button or the message, so an empty row
            // never takes up spacing.
            if (actions.Children.Count > 0) part.Children.Add(actions);

            return part;
        }

        WrapPanel chips = new() { HorizontalSpacing = 8, VerticalSpacing = 8 };
        foreach (RequestedTest test in visit.TestsRequested) chips.Children.Add(Ui.Chip(test.Label, "blue"));
        part.Children.Add(chips);

        // Three cases, checked in order: not yet synced, synced but offline, and online with a
        // load that has not been started for this visit.
        if (visit.ServerId is not { } serverId)
        {
            part.Children.Add(Ui.Text("Each result is followed on ixralio.example once this visit has synced.", "Muted"));
        }
        else if (!Connection.HasValue)
        {
            part.Children.Add(Ui.Text("Whether each result is in shows here when this PC is online.", "Muted"));
        }
        else if (testsTried.Add(serverId))
        {
            // Started without awaiting; LoadVisitTestsAsync re-renders by itself when the answer
            // arrives.
            _ = LoadVisitTestsAsync(serverId);
        }
        return part;
    }

    /// <summary>
    /// Fetches where each test requested at a visit stands, and whether the patient can be asked
    /// for results by message.
    /// </summary>
    private async Task LoadVisitTestsAsync(int serverVisitId)
    {
        // Connection deconstructs into the API client and the patient's server id; with no
        // connection there is nothing to load.
        if (Connection is not (var api, var patientServerId)) return;

        try
        {
            // Nothing to show if the server does not take tests.
            if (!await App.Data(store => store.ServerTakes("tests"))) return;

            PatientTests tests = await api.GetTestsAsync(patientServerId, serverVisitId);
            // The page may have moved to another patient while the request was out; a stale answer
            // is dropped rather than shown under the wrong person.
            if (patient?.ServerId != patientServerId) return;

            testsCannotMessage = tests.CannotMessage;
            VisitTestRequests? forThisVisit = tests.Visits.FirstOrDefault(visit => visit.VisitId == serverVisitId);
            // An absent visit removes any earlier cached entry, so tests gone on the server stop
            // showing.
            if (forThisVisit != null)
                visitTests[serverVisitId] = forThisVisit;
            else
                visitTests.Remove(serverVisitId);
            // Only re-renders when the records tab is showing, since that is where visits are
            // drawn.
            if (tab == "records") Render(false);
        }
        catch (Exception ex) when (ex is RecordsProblem or NotLinkedException) { }
    }

    /// <summary>One test the doctor has asked for, with what can be done about it.</summary>
    private Border TestRow(int serverVisitId, TestRequestRow test)
    {
        // Colours and glyph come from status first; Abnormal only matters for statuses other than
        // OPEN and CLOSED. For example, Status "BACK" with Abnormal true gets the red circle-alert
        // look, not the blue eye.
        var (background, border, ink, glyph) = test.Status switch
        {
            "OPEN" => ("#FFFBEB", "#FDE68A", "#78350F", "clock"),       // waiting for the lab
            "CLOSED" => ("#F8FAFC", "#E2E8F0", "#64748B", "x"),         // no longer wanted
            _ when test.Abnormal => ("#FEF2F2", "#FECACA", "#7F1D1D", "circle-alert"),
            _ => test.Status == "BACK" ? ("#EFF6FF", "#BFDBFE", "#1E3A8A", "eye")   // here — not yet seen
                                       : ("#ECFDF5", "#A7F3D0", "#064E3B", "check"),
        };

        // A busy row is dimmed to 0.6 and its reopen button disabled; the other buttons rely on
        // ChangeTestsAsync ignoring repeat clicks.
        bool busy = testsBusy.Contains(test.Id);

        StackPanel words = new() { Spacing = 1 };
        words.Children.Add(new TextBlock { Text = test.Label, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(ink), TextWrapping = TextWrapping.Wrap });
        // The result is appended only once it is back or done: State "Back" with ResultText "5.2"
        // reads "Back · 5.2".
        string state = test.State + (test.ResultText != null && (test.Status == "BACK" || test.Status == "DONE") ? " · " + test.ResultText : "");
        words.Children.Add(new TextBlock { Text = state, FontSize = 12.5, Foreground = Ui.Brush(ink), Opacity = 0.85, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });

        // Every outcome the nurse can record, on its row — and the one being acted on says so.
        StackPanel actions = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        // A report link needs a report id, a returned result and a patient already on the server.
        if (test.ReportId is { } reportId && (test.Status is "BACK" or "DONE") && patient?.ServerId is { } found)
        {
            string title = test.Label;
            actions.Children.Add(RowAction("Report", "Open the report for " + title, () => Report(found, reportId, title)));
        }
        if (test.Status == "BACK")
            actions.Children.Add(RowAction("Seen", "Mark the result for " + test.Label + " seen", () => ChangeTestsAsync(serverVisitId, test.Id, (api, _) => api.SeenTestAsync(serverVisitId, test.Id))));
        if (test.Status == "OPEN")
            actions.Children.Add(RowAction("Close", "Stop waiting for " + test.Label, () => ChangeTestsAsync(serverVisitId, test.Id, (api, _) => api.CancelTestAsync(test.Id))));
        if (test.Status == "CLOSED")
        {
            Button reopen = new()
            {
                Style = Ui.Style("GhostIconButton"), Width = 30, Height = 30,
                IsEnabled = !busy,
                Content = new LucideIcon { Icon = "undo-2", FontSize = 13, Foreground = Ui.Brush(ink) },
            };
            AutomationProperties.SetName(reopen, "Wait for " + test.Label + " again");
            ToolTipService.SetToolTip(reopen, "Wait for this result again");
            // The returned task is discarded; errors surface through testsSaid inside
            // ChangeTestsAsync.
            reopen.Click += (_, _) => _ = ChangeTestsAsync(serverVisitId, test.Id, (api, _) => api.ReopenTestAsync(test.Id));
            actions.Children.Add(reopen);
        }

        // Three columns: icon at its own width, text filling the middle, buttons at their own
        // width on the right.
        Grid line = new() { ColumnSpacing = 10 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

        line.Children.Add(new LucideIcon { Icon = glyph, FontSize = 14, Foreground = Ui.Brush(ink), VerticalAlignment = VerticalAlignment.Top, Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0) });
        Grid.SetColumn(words, 1);
        line.Children.Add(words);
        Grid.SetColumn(actions, 2);
        line.Children.Add(actions);

        return new()
        {
            Background = Ui.Brush(background),
            BorderBrush = Ui.Brush(border),
            BorderThickness = new(Ui.Hair),
            CornerRadius = new(8),
            Padding = new(12, 7, 8, 8),
            Child = line,
            Opacity = busy ? 0.6 : 1,
        };
    }

    /// <summary>
    /// A button that asks for every result still being sought — or, when the patient cannot be
    /// messaged, the reason why. Nothing when no result is still being sought.
    /// </summary>
    private FrameworkElement AskForResults(int serverVisitId, IReadOnlyList<TestRequestRow> tests)
    {
        // Only OPEN tests are still being sought; BACK, DONE and CLOSED ones are left out.
        List<TestRequestRow> waiting = tests.Where(test => test.Status == "OPEN").ToList();
        if (waiting.Count == 0) return null;

        // When the server gave a reason the patient cannot be messaged, the reason replaces the
        // button.
        if (testsCannotMessage is { } reason)
        {
            TextBlock why = Ui.Text("Can't message: " + reason.ToLowerInvariant(), "Muted");
            why.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(why, "Why they cannot be asked by message");
            return why;
        }

        StackPanel content = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new LucideIcon { Icon = "send", FontSize = 12 });
        content.Children.Add(new TextBlock { Text = "Ask for the results", FontSize = 13 });

        // Disabled while any waiting test is mid-change, so the request cannot overlap a row
        // action on the same tests.
        Button ask = new() { Content = content, Padding = new Microsoft.UI.Xaml.Thickness(12, 5, 12, 6), IsEnabled = waiting.All(t => !testsBusy.Contains(t.Id)) };
        // One request goes out for the whole visit, after a confirm; its answer shows under the tests.
        ask.Click += (_, _) => { testsSaid = null; _ = AskForResultsAsync(waiting[0], serverVisitId); };
        return ask;
    }

    /// <summary>
    /// Does the thing once, to one result — or to several, when a question about them went out
    /// together, in which case all of them need marking busy while one answer comes back.
    /// </summary>
    private async Task ChangeTestsAsync(int serverVisitId, int testId, Func<RecordsApi, int, Task> change, IEnumerable<int> alsoBusy = null)
    {
        // Without a connection the failure is recorded against this visit so it shows under its
        // tests.
        if (Connection is not (var api, var patientServerId))
        {
            testsSaid = (serverVisitId, false, "This needs a connection to Ixralio.");
            if (tab == "records") Render(false);
            return;
        }

        // All ids to lock: alsoBusy [4, 7] with testId 9 gives [4, 7, 9]; a null alsoBusy gives
        // just [9].
        List<int> busy = (alsoBusy ?? []).Append(testId).ToList();
        // If any of them is already being changed the call returns quietly, which drops double
        // clicks.
        if (busy.Any(testsBusy.Contains)) return;
        busy.ForEach(id => testsBusy.Add(id));
        testsSaid = null;
        // Renders now so the rows show dimmed while the call is out.
        if (tab == "records") Render(false);

        // A RecordsProblem message is kept for display; NotLinkedException is swallowed; the
        // finally unlocks the ids even when another exception escapes, though the reload below is
        // then skipped.
        try { await change(api, patientServerId); }
        catch (RecordsProblem ex) { testsSaid = (serverVisitId, false, ex.Message); }
        catch (NotLinkedException) { }
        finally { busy.ForEach(id => testsBusy.Remove(id)); }

        AiService.RefreshAsync();
        // Reloads so the rows show the server's new status instead of guessing it locally.
        await LoadVisitTestsAsync(serverVisitId);
        if (tab == "records") Render(false);
    }

    /// <summary>Edit and delete, for a visit that is wrong — somewhere pressed too often, given to the wrong patient, a prescription added twice.</summary>
    private StackPanel VisitActions(Visit visit)
    {
        StackPanel row = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };

        HyperlinkButton edit = WordLink("Edit", false);
        ToolTipService.SetToolTip(edit, "Edit visit");
        AutomationProperties.SetName(edit, "Edit visit");
        edit.Click += async (_, _) => await EditVisitAsync(visit);
        row.Children.Add(edit);

        HyperlinkButton delete = WordLink("Delete", true);
        ToolTipService.SetToolTip(delete, "Delete this visit and its prescriptions");
        AutomationProperties.SetName(delete, "Delete visit");
        delete.Click += async (_, _) => await DeleteVisitAsync(visit);
        row.Children.Add(delete);

        return row;
    }

    /// <summary>The visit's date, then its reason.</summary>
    private static string VisitName(Visit visit) => Display.Date(visit.VisitDate) + " · " + visit.Reason;

    public PatientPage()
    {
        labGroupId = LabCatalogue.Groups[0].Id;
        labDrafts = new();
        // The custom lab list starts with one blank entry.
        labCustom = [("", "", "")];
        labRemoving = new();
        marks = new();
        recordResults = new SearchResults(384);
        recordFoot = new TextBlock { FontSize = 11.5, Foreground = Ui.Brush("#8AA0BA"), TextWrapping = TextWrapping.Wrap };
        visitTests = new();
        testsTried = new();
        testsBusy = new();
        patientLocalId = "";
        tab = "overview";
        overviewSection = "summary";
        appointmentGroup = "upcoming";
        trendColumnsShown = 2;
        summaryPanel = new PatientSummaryPanel();
        viewHistory = new();
        shownTab = "";
        shownView = "";
        profileReportsBusy = new();
        threadBusy = new();
        replyNotes = new();
        listedConditions = new();
        vitalShown = "bp";
        historyShown = "visits";

        InitializeComponent();
        SetUpRecordSearch();
        // The summary panel reports changes on its own; the page re-renders only when that summary
        // is on screen.
        summaryPanel.HasSummaryChanged += () =>
        {
            if (tab == "overview" && overviewSection == "summary") Render(true);
        };
    }

    /// <summary>The patient whose medical history should be opened for editing when their page is next shown.</summary>
    public static string? StartHistoryFor { get; set; }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        Place? place = e.Parameter as Place;
        // The parameter is either a Place carrying the patient id or the id as a plain string;
        // anything else leaves the id empty.
        patientLocalId = place?.PatientLocalId ?? e.Parameter as string ?? "";
        // Whether this is a fresh navigation is passed along, so going back can be handled
        // differently from opening anew.
        if (place != null) ApplyPlace(place, e.NavigationMode == NavigationMode.New);
        // Queued so AfterNavigatedTo runs after this handler hands control back.
        DispatcherQueue.TryEnqueue(AfterNavigatedTo);

        // StartHistoryFor is read and cleared before the await, so the request applies to this one
        // navigation only and an empty id never matches.
        bool startHistory = StartHistoryFor == patientLocalId && patientLocalId != "";
        StartHistoryFor = null;
        await RefreshAsync();

        // @record stays null if RefreshAsync found no patient and sent the user back to the list.
        if (startHistory && @record != null)
        {
            tab = "overview";
            overviewSection = "history";
            historyJustAdded = true;
            historyEditor = await MedicalHistoryEditor.CreateAsync(@record.Patient, @record.Allergies);
            Render(true);
        }
    }

    /// <summary>Reads the patient again from the store and shows them; back to the patients list if they are gone.</summary>
    public async Task RefreshAsync()
    {
        bool takesCalls = false;
        bool counter = false;
        bool stockpile = false;
        // Every store read happens in one callback; the flags are set from inside it and read
        // after it returns.
        Record? found = await App.Data(store =>
        {
            Patient? stored = store.GetPatient(patientLocalId);
            takesCalls = store.ServerTakes("calls");
            counter = store.CounterInUse;
            stockpile = store.GetSettings().StockpileEnabled;
            if (stored != null)
                return new Record(stored, store.Today, store.ServerTimeZone, store.GetSettings().CurrencyCode, store.GetAllergies(patientLocalId), store.GetNotes(patientLocalId), store.GetVisits(patientLocalId), store.GetAppointmentsForPatient(patientLocalId));
            return null;
        });
        // A patient missing from the store sends the shell back to the patients list, and nothing
        // below runs.
        if (found == null)
        {
            ShellPage.Current?.Open(typeof(PatientsPage));
            return;
        }

        @record = found;
        patient = found.Patient;
        callsTaken = takesCalls;
        counterInUse = counter;
        stockpileInUse = stockpile;

        NameText.Text = patient.FullName;
        RecordSearchBox.PlaceholderText = "Search " + FirstNameOf(patient) + "'s record…";
        AutomationProperties.SetName(RecordSearchBox, "Search " + FirstNameOf(patient) + "'s record");
        AvatarHost.Content = Glance.Avatar(patient.FullName, 56);

        // Missing pieces become empty strings, which the join drops: "P-12", "34 years", "Female"
        // and "" give "P-12 · 34 years · Female".
        string[] parts =
        [
            patient.PatientNumber == "" ? "Number given on sync" : patient.PatientNumber,
            Display.AgeWords(patient, found.Today),
            patient.Gender,
            History.BloodGroupLabel(patient.BloodGroup) is { Length: > 0 } bloodGroup ? "Blood group " + bloodGroup : "",
        ];
        DetailText.Text = string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

        // The bar shows whatever problem the patient carries, with a hint that editing sends it
        // again.
        ProblemBar.IsOpen = patient.Problem != null;
        ProblemBar.Message = patient.Problem == null ? "" : patient.Problem + " Correct the details with Edit, and it will be sent again.";
        UnknownAllergyBar.IsOpen = patient.AllergicToUnknownDrugs;

        ShowAlertChips();
        ShowTiles(found);
        Render(false);
        // FitCard is queued at low priority so it runs after the current work on the UI thread.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, FitCard);

        // True if the patient or any visit, allergy or note is still waiting to be sent; the
        // summary panel gets this alongside the server id.
        bool unsent = patient.Pending
            || found.Visits.Any(visit => visit.Pending)
            || found.Allergies.Any(allergy => allergy.Pending)
            || found.Notes.Any(note => note.Pending);
        // Started without awaiting so the summary panel loads alongside it.
        LoadServerAsync();
        await summaryPanel.ShowAsync(patient.ServerId, unsent);
    }
}
