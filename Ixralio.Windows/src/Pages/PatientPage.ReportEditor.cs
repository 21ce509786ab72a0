/*
 * Builds the patient page's report editor form, its edit and delete links, the list of typed lab
 * results, and the dengue watch actions. ChangeDengueAsync runs one server change at a time, then
 * rereads the watch and re-renders, using the shared fields dengueBusy, dengueSaid, dengue and
 * overviewSection. ReportEditor builds the controls from a ReportDraft and passes them to
 * WireReportEditor. The actions that call returns are what the result choice and the conditions
 * block invoke. Report links appear only while Connection is set.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Hands the print dialog to DengueDialogAsync under the key "notice", which supplies the
    /// connection whose Api and PatientId are used here.
    /// </summary>
    Task PrintDengueNoticeAsync() => DengueDialogAsync("notice", connection =>
        DengueDialogs.PrintNoticeAsync(XamlRoot, patient!, connection.Api, connection.PatientId));

    /// <summary>Send one change to the server, then read the dengue watch again.</summary>
    async Task ChangeDengueAsync(string key, Func<RecordsApi, int, Task<string?>> change)
    {
        (RecordsApi Api, int PatientId)? connection = Connection;
        // With no connection, or while another change is still running, the call returns silently,
        // so only one dengue change runs at a time.
        if (connection == null || dengueBusy != null)
        {
            return;
        }
        // The key is stored before any await, so a second call is refused. Clearing dengueSaid and
        // rendering drops the previous message and shows the busy state.
        dengueBusy = key;
        dengueSaid = null;
        Render(false);
        try
        {
            // A non-null string from the change becomes a success message. A null result shows
            // nothing.
            string? info = await change(connection.Value.Api, connection.Value.PatientId);
            if (info != null)
            {
                dengueSaid = (info, true);
            }
            (bool read, DengueWatch? updated) = await ReadDengueAsync(connection.Value.Api, connection.Value.PatientId);
            // The page may have switched patients during the awaits, so the reread watch is
            // applied only if the read succeeded and the server id still matches.
            if (read && patient?.ServerId == connection.Value.PatientId)
            {
                dengue = updated;
                // If the watch is gone while its section is open, the overview falls back to the
                // summary section.
                if (dengue == null && overviewSection == "dengue-watch")
                {
                    overviewSection = "summary";
                }
            }
        }
        catch (Exception error) when (error is RecordsProblem or NotLinkedException)
        {
            // Only RecordsProblem and NotLinkedException become a failure message. Any other
            // exception still propagates after the finally block.
            dengueSaid = (error.Message, false);
        }
        finally
        {
            // Always clears the busy key, even on failure. It re-renders only if the overview tab
            // is showing.
            dengueBusy = null;
            if (tab == "overview")
            {
                Render(false);
            }
        }
    }

    /// <summary>
    /// Uses the record's date when a record is loaded, otherwise the machine's local date.
    /// </summary>
    DateOnly ReportsToday => record?.Today ?? DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Stores the reports message. Passing well as true marks it as a success, and the default
    /// marks it as a problem.
    /// </summary>
    void SayReports(string text, bool well = false)
    {
        profileReportsSaid = text;
        profileReportsSaidWell = well;
    }

    /// <summary>One button for either kind of file.</summary>
    Button AddReportFileButton() => new()
    {
        Content = "+ Add photo or document",
        FontWeight = FontWeights.SemiBold,
        Padding = new Thickness(14, 8, 16, 9),
        VerticalAlignment = VerticalAlignment.Top,
        Foreground = Ui.Brush("#1D4ED8"),
        Background = Ui.Brush("#EFF6FF"),
        BorderBrush = Ui.Brush("#BFDBFE"),
        IsEnabled = newReport == null,
    };

    /// <summary>
    /// The form for one report: its title, the date it shows, whether the result is
    /// normal or abnormal, and a note.
    /// </summary>
    Border ReportEditor(PatientReport? report, ReportDraft draft)
    {
        StackPanel column = new() { Spacing = 14 };

        // Only a new report, which has no saved report, shows the name of the file it came from.
        if (report == null)
        {
            column.Children.Add(new TextBlock
            {
                Text = draft.FileName,
                FontSize = 13,
                Foreground = Ui.Brush("#5B6F86"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        TextBox title = new()
        {
            Text = draft.Title,
            MaxLength = 120,
            FontSize = 14,
            PlaceholderText = "e.g. Renal function tests",
        };
        // Both dates are midnight of their day, so MaxDate allows today and nothing later.
        CalendarDatePicker at = new()
        {
            Width = 190,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
            Date = new DateTimeOffset(draft.ReportDate.ToDateTime(TimeOnly.MinValue)),
            // A report cannot be dated after today.
            MaxDate = new DateTimeOffset(ReportsToday.ToDateTime(TimeOnly.MinValue)),
        };
        Grid fields = new() { ColumnSpacing = 12 };
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        // The title column takes the remaining width, and the date column takes only the width it
        // needs.
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fields.Children.Add(VisitUi.Field("Title", title));
        StackPanel field = VisitUi.Field("Report date", at);
        Grid.SetColumn(field, 1);
        fields.Children.Add(field);
        column.Children.Add(fields);

        // Normal or abnormal is all that is asked.
        Choice? result = null;
        (Action StatusChosen, Action ConditionsChanged) wired = default;
        // The lambda reads wired when it is called, not when it is created. It therefore uses the
        // actions assigned by WireReportEditor below, and it must not fire before that assignment.
        result = new Choice("Result",
        [
            new("Normal", "NORMAL", "#D1FAE5", "#065F46", "#6EE7B7"),
            new("Abnormal", "ABNORMAL", "#FEE2E2", "#991B1B", "#FCA5A5"),
        ],
        () => wired.StatusChosen(), "solid");
        // An empty status leaves the choice unselected.
        if (draft.Status != "")
        {
            result.Set(draft.Status);
        }
        column.Children.Add(result.View);

        // Which condition the result points to.
        if (draft.Status == "ABNORMAL")
        {
            // The conditions block appears only if the draft was already Abnormal when this form
            // was built.
            column.Children.Add(ReportScanner.ConditionsBlock(
                draft.Conditions, listedConditions,
                "Which condition does it show?", "Medicines to avoid for it will be flagged.", true, () => wired.ConditionsChanged()));
        }

        TextBox note = new()
        {
            Text = draft.Note,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
            MaxLength = 1000,
            FontSize = 14,
            PlaceholderText = "e.g. creatinine 2.1, eGFR 32",
        };
        column.Children.Add(VisitUi.Field("Note", note, "exam", "(optional)"));

        // Save starts disabled unless the trimmed title is non-empty and a status is chosen. For
        // example, a title of "  " keeps it disabled.
        Button save = new() { Content = report == null ? "Save report" : "Save changes", Style = Ui.Style("PrimaryButton"), Padding = new Thickness(20, 7, 20, 8), IsEnabled = draft.Title.Trim() != "" && draft.Status != "" };
        Button cancel = new() { Content = "Cancel", Padding = new Thickness(16, 7, 16, 8) };
        // This runs after every control exists, because the wiring receives all of them.
        wired = WireReportEditor(draft, report, result, title, note, at, save, cancel);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        // Without a result, say what is still needed to save.
        if (draft.Status == "")
        {
            buttons.Children.Add(new TextBlock
            {
                Text = "Choose Normal or Abnormal to save.",
                FontSize = 12,
                Foreground = Ui.Brush("#B45309"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        column.Children.Add(buttons);

        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(16, 14, 16, 16), Child = column };
    }

    /// <summary>Edit and delete, under a saved report. Nothing without a server link.</summary>
    void AddReportLinks(StackPanel actions, PatientReport report)
    {
        // Without a server link, a saved report shows no edit or delete links.
        if (Connection == null)
        {
            return;
        }
        // An unreviewed report first needs its result.
        HyperlinkButton edit = WordLink(report.Unreviewed ? "Mark normal or abnormal" : "Edit");
        actions.Children.Add(edit);
        HyperlinkButton delete = WordLink("Delete", true);
        actions.Children.Add(delete);
        WireReportRow(report, edit, delete);
    }

    /// <summary>Every lab field that has a result typed.</summary>
    List<(string Key, string Value, string Units)> LabFilled()
    {
        List<(string, string, string)> filled = [];
        // Preset lab fields count only when their trimmed value is non-empty. Each keeps its draft
        // key, and its unit is trimmed and may be empty.
        filled.AddRange(from draft in labDrafts where draft.Value.Value.Trim() != "" select (draft.Key, draft.Value.Value.Trim(), draft.Value.Unit.Trim()));
        // Custom rows need both a test name and a value. They come after the presets, keyed by
        // LabCatalogue.CustomKey of the trimmed test name.
        filled.AddRange(from row in labCustom where row.Test.Trim() != "" && row.Value.Trim() != "" select (LabCatalogue.CustomKey(row.Test.Trim()), row.Value.Trim(), row.Unit.Trim()));
        return filled;
    }
}
