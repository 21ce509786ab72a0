using Microsoft.UI;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The shell behind the window. Navigation sits on the left and the current page in the
/// middle. The top holds the sync pill, the update strip and the notices.
/// </summary>
public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Fold the sidebar to its icon rail or open it to full width. When folded, the link names
    /// move into tooltips.
    /// </summary>
    void SetSidebar(bool collapsed, bool animate)
    {
        sidebarCollapsed = collapsed;
        var shown = collapsed ? Visibility.Collapsed : Visibility.Visible;
        var words = new List<UIElement> { LogoWord, ClinicBox, TodayBox, WorkspaceLabel, AddPatientLabel };
        foreach (var link in SideLinks)
        {
            // Links whose second child is not a TextBlock have no name to hide or move into a
            // tooltip, so they are skipped.
            if (link.Content is not StackPanel panel || panel.Children is not { Count: > 1 } || panel.Children[1] is not TextBlock text) continue;
            words.Add(text);
            ToolTipService.SetToolTip(link, collapsed ? WithHotkey(link, text.Text) : null);
            var hotkey = HotkeyLabel(link);
            if (hotkey != null) hotkey.Visibility = shown;
            AutomationProperties.SetName(link, text.Text);
            link.Padding = collapsed ? new Thickness(18, 10, 0, 10) : new Thickness(16, 10, 12, 10);
        }
        foreach (var word in words)
        {
            word.Visibility = shown;
            if (!collapsed && animate) Motion.Rise(word, 0f, 320, 120, 1f);
        }
        foreach (var link in SideLinks) PlaceNavCount(link);
        ToolTipService.SetToolTip(AddPatientButton, "Add Patient (N)");
        LogoStrip.Padding = collapsed ? new Thickness(27, 0, 27, 0) : new Thickness(18, 0, 18, 0);

        var turnTransition = SidebarToggleTurn.RotationTransition;
        // Clearing the transition makes the rotation jump. It is put back afterwards so later
        // animated toggles still turn smoothly.
        if (!animate || !Motion.Enabled) SidebarToggleTurn.RotationTransition = null;
        SidebarToggleTurn.Rotation = collapsed ? 180 : 0;
        SidebarToggleTurn.RotationTransition = turnTransition;
        var toggleName = collapsed ? "Expand sidebar" : "Collapse sidebar";
        ToolTipService.SetToolTip(SidebarToggle, toggleName);
        AutomationProperties.SetName(SidebarToggle, toggleName);

        // Starts from the current width, not the resting one, so reversing a fold midway continues
        // from where the column is.
        double from = SideColumn.Width.Value;
        double to = collapsed ? SidebarRail : SidebarWide;
        // Only one width animation may run at a time. Otherwise an older timer would keep writing
        // its own target width over the new one.
        sidebarTimer?.Stop();
        if (!animate || !Motion.Enabled)
        {
            SideColumn.Width = new GridLength(to);
            return;
        }
        var started = DateTimeOffset.Now;
        sidebarTimer = DispatcherQueue.CreateTimer();
        sidebarTimer.Interval = TimeSpan.FromMilliseconds(12);
        sidebarTimer.Tick += (timer, _) =>
        {
            // Eases out with a quartic curve over 380 ms. At half the time (progress 0.5) the
            // width has covered 1 - 0.5^4 = 0.9375 of the distance, so most of the movement
            // happens early.
            double progress = Math.Min(1, (DateTimeOffset.Now - started).TotalMilliseconds / 380);
            double eased = 1 - Math.Pow(1 - progress, 4);
            SideColumn.Width = new GridLength(from + (to - from) * eased);
            if (progress >= 1) timer.Stop();
        };
        sidebarTimer.Start();
    }

    public void Open(Type page, object? parameter = null) => Go(page, parameter);

    void Go(Type page, object? parameter = null, bool up = false) =>
        Leave(LinkFor(page, parameter),
              () => { arrivingByUp = up; ContentFrame.Navigate(page, parameter, new SuppressNavigationTransitionInfo()); });

    void Leave(Button link, Action navigate)
    {
        // Each navigation takes a new turn. A fade that is still waiting for its frame sees a
        // newer turn and gives up, so only the last request navigates.
        var turn = ++goTurn;
        var leaving = ContentFrame.Content as UIElement;
        if (leaving == null || !Motion.Enabled || Motion.Still)
        {
            navigate();
            return;
        }

        ShowActive(link);
        Motion.Fade(leaving, 0.45f, 160);
        AfterNextFrame(() =>
        {
            if (turn != goTurn) return;
            // Opacity is reset before navigating so the outgoing element is not left part-faded if
            // it is shown again.
            var visual = ElementCompositionPreview.GetElementVisual(leaving);
            visual.StopAnimation(nameof(Visual.Opacity));
            visual.Opacity = 1f;
            navigate();
        });
    }

    /// <summary>
    /// Run <paramref name="action"/> once the next frame has been rendered. A timer makes sure
    /// that a quiet window, with nothing animating and so no rendering pass coming, cannot
    /// strand the change forever.
    /// </summary>
    void AfterNextFrame(Action action)
    {
        bool done = false;
        var fallback = DispatcherQueue.CreateTimer();
        void Fire()
        {
            // Both the Rendering event and the fallback timer can fire. The flag lets only the
            // first run the action, and the Rendering handler is removed so it does not run every
            // frame afterwards.
            if (done) return;
            done = true;
            fallback.Stop();
            CompositionTarget.Rendering -= Rendered;
            action();
        }
        void Rendered(object? _, object __) => Fire();

        CompositionTarget.Rendering += Rendered;
        // 100 ms is the longest the action waits when no frame is rendered.
        fallback.Interval = TimeSpan.FromMilliseconds(100);
        fallback.IsRepeating = false;
        fallback.Tick += (_, _) => Fire();
        fallback.Start();
    }

    /// <summary>
    /// A page changed something, so push it to ixralio.com soon. Every page already calls
    /// this, so it is what feeds the sync.
    /// </summary>
    public void Changed() { AppServices.Current.Sync?.RequestSoon(); _ = ShowSyncAsync(); }

    void OnSyncChanged() => DispatcherQueue.TryEnqueue(async () =>
    {
        await ShowSyncAsync();
        ShowCredits();
        var sync = AppServices.Current.Sync;
        if (sync == null) return;
        if (sync.State != SyncState.Syncing) await OfferGettingStartedAsync();
        if (sync.State is SyncState.Idle or SyncState.Problem) AiService.RefreshAsync();
        // Refresh the current page only after the whole sync settles, and only when the data
        // revision or the offline state actually changed. Local changes still refresh
        // immediately through Changed() above.
        if (sync.State == SyncState.Syncing) return;
        var offline = sync.State == SyncState.Offline;
        if (sync.Revision == shownRevision && offline == shownOffline) return;
        shownRevision = sync.Revision;
        shownOffline = offline;
        if (ContentFrame.Content is not IRefreshable page) return;
        // While set, Leave skips its fade, so the refresh swaps content without motion. It is held
        // for at most 400 ms and then cleared even if the refresh is still running. The final
        // await still surfaces the refresh's own failure.
        Motion.Still = true;
        var refresh = page.RefreshAsync();
        try { await Task.WhenAny(refresh, Task.Delay(400)); }
        finally { Motion.Still = false; }
        await refresh;
    });

    #region The update, if one is being brought

    void ShowUpdate()
    {
        var status = Updater.Current;
        // A set-aside update stays hidden only for that version. A newer ready version shows the
        // strip again.
        var hidden = status.Stage is Updater.Stage.None ||
            (status.Stage == Updater.Stage.Ready && updateSetAside == status.Version);
        UpdateStrip.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        if (hidden) return;

        // 0.4 MB reads "under 1 MB" and 12.4 MB reads "12 MB".
        var size = status.Megabytes < 1 ? "under 1 MB" : $"{Math.Round(status.Megabytes)} MB";
        if (status.Stage == Updater.Stage.Downloading)
        {
            UpdateIcon.Icon = "download";
            UpdateTitle.Text = $"Downloading Ixralio {status.Version} ({size}) · {status.Percent}%";
            UpdateDetail.Text = status.Large
                ? "This is a large update and can take several minutes on a slow connection. You can keep working: nothing changes until you close Ixralio."
                : "A small update. You can keep working: nothing changes until you close Ixralio.";
            UpdateMeter.Content = Glance.Meter(status.Percent, 100, "info", "Update downloaded");
            UpdateMeter.Visibility = Visibility.Visible;
            UpdateActions.Visibility = Visibility.Collapsed;
        }
        else
        {
            UpdateIcon.Icon = "circle-check";
            UpdateTitle.Text = $"Ixralio {status.Version} is ready to install";
            UpdateDetail.Text = "It is installed when you next close Ixralio, which adds a few seconds to closing. Or restart now to use it straight away.";
            UpdateMeter.Visibility = Visibility.Collapsed;
            UpdateActions.Visibility = Visibility.Visible;
        }
    }

    void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        updateSetAside = Updater.Current.Version;
        ShowUpdate();
    }

    void UpdateRestart_Click(object sender, RoutedEventArgs e) => ConfirmRestart();

    #endregion
    async Task ShowSyncAsync()
    {
        var services = AppServices.Current;
        var sync = services.Sync;
        if (sync == null || services.Store == null) return;
        var (pending, settings, today) = await App.Data(store => (store.PendingChanges(), store.GetSettings(), store.Today));
        ClinicText.Text = settings.ClinicName;
        await ShowNotificationsAsync();
        // A fixed en-US culture keeps day and month names in English whatever the PC's locale.
        TodayText.Text = today.ToString("dddd, MMMM d", CultureInfo.GetCultureInfo("en-US"));
        // 0 pending adds nothing, 1 gives " · 1 change waiting", 3 gives " · 3 changes waiting".
        var waiting = pending == 0 ? "" : pending == 1 ? " · 1 change waiting" : $" · {pending} changes waiting";

        var (icon, label) = sync.State switch
        {
            SyncState.Syncing => ("refresh-cw", "Syncing…"),
            SyncState.Offline => ("cloud-off", (sync.WorkOffline ? "Working offline" : "Offline") + waiting),
            SyncState.Problem => ("triangle-alert", "Sync problem" + waiting),
            _ when sync.LastSuccess is { } when => (pending > 0 ? "cloud-upload" : "check", Ago(when) + waiting),
            _ => ("cloud", "Not synced yet" + waiting)
        };
        // Green only after at least one successful sync with nothing pending. Never synced, or
        // changes waiting, reads amber.
        string result = sync.State == SyncState.Problem ? "red" : sync.State == SyncState.Offline ? "amber" : sync.State == SyncState.Syncing ? "blue" : sync.LastSuccess is { } && pending == 0 ? "green" : "amber";
        // A sync started from the pill spins and reads "Syncing…" at once, even before the sync
        // itself reports Syncing.
        bool turning = syncingByHand || sync.State == SyncState.Syncing;
        if (turning) { icon = "refresh-cw"; label = "Syncing…"; result = "blue"; }
        ShowSyncIcon(icon, result, turning);

        var detail = sync.LastMessage ?? "Your records are kept on this PC and synced with ixralio.com.";
        ToolTipService.SetToolTip(SyncPill, $"{label}\n{detail}{(turning ? "" : "\nPress to sync now.")}");
        AutomationProperties.SetName(SyncPill, turning ? label : $"{label}. Press to sync now.");
    }

    /// <summary>
    /// Mark the notices on the top strip as seen. Their ids are saved in the database, not in
    /// session memory, so a notice that was closed stays gone after a restart.
    /// </summary>
    async Task MarkNoticesSeenAsync()
    {
        var database = AppServices.Current.Database;
        if (database == null || shownNotices.Count == 0) return;
        // The stored value is replaced, not appended to, with the newline-joined ids of the
        // notices shown now. Nothing is written when none are shown.
        var ids = string.Join('\n', shownNotices.Select(notice => notice.Id));
        await App.Data(_ => database.SetMeta(SeenNoticesKey, ids));
        await ShowNotificationsAsync();
    }

    /// <summary>
    /// The number of things waiting on a sidebar link. It appears as a small badge in the
    /// link, after its glyph.
    /// </summary>
    void SetNavCount(Button link, int count, string words)
    {
        if (link.Content is not StackPanel panel) return;
        var badge = panel.Children.OfType<Border>().FirstOrDefault(border => border.Tag as string == "count");
        // Nothing is redrawn when the count and wording are unchanged and the badge's presence
        // already matches the count.
        if (navCounts.TryGetValue(link, out var shown) && shown == (count, words) && (badge != null) == count > 0) return;
        navCounts[link] = (count, words);

        if (count <= 0)
        {
            if (badge != null) panel.Children.Remove(badge);
        }
        else
        {
            if (badge == null)
            {
                badge = new Border
                {
                    Tag = "count",
                    Background = Ui.Brush("#DC2626"),
                    Child = new TextBlock
                    {
                        FontWeight = FontWeights.Bold,
                        Foreground = Ui.Brush("#FFFFFF"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                panel.Children.Add(badge);   // last, so it draws over the glyph beneath it
            }
            // TextBlock is the Child of this Border; it is always one of the children we created
            (badge.Child as TextBlock)!.Text = count > 99 ? "99+" : count.ToString();
        }
        PlaceNavCount(link);
    }

    /// <summary>
    /// Lay the badge out for the sidebar's current width, and word the tooltip a closed
    /// sidebar needs in place of the link's name.
    /// </summary>
    void PlaceNavCount(Button link)
    {
        if (link.Content is not StackPanel panel || panel.Children is not { Count: > 1 } || panel.Children[1] is not TextBlock text) return;
        var (count, words) = navCounts.GetValueOrDefault(link);
        // With a zero count on a folded sidebar the tooltip is left alone. It still holds the name
        // SetSidebar put there.
        if (count > 0) ToolTipService.SetToolTip(link, sidebarCollapsed ? WithHotkey(link, text.Text) + ": " + words : words);
        else if (!sidebarCollapsed) ToolTipService.SetToolTip(link, null);

        var badge = panel.Children.OfType<Border>().FirstOrDefault(border => border.Tag as string == "count");
        text.MinWidth = badge != null && !sidebarCollapsed ? 140 : 0;      // room for the longest new-work word, so wording changes cannot drift
        if (badge == null) return;
        var countText = (TextBlock)badge.Child;
        if (sidebarCollapsed)
        {
            badge.MinWidth = 16;
            badge.Height = 16;
            badge.CornerRadius = new CornerRadius(8);
            badge.Padding = new Thickness(4, 0, 4, 0);
            badge.BorderBrush = Ui.Brush("#0F2C48");     // the sidebar's own ground colour: framed, like a notification dot
            badge.BorderThickness = new Thickness(1.5);
            // The negative left and top margins pull the badge up over the corner of the glyph,
            // since the name beside it is hidden.
            badge.Margin = new Thickness(-20, -7, 0, 0);
            badge.VerticalAlignment = VerticalAlignment.Top;
            countText.FontSize = 9.5;
        }
        else
        {
            badge.MinWidth = 24;
            badge.Height = 18;
            badge.CornerRadius = new CornerRadius(9);
            badge.Padding = new Thickness(6, 0, 6, 0);
            badge.BorderBrush = null;
            badge.BorderThickness = new Thickness(0);
            badge.Margin = new Thickness(0, -2, 0, -2);
            badge.VerticalAlignment = VerticalAlignment.Center;
            countText.FontSize = 10.5;
        }
    }

    /// <summary>
    /// Swap the sync pill's icon by crossfading between two Lucide icons (SyncIconA and
    /// SyncIconB). The outgoing icon shrinks away as the next one grows in.
    /// </summary>
    void ShowSyncIcon(string icon, string tone, bool turning)
    {
        // Tone and spinning are part of the key, so the same icon in a new colour or motion still
        // swaps.
        var key = $"{icon}|{tone}|{turning}";
        if (key == shownSyncIcon) return;

        // The first time there is an icon, place it rather than gliding it in: the pill did
        // not exist a moment ago, so there is nothing for the eye to follow.
        bool first = shownSyncIcon == "";
        shownSyncIcon = key;
        // A running swap jumps to its end first so two storyboards never drive the same pair of
        // icons.
        syncSwap?.SkipToFill();
        syncSwap = null;

        var (leaving, leavingScale) = syncIconIsA ? (SyncIconA, SyncScaleA) : (SyncIconB, SyncScaleB);
        var (arriving, arrivingScale) = syncIconIsA ? (SyncIconB, SyncScaleB) : (SyncIconA, SyncScaleA);
        // The two icons take turns. What arrives now is the one that leaves next time.
        syncIconIsA = !syncIconIsA;
        arriving.Icon = icon;
        arriving.Foreground = Ui.Fore(tone);
        arriving.Looping = turning;

        var board = new Storyboard();
        var time = TimeSpan.FromMilliseconds(first || !Motion.Enabled ? 0 : 260);
        // With no duration there is no scaling either, so the icons switch in place.
        double from = time == TimeSpan.Zero ? 1 : .55;

        void Animate(DependencyObject target, string property, double placed, double to)
        {
            var fade = Motion.Animation(placed, to, time);
            Storyboard.SetTarget(fade, target);
            Storyboard.SetTargetProperty(fade, property);
            board.Children.Add(fade);
        }

        Animate(leaving, nameof(UIElement.Opacity), 1, 0);
        Animate(leavingScale, nameof(ScaleTransform.ScaleX), 1, from);
        Animate(leavingScale, nameof(ScaleTransform.ScaleY), 1, from);
        Animate(arriving, nameof(UIElement.Opacity), 0, 1);
        Animate(arrivingScale, nameof(ScaleTransform.ScaleX), from, 1);
        Animate(arrivingScale, nameof(ScaleTransform.ScaleY), from, 1);
        board.Completed += (_, _) =>
        {
            // Leave the outgoing path held at rest rather than dropping it.
            leaving.Opacity = 0;
            leavingScale.ScaleX = leavingScale.ScaleY = 1;
        };
        syncSwap = board;
        board.Begin();
    }

    static string Ago(DateTimeOffset when)
    {
        var since = DateTimeOffset.Now - when;
        // 30 s ago reads "Synced", 45 min ago reads "Synced 45 min ago", and from an hour on it
        // shows the clock time of the sync in 24-hour form.
        return since.TotalMinutes < 1 ? "Synced" : since.TotalMinutes < 60 ? $"Synced {(int)since.TotalMinutes} min ago" : $"Synced {when:HH:mm}";
    }

    // The ring turns for as long as the sync takes. A short minimum keeps a fast sync from
    // looking as if the click did nothing.
    async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a hand-started sync is still running.
        if (syncingByHand || AppServices.Current.Sync is not { } sync) return;
        syncingByHand = true;
        await ShowSyncAsync();
        // The 1100 ms delay is the minimum spin. A sync finishing in 200 ms still turns for 1.1 s.
        try { await Task.WhenAll(sync.RunAsync(), Task.Delay(1100)); }
        finally { syncingByHand = false; await ShowSyncAsync(); }
    }
}
