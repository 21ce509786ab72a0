/*
 * Builds the patient overview's submenu and renders its reports section: the saved report cards, a
 * reader that pulls lab values out of uploaded files, and the actions that send reviews or
 * re-reads to the records server. RenderOverview turns overviewSection into submenu items and
 * calls the matching renderer. RenderReports then lays out, in order, the heading, the reader
 * frame, the outcome line, any draft editor, the report list and the lab values card. The reader
 * is made once by Scanner and reused: its Changed event rebuilds scannerFrame through ShowScanner,
 * and its Saved event puts the new report at the top of profileReports. ChangeReportAsync tracks
 * busy reports by id in profileReportsBusy and re-renders before and after each server call, and
 * profileReportsSaid with profileReportsSaidWell carry the outcome line between renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Ixralio.Windows.Pages
{
    public sealed partial class PatientPage : Page, IRefreshable
    {
        /// <summary>
        /// A setup or explanation screen for a section the PC has no record of: one calm card per
        /// section instead of one for the whole page.
        /// </summary>
        private void Empty(string glyph, string title, string text, bool loading = false)
        {
            // Appended to Body.
            var inset = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            // When loading is true the tile shows animated dots and the glyph is not used, so
            // callers may pass any glyph for a loading card.
            inset.Children.Add(new Border
            {
                Style = Ui.Style("IconTile"),
                Width = 42,
                Height = 42,
                VerticalAlignment = VerticalAlignment.Center,
                Child = loading
                    ? (new LoadingDots { Size = 7 })
                    : Ui.Icon(glyph, 18, Ui.Brush("#1F6DB5")),
            });
            var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(new TextBlock { Text = title, Style = Ui.Style("RowTitle") });
            words.Children.Add(Ui.Text(text, "Muted"));
            inset.Children.Add(words);
            // Each call adds another card at the end of Body, so a card lands wherever the section
            // renderer has got to when Empty is called.
            Body.Children.Add(new Border { Style = Ui.Style("Inset"), Padding = new Thickness(18, 16, 18, 16), Child = inset });
        }

        /// <summary>
        /// Rebuilds the submenu entries and then draws the selected section. Every item's click
        /// stores its key in overviewSection and renders again, so the submenu and the section body
        /// always come from the same key.
        /// </summary>
        private void RenderOverview(Record data)
        {
            // The submenu: the summary, then each part of the patient's work. Dengue watch, chronic
            // care and phone calls appear only when they have something in them or are open.
            void Section(string value, string label)
            {
                // Plain entries have no hint and no count, and an entry is shown as selected when
                // its key equals overviewSection.
                SubNav.Children.Add(NavItem(label, null, null, overviewSection == value,
                    () => { overviewSection = value; Render(true); }));
            }

            Section("summary", "Summary");
            // With no dengue data the entry still appears while it is the open section, and it
            // then has no fever-day hint.
            if (dengue != null || overviewSection == "dengue-watch")
            {
                SubNav.Children.Add(NavItem("Dengue watch", dengue == null ? null : $"Day {dengue.FeverDay} of fever",
                    null, overviewSection == "dengue-watch",
                    () => { overviewSection = "dengue-watch"; Render(true); }));
            }
            if (HasCare || overviewSection == "chronic-care")
            {
                SubNav.Children.Add(NavItem("Chronic care", HasCare ? CareHint : null, null,
                    overviewSection == "chronic-care",
                    () => { overviewSection = "chronic-care"; Render(true); }));
            }
            Section("information", "Patient information");
            Section("history", "Medical history");
            // The count is null while profileReports has not loaded, so the entry shows no number
            // until the list arrives.
            SubNav.Children.Add(NavItem("Reports", null, profileReports?.Count,
                overviewSection == "reports",
                () => { overviewSection = "reports"; Render(true); }));
            SubNav.Children.Add(NavItem("Messages", null,
                thread != null ? (thread.Attention > 0 ? thread.Attention : (thread.Count > 0 ? thread.Count : (int?)null)) : null,
                overviewSection == "messages", () => { overviewSection = "messages"; Render(true); }));
            if (callsTaken || overviewSection == "phone-calls")
            {
                SubNav.Children.Add(NavItem("Phone calls", CallsHint, null, overviewSection == "phone-calls",
                    () => { overviewSection = "phone-calls"; Render(true); }));
            }

            // Any key not matched below, including "summary", falls through to the summary.
            switch (overviewSection)
            {
                case "dengue-watch":
                    RenderDengue();
                    break;
                case "chronic-care":
                    RenderChronicCare();
                    break;
                case "reports":
                    RenderReports();
                    break;
                case "messages":
                    RenderMessages();
                    break;
                case "phone-calls":
                    RenderCalls();
                    break;
                case "information":
                    RenderInformation(data);
                    break;
                case "history":
                    RenderHistory(data);
                    break;
                default:
                    RenderSummary(data);
                    break;
            }
        }

        /// <summary>The records server and the patient's identity there, when both are known.</summary>
        private (RecordsApi Api, int ServerId)? Connection => PageKit.Online && AppServices.Current.Records is { } api && patient?.ServerId is { } id ? (api, id) : null;

        /// <summary>
        /// Creates the reader on first use and returns the same one afterwards, so its event
        /// handlers are attached only once.
        /// </summary>
        private ReportScanner Scanner()
        {
            if (profileScanner != null) { return profileScanner; }
            // The delegates are called by the reader when it needs them, so they pick up the
            // current patient, record date and condition list rather than the values at creation.
            profileScanner = new ReportScanner(
                () => Connection,
                () => patient?.FullName ?? "",
                () => record?.Today ?? DateOnly.FromDateTime(DateTime.Today),
                () => listedConditions,
                false);
            // Any change inside the reader rebuilds the frame that RenderReports places.
            profileScanner.Changed += ShowScanner;
            profileScanner.Saved += (saved, results, _, _) =>
            {
                // The list may still be unloaded when a report is saved, so it is created here,
                // and inserting at index 0 keeps the newest report first.
                profileReports ??= new List<PatientReport>();
                profileReports.Insert(0, saved);
                // With one value this reads "“CBC” was saved with 1 value. They are checked…",
                // with three "…with 3 values…", and with none just "“CBC” was saved.".
                profileReportsSaid = $"“{saved.Title}” was saved{(results.Count > 0 ? $" with {(results.Count == 1 ? "1 value" : $"{results.Count} values")}. They are checked when prescribing, and shown at the next visit." : ".")}";
                // Marks the outcome line as good news, which RenderReports shows in green.
                profileReportsSaidWell = true;
                AiService.RefreshAsync();
            };
            return profileScanner;
        }

        /// <summary>
        /// Starts a read, fetching the listed conditions the first time this page ever reads a
        /// report. A failed fetch leaves the list empty.
        /// </summary>
        private async Task StartScanAsync()
        {
            // Getting the reader first makes sure its Changed and Saved handlers are attached
            // before Start runs.
            var scanner = Scanner();
            // Clears the previous outcome so an old message does not sit beside a new read.
            profileReportsSaid = null;
            // The check is on an empty list, so a later scan fetches again after a failed fetch or
            // one that returned nothing.
            if (listedConditions.Count == 0)
            {
                // Only the second list from ListsAsync is kept; any exception leaves a fresh empty
                // list and the read still starts.
                try { (_, listedConditions) = await SafetyService.ListsAsync(); }
                catch (Exception) { listedConditions = new List<string>(); }
            }
            scanner.Start();
        }

        /// <summary>The reader's box, framed with its heading while the reader is switched on.</summary>
        private void ShowScanner()
        {
            // A reader that was never made or is closed leaves no frame, so RenderReports adds
            // nothing for it.
            if (profileScanner is not { Open: true })
            {
                scannerFrame = null;
            }
            else
            {
                // Only a reader that is switched on gets the heading and the frame around it.
                var nothing = AiService.Enabled is false;
                var body = profileScanner.View(!nothing);
                if (!nothing)
                {
                    var panel = new StackPanel();
                    panel.Children.Add(AiKit.Header(new AiKit.Orb(42, true) { State = AiKit.OrbState.Thinking }, "Read the values from a report", new TextBlock
                    {
                        Text = "PDF or Word files, several at once. Check each value against the paper, then save: abnormal results are flagged when prescribing. The files are not kept.",
                    }, new StackPanel()));
                    panel.Children.Add(new Border { Padding = new Thickness(20, 0, 20, 20), Child = body });
                    // The header and the padded reader body go together into one AI panel, which
                    // becomes the frame.
                    scannerFrame = AiKit.Panel(panel);
                }
                else
                {
                    scannerFrame = body;
                }
            }
            // The page is redrawn only when the reports section is the one on screen; otherwise
            // the new frame waits for the next render.
            if (tab == "overview" && overviewSection == "reports") { Render(false); }
        }

        private void RenderReports()
        {
            // Without a connection the heading gets no buttons, because both reading and adding
            // files need the records server.
            UIElement? action = null;
            if (Connection is not null)
            {
                var reading = profileScanner?.Open == true;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
                if (AiService.Enabled is not false)
                {
                    var fill = AiKit.Button("Read a report", AiKit.Sparkle(14, Ui.Brush("#FFFFFF")), async (_, _) => await StartScanAsync());
                    ToolTipService.SetToolTip(fill, "Upload a lab report: its values are read for you to check, then kept with the patient's record.");
                    // The button is disabled while a read is open, so a second read cannot be
                    // started over the first.
                    fill.IsEnabled = !reading;
                    fill.VerticalAlignment = VerticalAlignment.Top;
                    row.Children.Add(fill);
                }
                var add = AddReportFileButton();
                add.Click += OnBrowseFile;
                row.Children.Add(add);
                action = row;
            }
            Heading("Reports", "Lab results and files, including what the patient sent with a message.", action);
            if (profileScanner?.Open == true && scannerFrame != null)
            {
                // The same frame object is reused across renders, and a XAML element can have only
                // one parent, so it is taken out of its old panel before it goes into Body.
                if (scannerFrame is FrameworkElement held && held.Parent is Panel holder) { holder.Children.Remove(scannerFrame); }
                Body.Children.Add(scannerFrame);
            }
            // The outcome line is green when profileReportsSaidWell is set and amber otherwise.
            if (profileReportsSaid is { } said)
            {
                Body.Children.Add(new TextBlock
                {
                    Text = said,
                    FontSize = 13.5,
                    Foreground = Ui.Brush(profileReportsSaidWell ? "#047857" : "#B45309"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            // A null list means the reports have not arrived: with no note the card shows loading
            // dots, and with a note it explains why they are not on this PC.
            if (profileReports == null)
            {
                Empty("\uE8A5", profileReportsNote == null ? "Loading the reports…" : "Reports are not on this PC",
                    profileReportsNote ?? "They are being read from ixralio.com.", loading: profileReportsNote == null);
                return;
            }
            var draft = newReport;
            // A new report being written is shown above the list.
            if (draft != null) { Body.Children.Add(ReportEditor(null, draft)); }
            if (profileReports.Count == 0)
            {
                // The empty text mentions the read button only when a connection exists, matching
                // whether that button was drawn.
                Empty("\uE8A5", "No reports yet", Connection.HasValue
                    ? "Read one with the button above, or add it during a visit. Reports the patient sends with a message appear here too."
                    : "Reports added during a visit, or sent by the patient in answer to a message, appear here.", false);
            }
            else
            {
                var list = new StackPanel { Spacing = 8 };
                foreach (var report in profileReports)
                {
                    // The report whose id matches editingReport is drawn as an editor in place of
                    // its card; all others get a card.
                    list.Children.Add(editingReport is (var id, var form) && id == report.Id
                        ? Mark($"report-{report.Id}", ReportEditor(report, form))
                        : ReportCard(report));
                }
                Body.Children.Add(list);
            }
            // Lab values are shown last, below the reports, whenever they have been loaded.
            if (profileLabValues is not null) { Body.Children.Add(LabValuesCard()); }
        }

        /// <summary>One saved report: what it is, the values flagged, and the things to do with it.</summary>
        private Border ReportCard(PatientReport report)
        {
            var stack = new StackPanel { Spacing = 6 };
            var titleRow = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 4 };
            titleRow.Children.Add(new TextBlock { Text = report.Title, Style = Ui.Style("RowTitle"), FontSize = 14.5, VerticalAlignment = VerticalAlignment.Center });
            // An unreviewed report always shows the review badge, whatever its Abnormal flag; only
            // reviewed reports show Abnormal or Normal.
            titleRow.Children.Add(report.Unreviewed
                ? Glance.Badge(report.Results.Count > 0 ? "From patient · read, not reviewed" : "From patient · not reviewed", "warn", "inbox")
                : report.Abnormal
                    ? Glance.Badge("Abnormal", "bad", "triangle-alert")
                    : Glance.Badge("Normal", "good", "circle-check"));
            stack.Children.Add(titleRow);
            stack.Children.Add(new TextBlock { Text = Display.Date(report.ReportDate) + " · added by " + report.UploadedByName, FontSize = 13, Foreground = Ui.Brush("#5B6F86") });
            // This warning is for reviewed abnormal reports with no condition chosen, which would
            // otherwise flag nothing.
            if (report.Abnormal && !report.Unreviewed && report.Conditions.Count == 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "No condition chosen, so nothing will be flagged.",
                    FontSize = 13,
                    Foreground = Ui.Brush("#B45309"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            if (report.Abnormal && report.Conditions.Count > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Flags when prescribing: " + string.Join(", ", report.Conditions),
                    FontSize = 13,
                    Foreground = Ui.Brush("#991B1B"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            if (report.Results.Count > 0)
            {
                var chips = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
                // Out-of-range results come first and normal ones after, each group keeping its
                // original order.
                foreach (var result in report.Results.Where(result => result.IsOff).Concat(report.Results.Where(result => !result.IsOff)))
                {
                    var test = LabCatalogue.Find(result.Key);
                    // The result's own unit wins and the catalogue unit is the fallback: a result
                    // with no unit whose catalogue entry says "g/dL" shows "g/dL", and with
                    // neither it shows no unit.
                    var unit = result.Unit != "" ? result.Unit : (test?.Unit ?? "");
                    chips.Children.Add(Glance.Badge(
                        $"{test?.Label ?? result.Key} {result.Value}{(unit == "" ? "" : " " + unit)}{(result.IsOff ? " · " + (result.Flag == "HIGH" ? "high" : "low") : "")}",
                        result.IsOff ? "bad" : "neutral"));
                }
                stack.Children.Add(chips);
            }
            if (report.Note is { } note)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = note,
                    FontSize = 13,
                    Foreground = Ui.Brush("#475569"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            // A busy report is one with a server call in progress, and its read button then reads
            // "Reading…".
            var busy = profileReportsBusy.Contains(report.Id);
            var rowActions = new ReportRow { busy = busy, report = report, page = this };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(-4, 2, 0, -2),
            };
            // Viewing and reading need a stored file and the patient's server id; a report with no
            // bytes gets neither.
            if (report.SizeBytes > 0 && patient?.ServerId is { } serverId)
            {
                rowActions.serverId = serverId;
                row.Children.Add(rowActions.Action("View", rowActions.OpenFileAsync, false));
                // Reading values is offered only for files the patient sent, and only when the AI
                // service is ready.
                if (report.FromPatient && AiService.Ready)
                {
                    row.Children.Add(rowActions.Action(busy ? "Reading…" : report.Results.Count > 0 ? "Read again" : "Read values", () => ChangeReportAsync(report, api => ReadAsync(api, serverId, report)), false));
                }
            }
            if (report.Unreviewed && patient?.ServerId is { } id)
            {
                // Both review buttons make the same call and differ only in the flag passed to
                // ReviewAsync: false for normal, true for abnormal.
                row.Children.Add(rowActions.Action("Mark normal", () => ChangeReportAsync(report, api => api.ReviewAsync(id, report.Id, false)), true));
                row.Children.Add(rowActions.Action("Mark abnormal", () => ChangeReportAsync(report, api => api.ReviewAsync(id, report.Id, true)), false));
            }
            AddReportLinks(row, report);
            // The action row is added only when at least one action or link went into it.
            if (row.Children.Count > 0) { stack.Children.Add(row); }
            return Mark($"report-{report.Id}", new Border { Style = Ui.Style("Card"), Padding = new Thickness(16, 13, 16, 14), Child = stack });
        }

        /// <summary>
        /// Reads the values from a stored report file and puts what came of it in the page's outcome
        /// line. Returns the report, updated, so the card re-renders with values.
        /// </summary>
        private async Task<PatientReport> ReadAsync(RecordsApi api, int serverId, PatientReport report)
        {
            // The last argument tells the server whether the report already has values, which is
            // what "Read again" means on the card.
            var (updated, outcome) = await api.ReadStoredAsync(serverId, report.Id, report.Results.Count > 0);
            // An empty outcome clears the line, and any outcome is shown in amber because the
            // good-news flag is cleared.
            profileReportsSaid = outcome == "" ? null : outcome;
            profileReportsSaidWell = false;
            return updated;
        }

        /// <summary>Runs a change on ixralio.com, shows what went wrong if it failed, and puts the updated report in the list.</summary>
        private async Task ChangeReportAsync(PatientReport report, Func<RecordsApi, Task<PatientReport>> change)
        {
            var api = AppServices.Current.Records;
            // HashSet.Add returns false for an id already in the set, so a second click on a
            // report already being changed does nothing.
            if (api == null || !profileReportsBusy.Add(report.Id)) { return; }
            profileReportsSaid = null;
            // Rendering before the await shows the busy state, and the cleared outcome line, while
            // the call runs.
            Render(false);
            try
            {
                var updated = await change(api);
                // The updated report replaces the one with the same id; if the list is null or has
                // no such id, the update is not added.
                var at = profileReports?.FindIndex(candidate => candidate.Id == updated.Id) ?? -1;
                if (at >= 0) { profileReports![at] = updated; }
                AiService.RefreshAsync();
            }
            catch (Exception problem) when (problem is RecordsProblem or NotLinkedException)
            {
                profileReportsSaid = problem.Message;
                profileReportsSaidWell = false;
            }
            finally
            {
                // Clearing the busy id in finally makes the report usable again whether the call
                // succeeded or failed.
                profileReportsBusy.Remove(report.Id);
                Render(false);
            }
        }

        /// <summary>'29 Jun 2026, 5:09 pm' for a message's date, however it was written.</summary>
        private static string MessageDate(string iso, bool withTime = true)
        {
            // A date that cannot be parsed is returned exactly as given instead of throwing.
            if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
            {
                return iso;
            }
            var local = at.ToLocalTime();
            // The date uses a fixed en-GB pattern, so it reads the same on any PC, and withTime
            // false leaves out the clock part.
            return local.ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-GB")) + (withTime ? ", " + Display.Clock(local) : "");
        }
    }
}
