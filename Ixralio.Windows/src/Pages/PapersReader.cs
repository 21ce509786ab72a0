/*
 * Lets a user pick photos or PDFs of a patient's papers, sends them to the records service to be
 * read, and turns the findings into ticked rows that can be added to that patient's history. The
 * work moves through the stage string: "choose" while files are picked and prepared, "reading"
 * while the service reads them, "review" and "saving" while rows are ticked and kept, then
 * "saved". Each change of state raises Changed, and View rebuilds the whole panel from the fields.
 * The run counter is a generation number: Start and Close bump it, and every await checks it
 * afterwards so a result that arrives after the panel was closed or restarted is dropped. Ticks
 * live in one set of "section:index" keys, which Treat fills, Section shows and edits, and Gather
 * turns back into the items KeepAsync saves.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using WinRT.Interop;

namespace Ixralio.Windows.Pages;

// Reads papers brought in on the device: a diagnosis card, another doctor's prescription, a
// clinic book, a pack of strips. What the model read joins the record behind a tick-box; what
// already sits on the record is marked instead of being offered again. A PDF is sent as the
// paper itself; a photo is shrunk to a JPEG first.
internal sealed class PapersReader
{
    /// <summary>
    /// Lines passed to the thinking animation while the service reads; they are display text only
    /// and do not follow real progress.
    /// </summary>
    private static readonly string[] Stages =
    ["Opening the papers…", "Reading the writing…", "Finding conditions and medicines…", "Picking out dated readings…"];


    // The papers we can read: paper by a camera, or a PDF.
    private static readonly string[] PhotoTypes =
        [".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".tif", ".tiff"];

    /// <summary>
    /// Returns the API and session to use, or null when there is no link; ReadAsync and KeepAsync
    /// call it at the moment they need it rather than keeping it.
    /// </summary>
    private readonly Func<(RecordsApi, int)?> connect;
    /// <summary>
    /// Called on each render and save, so the reader always works on whichever patient the host
    /// shows now.
    /// </summary>
    private readonly Func<Patient?> currentPatient;
    private readonly Func<DateOnly> currentDay;

    /// <summary>
    /// One of "choose", "reading", "review", "saving" or "saved"; View, Footer and the async steps
    /// all branch on it, and the async steps refuse to run unless it holds the stage they expect.
    /// </summary>
    private string stage = "choose";
    /// <summary>
    /// Prepared files waiting to be read, in the order shown and sent.
    /// </summary>
    private readonly List<Chosen> chosen = [];
    /// <summary>
    /// Gives each prepared file its own id so the remove button deletes that file even after the
    /// list has shifted.
    /// </summary>
    private int nextId = 1;
    /// <summary>
    /// True while picked files are being converted; it disables both the add button and the read
    /// button.
    /// </summary>
    private bool preparing;
    private string? error;
    /// <summary>
    /// The last reading, already marked against the record; null until a read succeeds.
    /// </summary>
    private PapersReading? reading;
    private CreditsLeft? credits;
    /// <summary>
    /// Keys of the form "section:index", such as "medicines:2", pointing into the lists of the
    /// reading; rows already on the record are never counted even if a key is present.
    /// </summary>
    private readonly HashSet<string> ticked = [];
    /// <summary>
    /// Summary of what was added, built by KeepAsync and shown by SavedView.
    /// </summary>
    private string addedText = "";
    /// <summary>
    /// Generation counter for async work; see how Start, Close and the await checks use it.
    /// </summary>
    private int run;

    public PapersReader(Func<(RecordsApi, int)?> connection, Func<Patient?> patientOf, Func<DateOnly> todayOf)
    {
        connect = connection;
        currentPatient = patientOf;
        currentDay = todayOf;
    }

    /// <summary>
    /// Changed is raised after every change of state so a listener can call View again; Kept is
    /// raised only after a successful save.
    /// </summary>
    public event Action? Changed, Kept;

    public bool Open { get; private set; }
    private DateOnly Today => currentDay();

    /// <summary>
    /// Bumping run before Reset makes any file preparation, read or save still in flight discard
    /// its result when it returns.
    /// </summary>
    public void Start()
    {
        run++;
        Reset();
        Open = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Same order as Start: the bump stops late results from reopening or refilling the panel after
    /// it is closed.
    /// </summary>
    public void Close()
    {
        run++;
        Open = false;
        Reset();
        Changed?.Invoke();
    }



    /// <summary>
    /// Returns everything to the empty "choose" state; Open and run are left for the caller to set.
    /// </summary>
    private void Reset()
    {
        stage = "choose";
        chosen.Clear();
        preparing = false;
        error = null;
        reading = null;
        credits = null;
        ticked.Clear();
        addedText = "";
    }

    /// <summary>
    /// Rebuilds the whole panel from the current fields; the orb thinks while reading, shows done
    /// on review or saved, and is idle otherwise, including while saving.
    /// </summary>
    public UIElement View()
    {
        AiKit.Orb orb = new(42, true) { State = stage == "reading" ? AiKit.OrbState.Thinking : stage is "review" or "saved" ? AiKit.OrbState.Done : AiKit.OrbState.Idle };
        StackPanel body = new();
        body.Children.Add(AiKit.Header(orb, "Read the patient's papers", new TextBlock
        {
            Text = (currentPatient()?.FullName ?? "The patient") + ": a diagnosis card, a clinic book, another doctor's " +
                   "prescription, medicine strips, a BP or sugar diary. You tick what joins the record; the papers are not kept."
        }, new StackPanel()));


        // An error from any stage sits above the stage's content rather than replacing it.
        if (error is not null) body.Children.Add(AiKit.Error(error));

        StackPanel content = new() { Spacing = 14, Padding = new Thickness(20, 0, 20, 4) };
        // "saving" reuses the review view so the rows stay visible; Section disables the boxes
        // while stage is "saving".
        switch (stage)
        {
            case "choose":
                ChooseView(content);
                break;
            case "reading":
                content.Children.Add(AiKit.Thinking(Stages));
                break;
            case "review" or "saving":
                ReviewView(content);
                break;
            case "saved":
                SavedView(content);
                break;
        }
        body.Children.Add(content);
        body.Children.Add(Footer());

        return AiKit.Panel(body);
    }

    /// <summary>
    /// Shows the add button inside a tinted box, then one numbered row per chosen file with its
    /// kind icon, name, size and a remove button.
    /// </summary>
    private void ChooseView(StackPanel body)
    {


        StackPanel box = new() { Spacing = 12 };
        box.Children.Add(ReportScanner.Small(
            "Take a photo of each page, or choose PDFs: up to 8 papers and 10 pages at a time. " +
            "Several pages are read together, so a clinic book across three photos is understood as one."));
        // Disabled while files are being prepared and once the list holds MaxFiles papers, so no
        // further pick can start.
        Button addMore = new()
        {
            Content = Label("plus", preparing ? "Preparing…" : chosen.Count > 0 ? "Add more papers" : "Choose photos or PDFs", "#5B21B6"),
            IsEnabled = !preparing && chosen.Count < Papers.MaxFiles,
            Padding = new Thickness(14, 7, 16, 8),
            Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#C4B5FD")
        };
        // The result of the click handler is awaited inside the lambda so exceptions surface on
        // the UI thread instead of being lost.
        addMore.Click += async (_, _) => await ChooseAsync();
        box.Children.Add(addMore);

        body.Children.Add(new Border
        {
            Background = Ui.Brush("#FAF7FF"), BorderBrush = Ui.Brush("#C4B5FD"), BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 14, 16, 16), Child = box
        });


        // With nothing chosen only the add box is shown.
        if (chosen.Count == 0) return;
        StackPanel list = new() { Spacing = 8 };
        AutomationProperties.SetName(list, "Papers chosen");
        for (int i = 0; i < chosen.Count; i++)
        {
            // The item is captured per row so the remove handler works on that file's id, not on
            // the loop index.
            Chosen item = chosen[i];
            // Five columns: number badge, icon, name (takes the rest of the width), size, remove
            // button.
            Grid row = new() { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });


            row.Children.Add(new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Ui.Brush("#EDE9FE"),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#5B21B6"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            LucideIcon icon = new() { Icon = item.Pdf ? "file-text" : "image", FontSize = 15, Foreground = Ui.Brush("#94A3B8"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icon, 1);
            row.Children.Add(icon);
            TextBlock name = new() { Text = item.File.FileName, FontSize = 14, Foreground = Ui.Brush("#1E293B"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 2);
            row.Children.Add(name);



            // Shows the size of the bytes that will be sent, which for photos is the shrunk JPEG.
            TextBlock size = ReportScanner.Small(ReportScanner.FileSize(item.File.Bytes.Length), "#94A3B8", 12);
            size.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(size, 3);
            row.Children.Add(size);
            // The accessible name carries the 1-based position and file name so screen-reader
            // users can tell the remove buttons apart.
            Button remove = AiKit.IconButton("\uE711", $"Remove paper {i + 1}, {item.File.FileName}", (_, _) =>
            {
                // Removes by id rather than by position, and clears any error left from an earlier
                // pick.
                chosen.RemoveAll(other => other.Id == item.Id);
                error = null;
                Changed?.Invoke();
            });
            Grid.SetColumn(remove, 4);
            row.Children.Add(remove);

            list.Children.Add(new Border
            {
                BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 6, 6), Child = row
            });

        }
        body.Children.Add(list);
    }

    /// <summary>
    /// Builds the review from the latest reading: a warning for other names, notes to check, the
    /// list of papers, then one tickable section per kind, or a single message when nothing was
    /// found.
    /// </summary>
    private void ReviewView(StackPanel body)
    {

        PapersReading? read = reading;
        // Only reached in "review" or "saving", which ReadAsync sets after storing the reading;
        // the null check covers a render racing a reset.
        if (read is null) return;

        string patient = currentPatient()?.FullName ?? "";
        // Names read from the papers that do not match the shown patient's name; with no patient
        // the comparison is against an empty string.
        List<string> namesOtherPeople = [.. read.PatientNames.NamesNotMatching(patient)];
        if (namesOtherPeople.Count > 0)
        {
            // Singular or plural wording: one odd name gives "A paper names “X”, not Y."; two give
            // "The papers name “X”, “Z”, not Y."
            body.Children.Add(ReportScanner.Notice(
                $"{(namesOtherPeople.Count == 1 ? "A paper names" : "The papers name")} {string.Join(", ", namesOtherPeople.Select(name => "“" + name + "”"))}, not {patient}. " +
                "Make sure they belong to this patient before keeping anything.", "#FFFBEB", "#78350F", true));
        }


        if (read.CheckThese.Count > 0)
        {
            StackPanel checks = new() { Spacing = 2 };
            checks.Children.Add(new TextBlock { Text = "Check before keeping:", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#78350F") });
            foreach (string note in read.CheckThese)
                checks.Children.Add(new TextBlock { Text = "•  " + note, FontSize = 14, Foreground = Ui.Brush("#78350F"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new Border
            {
                Background = Ui.Brush("#FFFBEB"), BorderBrush = Ui.Brush("#FDE68A"), BorderThickness = new Thickness(Ui.Hair),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 9, 12, 10), Child = checks
            });
        }

        if (read.Papers.Count > 0)
            body.Children.Add(ReportScanner.Small(string.Join(" · ", read.Papers.Select(paper => $"Paper {paper.Item1}: {paper.Item2}")), "#64748B", 12));

        if (read.NothingFound)
        {
            body.Children.Add(new Border
            {
                Background = Ui.Brush("#F8FAFC"), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 12, 14, 13),
                Child = ReportScanner.Small("Nothing that belongs in the record could be read from these papers. Try clearer photos, one page per photo, in good light.")
            });
        }
        else
        {
            // Each section receives tuples of source, main line and detail; the order of the list
            // is the order the "section:index" keys refer to.
            Section(body, "Conditions", null, "conditions", read.Conditions.Select(item => (item.Source, item.Name, item.SinceYear != "" ? "Since " + item.SinceYear : "")).ToList());
            Section(body, "Regular medicines", "Kept under their generic names.", "medicines",
                read.Medicines.Select(item => (item.Source, string.Join(" · ", new[] { item.Drug, item.Dose, item.Frequency }.Where(part => part != "")),
                    item.Written != "" && !item.Written.Equals(item.Drug, StringComparison.OrdinalIgnoreCase) ? "Written: " + item.Written : "")).ToList());
            Section(body, "Allergies", "Medicine allergies are checked against every prescription.", "allergies",
                read.Allergies.Select(item => (item.Source, item.Substance, string.Join(" · ", new[] { item.Medicine ? "Medicine" : "Not a medicine", item.Reaction }.Where(part => part != "")))).ToList());
            Section(body, "Operations", null, "operations", read.Operations.Select(item => (item.Source, item.Name, item.Year != "" ? "In " + item.Year : "")).ToList());
            Section(body, "Dated readings", "Kept with the lab values, on the day each was measured; blood pressure joins its trend.", "readings",
                read.Readings.Select(item => (item.Source, item.Label + ": " + item.Value + (item.Unit != "" ? " " + item.Unit : ""), ShortDate(item.Date))).ToList(), compact: true);
        }


        // A note about remaining credits, shown only when the service returned one.
        string? notice = AiService.Notice(credits);
        if (notice is not null) body.Children.Add(ReportScanner.Small(notice, "#64748B", 12));
    }

    /// <summary>
    /// A yyyy-MM-dd string becomes day, short month name and year in invariant culture; anything
    /// that does not parse, including an empty string, is shown as read.
    /// </summary>
    private static string ShortDate(string day) =>
        DateOnly.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly date)
            ? date.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : day;

    // One heading with its ticks. "Already on the record" rows are shown but cannot be ticked, so
    // nothing is kept twice.
    private void Section(StackPanel body, string title, string? note, string section, List<(PaperSource Source, string Main, string Detail)> items, bool compact = false)
    {
        // Empty sections are not drawn at all.
        if (items.Count == 0) return;
        // Keys of rows that can be ticked, skipping those already on the record; for three
        // conditions where the first is on the record this gives "conditions:1" and
        // "conditions:2".
        List<string> open = [.. Enumerable.Range(0, items.Count).Where(index => !items[index].Source.Already).Select(index => $"{section}:{index}")];
        // False when nothing can be ticked, so the link offers "Tick all" rather than "Untick all"
        // on an empty set.
        bool allTicked = open.Count > 0 && open.All(ticked.Contains);
        int already = items.Count - open.Count;
        // Counts shown beside the title; with two open rows, one ticked, and one row on the record
        // this reads "1 of 2 ticked · 1 on the record", and each part is dropped when its count is
        // zero.
        string stateText = string.Join(" · ", new[] { open.Count > 0 ? $"{open.Count(ticked.Contains)} of {open.Count} ticked" : "", already > 0 ? $"{already} on the record" : "" }.Where(part => part != ""));
        bool adding = stage == "saving";

        StackPanel column = new() { Spacing = 6 };
        Grid labelRow = new() { ColumnSpacing = 8 };
        labelRow.ColumnDefinitions.Add(new ColumnDefinition());
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock label = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap };
        label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = title });
        if (stateText != "")
            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + stateText, FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#94A3B8") });
        labelRow.Children.Add(label);
        // The tick-all link only appears when there are at least two rows to tick; a single row is
        // ticked with its own box.
        if (open.Count > 1)
        {
            HyperlinkButton all = new()
            {
                Content = allTicked ? "Untick all" : "Tick all", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#6D28D9"), Padding = new Thickness(4, 0, 4, 1), IsEnabled = !adding
            };
            // allTicked is captured from this render, so one click either ticks every open row or
            // unticks all of them, then asks for a new render.
            all.Click += (_, _) =>
            {
                foreach (string id in open)
                    if (allTicked) ticked.Remove(id); else ticked.Add(id);
                Changed?.Invoke();
            };
            Grid.SetColumn(all, 1);
            labelRow.Children.Add(all);
        }
        column.Children.Add(labelRow);
        if (note is not null) column.Children.Add(ReportScanner.Small(note, "#64748B", 12));



        Grid rows = new() { ColumnSpacing = 8, RowSpacing = 6 };
        // Compact sections lay rows in two columns; others use one full-width column.
        int columns = compact ? 2 : 1;
        for (int column2 = 0; column2 < columns; column2++) rows.ColumnDefinitions.Add(new ColumnDefinition());

        for (int i = 0; i < items.Count; i++)
        {
            (PaperSource source, string main, string detail) = items[i];
            string id = $"{section}:{i}";
            // A row on the record never shows ticked even if its key sits in the set.
            bool wasTicked = !source.Already && ticked.Contains(id);

            StackPanel text = new() { Spacing = 1 };
            text.Children.Add(new TextBlock { Text = main, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.Brush(source.Already ? "#64748B" : "#0F172A"), TextWrapping = TextWrapping.Wrap });
            if (detail != "") text.Children.Add(ReportScanner.Small(detail, "#475569", 12));


            // Outside compact mode the paper number and place on the paper go under each row;
            // compact rows show the paper as a tag instead.
            if (!compact) text.Children.Add(ReportScanner.Small($"Paper {source.Paper}{(source.Where != "" ? " · " + source.Where : "")}", "#94A3B8", 12));

            Grid inner = new() { ColumnSpacing = 8 };
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(text);

            // Tag priority: on the record, then hard to read, then the paper number for compact
            // rows; a non-compact row that is neither gets no tag.
            Border? mark = source.Already ? AiKit.Tag("On the record", "#E2E8F0", "#475569")
                : source.Unclear ? AiKit.Tag("Hard to read", "#FEF3C7", "#92400E")
                : compact ? AiKit.Tag($"Paper {source.Paper}", "#00FFFFFF", "#94A3B8") : null;
            if (mark is not null)
            {
                mark.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(mark, 1);
                inner.Children.Add(mark);
            }

            // Boxes on rows already on the record stay disabled, and every box is disabled while
            // saving so the ticks cannot change under KeepAsync.
            CheckBox box = new()
            {
                Content = inner, IsChecked = wasTicked, IsEnabled = !source.Already && !adding, MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 0, 0, 0)
            };
            AutomationProperties.SetName(box, main);
            // Reads the box's own state after the click and mirrors it into the set, then requests
            // a render so counts and the footer button update.
            box.Click += (_, _) =>
            {
                if (box.IsChecked == true) ticked.Add(id); else ticked.Remove(id);
                Changed?.Invoke();
            };
            Border card = new()
            {
                Background = Ui.Brush(source.Already ? "#F8FAFC" : wasTicked ? "#F5F3FF" : "#FFFFFF"),
                BorderBrush = Ui.Brush(source.Already ? "#F1F5F9" : wasTicked ? "#C4B5FD" : "#E2E8F0"),
                BorderThickness = new Thickness(Ui.Hair), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, compact ? 2 : 6, 10, compact ? 2 : 6),
                Child = box
            };
            // A new grid row starts at every index that is a multiple of the column count; in
            // compact mode item 3 lands in row 1, column 1, and five items use rows 0 to 2.
            if (i % columns == 0) rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(card, i / columns);
            Grid.SetColumn(card, i % columns);
            rows.Children.Add(card);
        }
        column.Children.Add(rows);
        body.Children.Add(column);
    }

    /// <summary>
    /// Confirmation shown after a save, using the summary text KeepAsync built.
    /// </summary>
    private void SavedView(StackPanel body)
    {
        StackPanel message = new() { Spacing = 4, Padding = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
        message.Children.Add(new TextBlock { Text = "Added " + addedText + " to the record.", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        message.Children.Add(new TextBlock { Text = "Anything can still be changed with Edit medical history.", FontSize = 14, Foreground = Ui.Brush("#64748B"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(message);
    }

    /// <summary>
    /// Buttons depend on stage: only "Done" once saved; "Read other papers" on review or saving;
    /// Cancel everywhere else; then either the read button or the keep button.
    /// </summary>
    private Grid Footer()
    {
        Grid footer = new() { ColumnSpacing = 12, Padding = new Thickness(20, 14, 20, 18) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel right = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(right, 1);
        footer.Children.Add(right);

        bool adding = stage == "saving";
        if (stage == "saved")
        {
            Button done = new() { Content = "Done", Style = Ui.Style("PrimaryButton"), Padding = new Thickness(18, 7, 18, 8) };
            // Done closes the panel, which also resets it for next time.
            done.Click += (_, _) => Close();
            right.Children.Add(done);
            return footer;
        }
        if (stage is "review" or "saving")
        {


            HyperlinkButton again = new() { Content = "Read other papers", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#6D28D9"), IsEnabled = !adding, VerticalAlignment = VerticalAlignment.Center };
            // Starting again clears the reading and ticks and goes back to choosing files.
            again.Click += (_, _) => Start();
            footer.Children.Add(again);
        }
        // Cancel is disabled while saving so a half-finished save is not abandoned from here.
        Button cancel = new() { Content = "Cancel", Padding = new Thickness(16, 7, 16, 8), IsEnabled = !adding };
        cancel.Click += (_, _) => Close();
        right.Children.Add(cancel);

        if (stage is "choose" or "reading")
        {
            bool reading = stage == "reading";
            // The label counts papers when more than one is chosen, and switches to "Reading…"
            // with a working indicator during the read.
            Button read = AiKit.Button(reading ? "Reading…" : chosen.Count > 1 ? $"Read {chosen.Count} papers" : "Read the paper", reading ? AiKit.Working() : AiKit.Sparkle(14, Ui.Brush("#FFFFFF")), async (_, _) => await ReadAsync());
            read.IsEnabled = chosen.Count > 0 && !preparing && !reading;
            ToolTipService.SetToolTip(read, "Uses " + AiService.CostLabel("papers") + ".");
            right.Children.Add(read);
        }
        else if (reading is { NothingFound: false })
        {
            // Counts the same items KeepAsync would save, so the number on the button matches what
            // gets added.
            int take = TickedCount();
            Button keep = new() { Content = adding ? "Adding…" : take == 0 ? "Tick what to keep" : $"Add {take} to the record", Style = Ui.Style("PrimaryButton"), Padding = new Thickness(18, 7, 18, 8), IsEnabled = take > 0 && !adding };
            keep.Click += async (_, _) => await KeepAsync();
            right.Children.Add(keep);
        }
        return footer;
    }

    /// <summary>
    /// Zero before any reading exists.
    /// </summary>
    private int TickedCount() => reading is null ? 0 : Ticked(reading).Total;

    /// <summary>
    /// Icon and text side by side in one colour, used for the add-papers button.
    /// </summary>
    private static StackPanel Label(string icon, string text, string colour) => new()
    {
        Orientation = Orientation.Horizontal, Spacing = 8,
        Children =
        {
            new LucideIcon { Icon = icon, FontSize = 14, Foreground = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// Opens a multi-file picker for photos and PDFs, tied to the app window, then prepares
    /// whatever was picked.
    /// </summary>
    private async Task ChooseAsync()
    {
        global::Windows.Storage.Pickers.FileOpenPicker picker = new()
        {
            SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = global::Windows.Storage.Pickers.PickerViewMode.Thumbnail
        };
        foreach (string type in PhotoTypes.Append(".pdf")) picker.FileTypeFilter.Add(type);
        // Binds the picker to the main window handle; without a window the picker is used without
        // this binding.
        if (((App)Microsoft.UI.Xaml.Application.Current).Window is { } window)
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

        IReadOnlyList<global::Windows.Storage.StorageFile>? picked = await picker.PickMultipleFilesAsync();
        // The picker is awaited, so the panel may have closed or moved past choosing meanwhile; in
        // either case the pick is dropped.
        if (picked is not { Count: > 0 } || !Open || stage != "choose") return;
        await AddAsync(picked);
    }

    /// <summary>
    /// Prepares a batch of picked files; the batch is added only as a whole, after the count,
    /// per-file and total size checks all pass.
    /// </summary>
    private async Task AddAsync(IReadOnlyList<global::Windows.Storage.StorageFile> files)
    {
        error = null;




        // The count is checked before any file is opened, and an over-limit pick is refused
        // entirely rather than trimmed.
        if (chosen.Count + files.Count > Papers.MaxFiles)
        {
            error = "Choose up to 8 papers at a time.";
            Changed?.Invoke();
            return;
        }

        // run is captured but not bumped, so Start or Close during preparation make this batch be
        // discarded.
        int started = run;
        preparing = true;
        Changed?.Invoke();
        List<Chosen> added = [];
        foreach (global::Windows.Storage.StorageFile file in files)
        {
            try
            {
                added.Add(await PrepareAsync(file));
            }
            catch (PaperProblem problem)
            {
                error = file.Name + ": " + problem.Message;
                // The first file that fails stops the loop, and because error is then set, none of
                // the batch is added.
                break;
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                error = file.Name + " could not be opened.";
                break;
            }
        }
        // When the panel was reset meanwhile, preparing has already been cleared by Reset, so
        // nothing is touched here.
        if (started != run) return;
        preparing = false;


        if (error is null)
        {
            // Sizes are summed as long across files already chosen and the new batch; going over
            // the limit refuses the new batch and keeps the earlier files.
            if (chosen.Concat(added).Sum(item => (long)item.File.Bytes.Length) > Papers.MaxTotalBytes)
                error = "Together these are too large (limit " + ReportScanner.FileSize(Papers.MaxTotalBytes) + "). Choose fewer, or read them in two goes.";
            else
                chosen.AddRange(added);
        }

        Changed?.Invoke();
    }







    // A PDF is sent as it is; a photo is shrunk to a JPEG before it is sent.
    private async Task<Chosen> PrepareAsync(global::Windows.Storage.StorageFile file)
    {
        // The extension decides the handling, compared in lower case so ".PDF" and ".pdf" are the
        // same.
        string extension = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
        if (extension == ".pdf")
        {
            // PDFs are read whole from their path and checked against the same per-file cap as
            // shrunk photos.
            byte[] bytes = await System.IO.File.ReadAllBytesAsync(file.Path);
            if (bytes.Length > MaxFileBytes)
                throw new PaperProblem($"This PDF is {ReportScanner.FileSize(bytes.Length)}; the limit is {ReportScanner.FileSize(MaxFileBytes)}. Use a smaller file, or take a photo of the paper instead.");
            return new Chosen(nextId++, new PaperFile(file.Name, bytes, "application/pdf"), Pdf: true, OriginalSize: bytes.Length);
        }
        // Anything that is neither a PDF nor a listed photo type is refused with a message shown
        // to the user.
        if (!PhotoTypes.Contains(extension)) throw new PaperProblem("Choose a photo (JPEG, PNG or WebP) or a PDF document.");

        // Size on disk before shrinking, stored with the chosen file.
        long original = new System.IO.FileInfo(file.Path).Length;
        byte[] shrunk = await ShrinkAsync(file);
        // The sent name always ends in ".jpg"; a file whose name has no stem before the extension
        // becomes "paper.jpg".
        string name = (System.IO.Path.GetFileNameWithoutExtension(file.Name) is { Length: > 0 } stem ? stem : "paper") + ".jpg";
        return new Chosen(nextId++, new PaperFile(name, shrunk, "image/jpeg"), Pdf: false, OriginalSize: original);
    }

    // Large enough to read fine print in; the first of four sizes that fits under the upload cap
    // is kept, so one enormous page is not simply refused.
    private const int MaxSide = 1600;
    /// <summary>
    /// JPEG quality for the first attempt; later attempts lower it along with the size.
    /// </summary>
    private const double PhotoQuality = 0.72;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, the cap for one prepared file, whether PDF or shrunk
    /// photo.
    /// </summary>
    private const long MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Decodes the photo upright, flattens transparency onto white, then encodes JPEGs at falling
    /// size and quality until one fits under the cap.
    /// </summary>
    private static async Task<byte[]> ShrinkAsync(global::Windows.Storage.StorageFile file)
    {
        using global::Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
        global::Windows.Graphics.Imaging.BitmapDecoder decoder;
        global::Windows.Graphics.Imaging.PixelDataProvider pixels;
        try
        {
            // Decoding failures of any of these kinds become one user-facing message instead of an
            // exception from the imaging API.
            decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            pixels = await decoder.GetPixelDataAsync(
                global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                new global::Windows.Graphics.Imaging.BitmapTransform(),
                global::Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                global::Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException)
        {
            throw new PaperProblem("This photo could not be read. Use a JPEG, PNG or WebP image (or a PDF).");
        }
        // The oriented sizes match pixel data decoded with EXIF orientation respected, so a
        // rotated phone photo keeps width and height in step with its pixels.
        uint width = decoder.OrientedPixelWidth, height = decoder.OrientedPixelHeight;

        // Pixels are in BGRA order, four bytes each, with colour premultiplied by alpha.
        byte[] converted = pixels.DetachPixelData();
        for (int i = 0; i < converted.Length; i += 4)
        {
            // Transparent pixels turn black when flattened to JPEG; composite onto white instead.
            int alpha = 255 - converted[i + 3];
            // With premultiplied colour, adding 255 minus alpha to each channel is the same as
            // laying the pixel over white: a fully clear pixel becomes 255, 255, 255, and a
            // channel of 64 at alpha 128 becomes 64 + 127 = 191.
            if (alpha != 0) { converted[i] = (byte)Math.Min(255, converted[i] + alpha); converted[i + 1] = (byte)Math.Min(255, converted[i + 1] + alpha); converted[i + 2] = (byte)Math.Min(255, converted[i + 2] + alpha); converted[i + 3] = 255; }
        }

        (int MaxSide, double Quality)[] attempts = [(MaxSide, PhotoQuality), (1400, 0.6), (1200, 0.55), (1000, 0.5)];
        // Attempts run in order and the first one under the cap is returned.
        foreach ((int maxSide, double quality) in attempts)
        {
            // Only shrinks, never enlarges: a 4000 × 3000 photo at 1600 gets scale 0.4 and becomes
            // 1600 × 1200, while an 800 × 600 one keeps scale 1.
            double scale = Math.Min(1, (double)maxSide / Math.Max(width, height));
            using global::Windows.Storage.Streams.InMemoryRandomAccessStream output = new();
            global::Windows.Graphics.Imaging.BitmapPropertySet properties = new() { ["ImageQuality"] = new global::Windows.Graphics.Imaging.BitmapTypedValue(quality, global::Windows.Foundation.PropertyType.Single) };
            global::Windows.Graphics.Imaging.BitmapEncoder encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, output, properties);
            // Alpha is ignored here because every pixel was made opaque above.
            encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, global::Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, width, height, 96, 96, converted);
            // Rounded sizes are kept at least 1 pixel so a very thin image still encodes.
            encoder.BitmapTransform.ScaledWidth = (uint)Math.Max(1, Math.Round(width * scale));
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, Math.Round(height * scale));
            encoder.BitmapTransform.InterpolationMode = global::Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
            await encoder.FlushAsync();

            // A result over the cap is thrown away and the next, smaller and lower-quality attempt
            // is tried.
            if (output.Size > MaxFileBytes) continue;
            byte[] bytes = new byte[output.Size];
            output.Seek(0);
            // Rewinds the stream and reads the whole encoded JPEG into a byte array of exactly its
            // size.
            await output.ReadAsync(bytes.AsBuffer(), (uint)output.Size, global::Windows.Storage.Streams.InputStreamOptions.None);
            return bytes;
        }
        // Reached only when even the smallest attempt is over the cap.
        throw new PaperProblem("This photo is still too large after shrinking it. Try a smaller image.");
    }

    /// <summary>
    /// Sends every chosen file in one request, marks what is already on the patient's record,
    /// pre-ticks the rest and moves to review; failures return to choosing with a message.
    /// </summary>
    private async Task ReadAsync()
    {
        // Guards against a second click or a call after leaving the choose stage.
        if (chosen.Count == 0 || stage != "choose") return;
        if (connect() is not { } link)
        {
            error = "Reading papers needs a connection to ixralio.example. Check the internet connection and try again.";
            Changed?.Invoke();
            return;
        }
        // Bumps run so this read has its own generation; Start or Close afterwards makes its
        // result be ignored.
        int started = ++run;
        error = null;
        stage = "reading";
        Changed?.Invoke();

        try
        {
            (RecordsApi api, int session) = link;




            List<PaperFile> files = [];
            // Files are sent in the order they were chosen, which is how the reading numbers its
            // papers.
            files.AddRange(chosen.Select(item => item.File));
            PapersRead read = await api.ReadPapersAsync(session, files);
            if (started != run) return;
            // Credits are recorded as soon as the service answers, before the record is compared.
            AiService.Used(read.Credits);
            credits = read.Credits;

            PapersReading reading = read.Reading;
            // Without a shown patient the reading is kept as returned, with nothing marked as
            // already on the record.
            if (currentPatient() is { } patient)
            {
                // The patient's recorded allergies are loaded from the local store so MarkAlready
                // can compare them along with the history text.
                List<string> allergies = await App.Data(store => store.GetAllergies(patient.LocalId).Select(allergy => allergy.Medication).ToList());
                reading = read.Reading.MarkAlready(HistoryOf(patient), allergies);
            }
            // The store lookup is awaited too, so staleness is checked again before anything is
            // stored.
            if (started != run) return;

            this.reading = reading;
            // Ticks from any earlier reading are cleared before the new defaults are set.
            ticked.Clear();
            // Each section must use the same key prefix that ReviewView passes to Section and that
            // Ticked passes to Gather, or the pre-ticks and saved items would not line up.
            Treat("conditions", reading.Conditions.Select(item => item.Source));
            Treat("medicines", reading.Medicines.Select(item => item.Source));
            Treat("allergies", reading.Allergies.Select(item => item.Source));
            Treat("operations", reading.Operations.Select(item => item.Source));
            Treat("readings", reading.Readings.Select(item => item.Source));
            stage = "review";
        }
        catch (RecordsProblem problem)
        {
            if (started != run) return;
            // When offline the user gets a connection message; otherwise the service's own message
            // is shown.
            error = problem.Offline ? "The papers could not be read. Check the connection and try again." : problem.Message;
            stage = "choose";
        }
        catch (NotLinkedException)
        {
            if (started != run) return;
            error = "This PC is no longer linked to Ixralio.";
            stage = "choose";
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds the history text from the patient, with missing fields taken as empty strings.
    /// </summary>
    private static PapersHistory HistoryOf(Patient patient) => new(
        patient.PastDiseases ?? "", patient.Medications ?? "", patient.PastSurgeries ?? "", patient.OtherAllergies ?? "");

    // Every item that is clearly read and not yet on the record begins ticked; the rest start
    // blank.
    private void Treat(string section, IEnumerable<PaperSource> sources)
    {
        // Positions count every row, including skipped ones, so keys match the indices Section and
        // Gather use; conditions of on-record, clear and unclear give only "conditions:1".
        int position = 0;
        foreach (PaperSource source in sources)
        {




            if (!source.Already && !source.Unclear) ticked.Add($"{section}:{position}");
            position++;
        }
    }

    /// <summary>
    /// Turns the tick set back into the items it points at, one list per section.
    /// </summary>
    private TickedItems Ticked(PapersReading read) => new(
        Gather("conditions", read.Conditions, item => item.Source),
        Gather("medicines", read.Medicines, item => item.Source),
        Gather("allergies", read.Allergies, item => item.Source),
        Gather("operations", read.Operations, item => item.Source),
        Gather("readings", read.Readings, item => item.Source));

    private List<T> Gather<T>(string section, IReadOnlyList<T> items, Func<T, PaperSource> source) =>
        [.. items.Where((item, index) => !source(item).Already && ticked.Contains($"{section}:{index}"))];

    /// <summary>
    /// Saves the ticked items: readings go to the service first, then conditions, medicines,
    /// operations and allergies are merged into the patient's local history.
    /// </summary>
    private async Task KeepAsync()
    {
        PapersReading? read = reading;
        // Only runs from review, so a second click during saving does nothing.
        if (read is null || stage != "review") return;
        Patient? shown = currentPatient();
        if (shown is null) return;
        TickedItems keep = Ticked(read);
        // Nothing ticked means nothing to save.
        if (keep.Total == 0) return;

        // run is captured but not bumped; "Read other papers" and Cancel are disabled while
        // saving.
        int started = run;
        error = null;
        stage = "saving";
        Changed?.Invoke();
        try
        {
            // Runs the history merge on the shown patient before anything is sent, so if it throws
            // ArgumentException or InvalidOperationException the save stops, caught below, while
            // nothing has been stored.
            Papers.AddToHistory(HistoryOf(shown), keep.Conditions, keep.Medicines, keep.Operations, keep.Allergies, Today);


            int readings = 0;
            // Readings go to the service before the local store is touched, so a connection
            // failure leaves the local history unchanged.
            if (keep.Readings.Count > 0)
            {
                (RecordsApi api, int session) = connect() ?? throw new RecordsProblem("Keeping readings needs a connection to ixralio.example. Check the internet connection and try again.", true);
                readings = await api.KeepPaperReadingsAsync(session, keep.Readings);
            }

            DateOnly today = Today;
            PapersAdded added = await App.Data(store =>
            {
                // The patient is read fresh from the store inside the store call, so the merge is
                // against the stored history rather than the copy shown on screen.
                Patient patient = store.GetPatient(shown.LocalId) ?? throw new InvalidOperationException("This patient is no longer on this PC.");
                (PapersHistory history, PapersAdded kept) = Papers.AddToHistory(HistoryOf(patient), keep.Conditions, keep.Medicines, keep.Operations, keep.Allergies, today);
                // The history is rewritten only when one of these counts rose; social and family
                // history are carried over unchanged.
                if (kept.Conditions + kept.Medicines + kept.Operations > 0)
                    store.UpdateHistory(patient.LocalId, new PatientHistory(history.Diseases, history.Medications, history.Surgeries, patient.SocialHistory ?? "", patient.FamilyHistory ?? ""));
                // The allergy text lives in a separate record with vaccinations and blood group,
                // which are carried over.
                if (kept.Allergies > 0)
                    store.UpdateMoreHistory(patient.LocalId, new MoreHistory(patient.Vaccinations ?? "", history.OtherAllergies, patient.BloodGroup ?? ""));

                // Medicine allergies are also added to the structured allergy list; counting
                // before and after measures how many actually went in.
                int before = store.GetAllergies(patient.LocalId).Count;
                foreach (PaperAllergy allergy in keep.Allergies.Where(item => item.Medicine))
                    store.AddAllergy(patient.LocalId, allergy.Substance);
                // Allergies added is the text merge count plus the growth of the list: a text
                // count of 1 with the list going from 2 to 3 gives 2.
                return kept with { Allergies = kept.Allergies + store.GetAllergies(patient.LocalId).Count - before };
            });

            if (started != run) return;
            // The readings count comes from the service, not the local store.
            addedText = Papers.Describe(added with { Readings = readings });
            stage = "saved";
            // Kept tells the host the record changed, after stage is already "saved".
            Kept?.Invoke();
        }
        catch (Exception exception) when (exception is RecordsProblem or ArgumentException or InvalidOperationException)
        {
            if (started != run) return;
            error = exception is RecordsProblem problem && problem.Offline
                ? "What you ticked could not be added. Check the connection and try again."
                : exception.Message;
            // Any failure returns to review with the ticks still in place so the user can try
            // again.
            stage = "review";
        }
        catch (NotLinkedException)
        {
            if (started != run) return;
            error = "This PC is no longer linked to Ixralio.";
            stage = "review";
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A problem with a picked file whose message is shown to the user as it stands.
    /// </summary>
    private sealed class PaperProblem(string message) : Exception(message);
    /// <summary>
    /// A prepared file waiting to be read; Pdf picks the icon in the list.
    /// </summary>
    private sealed record Chosen(int Id, PaperFile File, bool Pdf, long OriginalSize);
    private sealed record TickedItems(List<PaperCondition> Conditions, List<PaperMedicine> Medicines, List<PaperAllergy> Allergies, List<PaperOperation> Operations, List<PaperReading> Readings)
    {
        /// <summary>
        /// Sum of the five lists, used for the keep button's count and to refuse saving nothing.
        /// </summary>
        public int Total => Conditions.Count + Medicines.Count + Allergies.Count + Operations.Count + Readings.Count;
    }
}
