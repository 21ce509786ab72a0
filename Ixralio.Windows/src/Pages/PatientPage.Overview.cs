using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixralio.Windows.Services;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage
{
    private Border WaitingRow(ThreadWaiting request, bool first)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new LucideIcon { Icon = "clock", FontSize = 14, Foreground = Ui.Brush("#94A3B8"), VerticalAlignment = VerticalAlignment.Center });

        var wording = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        wording.Children.Add(new TextBlock { Text = request.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B"), TextWrapping = TextWrapping.Wrap });
        wording.Children.Add(new TextBlock { Text = "Sent " + MessageDate(request.SentAt, true) + (request.DueAt is { } due ? " · wanted by " + MessageDate(due, false) : ""), FontSize = 12.5, Foreground = Ui.Brush("#64748B") });
        Grid.SetColumn(wording, 1);
        grid.Children.Add(wording);

        // Overdue takes precedence over the opened or waiting state.
        var state = request.Overdue ? Glance.Badge("Overdue", "bad", "clock") : request.State == "OPENED" ? Glance.Badge("Opened", "info") : Glance.Badge("Waiting", "neutral");
        state.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(state, 2);
        grid.Children.Add(state);

        // The busy look is rebuilt from threadBusy on every render, so it survives the re-renders
        // ChangeReplyAsync triggers.
        bool busy = threadBusy.Contains(request.Id);
        var close = new Button
        {
            // Says what happened: the word turns the wait into the answer.
            Content = busy ? "Closing…" : "Close",
            FontSize = 13,
            Padding = new Thickness(12, 5, 12, 6),
            IsEnabled = !busy,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(close, "The patient phoned or came in: stop waiting for an answer");
        // clearNote is left false here, so any reply note kept for this request stays.
        close.Click += async (_, _) => await ChangeReplyAsync(request.Id, (api, id) => api.CloseRequestAsync(id, request.Id));
        Grid.SetColumn(close, 3);
        grid.Children.Add(close);

        return Mark($"message-{request.Id}", new Border
        {
            BorderBrush = Ui.Brush("#F1F5F9"),
            BorderThickness = new Thickness(0, first ? 0 : Ui.Hair, 0, 0),
            Padding = new Thickness(16, 11, 12, 12),
            Child = grid,
        });
    }

    private async Task ChangeReplyAsync(int requestId, Func<RecordsApi, int, Task> change, bool clearNote = false)
    {
        // threadBusy.Add returns false when this request is already being changed, so a second
        // click while one is in flight does nothing. The same set drives the disabled "Closing…"
        // button in WaitingRow.
        if (Connection is not (var api, var id) || !threadBusy.Add(requestId))
            return;
        // Clears the last error before the render below, so an old failure is not shown beside a
        // new attempt.
        threadSaid = null;
        // Re-renders at once so the row shows as busy while the call is awaited.
        Render(false);
        try
        {
            await change(api, id);
            if (clearNote)
                replyNotes.Remove(requestId);
            // Fetches the thread again after the change instead of editing the local copy.
            thread = await api.GetMessagesAsync(id, CancellationToken.None);
            AiService.RefreshAsync();
        }
        catch (Exception problem) when (problem is RecordsProblem or NotLinkedException)
        {
            threadSaid = problem.Message;
        }
        finally
        {
            // Runs on failure too, so the button comes back after an error as well as after
            // success.
            threadBusy.Remove(requestId);
            Render(false);
        }
        LoadServerAsync();
    }

    private void RenderSummary(PatientPage.Record data)
    {
        // The panel is kept between renders and an element can have only one parent, so it is
        // detached from wherever it sits before being added again.
        if (summaryPanel.Parent is Panel oldParent)
            oldParent.Children.Remove(summaryPanel);
        Body.Children.Add(summaryPanel);
        summaryPanel.ShowTrends(PatientTrends.Build(data.Visits, data.Today, profileReports, profileLabValues));

        // With a summary and at least one visit, the visit cards are skipped and only the trends
        // follow.
        if (summaryPanel.HasSummary && data.Visits.Count > 0)
        {
            ShowTrends(data);
            return;
        }

        // 2 or 3 visits are counted exactly. Any count above 3 reads "Last 3 visits", matching the
        // Take(3) below. For example, 7 visits shows three cards and the heading "Last 3 visits".
        Heading(data.Visits.Count switch
        {
            0 => "No visits yet",
            1 => "Last visit",
            > 3 => "Last 3 visits",
            _ => $"Last {data.Visits.Count} visits",
        }, "The most recent visits, with what was found and what was prescribed.");
        if (data.Visits.Count == 0)
        {
            Empty("\uE9F9", "Nothing recorded yet", "Choose Start visit at the top to write up the first one.");
            return;
        }
        foreach (var visit in data.Visits.Take(3))
            Body.Children.Add(VisitCard(visit, data.Currency));

        // The link to the full record appears only when some visits were left out above.
        if (data.Visits.Count > 3)
        {
            var more = new HyperlinkButton
            {
                Content = data.Visits.Count == 1 ? "Open the visit record" : $"All {data.Visits.Count} visit records",
                FontWeight = FontWeights.SemiBold, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(-8, 0, 0, 0),
            };
            more.Click += (_, _) => Show("records");
            Body.Children.Add(more);
        }

        ShowTrends(data);
    }

    // Three across where there is room, two where there is not, one when that is all the width allows.
    private int TrendColumns => Body.ActualWidth switch
    {
        0 => 2,
        >= 980 => 3,
        >= 600 => 2,
        _ => 1,
    };

    /// <summary>
    /// historyColumnsShown of 0 means no history is on screen, so its column count is not compared.
    /// </summary>
    private void Body_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only a change in the number of columns re-renders: the graphs are regenerated from the visits,
        // and that makes resizing very slow with a long record.
        bool liveTrends = tab == "overview" && overviewSection == "summary"
            && TrendColumns != trendColumnsShown;
        // The history has a column count of its own.
        bool history = historyColumnsShown != 0 && HistoryColumns != historyColumnsShown;
        if (!liveTrends && !history)
            return;
        Render(false);
    }

    // The vitals and the results alongside one another. Where several vitals are shown they collapse into
    // a single switchable card, so they do not stack into a wall the height of the record; the lab results
    // keep cards of their own.
    private void ShowTrends(PatientPage.Record data)
    {
        // Recorded so Body_SizeChanged re-renders only when a resize crosses a column boundary.
        trendColumnsShown = TrendColumns;
        PatientTrends trends = PatientTrends.Build(data.Visits, data.Today, profileReports, profileLabValues);
        if (!trends.Any)
            return;

        var toggleLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        toggleLabel.Children.Add(Ui.Icon(trendsAsTable ? "\uE9D2" : "\uE8A9", 12));
        toggleLabel.Children.Add(new TextBlock { Text = trendsAsTable ? "Show charts" : "Show as table", FontSize = 12.5 });
        var toggle = new Button
        {
            Content = toggleLabel,
            Padding = new Thickness(11, 5, 12, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ui.Brush("#475569"),
        };
        toggle.Click += (_, _) =>
        {
            trendsAsTable = !trendsAsTable;
            Render(false);
        };

        var header = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(new TextBlock { Text = "Trends", Style = Ui.Style("SectionTitle"), FontSize = 17 });
        heading.Children.Add(Ui.Text("Straight from the record: vitals from visits, values from reports.", "Caption"));
        header.Children.Add(heading);
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(toggle);
        Body.Children.Add(header);

        CultureInfo british = CultureInfo.GetCultureInfo("en-GB");
        var trendCards = new TrendCards { page = this, trends = trends, british = british };

        var views = new List<TrendView>();

        if (trends.BloodPressure.Count > 0)
        {
            // The last entry is taken as the latest reading.
            var latest = trends.BloodPressure[^1];
            List<Charts.Series> pressure =
            [
                new Charts.Series("Systolic", "#1D70C2", [.. trends.BloodPressure.Select(entry => new TrendPoint(entry.Date, entry.Systolic, entry.Systolic.ToString(), ""))]),
                new Charts.Series("Diastolic", "#D9792B", [.. trends.BloodPressure.Select(entry => new TrendPoint(entry.Date, entry.Diastolic, entry.Diastolic.ToString(), ""))]),
            ];
            var bp = new PressureTrend { pressure = pressure, cards = trendCards };
            views.Add(new("bp", "Blood pressure", $"{latest.Systolic}/{latest.Diastolic}", "mmHg · " + Charts.ShortDate(latest.Date),
                bp.ShowDetail, trendCards.PressureTable, bp.Chart, [("Systolic", "#1D70C2"), ("Diastolic", "#D9792B")]));
        }
        if (trends.Pulse.Count > 0)
        {
            List<Charts.Series> pulse = [new Charts.Series("Pulse", "#C2417A", trends.Pulse)];
            var pulseTrend = new PulseTrend { pulse = pulse, cards = trendCards };
            views.Add(new("pulse", "Pulse", trends.Pulse[^1].Label, Charts.ShortDate(trends.Pulse[^1].Date),
                pulseTrend.ShowDetail, trendCards.PulseTable, pulseTrend.Chart));
        }
        if (trends.Weight.Count > 0)
        {
            // The BMI, where the record had both the weight and the height, unit and all.
            List<Charts.Series> weight = [new Charts.Series("Weight", "#6150C8", trends.Weight)];
            var weightTrend = new WeightTrend { weight = weight, cards = trendCards };
            views.Add(new("weight", "Weight", trends.Weight[^1].Label, Charts.ShortDate(trends.Weight[^1].Date) + (trends.Bmi is { } bmi ? $" · BMI {bmi.Value}" : ""),
                weightTrend.ShowDetail, trendCards.WeightTable, weightTrend.Chart));
        }

        var counting = new List<TrendView>();

        // A single visit gives no month-by-month picture, so the visits chart needs at least two.
        if (trends.TotalVisits > 1)
        {
            // The months listed are summed as the last twelve. For example, 14 visits in all with
            // 9 in those months reads "9", "in the last 12 months · 14 in all".
            int thisYear = trends.VisitsByMonth.Sum(entry => entry.Count);
            string visitsCaption = "in the last 12 months" + (trends.TotalVisits > thisYear ? $" · {trends.TotalVisits} in all" : "");
            counting.Add(new TrendView("visits", "Per month", thisYear.ToString(), visitsCaption,
                new VisitTrend { thisYear = thisYear, visitsCaption = visitsCaption, cards = trendCards }.ShowDetail, trendCards.VisitTable, trendCards.VisitChart));
        }
        (string Key, string Title, string Caption, (string Singular, string Plural) Unit, List<Share> Counts)[] groups =
        [
            ("diagnoses", "Diagnoses", "Share of visits", ("visit", "visits"), trends.Diagnoses),
            ("medicines", "Medicines", "Times prescribed", ("time", "times"), trends.Medicines),
        ];
        foreach (var group in groups)
        {
            // A group with fewer than three entries gets no card at all.
            if (group.Counts.Count < 3)
                continue;
            // Two straggling slivers among the cards are no more readable than a table two rows long,
            // which is what stopping at three already decides for everything else the page can chart.
            var share = new ShareTrend { unit = group.Unit, title = group.Title, caption = group.Caption, cards = trendCards };
            share.slices = group.Counts.Select(share.ToSlice).ToList();
            counting.Add(new TrendView(group.Key, group.Title, null!, group.Caption, share.ShowDetail,
                share.Table, () => this.Mark(group.Key, share.Chart())));
        }

        var cards = new List<FrameworkElement>();
        if (views.Count > 0)
            cards.Add(SwitchCard("\uE95E", "Vitals", views, vitalShown, key => { vitalShown = key; Render(false); }, true));
        if (counting.Count > 0)
            cards.Add(SwitchCard("\uE787", "Visits", counting, historyShown, key => { historyShown = key; Render(false); }, false));
        // The vitals and visits cards sit two across only when the width allows at least two trend
        // columns, and never more columns than there are cards.
        if (cards.Count > 0)
            Body.Children.Add(CardGrid(cards, Math.Min(cards.Count, trendColumnsShown >= 2 ? 2 : 1)));

        if (trends.Labs.Count > 0)
        {
            // Grouped, so each group reads as a panel of its own rather than one unbroken list.
            StackPanel panelHeading = CardTitle("flask-conical", "Lab results");
            // The negative bottom margin draws the heading closer to the cards beneath it.
            panelHeading.Margin = new Thickness(0, 6, 0, -6);
            Body.Children.Add(panelHeading);

            List<(FrameworkElement Card, int Span)> sized = [.. trends.Labs
                .GroupBy(lab => lab.Group)
                .Select(trendCards.LabCard)];
            // The lab panels go two across only at the three-column width, which is 980 or more.
            // Below that they stack in one column.
            Body.Children.Add(PanelColumns(sized, Math.Min(sized.Count, trendColumnsShown >= 3 ? 2 : 1)));
        }
    }

    private static FrameworkElement PointsTable(string name, List<TrendPoint> points)
        => Charts.Table(["Date", name], [.. points.AsEnumerable().Reverse().Select(point => new[] { Charts.FullDate(point.Date), point.Label })]);

    // Laid out in rows so the cards keep the same width as one another however many there are.
    private static Grid CardGrid(List<FrameworkElement> cards, int columns)
    {
        // Guards the divisions below against a column count of zero.
        columns = Math.Max(1, columns);
        Grid grid = new() { ColumnSpacing = 12, RowSpacing = 12 };
        for (int column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Rounds up, so 5 cards in 2 columns need 3 rows.
        for (int row = 0; row < (cards.Count + columns - 1) / columns; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int index = 0; index < cards.Count; index++)
        {
            // Cards fill left to right, then down: with 2 columns, card 3 lands in row 1, column
            // 0.
            Grid.SetRow(cards[index], index / columns);
            Grid.SetColumn(cards[index], index % columns);
            grid.Children.Add(cards[index]);
        }
        return grid;
    }

    // Columns of cards rather than a grid, so each column stacks as many as it has and still takes as much
    // height as its neighbours: a Grid stretches rows to the tallest card in them, which left a short card
    // sitting in the middle of a tall one with a gap between the two, while two columns leave the short
    // one's gap at its foot, where it cannot be mistaken for a joint.
    internal static Grid PanelColumns(List<(FrameworkElement Card, int Span)> cards, int columns)
    {
        // At least one column keeps filled from being empty, where Min would throw.
        columns = Math.Max(1, columns);
        Grid grid = new() { ColumnSpacing = 12 };
        var stacks = new List<StackPanel>();
        var filled = new int[columns];
        for (int index = 0; index < columns; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var stack = new StackPanel { Spacing = 12 };
            Grid.SetColumn(stack, index);
            grid.Children.Add(stack);
            stacks.Add(stack);
        }
        foreach (var (card, span) in cards)
        {
            // The column with the least in it yet, left to right on a tie.
            int column = Array.IndexOf(filled, filled.Min());
            stacks[column].Children.Add(card);
            // Columns are balanced by the declared span, not by measured height. For example,
            // spans 2, 1 and 1 in two columns put the first card left and the second and third
            // right, leaving both columns at 2.
            filled[column] += span;
        }
        return grid;
    }
}
