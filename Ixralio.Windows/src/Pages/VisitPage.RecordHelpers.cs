/*
 * Builds the record parts of the visit page and keeps this visit's report and lab state up to
 * date. The parts are the logged-calls list, the section, box and field helpers, the
 * pregnancy-status picker and the date formatting. BuildReports creates the scanner and the report
 * containers, and SayReports writes into those containers. LoadRecordsAsync then pulls lab values
 * and reports from the server. It starts ReadPatientReportsAsync, which reads each unreviewed
 * report the patient sent and appends its values to testResults through AddToTestResults. All
 * server work goes through the Records property, which is null unless the session is online, a
 * records API exists and the patient has a server id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    private static string ReproductiveLabel(string status)
    {
        // Defers to PatientAlerts, so this page and the alerts use the same wording for each
        // status.
        return PatientAlerts.ReproductiveLabel(status);
    }

    private UIElement CallsContent()
    {
        // A null record with no recordProblem means the load is still running; once a problem is
        // set, its text follows the connection message.
        if (serverRecord is null)
            return Muted(recordProblem is null ? "Reading…" : "This needs a connection to Ixralio. " + recordProblem);
        // A record with no Calls list is treated the same as an empty one.
        IReadOnlyList<PhoneCall> calls = serverRecord.Calls ?? [];
        if (calls.Count == 0)
            return Muted("No calls logged " + (serverRecord.Since is not null ? "since the last visit (" + DateText(serverRecord.Since) + ")" : "recently") + ".");

        var panel = new StackPanel { Spacing = 8 };
        foreach (PhoneCall call in calls)
        {
            var text = new StackPanel { Spacing = 3 };

            var heading = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            heading.Inlines.Add(new Run { Text = call.Heading });
            // The time goes in the same line as the heading, at normal weight and in a lighter
            // grey, so the heading stands out.
            heading.Inlines.Add(new Run { Text = " · " + call.When, FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#64748B") });
            text.Children.Add(heading);

            // What the patient said — only present when they gave one.
            if (call.Reported is { } said)
                text.Children.Add(new TextBlock { Text = "Said: " + said, FontSize = 14, Foreground = Ui.Brush("#334155"), TextWrapping = TextWrapping.Wrap });

            text.Children.Add(new TextBlock { Text = "Advised: " + call.Advice, FontSize = 14, Foreground = Ui.Brush("#0F172A"), TextWrapping = TextWrapping.Wrap });
            // Each call gets its own white box with a light edge.
            panel.Children.Add(Box(text, "#E2E8F0", "#FFFFFF"));
        }
        return panel;
    }

    // One titled block of the visit page.
    private static Border Section(string id, string title, string glyph, UIElement content)
    {
        var body = new StackPanel { Spacing = 14 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(4),
            Background = Ui.Brush("#EFF6FF"),
            Child = Ui.Icon(glyph, 14, Ui.Brush("#1D4ED8")),
        });
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(head);
        body.Children.Add(content);
        // The id is kept on Tag, so the section's border can be matched to its id.
        return new Border
        {
            Tag = id,
            Background = Ui.Brush("#FFFFFF"),
            BorderBrush = Ui.Brush("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(20),
            Child = body,
            IsTabStop = false,
        };
    }

    // A bordered box, as drawn around each logged call.
    private static Border Box(UIElement content, string edge, string back)
    {
        return new Border
        {
            Background = Ui.Brush(back),
            BorderBrush = Ui.Brush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 11),
            Child = content,
        };
    }

    // A label above a value.
    private static StackPanel Field(string label, string value, string? color = null)
    {
        return new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#64748B"),
                },
                new TextBlock
                {
                    Text = value,
                    FontSize = 14,
                    FontWeight = color is null ? FontWeights.Normal : FontWeights.SemiBold,
                    Foreground = Ui.Brush(color ?? (value == "None recorded" ? "#94A3B8" : "#0F172A")),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
    }

    // Pregnancy and breastfeeding as a field with its own control. A patient who has
    // never answered is shown as not recorded.
    private StackPanel StatusField()
    {
        // A missing patient counts the same as a patient with no status: both show "Not recorded"
        // in an amber-brown colour.
        string? status = patient?.ReproductiveStatus;
        string label = status is null ? "Not recorded" : ReproductiveLabel(status);

        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush(status is null ? "#92400E" : "#0F172A"),
        });
        inner.Children.Add(new LucideIcon
        {
            Icon = "chevron-down",
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Picking from the flyout calls ChangeStatusAsync with the chosen status and false.
        var picker = new Button
        {
            Content = inner,
            Padding = new Thickness(10, 4, 9, 5),
            CornerRadius = new CornerRadius(6),
            Background = Ui.Brush("#FFFFFF"),
            BorderBrush = Ui.Brush("#CBD5E1"),
            BorderThickness = new Thickness(1),
            Flyout = PatientAlerts.StatusMenu(status, chosen => ChangeStatusAsync(chosen, false)),
        };
        ToolTipService.SetToolTip(picker, "Change the pregnancy / breastfeeding status");
        // The accessible name carries the current label, for example "Pregnancy and breastfeeding:
        // Not recorded. Change".
        AutomationProperties.SetName(picker, "Pregnancy and breastfeeding: " + label + ". Change");

        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Text = "Pregnancy and breastfeeding",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#64748B"),
                },
                picker,
            },
        };
    }

    private static string Lines(IEnumerable<string> lines)
    {
        // Blank and whitespace-only lines are dropped, so ["a", " ", "b"] gives "a\nb". If every
        // line is blank, the result is "None recorded", which Field greys out.
        var joined = string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        return joined.Length > 0 ? joined : "None recorded";
    }

    private static string Join(string primary, string secondary)
    {
        // Only an exactly empty secondary is left out: ("Tablet", "") gives "Tablet", ("Tablet",
        // "daily") gives "Tablet · daily", and a single space still adds the separator.
        return secondary == "" ? primary : primary + " · " + secondary;
    }

    private static TextBlock Muted(string text)
    {
        return new TextBlock { Text = text, FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap };
    }

    private static TextBlock Small(string text)
    {
        return new TextBlock { Text = text, FontSize = 14, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap };
    }

    private static void AddCell(Grid row, int column, FrameworkElement cell)
    {
        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    private static Border StatusChip(string status)
    {
        // Any status other than the two exact codes, including lowercase forms, shows as not
        // reviewed.
        return status switch
        {
            "ABNORMAL" => Ui.Chip("Abnormal", "red"),
            "NORMAL" => Ui.Chip("Normal", "green"),
            _ => Ui.Chip("Not reviewed", "amber"),
        };
    }

    private static Border? FlagChip(string flag)
    {
        // Flags other than these two give no chip, so callers must skip a null result.
        return flag switch
        {
            "URGENT" => Ui.Chip("Urgent", "red"),
            "FOLLOW_UP" => Ui.Chip("Needs follow-up", "amber"),
            _ => null,
        };
    }

    // A link that opens the original file in the app itself.
    private HyperlinkButton OpenFileLink(int reportId, string title)
    {
        var link = new HyperlinkButton
        {
            Content = "Open",
            FontSize = 13,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The URL is built at click time from the current patient; a null ServerId leaves that
        // path segment empty.
        link.Click += (_, _) => OpenWeb($"/api/patients/{patient?.ServerId}/reports/{reportId}/file", title);
        return link;
    }

    private void OpenWeb(string path, string title)
    {
        if (patient is null)
            return;
        // The return selection lets the web page come back to this visit: EditVisit when an
        // existing visit is being edited, otherwise just the patient's local id.
        object returnSelection = editing is not null
            ? new EditVisit(patientLocalId!, editing.LocalId)
            : patientLocalId!;

        ShellPage.Current?.Open(typeof(WebPage), new WebArea(path, title, typeof(VisitPage), returnSelection, patient.FullName + "'s visit"));
    }

    private static string DateText(string date)
    {
        // A plain date prints as it is; a timestamp is shown on its local day.
        if (DateOnly.TryParseExact(date.Length >= 10 ? date[..10] : date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly day) && date.Length <= 10)
            return day.ToString("d MMM yyyy", British);

        // A timestamp is shown on its local day, so a time late in the evening in UTC can land on
        // the next local day; text that cannot be parsed is returned unchanged.
        if (!DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset at))
            return date;
        return at.ToLocalTime().ToString("d MMM yyyy", British);
    }

    private static string DateTimeText(string date)
    {
        // Shows day, short month and 24-hour local time; text that cannot be parsed is returned as
        // it is.
        if (!DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset at))
            return date;
        return at.ToLocalTime().ToString("d MMM, HH:mm", British);
    }

    // The patient's server record, when the session is online and the patient has
    // already been sent up. Null otherwise.
    private (RecordsApi Api, int Id)? Records
    {
        get
        {
            // All three conditions are needed; a patient not yet sent to the server has no
            // ServerId, so it gets null here.
            if (Ixralio.Windows.Services.PageKit.Online
                && AppServices.Current.Records is { } api
                && patient?.ServerId is int id)
                return (api, id);
            return null;
        }
    }

    private static string FileSize(long bytes) => ReportScanner.FileSize(bytes);

    private static TextBlock Small(string text, string colour, double size = 12) => ReportScanner.Small(text, colour, size);

    private static Border Pill(string text, string back, string fore, string? edge = null) => ReportScanner.Pill(text, back, fore, edge);

    // The scanner goes above the lab entries; the list of reports goes at the end of
    // the tests panel.
    private void BuildReports(StackPanel card)
    {
        // The scanner is given functions rather than values, so it reads the current records,
        // name, date and conditions each time it needs them.
        scanner = new ReportScanner(
            () => Records,
            () => patient?.FullName ?? "",
            () => today,
            () => listedConditions,
            true);
        scanner.Changed += ShowScanner;
        scanner.Saved += (PatientReport saved, List<LabResult> results, string date, bool _) =>
        {
            // The new report goes to the top of the list.
            reports.Insert(0, saved);

            // Its values go into this visit's test results at once.
            string summary = LabCatalogue.FormatResults(results, Ixralio.Windows.Services.Display.Date(date));
            if (summary != "")
            {
                string combined = testResults!.Trim() == "" ? summary : testResults.Trim() + "\n" + summary;
                // The combined text is cut to its first 6000 characters. For example, 5900
                // existing characters plus a newline and a 200-character summary make 6101, and
                // the last 101 characters of the new summary are lost.
                testResults = combined.Length > 6000 ? combined[..6000] : combined;
            }

            SayReports(summary != ""
                ? "Report saved, and its values were added to this visit's test results."
                : "Report saved.");
            RecordsChanged();
            ShowReports();
        };

        scanHost = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The scanner host goes directly before labEntryList, so labEntryList must already be a
        // child of card.
        card.Children.Insert(card.Children.IndexOf(labEntryList), scanHost);

        reportsMessage = new TextBlock { FontSize = 14, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        reportsList = new StackPanel { Spacing = 12 };

        reportsBlock = new StackPanel { Spacing = 12 };
        reportsBlock.Children.Add(new TextBlock { Text = "Reports", Style = Ui.Style("SectionTitle"), FontSize = 16 });
        reportsBlock.Children.Add(reportsMessage);
        reportsBlock.Children.Add(reportsList);
        // The reports block is added at the end of the tests panel.
        TestsPanel.Children.Add(reportsBlock);

        ShowScanner();
        ShowReports();
    }

    private async Task LoadRecordsAsync()
    {
        if (Records is not { } records)
            return;
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var values = records.Api.GetLabValuesAsync(records.Id, CancellationToken.None);
            var stored = records.Api.GetReportsAsync(records.Id, CancellationToken.None);
            await Task.WhenAll(values, stored);

            // Entries written on this device and not sent yet stay; the server's
            // values replace the rest.
            labEntries.RemoveAll(entry => entry.ServerId is not null);
            labEntries.AddRange(values.Result.Select(value => new LabEntry(
                value.Key,
                value.Label,
                value.Value,
                value.Unit != "" ? value.Unit : LabCatalogue.Find(value.Key)?.Unit ?? "",
                value.MeasuredAt,
                value.Id)));
            reports = stored.Result;
            ShowLabEntries();
            ShowReports();
            // The diagnosis context is redrawn only when the page is on step 2.
            if (step == 2)
                ShowDiagnosisContext();

            // What the patient sent since this record was last opened. Those that
            // still need their values read start doing so at once.
            _ = ReadPatientReportsAsync();
        }
        catch (RecordsProblem)
        {
            // Nothing on the server, or could not be reached — the page goes on
            // working from this device's own records.
        }
        catch (NotLinkedException)
        {
        }
    }

    private async Task<PatientReport?> ReadStoredReportAsync(PatientReport report, bool again)
    {
        // readingReports.Add returns false when this report is already being read, so a second
        // request for the same report returns null instead of reading it twice.
        if (Records is not { } records || !readingReports.Add(report.Id))
            return null;
        ShowReports();
        try
        {
            (PatientReport read, string problem) = await records.Api.ReadStoredAsync(records.Id, report.Id, again, CancellationToken.None);
            // The read copy replaces the listed report with the same id. If that report has left
            // the list, the copy is still returned.
            int at = reports.FindIndex(candidate => candidate.Id == read.Id);
            if (at >= 0)
                reports[at] = read;
            // A non-empty problem is shown as an error, but the read report is still used.
            if (problem != "")
                SayReports(problem, true);
            AiService.RefreshAsync();
            return read;
        }
        catch (RecordsProblem problem)
        {
            SayReports(problem.Message, true);
            return null;
        }
        catch (NotLinkedException)
        {
            return null;
        }
        finally
        {
            // Runs on success and on failure, so the report can be read again later and the list
            // no longer shows it as being read.
            readingReports.Remove(report.Id);
            ShowReports();
        }
    }

    // Puts one report's values into this visit's test results, once.
    private bool AddToTestResults(PatientReport report)
    {
        string summary = LabCatalogue.FormatResults(report.Results, Ixralio.Windows.Services.Display.Date(report.ReportDate));
        // Adding is skipped when the summary is empty or its exact text already appears in
        // testResults, which stops the same report being added twice.
        if (summary == "" || testResults!.Contains(summary, StringComparison.Ordinal))
            return false;
        string combined = testResults.Trim() == "" ? summary : testResults.Trim() + "\n" + summary;
        // Uses the same 6000-character cap as a newly scanned report.
        testResults = combined.Length > 6000 ? combined[..6000] : combined;
        return true;
    }

    // Reads each unreviewed report the patient has sent since the last visit that has
    // no values yet, and moves their values into this visit's test results — once each.
    private async Task ReadPatientReportsAsync()
    {
        if (patientReportsRead || Records is null)
            return;
        // Set before any await, so a second call made during reading returns at once.
        patientReportsRead = true;
        // Keeps unreviewed reports from the patient that were created on or after lastSeenDate,
        // comparing yyyy-MM-dd text. A CreatedAt shorter than ten characters counts as
        // "9999-12-31" and always passes, and an empty lastSeenDate lets every report through.
        List<PatientReport> waiting = reports
            .Where(report => report.FromPatient && report.Unreviewed
                && (lastSeenDate == "" || string.CompareOrdinal(report.CreatedAt.Length >= 10 ? report.CreatedAt[..10] : "9999-12-31", lastSeenDate) >= 0))
            .ToList();
        if (waiting.Count == 0)
            return;

        int added = 0;
        foreach (PatientReport report in waiting)
        {
            // A report is only read when it has no values, has file bytes and the AI service is
            // ready. If reading fails and returns null, the unread report is used.
            PatientReport current = report.Results.Count == 0 && report.SizeBytes > 0 && AiService.Ready
                ? await ReadStoredReportAsync(report, again: false) ?? report
                : report;
            if (AddToTestResults(current))
                added++;
        }

        string what = waiting.Count == 1 ? "The patient sent 1 report" : $"The patient sent {waiting.Count} reports";
        // For example, 3 waiting and 2 added gives "The patient sent 3 reports since the last
        // visit. The values of 2 were read and added…".
        SayReports(added > 0
            ? what + " since the last visit. " + (added == waiting.Count ? (added == 1 ? "Its values were" : "Their values were") : $"The values of {added} were") + " read and added to this visit's test results: check them against the report, then mark it normal or abnormal."
            : what + " since the last visit. " + (waiting.Count == 1 ? "It is" : "They are") + " listed here, not reviewed yet.");
        // Nothing else is refreshed when no values were added.
        if (added > 0)
            RecordsChanged();
    }

    private void SayReports(string? text, bool error = false)
    {
        reportsMessage.Text = text ?? "";
        reportsMessage.Foreground = Ui.Brush(error ? "#DC2626" : "#047857");
        // Null or empty text hides the message; errors are red and other messages green.
        reportsMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RecordsChanged()
    {
        // Progress is redrawn first, then a check is scheduled to run at once.
        ShowProgress();
        ScheduleCheck(immediate: true);
    }
}
