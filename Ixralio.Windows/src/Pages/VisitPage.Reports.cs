/*
 * Builds the visit page's reports area in two hosts: scanHost, which offers uploading reports, and
 * reportsList, which lists the patient's stored reports as summary cards or one inline editor.
 * Both are drawn from page state rather than holding their own. Records being null means offline,
 * reports holds the loaded list, scanner tracks an open upload, and editingReport names the one
 * report being edited together with its draft. Handlers change that state and then call
 * ShowReports to rebuild the whole list, so a card switches between summary and editor only
 * through a rebuild. Saving sends the draft to the record server and swaps the returned report
 * into the list by id.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

/// <summary>The patient's reports, kept with the visit: each can be left unreviewed or marked normal or abnormal, and the values read from one are checked and filled into the visit's test results. Adding and reading are on for a patient once the record reaches Ixralio.</summary>
public partial class VisitPage
{
    /// <summary>
    /// Rebuilds the upload area from scratch on each call, choosing among three layouts: an offline
    /// notice, the assisted reading panel, or a plain upload panel for typing values by hand.
    /// </summary>
    void ShowScanner()
    {
        scanHost.Children.Clear();
        var loaded = Records;
        if (loaded is null)
        {
            // Reading needs the record server. Offline it says so rather than offering a button that cannot follow through, and notes that what was typed is kept.
            var message = patient?.ServerId is null
                ? "Reports can be added once this patient has synced to Ixralio."
                : "Reading reports needs a connection to Ixralio. Values you type in above are kept with this visit.";
            scanHost.Children.Add(new Border
            {
                Background = Ui.Brush("#F8FAFC"),
                BorderBrush = Ui.Brush("#E2E8F0"),
                BorderThickness = new(Ui.Hair),
                CornerRadius = new(6),
                Padding = new(16),
                Child = Small(message),
            });
            return;
        }

        // The analysis step can be switched off; then the doctor types the result values in by hand.
        var enabled = AiService.Enabled != false;
        // The scanner's progress view is built only while an upload is open and is told whether
        // assisted reading is on; both layouts place it under their header.
        var progress = scanner.Open ? scanner.View(enabled) : null;

        if (enabled)
        {
            var reportActions = new StackPanel();
            var upload = AiKit.Button("Upload reports", AiKit.Sparkle(15, Ui.Brush("#FFFFFF")), (_, _) => { StartScan(); });
            // Disabled while an upload is open, so a second one cannot be started over it.
            upload.IsEnabled = !scanner.Open;
            reportActions.Children.Add(upload);
            var importer = new StackPanel();
            // The orb shows Thinking while the scanner is open and Idle otherwise.
            importer.Children.Add(AiKit.Header(
                new AiKit.Orb(42, true) { State = scanner.Open ? AiKit.OrbState.Thinking : AiKit.OrbState.Idle },
                "Read the values from a report",
                new TextBlock { Text = "Upload lab reports as PDF or Word files, several at once if the patient brought more than one. The values are read for you to check, then filled into the test results. The files are not kept." },
                reportActions));
            if (progress is not null) importer.Children.Add(new Border
            {
                Padding = new(20, 0, 20, 20),
                Child = progress,
            });
            scanHost.Children.Add(AiKit.Panel(importer));
            return;
        }

        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Add reports", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") });
        header.Children.Add(Small("Store the lab's report and type its values in beside it."));

        var button = new Button
        {
            Content = "+ Upload reports",
            Padding = new(16, 7, 16, 8),
            Foreground = Ui.Brush("#185791"),
            Background = Ui.Brush("#F3F8FD"),
            BorderBrush = Ui.Brush("#C9DDF1"),
            IsEnabled = !scanner.Open,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => StartScan();

        // Two columns: the header takes the remaining width and the button keeps its natural size
        // on the right.
        var header_row = new Grid { ColumnSpacing = 12 };
        header_row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header_row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header_row.Children.Add(header);
        Grid.SetColumn(button, 1);
        header_row.Children.Add(button);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(header_row);
        if (progress is not null) stack.Children.Add(progress);

        scanHost.Children.Add(new Border
        {
            Background = Ui.Brush("#F8FAFC"),
            BorderBrush = Ui.Brush("#E2E8F0"),
            BorderThickness = new(Ui.Hair),
            CornerRadius = new(6),
            Padding = new(16),
            Child = stack,
        });
    }

    /// <summary>
    /// Starts a new upload: it clears any message, abandons an open edit without saving its draft,
    /// opens the scanner, then rebuilds the list so no card is left in edit mode.
    /// </summary>
    void StartScan()
    {
        SayReports(null, false);
        editingReport = null;
        scanner.Start();
        ShowReports();
    }

    /// <summary>
    /// Rebuilds every card from reports and editingReport; the handlers below call it after each
    /// state change rather than patching single cards.
    /// </summary>
    void ShowReports()
    {
        reportsList.Children.Clear();
        if (Records is null)
        {
            reportsList.Children.Add(Small("The patient's reports show here when this PC is online."));
            return;
        }
        if (reports.Count == 0)
        {
            // One dashed box with the message in it.
            var empty = Small("No reports stored for this patient yet.");
            empty.TextAlignment = TextAlignment.Center;
            var wrapper = new Grid();
            // The rectangle and the padded border share the grid's single cell, so the dashed
            // outline stretches to the size of the text block.
            wrapper.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Stroke = Ui.Brush("#CBD5E1"),
                StrokeThickness = 1,
                RadiusX = 6,
                RadiusY = 6,
                StrokeDashArray = new() { 4, 3 },
            });
            wrapper.Children.Add(new Border { Padding = new(16, 18, 16, 20), Child = empty });
            reportsList.Children.Add(wrapper);
            return;
        }
        foreach (var report in reports)
        {
            // At most one card is an editor: the one whose id matches editingReport. It is built
            // from the stored draft, so typed changes survive a rebuild.
            var card = editingReport?.ReportId == report.Id ? ReportEditor(report, editingReport.Value.Draft) : ReportSummary(report);
            reportsList.Children.Add(new Border
            {
                Style = Ui.Style("Card"),
                Padding = new(14),
                Child = card,
            });
        }
    }

    /// <summary>
    /// Read-only card for one report: title and status pill, date and size line, condition flags
    /// when abnormal, result chips, note, and the actions.
    /// </summary>
    StackPanel ReportSummary(PatientReport report)
    {
        var stack = new StackPanel { Spacing = 4 };

        var titleRow = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 4 };
        titleRow.Children.Add(new TextBlock { Text = report.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        // Unreviewed is checked before the abnormal flag, so a report not yet reviewed never shows
        // as normal or abnormal; its wording changes once values have been read from it.
        var pill = report.Unreviewed
            ? Pill(report.Results.Count > 0 ? "FROM PATIENT · READ, NOT REVIEWED" : "FROM PATIENT · NOT REVIEWED", "#FFFBEB", "#92400E", "#FCD34D")
            : report.Abnormal
                ? Pill("ABNORMAL", "#FEE2E2", "#991B1B", "#FCA5A5")
                : Pill("NORMAL", "#ECFDF5", "#065F46", "#A7F3D0");
        ((TextBlock)pill.Child).FontSize = 11;
        ((TextBlock)pill.Child).FontWeight = FontWeights.Bold;
        ((TextBlock)pill.Child).CharacterSpacing = 40;
        titleRow.Children.Add(pill);
        stack.Children.Add(titleRow);

        // The size part appears only for a stored file; with SizeBytes 0 the line reads the date,
        // then "added by" and the name.
        stack.Children.Add(Small($"{Display.Date(report.ReportDate)} · {(report.SizeBytes > 0 ? FileSize(report.SizeBytes) + " · " : "")}added by {report.UploadedByName}"));

        // An abnormal report with no conditions is called out, since the prescribing flags come
        // only from the chosen conditions.
        if (report.Abnormal)
        {
            if (report.Conditions.Count > 0)
            {
                var flags = new WrapPanel { HorizontalSpacing = 4, VerticalSpacing = 4, Margin = new(0, 2, 0, 0) };
                flags.Children.Add(Small("Flags when prescribing:", "#334155", 12));
                foreach (var code in report.Conditions)
                    flags.Children.Add(Pill(code, "#FEF2F2", "#991B1B", "#FECACA"));
                stack.Children.Add(flags);
            }
            else
            {
                stack.Children.Add(Small("No condition chosen, so nothing will be flagged.", "#B45309", 12));
            }
        }

        if (report.Results.Count > 0)
        {
            var values = new WrapPanel { HorizontalSpacing = 4, VerticalSpacing = 4, Margin = new(0, 2, 0, 0) };
            // Out-of-range results are listed first, then the rest; each Where keeps the stored
            // order within its group.
            foreach (var result in report.Results.Where(result => result.IsOff).Concat(report.Results.Where(result => !result.IsOff)))
            {
                var test = LabCatalogue.Find(result.Key);
                // A unit on the result wins, then the catalogue's unit, then none.
                var unit = result.Unit != "" ? result.Unit : test?.Unit ?? "";
                // Example: a result with catalogue label "Creatinine", value 2.1, no unit of its
                // own, catalogue unit mg/dL, off with flag HIGH gives "Creatinine 2.1 mg/dL ·
                // High". Any other flag on an off result reads Low, and a key missing from the
                // catalogue is shown as it is.
                var text = $"{test?.Label ?? result.Key} {result.Value}{(unit == "" ? "" : " " + unit)}{(result.IsOff ? " · " + (result.Flag == "HIGH" ? "High" : "Low") : "")}";
                var chip = result.IsOff
                    ? Pill(text, "#FEF2F2", "#991B1B", "#FECACA")
                    : Pill(text, "#F8FAFC", "#475569", "#E2E8F0");
                ((TextBlock)chip.Child).FontSize = 11;
                chip.Padding = new(8, 1, 8, 2);
                values.Children.Add(chip);
            }
            stack.Children.Add(values);
        }

        if (report.Note is not null)
            stack.Children.Add(Small(report.Note, "#475569", 12));

        var edit = new HyperlinkButton { Content = report.Unreviewed ? "Mark normal or abnormal" : "Edit", FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = new(0, 2, 6, 2), Foreground = Ui.Brush("#185791") };
        edit.Click += (_, _) =>
        {
            // The draft copies the conditions into a new list, so editing them leaves the report
            // untouched until a save. A missing note becomes empty text, and a date not exactly in
            // yyyy-MM-dd form falls back to today.
            editingReport = (report.Id, new()
            {
                Title = report.Title,
                Status = report.Status,
                Conditions = [.. report.Conditions],
                Note = report.Note ?? "",
                ReportDate = DateOnly.TryParseExact(report.ReportDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : today,
            });
            ShowReports();
        };

        var delete = new HyperlinkButton { Content = "Delete", FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = new(0, 2, 6, 2), Foreground = Ui.Brush("#DC2626") };
        delete.Click += async (_, _) => await DeleteReportAsync(report, delete);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 2, 0, 0) };
        // Reading is offered only for a patient-supplied report with stored content, and only when
        // the reading service reports ready.
        if (report.FromPatient && report.SizeBytes > 0 && AiService.Ready)
        {
            // readingReports holds the ids being read, so for such a report the link shows
            // Reading… and stays disabled.
            var reading = readingReports.Contains(report.Id);
            var read = new HyperlinkButton { Content = reading ? "Reading…" : report.Results.Count > 0 ? "Read again" : "Read values", IsEnabled = !reading, FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = new(0, 2, 6, 2), Foreground = Ui.Brush("#6D28D9") };
            read.Click += async (_, _) =>
            {
                // A second read is requested when the report already has results. The success
                // message and RecordsChanged follow only when a result came back and
                // AddToTestResults returned true.
                var stored = await ReadStoredReportAsync(report, again: report.Results.Count > 0);
                if (stored is not null && AddToTestResults(stored))
                {
                    SayReports("The values were read and added to this visit's test results. Check them against the report.", false);
                    RecordsChanged();
                }
            };
            actions.Children.Add(read);
        }
        actions.Children.Add(edit);
        actions.Children.Add(delete);
        stack.Children.Add(actions);

        return stack;
    }

    /// <summary>
    /// The inline editor works on draft, which outlives rebuilds, rather than on the report;
    /// nothing reaches the server until Save changes.
    /// </summary>
    StackPanel ReportEditor(PatientReport report, ReportDraft draft)
    {
        var stack = new StackPanel { Spacing = 14 };

        var title = new TextBox { Text = draft.Title, MaxLength = 120, FontSize = 14, PlaceholderText = "e.g. Renal function tests" };
        // A calendar rather than a date slot: a date typed into a box is free text, and a report date is not.
        var reportDate = new CalendarDatePicker
        {
            Width = 190,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
            Date = new DateTimeOffset(draft.ReportDate.ToDateTime(TimeOnly.MinValue)),
            MaxDate = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue)),
        };
        // A cleared date is ignored, so the draft keeps its last date; MaxDate keeps later dates
        // out of the picker.
        reportDate.DateChanged += (_, args) =>
        {
            if (args.NewDate is { } chosen) draft.ReportDate = DateOnly.FromDateTime(chosen.Date);
        };
        var titleAndDate = new Grid { ColumnSpacing = 12 };
        titleAndDate.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        titleAndDate.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        titleAndDate.Children.Add(VisitUi.Field("Title", title, "exam", null));
        var reportDateField = VisitUi.Field("Report date", reportDate, "exam", null);
        Grid.SetColumn(reportDateField, 1);
        titleAndDate.Children.Add(reportDateField);
        stack.Children.Add(titleAndDate);

        // Declared first so the change callback can refer to the Choice it belongs to.
        Choice? result = null;
        result = new Choice("Result",
        [
            new("Normal", "NORMAL", "#D1FAE5", "#065F46", "#6EE7B7"),
            new("Abnormal", "ABNORMAL", "#FEE2E2", "#991B1B", "#FCA5A5"),
        ], () =>
        {
            // Deselecting the chosen option is undone by putting the draft's status back, and
            // picking the current value again changes nothing.
            if (result!.Value == "") result.Set(draft.Status);
            if (result.Value == draft.Status) return;
            draft.Status = result.Value;
            // Switching back to normal drops any chosen conditions, and the rebuild then hides the
            // conditions block, which shows only for ABNORMAL.
            if (draft.Status == "NORMAL") draft.Conditions.Clear();
            // The editor is rebuilt from the draft, so the title box's text is copied in first.
            draft.Title = title.Text;
            ShowReports();
        }, "solid");
        result.Set(draft.Status);
        stack.Children.Add(result.View);

        if (draft.Status == "ABNORMAL")
        {
            // The same rebuild follows each change of conditions and keeps the title typed so far.
            stack.Children.Add(ReportScanner.ConditionsBlock(draft.Conditions, listedConditions, "Which condition does it show?", "Medicines to avoid for it will be flagged.", true, () => { draft.Title = title.Text; ShowReports(); }));
        }

        var note = new TextBox { Text = draft.Note, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxLength = 1000, FontSize = 14, PlaceholderText = "e.g. creatinine 2.1, eGFR 32" };
        note.TextChanged += (_, _) => draft.Note = note.Text;
        stack.Children.Add(VisitUi.Field("Note", note, "exam", "(optional)"));

        // Save starts disabled for a blank or spaces-only title and is checked again on every
        // keystroke in the title box.
        var save = new Button { Content = "Save changes", Style = Ui.Style("PrimaryButton"), Padding = new(20, 7, 20, 8), IsEnabled = draft.Title.Trim() != "" };
        title.TextChanged += (_, _) => { draft.Title = title.Text; save.IsEnabled = draft.Title.Trim() != ""; };
        save.Click += async (_, _) =>
        {
            // Offline there is nothing to save to, so the click does nothing.
            if (Records is not { } loaded) return;
            save.IsEnabled = false;
            try
            {
                // The title is sent trimmed and the date as invariant yyyy-MM-dd, the same form
                // the Edit link parses back.
                var updated = await loaded.Api.UpdateReportAsync(loaded.Id, report.Id, draft.Title.Trim(), draft.ReportDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), draft.Status, draft.Conditions, draft.Note);
                // The server's copy replaces the report with the same id, and the other reports
                // keep their places.
                reports = reports.Select(item => item.Id == report.Id ? updated : item).ToList();
                editingReport = null;
                SayReports(null, false);
                RecordsChanged();
            }
            catch (RecordsProblem problem) { SayReports(problem.Message, true); }
            catch (NotLinkedException) { SayReports("This PC is no longer linked to Ixralio.", true); }
            // On success the list returns to summaries. On failure editingReport is kept, so the
            // editor is rebuilt from the draft with a new, enabled Save button and the error
            // shown.
            ShowReports();
        };

        var cancel = new Button { Content = "Cancel", Padding = new(16, 7, 16, 8) };
        // Cancel drops the draft, and the report shows as it was last saved.
        cancel.Click += (_, _) => { editingReport = null; ShowReports(); };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        stack.Children.Add(actions);

        return stack;
    }
}
