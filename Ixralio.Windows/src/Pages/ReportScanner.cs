/*
 * Runs the report-upload overlay. The user picks PDF or Word files, each file is checked, then
 * each is read in turn through RecordsApi.ScanAsync and shown as an editable review that
 * SaveReportAsync stores. All state lives in scanItems, where each item's Status moves from
 * waiting to reading to ready, and then to saved or skipped, or to failed. Each Redraw raises
 * Changed so the host can rebuild the view from View, and ScannerPanel chooses the picker, the
 * progress or the first ready review. scanRun counts the generations of reading: Close and each
 * new batch raise it, and any read that finishes under an older value is dropped.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.Storage;

namespace Ixralio.Windows.Pages;

// The "upload a report" overlay: the picker, the reading, the check-carefully form,
// and the condition chips.
// A test that was not picked up can be added from the full lab list.

internal sealed class ReportScanner
{
    /// <summary>
    /// Captions handed to AiKit.Thinking for the spinner shown while any file is waiting or being
    /// read.
    /// </summary>
    private static readonly string[] Stages =
        ["Opening the file…", "Reading the report…", "Picking out the test values…"];
    /// <summary>
    /// Looked up on each use through Records. When it returns null, reading fails with the
    /// connection message and saving returns without doing anything.
    /// </summary>
    private readonly Func<(RecordsApi Api, int Pid)?> connection;
    private readonly Func<string> patientName;
    private readonly Func<DateOnly> todayOf;
    /// <summary>
    /// The conditions offered as chips when a review has values marked high or low.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> listedConditions;
    /// <summary>
    /// In the code shown, this only changes the save button's wording, from "with N values" to "and
    /// fill N test results".
    /// </summary>
    private readonly bool fillsVisit;

    // The most reports that can be scanned in one go, and the largest file that is read.
    public const int MaxFiles = 8;
    public const int MaxBytes = 5 * 1024 * 1024;

    private bool scanning;
    private readonly List<ScanItem> scanItems = [];
    private int nextScanId = 1;
    private string? chooseError;
    private string? saveError;
    private bool savingReport;
    private int scanRun;             // raised when the overlay closes, so the reading stops
    private bool reviewShown;        // the review the user is looking at, while others keep reading

    public ReportScanner(Func<(RecordsApi Api, int Pid)?> connection, Func<string> patientName,
        Func<DateOnly> todayOf, Func<IReadOnlyList<string>> listedConditions, bool fillsVisit)
    {
        this.connection = connection;
        this.patientName = patientName;
        this.todayOf = todayOf;
        this.listedConditions = listedConditions;
        this.fillsVisit = fillsVisit;
    }
    /// <summary>
    /// Raised on every Redraw. The host is expected to rebuild the overlay by calling View again.
    /// </summary>
    public event Action? Changed;

    // A report has been saved to the patient's record, with the results it was saved
    // with and its date. The last argument is true while other reports are still open
    // in the scanner.
    public event Action<PatientReport, List<LabResult>, string, bool>? Saved;

    /// <summary>
    /// True from Start until Close, or until the last open report is saved. ChooseReportsAsync and
    /// the reading loop both check it, so that they stop once the overlay has gone.
    /// </summary>
    public bool Open => scanning;

    private (RecordsApi Api, int Pid)? Records => connection();
    private DateOnly Today => todayOf();
    /// <summary>
    /// One chosen file and its progress. Status is a plain string, so the literals compared
    /// throughout the class must match the set listed on the Status field.
    /// </summary>
    private sealed class ScanItem
    {
        public required int Id;
        public required string FileName;
        public required string Path;
        public long Size;
        public string Status = "waiting";   // waiting, reading, ready, saved, failed, skipped
        public ScanReview? Review;          // set once the report has been read
        public string? Error;
        public bool Blocked;                // reading stops, not just this file, when true
        public CreditsLeft? Credits;
    }


    // What came back from reading a report, and what was written in the form.
    private sealed class ScanReview
    {
        public string? AiNote;
        public List<string> CheckThese = [];
        public string ReportPatientName = "";
        public string Title = "";
        public DateOnly ReportDate;
        public bool ShowAll;
        public Dictionary<string, ReviewEntry> Entries = [];
        public List<string> Conditions = [];
        public string Note = "";
        /// <summary>
        /// Rebuilt on each access from every entry, including the empty ones that ReviewForm adds
        /// for catalogue rows, and then passed through LabCatalogue.Clean. Entries whose keys are
        /// in no catalogue group are never drawn, but they are still part of this list.
        /// </summary>
        public List<LabResult> Results =>
            LabCatalogue.Clean(Entries.Select(entry => new LabResult(entry.Key, entry.Value.Value, entry.Value.Unit, entry.Value.Flag, entry.Value.Range)));
    }

    private sealed class ReviewEntry
    {
        public string Value = "";
        public string Unit = "";
        public string Flag = "";
        public string Range = "";
    }

    /// <summary>
    /// Clears any earlier batch and both error messages before the picker is drawn. Unlike Close,
    /// it does not raise scanRun.
    /// </summary>
    public void Start()
    {
        scanItems.Clear();
        chooseError = saveError = null;
        scanning = true;
        Redraw();
    }

    /// <summary>
    /// Raising scanRun first makes any read still in flight drop its result when it returns,
    /// because ReadReportAsync and the loop in ReadChosenAsync compare their run with this counter.
    /// </summary>
    public void Close()
    {
        scanRun++;
        scanning = false;
        scanItems.Clear();
        Redraw();
    }

    /// <summary>
    /// With ai set, the picker's hint also states the cost of each report.
    /// </summary>
    public UIElement View(bool ai) => ScannerPanel(ai);

    private void Redraw() => Changed?.Invoke();

    /// <summary>
    /// Opens the system picker and hands the chosen files to ReadChosenAsync.
    /// </summary>
    private async Task ChooseReportsAsync()
    {
        var picker = new global::Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            ViewMode = global::Windows.Storage.Pickers.PickerViewMode.List,
        };
        picker.FileTypeFilter.Add(".pdf");
        picker.FileTypeFilter.Add(".docx");
        picker.FileTypeFilter.Add(".doc");
        // A WinUI desktop app must tie the picker to its window handle before showing it. Without
        // a window, the picker is shown without that step.
        if (((App)Application.Current).Window is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));

        var chosen = await picker.PickMultipleFilesAsync();
        // The overlay may have been closed while the picker was open. In that case the files are
        // ignored.
        if (chosen is null || chosen.Count == 0 || !scanning) return;
        await ReadChosenAsync(chosen);
    }

    /// <summary>
    /// Checks the batch, records each file as waiting or failed, then reads the waiting files one
    /// after another. Each read is awaited in turn, so only one file is ever being read at a time.
    /// </summary>
    private async Task ReadChosenAsync(IReadOnlyList<StorageFile> files)
    {
        chooseError = saveError = null;
        // If too many files are chosen, the whole batch is refused and the current items are left
        // as they are.
        if (files.Count > MaxFiles)
        {
            chooseError = $"Choose up to {MaxFiles} reports at a time. You can add the rest afterwards.";
            Redraw();
            return;
        }

        // A newly chosen batch discards results that were reviewed but not saved.
        scanItems.Clear();
        // Each file is checked by extension first and by size second. For example, a 6 MB PDF
        // fails with "This file is 6.0 MB; the limit is 5.0 MB.", while an oversized .doc is
        // reported only as an old Word file.
        foreach (var file in files)
        {
            var size = new FileInfo(file.Path).Length;
            var item = new ScanItem { Id = nextScanId++, FileName = file.Name, Path = file.Path, Size = size };
            var extension = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
            // The extension is compared in lower case, so ".PDF" is accepted too.
            item.Status = extension is ".pdf" or ".docx"
                ? "waiting"
                : "failed";
            if (item.Status == "failed")
                item.Error = extension == ".doc"
                    ? "This is an older Word file (.doc). Save it as .docx or PDF and choose it again."
                    : "Choose a PDF or Word (.docx) file.";
            else if (size > MaxBytes)
            {
                item.Status = "failed";
                item.Error = $"This file is {FileSize(size)}; the limit is {FileSize(MaxBytes)}.";
            }
            scanItems.Add(item);
        }
        Redraw();

        // This batch's generation. A later batch or a Close changes scanRun, and the loop then
        // stops before it starts another read.
        var run = ++scanRun;
        // The loop runs over a copy because Close and a new batch clear scanItems while a read is
        // being awaited.
        foreach (var item in scanItems.ToList())
        {
            // Checked before each file, so closing the overlay stops any further uploads, not only
            // the display of results.
            if (run != scanRun || !scanning) return;
            if (item.Status != "waiting") continue;
            await ReadReportAsync(item, run);
        }
    }

    /// <summary>
    /// Uploads one file and turns the answer into a ScanReview. The run check after each await
    /// drops the outcome if the overlay was closed or a new batch began in the meantime. Other
    /// exception types propagate to the caller.
    /// </summary>
    private async Task ReadReportAsync(ScanItem item, int run)
    {
        // No connection counts as a read failure, with the same wording as an offline error.
        if (Records is not var (api, pid)) { item.Status = "failed"; item.Error = "The file could not be read. Check the connection and try again."; RedrawQuietly(); return; }
        item.Status = "reading";
        RedrawQuietly();
        try
        {
            var bytes = await File.ReadAllBytesAsync(item.Path);
            // CancellationToken.None means the upload is never cancelled. A stale result is simply
            // ignored by the run check.
            var scan = await api.ScanAsync(pid, item.FileName, bytes, CancellationToken.None);
            if (run != scanRun) return;
            // The credits reported back are passed to AiService and kept on the item, so the
            // review can show AiService.Notice for them.
            AiService.Used(scan.Credits);
            item.Credits = scan.Credits;
            item.Review = ToReview(item, scan);
            item.Status = "ready";
        }
        catch (RecordsProblem problem)
        {
            if (run != scanRun) return;
            item.Status = "failed";
            item.Error = problem.Offline ? "The file could not be read. Check the connection and try again." : problem.Message;
            item.Blocked = problem.Blocked;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotLinkedException)
        {
            if (run != scanRun) return;
            item.Status = "failed";
            item.Error = error is NotLinkedException ? "This PC is no longer linked to Ixralio." : "The file could not be opened.";
        }
        // Redraws after a failure as well, so the failed list grows while other files are still
        // being read.
        RedrawQuietly();
    }

    // Redraw as results come back, but never take a review away that the user is writing in.
    private void RedrawQuietly()
    {
        // Trace: when the first report is ready, readyCount is 1 and reviewShown is false, so the
        // view is redrawn and reviewShown becomes true. When a second report is ready, readyCount
        // is 2 and nothing is redrawn. The form being edited is therefore never rebuilt under the
        // user.
        var readyCount = scanItems.Count(item => item.Status == "ready");
        // Failures and progress updates that arrive while a review is on screen are held back
        // until the next full Redraw.
        if (readyCount >= 2 || (readyCount == 1 && reviewShown)) return;
        Redraw();
        // This records whether the redraw just made put a review on screen.
        reviewShown = readyCount == 1;
    }

    /// <summary>
    /// Fills the form from the extraction. A missing extraction leaves the defaults, with the title
    /// taken from the file name, the date set to today and the full catalogue shown.
    /// </summary>
    private ScanReview ToReview(ScanItem item, ReportScan read)
    {
        var extraction = read.Extraction;
        // The service's own AiNote comes first. Otherwise there is no note when the extraction is
        // missing or found results, a "none found" note for a lab report with no results, and a
        // "not a lab report" note in every other case. The report date is used only if it parses
        // as yyyy-MM-dd and is not after today; otherwise it is today.
        var review = new ScanReview
        {
            AiNote = read.AiNote ?? (extraction is null || extraction.IsLabReport && extraction.Results.Count > 0
                ? null
                : extraction.IsLabReport
                    ? "None of the usual tests were found in this report. Enter any values by hand."
                    : "This does not look like a lab report, so nothing was filled in. Check the file, or enter any values by hand."),
            CheckThese = extraction?.CheckThese.ToList() ?? [],
            ReportPatientName = extraction?.PatientName ?? "",
            Title = extraction?.Title is { Length: > 0 } title ? title : System.IO.Path.GetFileNameWithoutExtension(item.FileName),
            ReportDate = extraction is not null && DateOnly.TryParseExact(extraction.ReportDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var reportDate) && reportDate <= Today ? reportDate : Today,
            Conditions = extraction?.Conditions.ToList() ?? [],
            ShowAll = extraction is null || extraction.Results.Count == 0,
        };
        // Cut to 120 characters to match the title box's MaxLength.
        if (review.Title.Length > 120) review.Title = review.Title[..120];
        // A later result with the same key replaces an earlier one.
        foreach (var result in extraction?.Results ?? [])
            review.Entries[result.Key] = new() { Value = result.Value, Unit = result.Unit, Flag = result.Flag, Range = result.Range };
        return review;
    }

    /// <summary>
    /// Sends the reviewed report, marks the item saved and tells the host through Saved. The
    /// savingReport flag makes a second click during the save return at once.
    /// </summary>
    private async Task SaveScannedAsync(ScanItem item, ScanReview review)
    {
        // With no connection, the click does nothing and shows no error.
        if (Records is not var (api, pid) || savingReport) return;
        savingReport = true;
        saveError = null;
        var results = review.Results;
        var date = review.ReportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        try
        {
            // The title is trimmed here but not in the form. The date is sent as the same
            // invariant yyyy-MM-dd string that Saved receives.
            var saved = await api.SaveReportAsync(pid, new(item.FileName, review.Title.Trim(), date, results, review.Conditions, review.Note), CancellationToken.None);
            item.Status = "saved";
            // Failed items count as remaining, so the overlay stays open to list them. Skipped and
            // saved items do not count.
            var remaining = scanItems.Any(candidate => candidate.Status is "waiting" or "reading" or "ready" or "failed");
            if (!remaining) scanning = false;
            // The remaining flag is also the reason scanning was set to false above.
            Saved?.Invoke(saved, results, date, remaining);
        }
        catch (RecordsProblem problem)
        {
            saveError = problem.Message;
        }
        catch (NotLinkedException)
        {
            saveError = "This PC is no longer linked to Ixralio.";
        }
        finally
        {
            savingReport = false;
        }
        // This runs after both success and failure. With reviewShown cleared, the Redraw builds
        // the next ready review, or shows the save error on the same form.
        reviewShown = false;
        Redraw();
        // Whatever ready review that Redraw put on screen is now protected from the redraws that
        // background reads trigger.
        reviewShown = scanItems.Any(candidate => candidate.Status == "ready");
    }

    // The picker, the progress, or the review of the first report that is ready.
    private UIElement ScannerPanel(bool ai)
    {
        // These lists are taken from the current state on every build. The open list leaves out
        // failed items but keeps saved and skipped ones, so that positions like "2 of 3" stay
        // steady.
        var failed = scanItems.Where(item => item.Status == "failed").ToList();
        var reading = scanItems.Where(item => item.Status is "waiting" or "reading").ToList();
        var open = scanItems.Where(item => item.Status != "failed").ToList();
        var review = scanItems.FirstOrDefault(item => item.Status == "ready");
        var panel = new StackPanel { Spacing = 12 };

        // The picker comes back when nothing was chosen or every chosen file failed, so the user
        // can try again while the failures stay listed.
        if (scanItems.Count == 0 || failed.Count == scanItems.Count)
        {
            var pick = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            pick.Children.Add(new LucideIcon { Glyph = "\uE8A5", FontSize = 24, Foreground = Ui.Brush("#1F6DB5") });
            pick.Children.Add(new TextBlock { Text = "Choose the reports", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#1E293B"), HorizontalAlignment = HorizontalAlignment.Center });
            var hint = Small($"PDF or Word (.docx). You can choose several at once. The test values are read for you to review; the files are not kept. Up to {FileSize(MaxBytes)} each." +
                (ai ? $" Each report uses {AiService.CostLabel("report")}." : ""));
            hint.TextAlignment = TextAlignment.Center;
            hint.MaxWidth = 620;
            pick.Children.Add(hint);
            var choose = new Button { Content = pick, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new(16, 26, 16, 28),
                Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#00FFFFFF") };
            // The async lambda is fire-and-forget, so any exception from the picker is not
            // observed here.
            choose.Click += async (_, _) => await ChooseReportsAsync();
            // The dashed outline is drawn over the button, since buttons take no dash style.
            var box = new Grid();
            box.Children.Add(choose);
            box.Children.Add(new Rectangle { Stroke = Ui.Brush("#9FC2E3"), StrokeThickness = 2,
                StrokeDashArray = [4, 3], RadiusX = 6, RadiusY = 6, IsHitTestVisible = false });
            panel.Children.Add(box);
            if (chooseError is not null) panel.Children.Add(Notice(chooseError, "#FFFBEB", "#78350F"));
            if (FailedList() is { } failedList) panel.Children.Add(failedList);
            var cancel = new HyperlinkButton { Content = "Cancel", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#475569"), HorizontalAlignment = HorizontalAlignment.Right };
            cancel.Click += (_, _) => Close();
            panel.Children.Add(cancel);
            return ScanBox(panel);
        }

        // With no ready review, the panel shows either progress (something is still waiting or
        // reading) or a final summary with a Done button.
        var readReview = review?.Review;
        if (readReview is null)
        {
            var saved = scanItems.Count(item => item.Status == "saved");
            if (reading.Count > 0)
            {
                panel.Children.Add(AiKit.Thinking(Stages));
                // The "report N of M" line appears only when more than one readable file was
                // chosen.
                if (open.Count > 1)
                {
                    var current = reading[0];
                    // Example: three files, of which the first was saved and the second is being
                    // read. open has 3 items, reading[0] is the second file, and the line reads
                    // "Reading report 2 of 3".
                    var position = open.IndexOf(current) + 1;
                    var progress = Small($"Reading report {position} of {open.Count}: {current.FileName}");
                    progress.FontWeight = FontWeights.Medium;
                    progress.TextAlignment = TextAlignment.Center;
                    panel.Children.Add(progress);
                }
            }
            else
            {
                // The total here counts every chosen file, including failed and skipped ones. For
                // example, 1 saved, 1 skipped and 1 failed reads "Saved 1 of 3 reports. This file
                // could not be read:".
                panel.Children.Add(new TextBlock
                {
                    Text = (saved > 0 ? $"Saved {saved} of {scanItems.Count} reports." : "No reports were saved.") +
                        (failed.Count > 0 ? " " + (failed.Count == 1 ? "This file" : "These files") + " could not be read:" : ""),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#1E293B"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            if (FailedList() is { } failedList) panel.Children.Add(failedList);
            if (reading.Count == 0)
            {
                var done = new Button { Content = "Done", Style = Ui.Style("PrimaryButton"), Padding = new(16, 7, 16, 8), HorizontalAlignment = HorizontalAlignment.Right };
                done.Click += (_, _) => Close();
                panel.Children.Add(done);
            }
            return ScanBox(panel);
        }
        // Only the first ready item is reviewed. The others wait in order until it is saved or
        // skipped.
        return ScanBox(ReviewForm(review!, readReview, open, reading.Count));
    }

    private Border ScanBox(UIElement content) =>
        new()
        {
            Background = Ui.Brush("#F7FAFE"),
            BorderBrush = Ui.Brush("#C9DDF1"), BorderThickness = new(Ui.Hair),
            CornerRadius = new(6), Padding = new(16), Child = content,
        };

    /// <summary>
    /// Returns null when nothing failed, so callers can add the list only if it exists. Blocked
    /// failures are drawn in red and the rest in amber.
    /// </summary>
    private StackPanel? FailedList()
    {
        var failures = scanItems.Where(item => item.Status == "failed").ToList();
        if (failures.Count == 0) return null;
        var list = new StackPanel { Spacing = 6 };
        foreach (var failure in failures)
        {
            var notice = Notice("", failure.Blocked ? "#FEF2F2" : "#FFFBEB", failure.Blocked ? "#991B1B" : "#78350F");
            // This relies on Notice adding its text block as the last child of its grid. Adding
            // anything after the label in Notice would break this cast.
            var text = (TextBlock)((Grid)notice.Child).Children[^1];
            text.Inlines.Add(new Run { Text = $"{failure.FileName}: ", FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new Run { Text = failure.Error ?? "" });
            list.Children.Add(notice);
        }
        return list;
    }

    /// <summary>
    /// Megabytes use one decimal; smaller sizes are rounded to whole kilobytes, never below 1. For
    /// example, 5,242,880 bytes gives "5.0 MB" and 300 bytes gives "1 KB".
    /// </summary>
    internal static string FileSize(long bytes) => bytes >= 1024 * 1024
        ? (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : $"{Math.Max(1L, (long)Math.Round(bytes / 1024d))} KB";

    /// <summary>
    /// The warning is raised only when the two names share no word at all. For example, "Doe, Jane"
    /// against "Jane Doe" matches, while "Dr J Smith" against "Jane Doe" keeps only "smith", shares
    /// nothing with it, and warns. A blank name on either side never warns.
    /// </summary>
    private static bool LooksLikeAnotherPatient(string printed, string patientName)
    {
        // An empty patient name, or one made only of titles and initials, gives no words, and the
        // Count check below then returns false.
        if (printed == "" || patientName == "") return false;
        var patientWords = NameWords(patientName).ToHashSet();
        // The same naming order is not a mismatch. The catch is a report filed against
        // someone else, where the words in the two agree on nothing.
        return patientWords.Count > 0 && !NameWords(printed).Any(patientWords.Contains);
    }

    /// <summary>
    /// The lower-cased name is decomposed with FormKD so that accented letters split into a base
    /// letter and a mark. Only a to z and whitespace are kept, so "José" becomes "jose".
    /// Punctuation is removed without a space, so a hyphenated name becomes one word, and letters
    /// from other scripts are dropped.
    /// </summary>
    private static List<string> NameWords(string name)
    {
        // The name without accents or punctuation, in Latin letters, so the same name is
        // recognised whatever the keyboard was.
        var letters = new string(name.ToLowerInvariant().Normalize(NormalizationForm.FormKD)
            .Where(character => character is >= 'a' and <= 'z' || char.IsWhiteSpace(character)).ToArray());
        // Titles and single letters are not part of the name.
        string[] titles = ["mr", "mrs", "ms", "miss", "dr", "master", "baby"];
        // Splitting on whitespace can leave empty strings at the ends. The length test removes
        // them along with initials.
        return Regex.Split(letters, @"\s+").Where(word => word.Length > 1 && !titles.Contains(word)).ToList();
    }

    /// <summary>
    /// Builds the editable form for one ready report. Most edits write straight into review and
    /// call Refresh, which replaces only the conditions block and the footer, so the text boxes
    /// keep their focus. Showing all tests goes through a full Redraw instead, which builds the
    /// form again from review.
    /// </summary>
    private StackPanel ReviewForm(ScanItem item, ScanReview review, List<ScanItem> readable, int pendingCount)
    {
        var form = new StackPanel { Spacing = 12 };

        // A page strip names the report when more than one was chosen.
        var header = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6 };
        // readable is the open list from ScannerPanel, so the position counts saved and skipped
        // reports as well.
        if (readable.Count > 1)
            header.Children.Add(Pill($"Report {readable.IndexOf(item) + 1} of {readable.Count}", "#1F6DB5", "#FFFFFF"));
        header.Children.Add(Pill(item.FileName + " · " + FileSize(item.Size), "#FFFFFF", "#334155", "#E2E8F0"));
        if (pendingCount > 0)
            header.Children.Add(Small($"Reading {pendingCount} more in the background…"));
        form.Children.Add(header);
        if (FailedList() is { } failedList) form.Children.Add(failedList);

        form.Children.Add(new TextBlock
        {
            Text = "Check every value against the report before saving.",
            FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B"),
            TextWrapping = TextWrapping.Wrap
        });
        if (review.AiNote is not null) form.Children.Add(Notice(review.AiNote, "#F1F5F9", "#334155", false));
        if (AiService.Notice(item.Credits) is { } warning) form.Children.Add(Small(warning));
        if (LooksLikeAnotherPatient(review.ReportPatientName, patientName()))
            form.Children.Add(Notice(
                $"This report is for “{review.ReportPatientName}”, not {patientName()}. Make sure it belongs to this patient.",
                "#FEF2F2", "#991B1B"));

        // Points to double-check are listed on their own before anything is corrected.
        if (review.CheckThese.Count > 0)
        {
            var check = new StackPanel { Spacing = 2 };
            check.Children.Add(new TextBlock { Text = "Double-check", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#78350F") });
            foreach (var point in review.CheckThese)
                check.Children.Add(new TextBlock { Text = "•  " + point, FontSize = 14, Foreground = Ui.Brush("#78350F"), TextWrapping = TextWrapping.Wrap });
            form.Children.Add(new Border
            {
                Background = Ui.Brush("#FFFBEB"), BorderBrush = Ui.Brush("#FDE68A"),
                BorderThickness = new(Ui.Hair), CornerRadius = new(4),
                Padding = new(12, 9, 12, 10), Child = check
            });
        }

        var conditions = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        var footer = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };

        // Recomputes the results on each call. If any result IsOff, the conditions block is shown
        // with Refresh as its callback, so choosing a chip rebuilds the block. The save and skip
        // buttons are rebuilt with the current count, the label reflects whether a save is
        // running, and save stays disabled for a blank title.
        void Refresh()
        {
            var results = review.Results;
            var flagged = results.Any(result => result.IsOff);
            // Only the flagged case offers conditions, with no write-in box. When nothing is off,
            // the block disappears, but any chosen conditions stay in review and are saved.
            conditions.Content = flagged
                ? ConditionsBlock(review.Conditions, listedConditions(),
                    "Some values are high or low. Which condition does this report show?",
                    "Medicines to avoid for it will be flagged when prescribing.", false, Refresh)
                : null;
            var save = new Button
            {
                Content = savingReport ? "Saving…"
                    : results.Count == 0 ? "Save report"
                    : !fillsVisit ? $"Save report with {results.Count} value{(results.Count == 1 ? "" : "s")}"
                    : $"Save report and fill {results.Count} test result{(results.Count == 1 ? "" : "s")}",
                Style = Ui.Style("PrimaryButton"),
                Padding = new(20, 7, 20, 8),
                IsEnabled = !savingReport && review.Title.Trim() != "",
            };
            save.Click += async (_, _) => await SaveScannedAsync(item, review);
            // With a single readable report this button discards by closing the overlay. Otherwise
            // it marks the report skipped and moves on to the next one.
            var skip = new Button
            {
                Content = readable.Count > 1 ? "Skip this report" : "Discard",
                Padding = new(16, 7, 16, 8),
                IsEnabled = !savingReport,
            };
            skip.Click += (_, _) =>
            {
                // Close also raises scanRun, so any report still being read is dropped.
                if (readable.Count <= 1) { Close(); return; }
                saveError = null;
                item.Status = "skipped";
                // After a skip, the overlay stays open while anything is waiting, reading, ready,
                // failed or already saved. It closes only when every report has been skipped.
                if (scanItems.Any(candidate => candidate.Status is "waiting" or "reading" or "ready" or "failed")
                    || scanItems.Any(candidate => candidate.Status == "saved"))
                { Redraw(); return; }
                Close();
            };
            var buttons = new WrapPanel { HorizontalSpacing = 12, VerticalSpacing = 8 };
            buttons.Children.Add(save);
            buttons.Children.Add(skip);
            buttons.Children.Add(new TextBlock
            {
                Text = "Will be saved as " + (flagged ? "Abnormal" : "Normal"),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(flagged ? "#B91C1C" : "#047857"),
                VerticalAlignment = VerticalAlignment.Center
            });
            footer.Content = buttons;
        }

        // The report's own title, until it is corrected.
        var title = new TextBox { Text = review.Title, MaxLength = 120, FontSize = 14 };
        // The previous state is read before the text is stored, so Refresh runs only when the
        // title changes between blank and non-blank. Typing a normal title does not rebuild the
        // footer.
        title.TextChanged += (_, _) =>
        {
            var canSave = review.Title.Trim() != "";
            review.Title = title.Text;
            if (canSave != (review.Title.Trim() != "")) Refresh();
        };
        // No future dates; clearing the date puts the report's date back.
        var date = new CalendarDatePicker
        {
            Width = 190, DateFormat = "{day.integer} {month.abbreviated} {year.full}",
            Date = new DateTimeOffset(review.ReportDate.ToDateTime(TimeOnly.MinValue)),
            MaxDate = new(Today.ToDateTime(TimeOnly.MinValue)),
        };
        // A cleared date is set back to the last date chosen, so ReportDate always holds a date.
        // MaxDate stops the picker from offering days after today.
        date.DateChanged += (_, args) =>
        {
            if (args.NewDate is { } chosen)
                review.ReportDate = DateOnly.FromDateTime(chosen.Date);
            else
                date.Date = new DateTimeOffset(review.ReportDate.ToDateTime(TimeOnly.MinValue));
        };
        // The document's own name and the day its results were done.
        var identify = new Grid { ColumnSpacing = 12 };
        identify.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        identify.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        identify.Children.Add(VisitUi.Field("Title", title));
        var dateColumn = VisitUi.Field("Report date", date);
        Grid.SetColumn(dateColumn, 1);
        identify.Children.Add(dateColumn);
        form.Children.Add(identify);

        // Without ShowAll, only tests with a value are drawn. A value cleared by the user stays on
        // screen until the next full redraw.
        bool ShowNow(LabCatalogue.Test test) => review.ShowAll
            || (review.Entries.TryGetValue(test.Key, out var entry) && entry.Value != "");

        var tests = new StackPanel { Spacing = 12 };
        foreach (var group in LabCatalogue.Groups)
        {
            // Groups with no tests to show are skipped entirely, headings included.
            var shown = group.Tests.Where(ShowNow).ToList();
            if (shown.Count == 0) continue;
            var section = new StackPanel();
            section.Children.Add(new TextBlock
            {
                Text = group.Label.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeights.Bold,
                CharacterSpacing = 40, Foreground = Ui.Brush("#64748B"),
                Margin = new(0, 0, 0, 2)
            });
            for (var index = 0; index < shown.Count; index++)
            {
                var test = shown[index];
                // Each row needs an entry before its handlers run, because the value and unit
                // handlers index Entries directly.
                if (!review.Entries.TryGetValue(test.Key, out var entry))
                    review.Entries[test.Key] = entry = new();
                var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                label.Children.Add(new TextBlock
                {
                    Text = test.Label, FontSize = 14, FontWeight = FontWeights.Medium,
                    Foreground = Ui.Brush("#1E293B"), TextWrapping = TextWrapping.Wrap
                });
                // The hint is shown only for a filled value whose unit differs from the
                // catalogue's usual unit, ignoring spaces and case. "mg / dl" matches "mg/dL", but
                // "mmol/L" against "mg/dL" adds "· usual unit mg/dL".
                var unitUsed = entry.Value != "" && entry.Unit != "" && test.Unit != ""
                    && !entry.Unit.Replace(" ", "").Equals(test.Unit.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
                if (entry.Range != "" || unitUsed)
                {
                    var detail = new TextBlock
                    {
                        FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap
                    };
                    if (entry.Range != "") detail.Inlines.Add(new Run { Text = "Ref. " + entry.Range });
                    if (unitUsed)
                        detail.Inlines.Add(new Run { Text = (entry.Range != "" ? " " : "") + "· usual unit " + test.Unit,
                            Foreground = Ui.Brush("#B45309") });
                    label.Children.Add(detail);
                }

                var value = new TextBox { Text = entry.Value, MaxLength = 40, FontSize = 14 };
                var unit = new TextBox { Text = entry.Unit, MaxLength = 30, FontSize = 14, PlaceholderText = test.Unit };
                AutomationProperties.SetName(value, test.Label + " value");
                AutomationProperties.SetName(unit, test.Label + " unit");
                // flag is declared before it is assigned so that the callback passed to the
                // constructor can read its Value.
                Choice? flag = null;
                flag = new Choice(null,
                [
                    new("Normal", "NORMAL", "#D1FAE5", "#065F46", "#6EE7B7"),
                    new("High", "HIGH", "#FEE2E2", "#991B1B", "#FCA5A5"),
                    new("Low", "LOW", "#FEE2E2", "#991B1B", "#FCA5A5"),
                ], () =>
                {
                    entry.Flag = flag!.Value;
                    Refresh();
                }, "pair");
                flag.Set(entry.Flag);
                flag.View.VerticalAlignment = VerticalAlignment.Center;
                // Each keystroke refreshes, because a value appearing or disappearing changes the
                // save count and whether the report counts as abnormal.
                value.TextChanged += (_, _) =>
                {
                    review.Entries[test.Key].Value = value.Text;
                    Refresh();
                };
                // Units do not affect the buttons or the flagging, so no Refresh is needed here.
                unit.TextChanged += (_, _) => review.Entries[test.Key].Unit = unit.Text;

                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = new(96) });
                row.ColumnDefinitions.Add(new() { Width = new(112) });
                row.ColumnDefinitions.Add(new() { Width = new(252) });
                row.Children.Add(label);
                Grid.SetColumn(value, 1);
                Grid.SetColumn(unit, 2);
                Grid.SetColumn(flag.View, 3);
                row.Children.Add(value);
                row.Children.Add(unit);
                row.Children.Add(flag.View);
                // Only the first row has no top rule, which gives thin dividers between rows.
                section.Children.Add(new Border
                {
                    BorderBrush = Ui.Brush("#F1F5F9"),
                    BorderThickness = new(0, index == 0 ? 0 : Ui.Hair, 0, 0),
                    Padding = new(0, 8, 0, 8),
                    Child = row,
                });
            }
            tests.Children.Add(new Border
            {
                Background = Ui.Brush("#FFFFFF"),
                BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new(Ui.Hair),
                CornerRadius = new(6), Padding = new(12, 10, 12, 4), Child = section,
            });
        }
        var toggle = new HyperlinkButton
        {
            Content = review.ShowAll ? "Show only the tests with values" : "+ Add a test the report has that was not picked up",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new(2, 2, 6, 3),
            Foreground = Ui.Brush("#185791")
        };
        // Changing the set of rows needs a full Redraw. The form is then built again from review,
        // so values already typed are kept.
        toggle.Click += (_, _) => { review.ShowAll = !review.ShowAll; Redraw(); };
        tests.Children.Add(toggle);
        form.Children.Add(tests);
        form.Children.Add(conditions);

        var note = new TextBox { Text = review.Note, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 60, MaxLength = 1000, FontSize = 14 };
        // The note is held only in review and is sent as it is when saving.
        note.TextChanged += (_, _) => review.Note = note.Text;
        form.Children.Add(VisitUi.Field("Note", note, optional: "(optional)"));
        if (saveError is not null) form.Children.Add(Notice(saveError, "#FFFBEB", "#78350F", false));
        form.Children.Add(footer);

        // The first call fills the conditions block and the footer before the form is returned.
        Refresh();
        return form;
    }

    // The list of conditions to choose from, with its write-in box.
    internal static Border ConditionsBlock(List<string> chosen, IReadOnlyList<string> listed,
        string question, string hint, bool allowOthers, Action changed)
    {
        // Edits the chosen list in place and calls changed after each change. The caller has to
        // rebuild the block from that callback to show new chip states. With allowOthers false
        // there is no write-in box, and an empty list shows a notice instead.
        var chip = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8,
            Margin = new(0, 6, 0, 0) };
        // Conditions are matched case-insensitively everywhere, so "Asthma" and "asthma" count as
        // one.
        bool Chosen(string name) => chosen.Any(item => item.Equals(name, StringComparison.OrdinalIgnoreCase));

        // Removes every case-insensitive match, so duplicates in the chosen list are cleared
        // together.
        void Toggle(string name)
        {
            // Toggling is driven by the chips, so a name can come either from the chosen list or
            // from the listed options.
            if (chosen.Any(item => item.Equals(name, StringComparison.OrdinalIgnoreCase)))
                chosen.RemoveAll(item => item.Equals(name, StringComparison.OrdinalIgnoreCase));
            else
                chosen.Add(name);
            changed();
        }

        void Add(string name)
        {
            name = name.Trim();
            if (name == "" || chosen.Any(item => item.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            chosen.Add(name);
            changed();
        }

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = question, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#7F1D1D"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Small(hint, "#475569"));
        // Chosen names come first, and Distinct keeps the first spelling. This keeps a written-in
        // or differently spelled choice visible even when the list does not include it.
        var options = chosen.Concat(listed).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (options.Count > 0)
        {
            foreach (var name in options)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                if (Chosen(name))
                    content.Children.Add(new LucideIcon { Glyph = "\uE73E", FontSize = 9 });
                content.Children.Add(new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeights.SemiBold });
                // IsChecked is set only when the chip is built. The check icon and the state stay
                // correct because changed is expected to rebuild the block.
                var toggle = new ToggleButton
                {
                    Content = content, IsChecked = Chosen(name),
                    Padding = new(12, 3, 12, 4), CornerRadius = new(12), MinHeight = 0, MinWidth = 0
                };
                VisitUi.Resting(toggle, "#FFFFFF", "#475569", "#CBD5E1");
                VisitUi.Chosen(toggle, "#FEE2E2", "#7F1D1D", "#F87171");
                toggle.Click += (_, _) => Toggle(name);
                chip.Children.Add(toggle);
            }
            panel.Children.Add(chip);
        }
        else if (!allowOthers)
        {
            panel.Children.Add(Small("No safety list is published yet, so nothing will be flagged."));
        }

        // Only shown where adding a condition is allowed.
        if (allowOthers)
        {
            var others = new AutoSuggestBox
            {
                PlaceholderText = "Choose or type a condition", FontSize = 14,
            };
            // Only typing updates the suggestions. This keeps the list from being refilled when a
            // suggestion is picked or the text is set in code.
            others.TextChanged += (_, args) =>
            {
                // Suggestions come from VisitText.CommonConditions, matched by substring,
                // excluding names already chosen and capped at ten.
                if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
                var query = others.Text.Trim();
                others.ItemsSource = query == "" ? null :
                    VisitText.CommonConditions.Where(name => name.Contains(query, StringComparison.OrdinalIgnoreCase) && !Chosen(name)).Take(10).ToList();
            };
            // A picked suggestion is preferred over the typed text. Add trims the name and ignores
            // blanks and case-insensitive duplicates.
            others.QuerySubmitted += (_, args) => Add(args.ChosenSuggestion as string ?? args.QueryText);
            var addButton = new Button { Content = "Add", Padding = new(16, 6, 16, 7),
                Foreground = Ui.Brush("#991B1B"), BorderBrush = Ui.Brush("#FCA5A5"), VerticalAlignment = VerticalAlignment.Bottom };
            addButton.Click += (_, _) => Add(others.Text);
            var adding = new Grid { ColumnSpacing = 8, Margin = new(0, 8, 0, 0) };
            adding.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            adding.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            adding.Children.Add(VisitUi.Field(listed.Count > 0 ? "Another condition" : "Condition", others));
            Grid.SetColumn(addButton, 1);
            adding.Children.Add(addButton);
            panel.Children.Add(adding);
            if (chosen.Count == 0)
                panel.Children.Add(Small("Nothing chosen yet: without a condition, this report will not flag anything.", "#B45309", 12));
        }
        // The same red-tinted frame is used whichever options are shown.
        return new Border
        {
            Background = Ui.Brush("#FEF7F7"),
            BorderBrush = Ui.Brush("#FECACA"), BorderThickness = new(Ui.Hair),
            CornerRadius = new(4), Padding = new(12), Child = panel
        };
    }

    /// <summary>
    /// The default small text: 14-point slate that wraps. The overload below sets the colour and
    /// size.
    /// </summary>
    internal static TextBlock Small(string text) => new()
    {
        Text = text, FontSize = 14, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap
    };

    internal static TextBlock Small(string text, string colour, double size = 12) => new()
    {
        Text = text, FontSize = size, Foreground = Ui.Brush(colour), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// With warning set, an icon sits in the auto-width first column. Without it, the text spans
    /// both columns. In both cases the label is the grid's last child, which FailedList depends on.
    /// </summary>
    internal static Border Notice(string text, string back, string fore, bool warning = true)
    {
        var panel = new Grid { ColumnSpacing = 8 };
        panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        if (warning)
        {
            panel.Children.Add(new LucideIcon
            {
                Glyph = "\uE7BA",
                FontSize = 13,
                Foreground = Ui.Brush(fore),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new(0, 2, 0, 0)
            });
        }
        var label = new TextBlock { Text = text, FontSize = 14, Foreground = Ui.Brush(fore), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(label, warning ? 1 : 0);
        Grid.SetColumnSpan(label, warning ? 1 : 2);
        panel.Children.Add(label);
        return new()
        {
            Background = Ui.Brush(back), CornerRadius = new(4),
            Padding = new(12, 9, 12, 10), Child = panel
        };
    }

    /// <summary>
    /// The edge colour defaults to the background, so the border blends in unless another colour is
    /// passed. Long text is cut with an ellipsis at 420 pixels.
    /// </summary>
    internal static Border Pill(string text, string back, string fore, string? edge = null) => new()
    {
        Background = Ui.Brush(back), BorderBrush = Ui.Brush(edge ?? back),
        BorderThickness = new(Ui.Hair), CornerRadius = new(11), Padding = new(10, 3, 10, 4),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(fore),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 }
    };
}
