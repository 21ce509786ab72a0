using System.Text.Json.Nodes;
using Ixralio.Core.Clinical;
using Ixralio.Core.Clinical.Logic;
using Ixralio.Core.Data;
using Ixralio.Core.Money;
using Ixralio.Core.Safety;
using Ixralio.Core.Sync;
using Ixralio.Windows.Icons;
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
    private readonly List<ComplaintItem> complaints = new();
    private bool complaintEdited;          // the doctor has changed the list themselves
    private string? writtenComplaint;      // the sheet's own wording of the complaint
    private TextBox? heightBox, weightBox, pulseBox, bpBox, generalNotes, cvsNotes, respNotes, abdomenNotes, otherBox;
    private TextBlock? bmiText;
    private readonly List<ComboBox> signs = new();        // every guided dropdown, standard or custom
    private Choice heart, rhythm, bloodPressure;
    private Picks lungs, abdomen;

    // The previously recorded visits — on their own panel, floated right of the whole page above the tests.
    private readonly List<Border> recordedPills = new();
    private string? testResults; // the recorded visits' tests

    // Tests you can look up and add yourself, the same list the app saves with the visit.
    private readonly List<LabEntry> labEntries = new();
    private int labGroup;
    private bool labOpen;
    private readonly Dictionary<string, (string Value, string Reference)> labDrafts = new();
    private readonly List<CustomLab> customLabs = new(); // the doctor's own analytes, saved for everyone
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
    private List<string>? diagnosisSuggestions;     // the doctor's own diagnosis list, when the clinic's catalogue is empty
    private List<string>? listedConditions;         // who this patient is, by their listed conditions — a session; they don't change as you write
    private const int QuickPicksShown = 4;

    // A lab test is on the record the moment it is looked up and added, not at Save the visit.
    private bool savingLabs;
    private readonly HashSet<int> labAddedHere = new();

    // The medicine sheet — worked out as the doctor lists them, the same way the prompt is.
    private readonly List<MedicineRow> medicines = new();     // more than one medicine a visit carries
    private List<string>? medicineNames;                      // the drug list, in a session of its own
    private HashSet<string>? listedMedicines;                 // who this patient is, by the medicines on their record
    private int nextMedicineId;
    private bool wideMedicines;
    private Visit? lastVisitWithMedicines;                    // found on the server when everything they had here has been replaced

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
    private List<ClinicalNote> recordNotes;
    private List<Visit> recordVisits;

    // What the "other complaints" alert is showing of them — +2 today, or the lot.
    private bool alertsExpanded;

    // What was sent off with the visit as far as it goes in photos: one entry per photo, read the moment it lands.
    private bool sentOpen;
    private readonly HashSet<string> seenChips = new();

    // The would-they-keep question, on the overview: open until answered or set aside.
    private bool statusQuestionPutAway;
    private string statusAnswered;
    private bool statusSaving;

    // True for the whole of the red Back hand-off, so a second tap can't race a second App.ReturnFromVisitAsync.
    private bool recordClosing;

    // Earlier scans and tests done elsewhere — on the server, by the next read of the record, with the original and the wording it produced.
    private List<PatientReport> reports;
    private StackPanel scanHost, reportsBlock, reportsList;
    private TextBlock reportsMessage;
    private ReportScanner scanner;                       // opening the file to read again
    private (int Id, ReportDraft Value)? editingReport;  // the row the in-card editor is open for

    // What was pencilled when results were read into the record — from the server, so it reads as saved on any machine.
    private string lastSeenDate;
    private bool patientReportsRead;
    private readonly HashSet<int> readingReports = new();     // reports still being read
    private readonly List<RequestedTest> requestedTests = new(); // the tests requested at this visit

    // Tests requested at the last visit and not yet done — read from the visit and its reassessment,
    // the same lists a report's results are found in.
    private AutoSuggestBox requestFinder;
    private WrapPanel requestQuick, requestChosen, requestDue;
    private TextBlock requestNone;
    private List<(string Date, string Name, bool Done)> careDueTests;

    // The drug-safety check — a proposal, advisory and named, at the bottom of the right column.
    private string checkStatus, checkError, checkedKey;
    private JsonObject checkResult;
    private List<(string Name, string Strength)> checkedMedications;
    private bool lastCheckComplete;          // whether the call that produced the result is known to be whole — #R65
    private CancellationTokenSource pendingCheck;
    private int checkRun;
    private readonly Dictionary<string, List<AlternativeResult>> alternativeResults = new();
    private readonly Dictionary<string, string> replaceChoice = new();
    private readonly HashSet<string> openIslands = new();
    private bool reading;
    private int? focusedRow;                 // for the side column to look up and change
    private DispatcherTimer doseCheckTimer;  // the first settling read between keystrokes
    private string shownFindings;            // what the findings block is built for, so it is not rebuilt needlessly
    private readonly HashSet<string> openDots = new();
    private const double TwoColumnWidth = 1200;
    private const string UsualSlot = "usual-medicine"; // one usual set at a time (F-195)
    private List<UsualSet> usualSets;                  // fetched with the rest, once
    private string usualBand;                          // by whom, or null for a standing set
    private string usualFor;                           // the diagnosis the one up for confirmation answers to
    private Dictionary<string, AlternativeResult> usualChecks; // each row's check, so the card can say what isn't in the system
    private string usualCheckKey;                      // for which prescription used rows are checked
    private CancellationTokenSource usualCheckCancel;  // the check in flight, cancelled when the rows change
    private (string Name, List<(MedicineRow Row, MedicineValues Values)> Added)? usualAdded; // the set last added and the rows it added
    private string usualState;                         // what the section is showing right now: states | sets | none | error
    private string usualError;                         // the message a load failure puts in the card
    private bool usualKeyHooked;                       // so the candidate scores set up once, others don't stack handlers
    private string usualLastKey;                       // the diagnoses those candidates were read under

    /// <summary>The local id of the patient being seen.</summary>
    private string patientLocalId = "";
    private Patient? patient;
    private List<Allergy> allergies = new();
    private string currency = "TZS";
    private DateOnly today;
    private bool stockpile;              // this clinic keeps a store, and names what it puts on the record
    private List<StockItem> stock;       // what is in it, by what it is called

    // Finishing lets go only once, so a second Save tap can't queue a second save behind the first.
    private bool finished;
    // True while a saved visit's reference data is loaded, so nothing asks for it twice.
    private bool ready;
    private int step;
    // Which of the four sections shows now. "" is the first — read or written, it is the same panel.
    private string part = "";
    // Once past the confirmation, the presenting complaint is settled for this sitting; the button below the
    // ruled line is the advance, and `back` (⌘←) walks the wizard in reverse over the right pill row.
    private bool reviewed;
    // The visit being rewritten, when its row is opened to be redone rather than entered anew.
    private Visit? editing;

    private string shownPanel;
    private readonly Border[] segmentFills;
    private readonly bool[] segmentFilled;

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer Scroller;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid RecordOverlay;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border RecordSheet;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer RecordScroller;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel RecordBody;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel RecordNav;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock RecordName;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock RecordFacts;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button CancelLeft;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock SavingText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button CancelRight;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button BackButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button SkipButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button NextButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button SaveButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock SaveText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock NextText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ScrollContent;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.InfoBar ErrorBar;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ComplaintPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ExamPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel TestsPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel DiagnosisPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicinesPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ReviewPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ReviewCards;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid ReviewFoot;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border NotesCard;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border FeeCard;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock FeeHint;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.NumberBox ChargeBox;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock FeeCurrency;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBox NotesBox;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ContentControl UsualHost;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid MedicineGrid;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MedicineLeft;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MedicineRight;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicineColumn;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border InfoAside;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Media.TranslateTransform AsideShift;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer AsideScroller;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel AsideContent;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock AsideHint;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border ReplacedNote;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel SafetyPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel DrugCards;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock ReplacedText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock AsideTitle;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button ExpandButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.LucideIcon ExpandIcon;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock ExpandText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Media.TranslateTransform ColumnShift;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicineIndex;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicineEditor;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock StockNote;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border AddMedicineHint;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicineRows;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel MedicineIndexItems;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel MedicineTags;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ContentControl RepeatHost;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.ContentControl DifferentialHost;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid DiagnosisWrite;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border DiagnosisQuickArea;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel DiagnosisQuick;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox DiagnosisSearch;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button DiagnosisAdd;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBox DiagnosisBox;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel DiagnosisChips;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel StatusHost;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid ContextReportsRow;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel ContextReports;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel ContextFindings;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock ContextComplaint;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ExamGroups;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border SentCard;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border DengueStrip;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border MoreDetailsCard;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel ComplaintDetails;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Grid ComplaintWrite;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border ComplaintQuickArea;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel QuickAddPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox ComplaintSearch;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button ComplaintAdd;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBox ComplaintBox;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock ComplaintCount;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton ResetComplaint;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.CalendarDatePicker DatePicker;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Ixralio.Windows.Services.WrapPanel AlertsPanel;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border StatusQuestionCard;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.StackPanel PartTabs;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border HeadFoot;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button ComplaintTab;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button ExamTab;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button TestsTab;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border TestsDot;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border ExamDot;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border ComplaintDot;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border Seg1;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border Seg2;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border Seg3;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border Seg4;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Button RecordButton;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border DateChip;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock DateChipText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock PatientText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.Border RecordNewBadge;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock RecordNewText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock StepLine;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock TitleText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Controls.TextBlock HintText;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Documents.Run StepRun;
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
    private global::Microsoft.UI.Xaml.Documents.Run StepNameRun;
}
