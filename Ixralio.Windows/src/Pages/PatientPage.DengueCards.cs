/*
 * Builds the Dengue watch cards on the patient chart page from one DengueWatch record, which
 * ReadDengueAsync fetches from the server. DengueCounts, DengueDays, DenguePatient and
 * DengueNotice each turn that record into one card, wrapped by DengueCard. Where a card takes an
 * idle flag, its controls are enabled only while that flag is true. Edits go through
 * ChangeDengueAsync with a short tag and a lambda that makes the RecordsApi call. Printing goes
 * through DengueDialogAsync or the print handlers, and the reports link switches overviewSection
 * and re-renders the page.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>One patient's chart page.</summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    // ===============================================================
    //  Dengue watch (Clinical)
    // ===============================================================

    /// <summary>One patient's Dengue watch, fetched entries and all.</summary>
    private static async Task<(bool, DengueWatch?)> ReadDengueAsync(RecordsApi api, int serverId)
    {
        try
        {
            // The feature check comes before any request, so a server that doesn't take "dengue"
            // gets no call and yields (false, null), the same as a failed read.
            if (!await App.Data(store => store.ServerTakes("dengue"))) return (false, null);
            var read = await api.GetDengueAsync(serverId);
            // Only the first item of the API's result is kept; the bool tells the caller the watch
            // was read, even if the watch itself is null.
            return (true, read.Item1);
        }
        catch (Exception exc) when (exc is RecordsProblem or NotLinkedException) { return (false, null); }
    }

    /// <summary>One day of fever, the label the whole watch is read by.</summary>
    private static Border FeverDayBox(int day)
    {
        var inside = new StackPanel();
        inside.Children.Add(new TextBlock
        {
            Text = "Day of fever", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#92400E"), HorizontalAlignment = HorizontalAlignment.Center,
        });
        inside.Children.Add(new TextBlock
        {
            Text = day.ToString(CultureInfo.InvariantCulture), FontSize = 30, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#78350F"), HorizontalAlignment = HorizontalAlignment.Center,
        });
        var box = new Border
        {
            Background = Ui.Brush("#FFFBEB"), BorderBrush = Ui.Brush("#FDE68A"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 6, 16, 8), VerticalAlignment = VerticalAlignment.Top,
            Child = inside,
        };
        // The box is made of two text blocks, so it gets one spoken name; otherwise a screen
        // reader reads the label and the number apart.
        AutomationProperties.SetName(box, $"Day {day} of fever");
        return box;
    }

    /// <summary>The blood counts by day of fever: a small chart per count on which days one
    /// was taken, and the table behind them, so the trend reads at a glance and the day has
    /// its own name rather than a date. The day entry lives under Overview.</summary>
    private FrameworkElement DengueCounts(DengueWatch watch)
    {
        var stack = new StackPanel { Spacing = 12 };
        
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = "Blood counts by day of fever", Style = Ui.Style("RowTitle"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        // The link is added only when there is something to read; with zero reports the header is
        // just the title across the first column.
        if (watch.ReportsToRead > 0)
        {
            var link = DengueLink("file-text", watch.ReportsToRead == 1
                ? "1 report the patient sent to read"
                : $"{watch.ReportsToRead} reports the patient sent to read", true);
            link.Foreground = Ui.Brush("#92400E"); // the warning amber: this one waits on them
            // Clicking jumps to the Reports section by setting the page's section field and
            // re-rendering, rather than opening anything here.
            link.Click += (_, _) => { overviewSection = "reports"; Render(true); };
            Grid.SetColumn(link, 1);
            head.Children.Add(link);
        }
        stack.Children.Add(head);

        // With no rows the card stops at the message, so no empty charts and no table with only a
        // header are built.
        if (watch.Rows.Count == 0)
        {
            stack.Children.Add(new Border
            {
                Style = Ui.Style("Inset"), Padding = new Thickness(16, 12, 16, 12), Child = new TextBlock
                {
                    Text = "No counts on the record since the fever began. They show here from reports read under Reports, and from values typed in at a visit.",
                    Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap,
                },
            });
            return DengueCard(stack);
        }

        var charts = new Grid { ColumnSpacing = 12 };
        foreach (var (metric, title, key) in FbcTests)
        {
            // Any metric name other than "platelets" or "pcv" falls through to the white cell
            // count.
            var points = metric == "platelets" ? watch.Platelets
                : metric == "pcv" ? watch.Pcv : watch.Wbc;
            // A count with no points gets no column, and each frame takes the column just added at
            // Count - 1. For example, if PCV has no points, platelets go in column 0 and WBC in
            // column 1, with no empty gap.
            if (points.Count == 0) continue;
            charts.ColumnDefinitions.Add(new ColumnDefinition());
            var inside = new StackPanel { Spacing = 4 };
            var chartTitle = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#334155") };
            chartTitle.Inlines.Add(new Run { Text = title + " " });
            chartTitle.Inlines.Add(new Run { Text = key, FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#94A3B8") });
            inside.Children.Add(chartTitle);
            var bars = new List<Ixralio.Windows.Services.Glance.Point>();
            // Each point gets a short axis label and a longer one with the date. A point on fever
            // day 4 is labelled "D4", with "Day 4 (...)" holding its short date.
            bars.AddRange(points.Select(point => new Ixralio.Windows.Services.Glance.Point(
                $"D{point.FeverDay}", $"Day {point.FeverDay} ({Dengue.ShortDay(point.Day)})", point.Value, point.Text)));
            // Values show with at most one decimal place, so 4.0 shows as "4" and 36.5 as "36.5".
            var chart = Ixralio.Windows.Services.Glance.TrendLine(bars, value => value.ToString("0.#", CultureInfo.InvariantCulture), false);
            inside.Children.Add(chart);
            var frame = new Border
            {
                Style = Ui.Style("Inset"), Padding = new Thickness(12, 10, 12, 4), Child = inside,
            };
            AutomationProperties.SetName(frame, title + " by day of fever");
            Grid.SetColumn(frame, charts.ColumnDefinitions.Count - 1);
            charts.Children.Add(frame);
        }
        stack.Children.Add(charts);

        // Rows are listed in the reverse of watch.Rows' order. A count that is missing shows as an
        // en dash instead of a blank cell.
        var rows = watch.Rows.Reverse().Select(row => new[]
        {
            $"Day {row.FeverDay}", Dengue.ShortDay(row.Day),
            row.Platelets ?? "–", row.Pcv ?? "–", row.Wbc ?? "–",
        }).ToList();
        // The header labels come from FbcTests, but each row's cells are always placed in
        // platelets, PCV, WBC order. FbcTests must keep that same order, or the columns get the
        // wrong headings.
        var head1 = new[] { "Day of fever", "Date" }
            .Concat(FbcTests.Select(test => test.Label + " " + test.Unit))
            .ToArray();
        var table = Charts.Table(head1, rows);
        AutomationProperties.SetName(table, "Blood counts by day of fever");
        stack.Children.Add(new Border { Style = Ui.Style("Inset"), Padding = new Thickness(14, 10, 14, 6), Child = table });
        return DengueCard(stack);
    }

    /// <summary>The count days being chosen, and the one coming up. Here because, unlike the
    /// result tie and the plan, the doctor can change it from here.</summary>
    private FrameworkElement DengueDays(DengueWatch watch, bool idle)
    {
        var stack = new StackPanel { Spacing = 8 };
        
        stack.Children.Add(new TextBlock { Text = "A full blood count on these days of fever", Style = Ui.Style("RowTitle"), FontSize = 15 });
        
        var days = new Ixralio.Windows.Services.WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        AutomationProperties.SetName(days, "Days of fever a count is wanted on");
        // This is null when the onset day doesn't parse, and then every toggle goes without a
        // date, tooltip or date in its spoken name.
        var start = Dengue.ParseDay(watch.OnsetDay);
        for (var day = 1; day <= Dengue.FbcDayChoices; day++)
        {
            var chosen = watch.FbcDays.Contains(day);
            var isToday = day == watch.FeverDay;
            // The onset is fever day 1, so day n is n - 1 days after it. With onset on the 10th,
            // day 3 falls on the 12th.
            var dayDate = start?.AddDays(day - 1);
            var date = dayDate == null ? null : Dengue.ShortDay(Dengue.DayText(dayDate.Value));

            // The toggle starts from the saved days, not from earlier clicks. It can only be
            // clicked while the page is idle.
            var toggle = new ToggleButton { Content = $"Day {day}", IsChecked = chosen, IsEnabled = idle, MinWidth = 66, FontSize = 13.5, Padding = new Thickness(10, 5, 10, 6) };
            ToolTipService.SetToolTip(toggle, date == null ? null : isToday ? date + " (today)" : date);
            AutomationProperties.SetName(toggle, $"Day {day} of fever{(date == null ? "" : $", {date}")}{(isToday ? ", today" : "")}");
            // A C# for-loop variable is shared by every iteration. Without this copy, every click
            // handler would see the value after the loop ends, one past FbcDayChoices.
            int picked = day;
            toggle.Click += async (_, _) =>
            {
                // The choice is read from the saved days, not from the toggle, which has already
                // flipped by the time Click fires.
                var willChoose = !watch.FbcDays.Contains(picked);
                // Taking a day off is the bleed risk, so it asks first; nothing has changed.
                if (!willChoose)
                {
                    var contentText = new StackPanel { Spacing = 6 };
                    contentText.Children.Add(new TextBlock { Text = $"Drop day {picked} as a count day?", FontWeight = FontWeights.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
                    contentText.Children.Add(new TextBlock { Text = "The count on it stays on the record, but nothing comes up to take it until you choose it again.", Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap });
                    var ask = new ContentDialog { XamlRoot = this.XamlRoot, Title = "Are you sure?", PrimaryButtonText = "Drop it", CloseButtonText = "Keep it", DefaultButton = ContentDialogButton.Close, Content = contentText };
                    // On cancel the toggle is put back to checked, because the click has already
                    // unchecked it and no change is sent.
                    if (await ask.ShowAsync() != ContentDialogResult.Primary) { toggle.IsChecked = true; return; }
                }
                // Adding keeps the list sorted, so {3, 5} plus 4 is sent as {3, 4, 5}. Dropping
                // sends every day except the one picked.
                var next = willChoose
                    ? watch.FbcDays.Append(picked).OrderBy(item => item).ToList()
                    : watch.FbcDays.Where(item => item != picked).ToList();
                await ChangeDengueAsync("days", async (api, id) =>
                {
                    await api.ChangeDengueAsync(id, fbcDays: next);
                    // A null result here, unlike the "send" action's string, gives
                    // ChangeDengueAsync no status line to show.
                    return null;
                });
            };
            days.Children.Add(isToday
                ? (FrameworkElement)new Border
                {
                    // The 2-pixel border plus 2-pixel padding is offset by the -4 margin, so
                    // today's toggle stays lined up with the others in the wrap panel.
                    BorderBrush = Ui.Brush("#F59E0B"), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(2),
                    Margin = new Thickness(-4), Child = toggle,
                }
                : toggle);
        }
        stack.Children.Add(days);
        // Entries marked "today" count as still to come. The result reads like "Still to come:
        // today (day 3), <short date> (day 5)."
        var coming = watch.Schedule.Where(item => item.When != "past").ToList();
        stack.Children.Add(new TextBlock
        {
            Text = coming.Count > 0
                ? "Still to come: " + string.Join(", ", coming.Select(item =>
                    $"{(item.When == "today" ? "today" : Dengue.ShortDay(item.Day))} (day {item.FeverDay})")) + "."
                : "No more count days are set.",
            Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap,
        });
        return DengueCard(stack);
    }

    /// <summary>For the patient: the plan to their phone (with the count day and the read-out
    /// time tied to it) and the printed sheet, and where a link could not reach them.</summary>
    private FrameworkElement DenguePatient(DengueWatch watch, bool idle)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = "For the patient", Style = Ui.Style("RowTitle"), FontSize = 15 });
        stack.Children.Add(new TextBlock
        {
            Text = "Their day of fever, the count days, the warning signs and care at home, in their language: on their phone by a private link, or on paper.",
            Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap,
        });
        var actions = new Ixralio.Windows.Services.WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var send = new Button
        {
            Content = DengueWords("message-circle", watch.SentDay == null ? "Send the plan to their phone" : "Send the plan again"),
            Style = Ui.Style("PrimaryButton"),
            IsEnabled = idle && watch.CannotMessage == null,
        };
        send.Click += async (_, _) => await ChangeDengueAsync("send", async (api, id) =>
        {
            var how = await api.SendDengueAsync(id);
            // The server reports how the plan went out, and that text becomes the status message.
            return "Sent by " + how + ".";
        });
        actions.Children.Add(send);
        var printButton = new Button { Content = DengueWords("printer", "Print their sheet"), IsEnabled = idle };
        // Printing is not gated on messaging, so a patient who can't be reached by message can
        // still get the plan on paper.
        printButton.Click += async (_, _) => await PrintDenguePlanAsync();
        actions.Children.Add(printButton);
        // The badge uses the last send day, the same field that switched the button to "Send the
        // plan again".
        if (watch.SentDay is { } sent) actions.Children.Add(Glance.Badge("Sent " + Dengue.ShortDay(sent)));
        stack.Children.Add(actions);
        if (watch.CannotMessage is { Length: > 0 } couldNot)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Not by message: " + Dengue.MidSentence(couldNot) + ".",
                Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap,
            });
        }

        var askResults = new CheckBox
        {
            IsChecked = watch.AskResults,
            IsEnabled = idle && (watch.CannotMessage == null || watch.AskResults),
            Margin = new Thickness(0, 4, 0, 0),
            Content = new TextBlock { Text = "Ask for each count's result on its day, by message, in the afternoon. Their photo or PDF comes in under Reports to read.", TextWrapping = TextWrapping.Wrap },
        };
        askResults.Click += async (_, _) =>
        {
            // Click fires after the check has flipped, so this is the new value the user asked
            // for.
            var on = askResults.IsChecked == true;
            await ChangeDengueAsync("ask", async (api, id) =>
            {
                await api.ChangeDengueAsync(id, askResults: on);
                return null;
            });
        };
        stack.Children.Add(askResults);
        return DengueCard(stack);
    }

    /// <summary>The notification to the MOH: printed, not filed; the office enters it on the
    /// DMC website. Blank, filled in from the same record as everything else.</summary>
    private FrameworkElement DengueNotice(DengueWatch watch, bool idle)
    {
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = "Notification to the MOH", Style = Ui.Style("RowTitle"), FontSize = 15 });
        words.Children.Add(new TextBlock
        {
            Text = (watch.NotifiedDay is { } was ? "Printed on " + Dengue.ShortDay(was) + "." : "Not printed yet.")
                + " Filled in from the record: the patient's address comes from their details.",
            Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(words);
        var printButton = new Button { Content = DengueWords("printer", "Print the notification (H 544)"), IsEnabled = idle, VerticalAlignment = VerticalAlignment.Center };
        // Printing the form is its own handler, separate from the patient's sheet. Any change it
        // makes to the record (such as NotifiedDay) is made there, not here.
        printButton.Click += async (_, _) => await PrintDengueNoticeAsync();
        // The button sits in the Auto column at the right, and the text takes the rest of the row.
        Grid.SetColumn(printButton, 1);
        row.Children.Add(printButton);
        return DengueCard(row);
    }

    /// <summary>Off the folder, flat, for the group of cards in the body.</summary>
    private static Border DengueCard(UIElement child) =>
        new() { Style = Ui.Style("Card"), Padding = new Thickness(20, 16, 20, 18), Child = child };

    /// <summary>An action's label: words, and the small line first from the left.</summary>
    private static StackPanel DengueWords(string icon, string text) =>
        new() { Orientation = Orientation.Horizontal, Spacing = 7, Children = { Glance.Icon(icon, 14), new TextBlock { Text = text } } };

    /// <summary>A small inline link; off is greyed, and no other colour than the line got any.</summary>
    private static HyperlinkButton DengueLink(string icon, string text, bool enabled)
    {
        // The only caller here passes enabled as true. A disabled link relies on HyperlinkButton's
        // own disabled look, with no colour set here.
        var words = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        words.Children.Add(Glance.Icon(icon, 13));
        words.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold });
        return new HyperlinkButton { Content = words, Padding = new Thickness(6, 3, 6, 3), IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The patient's own sheet, printed. Nothing on the record changes.</summary>
    private Task PrintDenguePlanAsync() => DengueDialogAsync("plan", async (connection) =>
    {
        // Both parts of the connection DengueDialogAsync hands in are passed on. patient! turns
        // off the compiler's null warning without checking at run time.
        await DengueDialogs.PrintPlanAsync(XamlRoot, patient!, connection.Item1, connection.Item2);
        return false; // nothing on the record changed
    });
}
