/*
 * Refreshes the shell's tab badges and the bell's news list from one read of the data store plus
 * the attention summary held by AiService, then rebuilds the bell flyout's rows from scratch.
 * ShowNotificationsAsync turns the counts into tab badges with spoken labels and gathers unsaved
 * changes and clinic notices into one list of rows. It compares notice ids with the seen ids kept
 * in database metadata to size the bell badge. ConfirmRestart separately asks the user before
 * handing off to the updater's restart.
 */
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using Ixralio.Core.Data;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The app frame the doctor lives in: a tab bar across the top, the page underneath.
/// </summary>
public sealed partial class ShellPage : Page
{
    /// <summary>Refreshes the counts on the tabs and the news under the bell.</summary>
    private async Task ShowNotificationsAsync()
    {
        // Returning here leaves the tabs, badge and bell list as the last refresh set them.
        if (AppServices.Current.Store is null) return; // still setting up
        // All store reads run inside one App.Data call and come back as a tuple: rejected changes,
        // visits awaiting review, low stock items (empty when the stockpile setting is off) and
        // the two server feature checks. Low items sort by quantity over threshold, with the
        // threshold floored at 1 so a zero threshold cannot divide by zero: 2 of 10 scores 0.2 and
        // sorts ahead of 1 of 0, which scores 1.0.
        var (problems, offPatients, lowItems, showMessages, showTests) = await App.Data(store =>
        (
            store.GetProblems().Count,
            store.GetVisitsNeedingReview().Select(pair => (pair.Item2.LocalId, pair.Item2.FullName)).ToList(),
            store.GetSettings().StockpileEnabled
                ? store.GetStockItems().Where(item => item.IsLow).OrderBy(item => (double)item.Quantity / Math.Max(item.LowStockThreshold, 1)).ToList()
                : new List<StockItem>(),
            store.ServerTakes("queue"),
            store.ServerTakes("tests")
        ));

        // The queue and tests tabs only show when the server takes them.
        QueueLink.Visibility = showMessages ? Visibility.Visible : Visibility.Collapsed;
        TestsLink.Visibility = showTests ? Visibility.Visible : Visibility.Collapsed;

        // Attention can be null, so every read below goes through ?. and falls back to zero or an
        // empty notice list.
        var attention = AiService.Attention;
        SetNavCount(PatientsLink, offPatients.Count,
            offPatients.Count == 1 ? "1 offline visit to review" : $"{offPatients.Count} offline visits to review");
        SetNavCount(StockpileLink, lowItems.Count,
            lowItems.Count == 1 ? "1 medicine running low" : $"{lowItems.Count} medicines running low");
        // The Messages badge adds replies and reports together, while its label names each kind
        // only when its count is above zero: 2 replies and 1 report give a badge of 3 and "2
        // replies need attention, 1 report to review".
        var replies = new List<string>();
        if (attention?.Messages > 0) replies.Add(attention.Messages == 1 ? "1 reply needs attention" : $"{attention.Messages} replies need attention");
        if (attention?.Reports > 0) replies.Add(attention.Reports == 1 ? "1 report to review" : $"{attention.Reports} reports to review");
        SetNavCount(MessagesLink, (attention?.Messages ?? 0) + (attention?.Reports ?? 0), string.Join(", ", replies));
        var testCount = attention?.Tests ?? 0;
        SetNavCount(TestsLink, testCount, testCount == 1 ? "1 test result to see" : $"{testCount} test results to see");

        // Each entry holds the headline, the explanation, a tone that picks the icon and colour,
        // and the action run when its row is clicked.
        var notifications = new List<(string Action, string Detail, string? Tone, Action? Open)>();
        if (problems > 0)
            notifications.Add(
                (problems == 1 ? "1 change wasn't saved" : $"{problems} changes weren't saved",
                 "ixralio.com turned them down. See what they were and enter them again.",
                 "red",
                 () => _ = ProblemsDialog.ShowAsync(XamlRoot)));
        // The clinic's notices, each opening where it points. Release notices are left out, so they
        // never appear twice.
        shownNotices = attention?.Notices.Where(notice => !notice.Id.StartsWith("release:", StringComparison.Ordinal)).ToList() ?? [];
        // A notice whose Href matches neither known route gets an empty action, so clicking it
        // only closes the flyout.
        foreach (var notice in shownNotices)
            notifications.Add((notice.Title, notice.Description, "blue", notice.Href switch
            {
                "/billing" => () => Go(typeof(SubscriptionPage)),
                "/prescription" => () => Go(typeof(PrescriptionSetupPage)),
                _ => () => { }
            }));

        // Seen notice ids are kept as one newline-separated string under SeenNoticesKey, and a
        // missing value is read as nothing seen.
        var seen = ((await App.Data(_ => AppServices.Current.Database.GetMeta(SeenNoticesKey))) ?? "").Split('\n');
        // Unsaved changes count as unread on every refresh, while notices count only when their id
        // is not in the seen list: 2 problems plus 3 notices with 1 seen gives 4.
        var unread = problems + shownNotices.Count(notice => !seen.Contains(notice.Id));
        BellBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 9 show as "9+" so the badge stays small.
        BellCount.Text = unread > 9 ? "9+" : unread.ToString();
        AutomationProperties.SetName(BellButton, unread > 0 ? $"News from Ixralio, {unread} new" : "News from Ixralio");
        ToolTipService.SetToolTip(BellButton, "News from Ixralio");
        // Clearing first makes each refresh rebuild the list instead of appending to the previous
        // rows, so the header is added again every time.
        BellList.Children.Clear();
        BellList.Children.Add(new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            BorderBrush = Ui.Brush("#EEF3F8"),
            BorderThickness = new Thickness(0, 0, 0, Ui.Hair),
            Child = new TextBlock { Text = "From Ixralio", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") }
        });
        // With nothing to show, a single check-mark message follows the header and the method ends
        // before any rows are built.
        if (notifications.Count == 0)
        {
            BellList.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Thickness(16, 22, 16, 24),
                Children =
                {
                    new LucideIcon { Icon = "circle-check", FontSize = 14, Foreground = Ui.Brush("#10B981") },
                    new TextBlock { Text = "Nothing new from Ixralio.", FontSize = 14, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center }
                }
            });
            return;
        }
        foreach (var (action, detail, tone, open) in notifications)
        {
            // Column 0 sizes to the icon and column 1 takes the remaining width for the text.
            var rowBackdrop = new Grid { ColumnSpacing = 10 };
            rowBackdrop.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            rowBackdrop.ColumnDefinitions.Add(new());
            rowBackdrop.Children.Add(new LucideIcon
            {
                Icon = tone == "blue" ? "info" : "triangle-alert",
                FontSize = 13,
                Foreground = Ui.Brush(tone == "red" ? "#DC2626" : tone == "blue" ? "#1F6DB5" : "#F59E0B"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            });
            var text = new StackPanel { Spacing = 2 };
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock { Text = action, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = detail, FontSize = 12.5, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.WrapWholeWords, LineHeight = 17 });
            rowBackdrop.Children.Add(text);
            var row = new Button
            {
                Content = rowBackdrop,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 11, 16, 12),
                CornerRadius = new CornerRadius(0),
                Background = Ui.Brush("#00FFFFFF"),
                BorderBrush = Ui.Brush("#EEF3F8"),
                BorderThickness = new Thickness(0, 0, 0, Ui.Hair)
            };
            // Overriding these resources limits the row's hover and pressed states to a light tint
            // and keeps the bottom hairline unchanged.
            row.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#F8FBFF");
            row.Resources["ButtonBackgroundPressed"] = Ui.Brush("#EEF5FC");
            row.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush("#EEF3F8");
            row.Resources["ButtonBorderBrushPressed"] = Ui.Brush("#EEF3F8");
            // The flyout is hidden before the action runs, so navigation or the problems dialog is
            // not left under an open flyout.
            row.Click += (_, _) => { BellFlyout.Hide(); open(); };
            BellList.Children.Add(row);
        }
    }


    /// <summary>
    /// Asks before the app quits for the update, so nothing in progress is lost without warning.
    /// The restart then closes Ixralio, installs, and opens again in a few seconds.
    /// </summary>
    private async void ConfirmRestart()
    {
        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = "Restart Ixralio now?",
            Glyph = "\uE895",
            Content = "Ixralio closes, installs the new version and opens again in a few seconds. Save anything you are in the middle of first: a visit that has not been saved would be lost.",
            PrimaryButtonText = "Restart now",
            CloseButtonText = "Not yet"
        };
        // Only the primary "Restart now" choice restarts; "Not yet" or dismissing the dialog
        // leaves the app running.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            Updater.RestartNow();
    }
}
