/*
 * Nested helper classes that hold the state each PatientPage event handler or deferred call needs,
 * and forward to page members that change data and redraw. Most keep a back-reference to the page
 * and call its Render, ChangeReportAsync, ChangeReplyAsync or RefreshAsync. Several store their
 * send method in a delegate field on first use, so later calls pass the same delegate instance.
 * The trend classes build small charts, tables and detail dialogs from one PatientTrends value.
 * ConfirmChoices ties a set of allergy checkboxes to a confirm button and writes the chosen names
 * to the local store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Button = Microsoft.UI.Xaml.Controls.Button;
namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    private sealed partial class ServerLoads
    {
        /// <summary>
        /// Every loader below pairs this API client with this server id and passes
        /// CancellationToken.None, so a started load cannot be cancelled from here.
        /// </summary>
        public RecordsApi api;
        public int serverId;

        internal Task<PatientThread> ThreadAsync()
        {
            return api.GetMessagesAsync(serverId, CancellationToken.None);
        }

        internal Task<ServerVisitRecord> VisitRecordAsync()
        {
            return api.GetVisitRecordAsync(serverId, null, CancellationToken.None);
        }

        internal Task<List<LabValue>> LabValuesAsync()
        {
            return api.GetLabValuesAsync(serverId, CancellationToken.None);
        }
    }

    /// <summary>
    /// One report's row of actions; each Mark method hands the page a send delegate, and
    /// ChangeReportAsync decides when to call it.
    /// </summary>
    private sealed class ReportRow
    {
        /// <summary>
        /// Read only when Action builds a control, so changing it later does not affect buttons
        /// already made.
        /// </summary>
        public bool busy;
        public int serverId;
        public PatientReport report;
        public PatientPage page;
        /// <summary>
        /// SendStatus sends this value as the first argument, while OpenFileAsync and SendRead use
        /// serverId; the two are set separately.
        /// </summary>
        public int id;
        /// <summary>
        /// Filled on the first MarkNormalAsync or MarkAbnormalAsync call and reused after that.
        /// </summary>
        public Func<RecordsApi, Task<PatientReport>> normalCall;
        public Func<RecordsApi, Task<PatientReport>> abnormalCall;

        /// <summary>
        /// Returns a primary-styled Button when strong is true, otherwise a hyperlink from
        /// WordLink; both start disabled while busy and await act when clicked.
        /// </summary>
        internal ButtonBase Action(string text, Func<Task> act, bool strong = false)
        {
            if (strong)
            {
                var button = new Button
                {
                    Content = text,
                    FontSize = 13,
                    Padding = new Thickness(12, 5, 12, 6),
                    IsEnabled = !busy,
                    Style = Ui.Style("PrimaryButton"),
                };
                button.Click += async (_, _) => await act();
                return button;
            }
            HyperlinkButton link = PatientPage.WordLink(text, false, null);
            link.IsEnabled = !busy;
            link.Click += async (_, _) => await act();
            return link;
        }

        internal Task OpenFileAsync()
        {
            // Opens the report file in WebPage using a path built from serverId and the report's
            // Id, and passes the page type and the patient's local id and full name along with it.
            ShellPage.Current?.Open(typeof(WebPage), new WebArea($"/api/patients/{serverId}/reports/{report.Id}/file", report.Title, typeof(PatientPage), page.patient.LocalId, page.patient.FullName));
            // Completes at once, so this method fits the Func<Task> parameter that Action takes.
            return Task.CompletedTask;
        }

        internal Task MarkReadAsync()
        {
            return page.ChangeReportAsync(report, SendRead);
        }

        internal Task<PatientReport> SendRead(RecordsApi api)
        {
            return page.ReadAsync(api, serverId, report);
        }

        internal Task<PatientReport> SendStatus(RecordsApi api, string status)
        {
            // Sends the report's current title, date and note back with the new status and an
            // empty string array; a null note goes as an empty string. For example,
            // MarkNormalAsync leads through SendNormal to this method with status "NORMAL".
            return api.UpdateReportAsync(id, report.Id, report.Title, report.ReportDate, status, Array.Empty<string>(), report.Note ?? "", CancellationToken.None);
        }

        internal Task MarkNormalAsync()
        {
            // The first call stores the SendNormal method group in normalCall, and every later
            // call reuses that delegate.
            return page.ChangeReportAsync(report, normalCall ?? (normalCall = SendNormal));
        }

        internal Task<PatientReport> SendNormal(RecordsApi api)
        {
            return SendStatus(api, "NORMAL");
        }

        internal Task MarkAbnormalAsync()
        {
            return page.ChangeReportAsync(report, abnormalCall ?? (abnormalCall = SendAbnormal));
        }

        internal Task<PatientReport> SendAbnormal(RecordsApi api)
        {
            return SendStatus(api, "ABNORMAL");
        }
    }

    private sealed class ReplyCardActions
    {
        public PatientPage page;
        public ThreadReply reply;

        /// <summary>
        /// Switches the overview to the "reports" section and redraws the page with true.
        /// </summary>
        internal void ShowReports(object sender, RoutedEventArgs e)
        {
            page.overviewSection = "reports";
            page.Render(true);
        }
    }

    private sealed class ReplyNote
    {
        public TextBox noteBox;
        public ReplyCardActions card;
        public Func<RecordsApi, int, Task> reviewCall;

        internal void NoteChanged(object sender, TextChangedEventArgs e)
        {
            // Stores the box text in the page's replyNotes under this reply's id on every change,
            // replacing the earlier text.
            card.page.replyNotes[card.reply.Id] = noteBox.Text;
        }

        internal async void Review(object sender, RoutedEventArgs e)
        {
            // Async void because it is a click handler. It passes true as the third argument,
            // while Flag and Close pass false.
            await card.page.ChangeReplyAsync(card.reply.Id, reviewCall ?? (reviewCall = SendReview), true);
        }

        internal Task SendReview(RecordsApi api, int id)
        {
            // Reads the note from the text box at send time, not from replyNotes.
            return api.ReviewReplyAsync(id, card.reply.Id, noteBox.Text, CancellationToken.None);
        }
    }

    private sealed class ReplyFlag
    {
        /// <summary>
        /// The flag value sent to the server by SendFlag.
        /// </summary>
        public string value;
        public ReplyNote note;
        public Func<RecordsApi, int, Task> flagCall;

        internal async void Flag(object sender, RoutedEventArgs e)
        {
            // Reaches the page and the reply id through the note's card, so note and note.card
            // must both be set.
            await note.card.page.ChangeReplyAsync(note.card.reply.Id, flagCall ?? (flagCall = SendFlag), false);
        }

        internal Task SendFlag(RecordsApi api, int id)
        {
            return api.FlagReplyAsync(id, note.card.reply.Id, value, CancellationToken.None);
        }
    }

    private sealed class RequestClose
    {
        public PatientPage page;
        public ThreadWaiting request;
        public Func<RecordsApi, int, Task> closeCall;

        internal async void Close(object sender, RoutedEventArgs e)
        {
            var dialog = new AppDialog
            {
                XamlRoot = page.XamlRoot,
                Title = "Close this request?",
                Glyph = "\uE711",
                Content = "“" + request.Name + "” stops waiting for an answer, and its reply link stops working. Do this when the patient phoned or came in instead.",
                PrimaryButtonText = "Close request",
                CloseButtonText = "Keep waiting",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Any result other than the primary button, including closing the dialog, leaves the
            // request open and sends nothing.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
            await page.ChangeReplyAsync(request.Id, closeCall ?? (closeCall = SendClose), false);
        }

        internal Task SendClose(RecordsApi api, int id)
        {
            return api.CloseRequestAsync(id, request.Id, CancellationToken.None);
        }
    }

    private sealed class TrendCards
    {
        public PatientPage page;
        public PatientTrends trends;
        /// <summary>
        /// Culture used only to write month names in VisitRows.
        /// </summary>
        public CultureInfo british;

        internal void ToggleTable(object sender, RoutedEventArgs e)
        {
            // Flips between chart and table view and redraws the page with true.
            page.trendsAsTable = !page.trendsAsTable;
            page.Render(true);
        }

        internal FrameworkElement PressureTable()
        {
            // Lists readings in the reverse of their stored order. Item1 is the date, and Item2
            // and Item3 fill the Systolic and Diastolic columns.
            return Charts.Table(new[] { "Date", "Systolic", "Diastolic" }, trends.BloodPressure.AsEnumerable().Reverse()
                .Select(entry => new[] { Charts.FullDate(entry.Item1), entry.Item2.ToString(), entry.Item3.ToString() })
                .ToList());
        }

        internal FrameworkElement PulseTable()
        {
            return PatientPage.PointsTable("Pulse", trends.Pulse);
        }

        internal FrameworkElement WeightTable()
        {
            return PatientPage.PointsTable("Weight", trends.Weight);
        }

        internal List<string[]> VisitRows(bool all)
        {
            // Each month key gains "-01" and is parsed exactly as year-month-day, then written as
            // the full month name and year in the british culture; a key in any other form makes
            // ParseExact throw. When all is false, months with zero visits are left out; the card
            // table uses false and the detail dialog uses true.
            return trends.VisitsByMonth.AsEnumerable().Reverse()
                .Where(entry => all || entry.Item2 > 0)
                .Select(entry => new[] { DateTime.ParseExact(entry.Item1 + "-01", "yyyy-MM-dd", null).ToString("MMMM yyyy", british), entry.Item2.ToString() })
                .ToList();
        }

        internal FrameworkElement VisitChart()
        {
            return Charts.Columns(trends.VisitsByMonth, "#0F9A9E", 132, false, false, 0);
        }

        internal FrameworkElement VisitTable()
        {
            return Charts.Table(new[] { "Month", "Visits" }, VisitRows(false));
        }

        internal void ShowVital(string key)
        {
            // Sets only the page field and does not redraw; the caller must render for the change
            // to show.
            page.vitalShown = key;
        }

        internal void ShowHistory(string key)
        {
            page.historyShown = key;
        }

        internal (FrameworkElement, int) LabCard(IGrouping<string, LabTrend> group)
        {
            // Returns the built card together with the group's item count plus two.
            return (page.LabGroupCard(group.Key, group.ToList()), group.Count() + 2);
        }
    }

    private sealed class PressureTrend
    {
        public List<Charts.Series> pressure;
        public TrendCards cards;

        internal FrameworkElement Chart()
        {
            // Small card chart at height 132; the detail dialogs show the same series in full.
            return Charts.Line(pressure, 132, false, false, false, 0);
        }

        internal void ShowDetail()
        {
            TrendDetail.ShowLineAsync(cards.page.XamlRoot, "Blood pressure", PatientPage.Readings(cards.trends.BloodPressure.Count) + " from visits, in mmHg", pressure, "mmHg");
        }
    }

    private sealed class PulseTrend
    {
        public List<Charts.Series> pulse;
        public TrendCards cards;

        internal FrameworkElement Chart()
        {
            return Charts.Line(pulse, 132, false, false, false, 0);
        }

        internal void ShowDetail()
        {
            TrendDetail.ShowLineAsync(cards.page.XamlRoot, "Pulse", PatientPage.Readings(cards.trends.Pulse.Count) + " from visits, in beats per minute", pulse, "");
        }
    }

    private sealed class WeightTrend
    {
        public List<Charts.Series> weight;
        public TrendCards cards;

        internal FrameworkElement Chart()
        {
            return Charts.Line(weight, 132, false, false, false, 0);
        }

        internal void ShowDetail()
        {
            // Adds the BMI text only when trends.Bmi has a value, using its Item1.
            string bmi = cards.trends.Bmi is { } value ? " · BMI " + value.Item1 : "";
            TrendDetail.ShowLineAsync(cards.page.XamlRoot, "Weight", PatientPage.Readings(cards.trends.Weight.Count) + " from visits" + bmi, weight, "");
        }
    }

    private sealed class VisitTrend
    {
        public int thisYear;
        public string visitsCaption;
        public TrendCards cards;

        internal void ShowDetail()
        {
            var panel = new StackPanel { Spacing = 16 };
            // A taller chart (300) than the card's 132, with a table that keeps zero-visit months.
            panel.Children.Add(Charts.Columns(cards.trends.VisitsByMonth, "#0F9A9E", 300, false, false, 0));
            panel.Children.Add(Charts.Table(new[] { "Month", "Visits" }, cards.VisitRows(true)));
            TrendDetail.ShowAsync(cards.page.XamlRoot, "Visits", $"{thisYear} {visitsCaption}", panel);
        }
    }

    private sealed class ShareTrend
    {
        public (string, string) unit;
        public string title;
        public string caption;
        public int named;
        public List<Charts.Slice> slices;
        public TrendCards cards;

        internal Charts.Slice ToSlice(Share share)
        {
            // Shares marked "other" or "none" get fixed greys and leave the counter alone. Every
            // other share takes the next colour in Charts.Ring and advances named, wrapping
            // around; with three ring colours, the first four named shares get colours 0, 1, 2 and
            // 0 again. The colours therefore depend on call order, and the counter keeps counting
            // across calls on the same instance.
            string color = share.Rest switch
            {
                "other" => "#A3B1C2",
                "none" => "#D5DDE6",
                _ => Charts.Ring[named++ % Charts.Ring.Length],
            };
            return new Charts.Slice(share.Label, share.Count, color);
        }

        internal FrameworkElement Chart()
        {
            return Charts.Donut(slices, unit, 132);
        }

        internal FrameworkElement Table()
        {
            return Charts.Table(new[] { title, "Count" }, slices.Select(slice => new[] { slice.Label, slice.Count.ToString() }).ToList());
        }

        internal void ShowDetail()
        {
            TrendDetail.ShowAsync(cards.page.XamlRoot, title, caption, Charts.Donut(slices, unit, 240));
        }
    }

    private sealed class TrendPicker
    {
        public string current;
        public TrendView chosen;
        public Action<string> pick;
        public PatientPage page;

        /// <summary>
        /// Compares against current, while Choose compares against chosen; the two are separate
        /// fields.
        /// </summary>
        internal bool IsCurrent(TrendView view)
        {
            return view.Key == current;
        }

        internal void Choose(TrendView view)
        {
            // Picking the view that is already chosen does nothing, so the page does not redraw.
            if (view.Key == chosen.Key)
            {
                return;
            }
            // The pick callback records the new key, and then the page redraws with false.
            pick(view.Key);
            page.Render(false);
        }
    }

    private sealed class TrendButton
    {
        public TrendView view;
        public TrendPicker picker;

        internal void Click(object sender, RoutedEventArgs e)
        {
            // Does the same as TrendItem.Click; both just pass their view to the shared picker.
            picker.Choose(view);
        }
    }

    private sealed class TrendItem
    {
        public TrendView view;
        public TrendPicker picker;

        internal void Click(object sender, RoutedEventArgs e)
        {
            picker.Choose(view);
        }
    }

    private sealed partial class ConfirmChoices
    {
        public List<CheckBox> checks;
        public Button confirm;
        public Button none;
        public string patientLocalId;
        public PatientPage page;
        public RoutedEventHandler checkedHandler;
        public RoutedEventHandler uncheckedHandler;

        internal void Checked(object sender, RoutedEventArgs e)
        {
            Recount();
        }

        internal void Unchecked(object sender, RoutedEventArgs e)
        {
            Recount();
        }

        internal void Recount()
        {
            // A checkbox with an unset state counts as unchecked. With three boxes and two ticked,
            // the button reads "Confirm 2"; with all ticked it reads "Confirm"; with none ticked
            // it is disabled.
            int count = checks.Count(check => check.IsChecked.GetValueOrDefault());
            confirm.IsEnabled = count > 0;
            confirm.Content = count == checks.Count ? "Confirm" : $"Confirm {count}";
        }

        internal async void ConfirmChecked(object sender, RoutedEventArgs e)
        {
            // Sends the Content of each ticked box as a string, in checkbox order.
            await ConfirmAsync(checks.Where(check => check.IsChecked.GetValueOrDefault()).Select(check => (string)check.Content).ToList());
        }

        internal async void ConfirmNone(object sender, RoutedEventArgs e)
        {
            // An empty list keeps none of the reported allergies.
            await ConfirmAsync(new List<string>());
        }

        /// <summary>Keeps the chosen reported allergies and drops the rest, then shows the chart again.</summary>
        internal async Task ConfirmAsync(List<string> chosen)
        {
            // Both buttons are disabled before the store write so a second press cannot start
            // another settle; this method does not enable them again.
            confirm.IsEnabled = none.IsEnabled = false;
            await App.Data(store => store.SettleReportedAllergies(patientLocalId, chosen));
            // After the store change, the shell is told about it and then the page reloads its own
            // data.
            ShellPage.Current?.Changed();
            await page.RefreshAsync();
        }
    }
}
