using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    // The dengue chase, for the asking: put into this pencilled visit once the patient turns out to have been where dengue is.
    private bool dengueReady;
    private DengueWatch? visitDengue;
    private string? dengueShown;
    private DateOnly? dengueChosen;
    private CalendarDatePicker? dengueOnset;
    private TextBlock? dengueDay;
    private Button? dengueStart;
    private TextBlock? dengueProblem;
    private bool dengueSetting;

    // The presenting complaint — a short, tappable list.
    private bool complaintEdited;          // the doctor has changed the list themselves
    private TextBox? heightBox, weightBox, pulseBox, bpBox, generalNotes, cvsNotes, respNotes, abdomenNotes, otherBox;
    private TextBlock? bmiText;
    private Choice heart, rhythm, bloodPressure;
    private Picks lungs, abdomen;

    // Tests you can look up and add yourself, the same list the app saves with the visit.
    private int labGroup;
    private CalendarDatePicker? labDate;
    private WrapPanel? labGroupsHost;
    private StackPanel? labOpenPanel, labFields, labEntryList;
    private TextBlock? labTitle, labHint, labError;
    private Button? labToggle, labAdd;
    private AutoSuggestBox? labFinder;
    private string? labFocus;

    // The diagnosis — isolated from the rest so the differential work has a clean place to grow.
    // The panel itself is `DifferentialPanel`; nothing diagnosis-specific lives on this page
    // except where each result lands.
    private Choice diagnosisStatus;
    private DifferentialPanel differential;
    private bool allDiagnosisPicks;
    private const int QuickPicksShown = 4;

    // A lab test is on the record the moment it is looked up and added, not at Save the visit.
    private bool savingLabs;

    // What saving just put away, in case it was put away by mistake or the form needs redoing.
    // Kept for the evening, and quietly cleared once no one has reached for it.
    private List<(MedicineRow Row, MedicineValues Values)>? repeated;
    private (MedicineRow Row, MedicineValues Values)? replaced;
    private DispatcherTimer? replacedTimer;

    // The tag over the photo, which opens the same allergies sheet the record does.
    private Button? allergyTag;

    // The patient's record as read from the server, with what went wrong reading it.
    private ServerVisitRecord serverRecord;
    private string recordProblem;

    // What the "other complaints" alert is showing of them — +2 today, or the lot.
    private bool alertsExpanded;

    // The would-they-keep question, on the overview: open until answered or set aside.
    private bool statusQuestionPutAway;
    private string statusAnswered;
    private bool statusSaving;

    // True for the whole of the red Back hand-off, so a second tap can't race a second App.ReturnFromVisitAsync.
    private bool recordClosing;

    // Earlier scans and tests done elsewhere — on the server, by the next read of the record, with the original and the wording it produced.
    private StackPanel scanHost, reportsBlock, reportsList;
    private TextBlock reportsMessage;
    private ReportScanner scanner;                       // opening the file to read again
    private (int ReportId, ReportDraft Draft)? editingReport;  // the row the in-card editor is open for

    // What was pencilled when results were read into the record — from the server, so it reads as saved on any machine.
    private bool patientReportsRead;

    // Tests requested at the last visit and not yet done — read from the visit and its reassessment,
    // the same lists a report's results are found in.
    private AutoSuggestBox requestFinder;
    private WrapPanel requestQuick, requestChosen, requestDue;
    private TextBlock requestNone;

    // The drug-safety check — a proposal, advisory and named, at the bottom of the right column.
    private JsonObject checkResult;
    private CancellationTokenSource pendingCheck;
    private int checkRun;
    private bool reading;
    private int? focusedRow;                 // for the side column to look up and change
    private DispatcherTimer doseCheckTimer;  // the first settling read between keystrokes
    private string shownFindings;            // what the findings block is built for, so it is not rebuilt needlessly
    private const double TwoColumnWidth = 1200;
    private const string UsualSlot = "usual-medicine"; // one usual set at a time (F-195)
    private string? usualFor;                          // the diagnosis the one up for confirmation answers to
    private bool usualKeyHooked;                       // so the candidate scores set up once, others don't stack handlers

    private Patient? patient;
    private DateOnly today;
    private bool stockpile;              // this clinic keeps a store, and names what it puts on the record

    // Finishing lets go only once, so a second Save tap can't queue a second save behind the first.
    private bool finished;
    // The visit being rewritten, when its row is opened to be redone rather than entered anew.
    private Visit? editing;

    // The captions the view binds to.
    private VisitStrings Strings { get; } = new();
    private sealed class VisitStrings
    {
        public string ConsultationToday => "Consultation today";
    }

}
