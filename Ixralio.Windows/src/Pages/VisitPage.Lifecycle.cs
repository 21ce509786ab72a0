/*
 * Sets up the visit form when the page is opened, saves unfinished work as a draft when it is
 * left, and manages the patient's usual regimens. OnNavigatedTo loads the patient, the saved
 * visit, allergies, settings, stock and earlier visits in a single data call. If the patient or
 * the requested visit cannot be found, it opens another page instead. It then fills the form from
 * a draft, from the saved visit, or with one blank medicine row, and sets `ready`. After that it
 * loads medicine and condition lists in the background. Drafts live in a shared dictionary under
 * DraftKey: they are removed when restored and written again in OnNavigatedFrom. Regimen checks
 * are debounced and cancelled through `usualCheckCancel`. The fields at the end hold the page
 * state used across the partial class.
 */
using Ixralio.Core.Data;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Windows.Globalization.NumberFormatting;
using Windows.UI;
using WinColor = Windows.UI.Color;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Records a new visit for a patient, or changes one already saved.
/// </summary>
public sealed partial class VisitPage
{
    /// <summary>
    /// Checks every distinct usual-regimen medicine name (compared case-insensitively) against the
    /// rows now entered, then calls ShowUsual after a result or a failure. A cancelled run returns
    /// without calling it.
    /// </summary>
    async void ScheduleUsualCheck()
    {
        var names = usualSets.SelectMany(set => set.Medicines.Select(entry => entry.Medicine.Medication)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (names.Count == 0) return;
        var rows = CheckedRows();
        // The key joins the names and the current check key, so ["A","B"] with CheckKey "x" gives
        // "A|B#x".
        var key = string.Join("|", names) + "#" + CheckKey();
        // A key that was already checked is skipped. After a failure (`usualCheckKey` is
        // "unchecked" and `usualChecks` is null), the same key is not retried until the names or
        // rows change.
        if (key == usualCheckKey || (usualCheckKey == "unchecked" && usualChecks == null && key == usualLastKey)) return;
        usualCheckKey = key;
        usualLastKey = key;
        // Cancelling the previous source stops an older pending check, so only the newest call
        // reaches the service.
        usualCheckCancel?.Cancel();
        var mine = usualCheckCancel = new CancellationTokenSource();
        try
        {
            // A 250 ms pause lets rapid edits collapse into one request. A newer call cancels this
            // delay, which is caught below as TaskCanceledException.
            await Task.Delay(250, mine.Token);
            var sync = AppServices.Current.Sync;
            // The first regimen name is added under UsualSlot so the service has a row to check
            // the alternatives for.
            var checkRows = rows.Select(row => (row.CheckId, row.Settled)).Append((UsualSlot, names[0])).ToList();
            var results = await SafetyService.AlternativesAsync(patientLocalId, checkRows, UsualSlot, names, sync.Api, !sync.WorkOffline, patient?.ServerId);
            // A newer call may have cancelled this one while the service call was running, so its
            // results are discarded.
            if (mine.IsCancellationRequested) return;
            if (results == null) { usualChecks = null; usualCheckKey = "unchecked"; }
            else usualChecks = results.GroupBy(result => UsualName(result.Name)).ToDictionary(group => group.Key, group => group.First());
        }
        catch (TaskCanceledException) { return; }
        catch (Exception exception) { App.Log(exception); usualChecks = null; usualCheckKey = "unchecked"; }
        ShowUsual();
    }

    /// <summary>
    /// Does nothing while the last added regimen can still be undone. Otherwise it adds the first
    /// regimen that has at least one addable medicine.
    /// </summary>
    void AddFirstUsual()
    {
        if (UsualCanUndo(out _)) return;
        var set = usualSets.FirstOrDefault(usual => UsualAddable(usual).Count > 0);
        if (set != null) AddUsual(set);
    }

    /// <summary>
    /// Adds the regimen's addable medicines as new rows. It records each row with its values at the
    /// time of adding in `usualAdded`, then refreshes numbering, notes, repeat, cards and the
    /// safety check.
    /// </summary>
    void AddUsual(UsualSet set)
    {
        var rows = UsualAddable(set);
        if (rows.Count == 0) return;
        // Blank rows give way to the regimen's medicines.
        foreach (var blank in medicines.Where(row => row.Name.Text.Trim() == "").ToList()) { medicines.Remove(blank); MedicineRows.Children.Remove(blank.View); }
        var added = new List<(MedicineRow Row, MedicineValues Values)>();
        foreach (var usual in rows)
        {
            var row = AddMedicine(animate: false);
            row.Fill(usual.Medication, usual.Dosage, usual.Route, usual.Frequency, usual.Duration, usual.Instructions);
            added.Add((row, row.Values));
        }
        usualAdded = (set.Key, added);
        NumberMedicines();
        ShowAllMedicineNotes();
        ShowRepeat();
        ShowDrugCards();
        ScheduleCheck();
        // For the child band the first added row's dose amount gets focus.
        if (usualBand == "child" && added.Count > 0) added[0].Row.Dose.Amount.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Removes the given rows from both the list and the view and clears `usualAdded`. At least one
    /// medicine row always remains afterwards.
    /// </summary>
    void UndoUsual(List<MedicineRow> rows)
    {
        foreach (var row in rows) { medicines.Remove(row); MedicineRows.Children.Remove(row.View); }
        usualAdded = null;
        if (medicines.Count == 0) AddMedicine(animate: false);
        NumberMedicines();
        ShowAllMedicineNotes();
        ShowRepeat();
        SyncCards();
        ScheduleCheck();
    }

    /// <summary>
    /// Deletes the regimen from the store and tells the shell something changed. It then clears
    /// `usualFor` and calls LoadUsual.
    /// </summary>
    async Task ForgetUsualAsync(UsualSet set)
    {
        await App.Data(store => store.ForgetUsual(set.Key, set.Band, set.Label));
        ShellPage.Current?.Changed();
        usualFor = null;
        LoadUsual();
    }

    public VisitPage()
    {
        InitializeComponent();
        // Charges show two decimals, at least one integer digit and no grouping, so 0.5 displays
        // as 0.50.
        ChargeBox.NumberFormatter = new DecimalFormatter { FractionDigits = 2, IntegerDigits = 1, IsGrouped = false };
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter is either an EditVisit, for changing a saved visit, or the patient's local
        // id as a string. Anything else leaves the id empty.
        var edit = e.Parameter as EditVisit;
        patientLocalId = edit?.PatientLocalId ?? e.Parameter as string ?? "";
        // All stored data the page needs is read in one App.Data call and returned as a tuple.
        var (found, saved, allergyList, day, currencyCode, stockpileOn, prepaid, stockItems, lastWithMedicines, lastSeen) = await App.Data(store =>
        {
            var settings = store.GetSettings();
            var savedVisit = edit == null ? null : store.GetVisit(edit.VisitLocalId);
            var visits = store.GetVisits(patientLocalId);
            // When editing, earlier visits are those after the saved one in the order GetVisits
            // returns. These feed the last visit with medicines and the last seen date.
            var earlier = savedVisit == null ? visits : visits.SkipWhile(visit => visit.LocalId != savedVisit.LocalId).Skip(1).ToList();
            // Stock this visit already took is added back, so an item with quantity 3 from which
            // this visit took 2 shows 5 while editing.
            var taken = savedVisit == null ? new Dictionary<string, int>() : store.StockTakenBy(savedVisit.LocalId);
            return (store.GetPatient(patientLocalId),
                savedVisit,
                store.GetAllergies(patientLocalId),
                store.Today,
                settings.CurrencyCode,
                settings.StockpileEnabled,
                savedVisit == null ? store.PrepaidForVisitToday(patientLocalId) : store.PrepaidForVisit(savedVisit.LocalId),
                settings.StockpileEnabled
                    ? store.GetStockItems().Select(item => taken.TryGetValue(item.LocalId, out var extra) ? item with { Quantity = item.Quantity + extra } : item).ToList()
                    : new List<StockItem>(),
                earlier.FirstOrDefault(visit => visit.Prescriptions.Count > 0),
                earlier.Select(visit => visit.VisitDate).DefaultIfEmpty("").Max());
        });
        patient = found;
        // An unknown patient sends the user to the patient list.
        if (patient == null)
        {
            ShellPage.Current?.Open(typeof(PatientsPage), null);
            return;
        }
        editing = saved;
        // An edit whose visit no longer exists sends the user to the patient's page.
        if (edit != null && editing == null)
        {
            ShellPage.Current?.Open(typeof(PatientPage), patientLocalId);
            return;
        }
        allergies = allergyList;
        currency = currencyCode;
        today = day;
        stockpile = stockpileOn;
        stock = stockItems;
        lastVisitWithMedicines = lastWithMedicines;
        lastSeenDate = lastSeen ?? "";
        PatientText.Text = patient.FullName;
        SavingText.Text = editing == null
            ? "Saving adds this visit to " + patient.FullName + "'s record."
            : "Saving changes this visit in " + patient.FullName + "'s record.";
        if (editing != null)
        {
            SaveText.Text = "Save changes";
            HintText.Text = "Check the changes, then save them to the record. Anything can still be changed.";
        }
        FeeCurrency.Text = currency;
        if (prepaid > 0)
        {
            FeeHint.Text = Display.Money(prepaid, currency) + " was already paid when this appointment was booked and is in Earnings. Enter only what is charged on top of that, or 0.";
            FeeHint.Foreground = Ui.Brush("#FFFFFF");
        }
        StockNote.Visibility = stockpile ? Visibility.Visible : Visibility.Collapsed;
        DatePicker.Date = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue));
        // MaxDate is set to today, so no future date can be picked.
        DatePicker.MaxDate = DatePicker.Date.Value;
        BuildExamination();
        BuildTests();
        BuildDiagnosis();
        Motion.Reflow(ScrollContent);
        ScrollContent.ChildrenTransitions = null;
        Motion.Reflow(AsideContent);
        ShowQuickComplaints();
        ShowMedicineTags();
        // Passing true makes these handlers run even for key presses that child controls have
        // already handled.
        MedicinesPanel.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(Medicines_KeyDown), true);
        TestsPanel.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(Tests_KeyDown), true);
        // The draft is taken out of the dictionary either way. It is restored for a new visit, or
        // when the edited visit's SyncVersion still matches the one captured. Otherwise a stored
        // visit is prefilled, and a new visit gets one blank row.
        if (Drafts.Remove(DraftKey, out var draft) && (editing == null || draft.EditedVersion == editing.SyncVersion)) Restore(draft);
        else if (editing != null) Prefill(editing);
        else AddMedicine(animate: false);
        // DatePicker_DateChanged and OnNavigatedFrom check `ready`. Before this point a cleared
        // date is not reset and no draft is captured.
        ready = true;
        ShowWriteLayout();
        ShowMedicineLayout();
        Render();
        // Item1 of the lists holds medicine names and Item2 holds condition names. They are merged
        // with stock and common names after the first render.
        var lists = await SafetyService.ListsAsync();
        medicineNames = stock.Select(item => item.Medication)
            .Concat(Ixralio.Windows.Services.VisitText.CommonMedications)
            .Concat(lists.Item1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no listed medicines, the set stays empty. Otherwise it holds the key of every
        // suggested name, including stock and common ones.
        listedMedicines = lists.Item1.Count == 0 ? new HashSet<string>() : medicineNames.Select(Ixralio.Windows.Services.VisitText.Key).ToHashSet();
        listedConditions = lists.Item2;
        diagnosisSuggestions = Ixralio.Windows.Services.VisitText.CommonDiagnoses
            .Concat(Ixralio.Windows.Services.VisitText.CommonConditions)
            .Concat(lists.Item2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        ShowAllMedicineNotes();
        // Restored or prefilled medicine rows are checked at once.
        if (CheckedRows().Count > 0) ScheduleCheck(true);
        LoadCareDueAsync();
        LoadDengueAsync();
        await LoadRecordAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Pending work is stopped before leaving. A draft is kept only after loading finished,
        // when the visit was not completed, and when something was entered or the user moved past
        // step 1.
        pendingCheck?.Cancel();
        replacedTimer?.Stop();
        if (ready && !finished && patient != null && (HasEnteredData || step > 1))
            Drafts[DraftKey] = Capture();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Edited visits are keyed "visit:" plus the visit id, and new visits by the patient id, so
    /// each patient has at most one new-visit draft.
    /// </summary>
    string DraftKey => editing != null ? "visit:" + editing.LocalId : patientLocalId;

    public static void ForgetDrafts() => Drafts.Clear();

    /// <summary>
    /// Lists are copied with ToList so later edits on the page do not change the draft. The edited
    /// visit's SyncVersion is stored so Restore can tell whether the visit changed since.
    /// </summary>
    Draft Capture() => new(step, part, reviewed, VisitDate, ComplaintBox.Text, complaintEdited, complaints.ToList(), Examination(), testResults, labEntries.ToList(),
        DiagnosisBox.Text, diagnosisStatus.Value, NotesBox.Text, ChargeBox.Value,
        medicines.Select(row => new MedicineDraft(row.Name.Text, row.Dose.Text, row.RouteValue, row.Frequency.Text, row.Duration.Text, row.Advice.Text, row.Kept)).ToList(),
        editing?.SyncVersion)
    {
        Requested = requestedTests.ToList()
    };

    void Restore(Draft draft)
    {
        step = draft.Step;
        part = draft.Part;
        reviewed = draft.Reviewed;
        // A date is applied only if it parses as yyyy-MM-dd and is not after today. Otherwise the
        // picker keeps today.
        if (DateOnly.TryParseExact(draft.VisitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date <= today)
            DatePicker.Date = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue));
        complaints.AddRange(draft.Complaints);
        // `writtenComplaint` holds the draft's complaint text only when the user had not edited it
        // by hand.
        writtenComplaint = draft.ComplaintEdited ? "" : draft.Complaint;
        ComplaintBox.Text = draft.Complaint;
        complaintEdited = draft.ComplaintEdited;
        ShowComplaints();
        SetExamination(draft.Exam);
        testResults = draft.Tests;
        labEntries.AddRange(draft.LabEntries);
        ShowLabEntries(null);
        SetRequestedTests(draft.Requested);
        DiagnosisBox.Text = draft.Diagnosis;
        diagnosisStatus.Set(draft.DiagnosisStatus);
        NotesBox.Text = draft.Notes;
        ChargeBox.Value = draft.Charge;
        foreach (var medicine in draft.Medicines)
        {
            var row = AddMedicine(animate: false);
            row.Fill(medicine.Name, medicine.Dose, medicine.Route, medicine.Frequency, medicine.Duration, medicine.Advice);
            row.Kept = medicine.Kept;
        }
        // A draft with no medicines still leaves one blank row.
        if (medicines.Count == 0) AddMedicine(animate: false);
        ShowAllMedicineNotes();
        ShowDrugCards();
    }

    void Prefill(Visit visit)
    {
        // A saved visit opens at step 4 and is already marked reviewed.
        step = 4;
        reviewed = true;
        if (DateOnly.TryParseExact(visit.VisitDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date <= today)
            DatePicker.Date = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue));
        writtenComplaint = "";
        ComplaintBox.Text = visit.Reason;
        // The stored reason is treated as hand-edited text, so `writtenComplaint` is left empty.
        complaintEdited = true;
        ShowComplaints();
        SetExamination(Clinical.ParseExamination(visit.Investigation));
        testResults = visit.InvestigationFindings ?? "";
        SetRequestedTests(visit.TestsRequested);
        DiagnosisBox.Text = visit.Diagnosis ?? "";
        diagnosisStatus.Set(visit.DiagnosisStatus ?? "");
        NotesBox.Text = visit.Notes ?? "";
        // Charges are stored in cents, so 1250 shows as 12.50.
        ChargeBox.Value = visit.ChargeCents / 100d;
        foreach (var prescription in visit.Prescriptions)
        {
            var row = AddMedicine(animate: false);
            row.Fill(prescription.Medication, prescription.Dosage, prescription.Route, prescription.Frequency, prescription.Duration ?? "", prescription.Instructions ?? "");
            // `Kept` pairs the prescribed quantity with the row's values as filled from the
            // record.
            row.Kept = (prescription.Quantity, row.Values);
        }
        if (medicines.Count == 0) AddMedicine(animate: false);
        ShowAllMedicineNotes();
        ShowDrugCards();
    }

    /// <summary>
    /// Uses the picked date, or today when none is set, formatted as yyyy-MM-dd in the invariant
    /// culture.
    /// </summary>
    string VisitDate =>
        DateOnly.FromDateTime((DatePicker.Date ?? new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue))).Date)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Notes and charge do not count, so a visit with only a note or a fee is not saved as a draft
    /// at step 1.
    /// </summary>
    bool HasEnteredData =>
        complaints.Count > 0
        || ComplaintBox.Text.Trim() != ""
        || Clinical.Examination(Examination()) != ""
        || testResults.Trim() != ""
        || requestedTests.Count > 0
        || DiagnosisBox.Text.Trim() != ""
        || NamedRows().Count > 0;

    void DatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        // Once the page is ready, clearing the date puts today back.
        if (args.NewDate == null && ready)
            sender.Date = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue));
    }

    readonly List<Ixralio.Windows.Services.ComplaintItem> complaints = new();
    string writtenComplaint = "";

    readonly List<ComboBox> signs = new();
    readonly List<Border> recordedPills = new();

    string testResults = "";
    bool labOpen = true;
    readonly Dictionary<string, (string Value, string Unit)> labDrafts = new();
    readonly List<LabEntry> labEntries = new();
    /// <summary>
    /// Starts with one empty custom lab entry.
    /// </summary>
    readonly List<CustomLab> customLabs = new() { new() };

    List<string> diagnosisSuggestions = new();
    List<string> listedConditions = new();
    readonly HashSet<int> labAddedHere = new();

    readonly List<MedicineRow> medicines = new();
    List<string> medicineNames = new();
    HashSet<string> listedMedicines = new();
    int nextMedicineId = 1;
    bool allergyOpen;
    bool wideMedicines = true;

    Visit? lastVisitWithMedicines; // the most recent earlier visit that has prescriptions, if any
    List<ClinicalNote> recordNotes = new();
    List<Visit> recordVisits = new();

    bool sentOpen = true;
    readonly HashSet<string> seenChips = new();
    List<Ixralio.Core.Sync.PatientReport> reports = new();
    string lastSeenDate = "";
    readonly HashSet<int> readingReports = new();
    List<RequestedTest> requestedTests = new();
    List<(string Key, string Label, bool Overdue)> careDueTests = new();

    /// <summary>
    /// Starts as "idle" with no error and an empty checked key.
    /// </summary>
    string checkStatus = "idle";
    string checkError = "";
    string checkedKey = "";
    List<(string Name, string Strength)> checkedMedications = new();
    bool lastCheckComplete = true;
    Dictionary<string, List<AlternativeResult>> alternativeResults = new();
    Dictionary<string, string> replaceChoice = new();

    readonly HashSet<string> openIslands = new();
    readonly HashSet<string> openDots = new();
    bool animatesFlyOpen;

    List<UsualSet> usualSets = new();
    string usualBand = "adult";
    bool usualAllSeen;
    bool usualAllSent;
    CancellationTokenSource? usualCheckCancel;
    /// <summary>
    /// "unchecked" marks a failed regimen check. ScheduleUsualCheck then skips retrying until its
    /// key changes.
    /// </summary>
    string usualCheckKey = "";
    string usualState = "";
    string usualError = "";
    Dictionary<string, AlternativeResult>? usualChecks;
    (string Key, List<(MedicineRow Row, MedicineValues Values)> Entries)? usualAdded; // the last regimen added here
    /// <summary>
    /// The last key ScheduleUsualCheck started with, used with "unchecked" to hold back retries
    /// after a failure.
    /// </summary>
    string usualLastKey = "";

    string patientLocalId = "";
    List<Allergy> allergies = new();
    string currency = "";
    List<StockItem> stock = new();

    /// <summary>
    /// Starts at step 1 on the complaint part. Prefill sets step 4, and the segment arrays each
    /// hold four entries.
    /// </summary>
    int step = 1;
    string part = "complaint";
    string shownPanel = "";
    bool ready;
    bool reviewed;
    Border[] segmentFills = new Border[4];
    bool[] segmentFilled = new bool[4];
    bool testsMotion;
}
