/*
 * Builds the shell page's startup and its header controls. The constructor hides the nav
 * highlight, turns on hover transitions when motion is enabled, follows updater changes, and on
 * unload detaches the handlers that OnLoaded attaches. OnLoaded wires sync and credit changes and
 * a 30-second timer for the sync pill, builds the account menu, restores the folded sidebar, opens
 * the Today page, shows the saved credits, then hands the guide its tour stops and may offer
 * Getting Started. The credits chip and its flyout are rebuilt from AiService state each time
 * credits change. The sidebar's folded state is kept in the database meta key "sidebar_collapsed".
 */
using static Ixralio.Windows.Pages.GettingStarted;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace Ixralio.Windows.Pages;

public sealed partial class ShellPage : Page
{
    private readonly Dictionary<string, VisitFilter> searchAiReadings = new();

    // A half-minute pulse so the sync pill's age words stay roughly current while you work.
    private readonly DispatcherTimer ageTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    private List<CompanyNotice> shownNotices = [];

    private readonly Dictionary<Button, (int Number, string Label)> navCounts = new();

    private string shownSyncIcon = "";
    private bool syncIconIsA = true;

    public ShellPage()
    {
        InitializeComponent();
        // Static code such as CreditsMenu's Settings link reaches the live shell through Current,
        // so it is set before anything else can ask for it.
        Current = this;
        // The nav highlight starts hidden.
        ElementCompositionPreview.GetElementVisual(NavGlide).Opacity = 0f;
        // The handle's hover lift and the arrow's nudge animate only when motion is on.
        if (Motion.Enabled)
        {
            // These transitions only animate the Scale and Translation values that HoverHandle
            // later sets; without them those values jump instead of easing.
            SidebarHandleTab.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(220) };
            SidebarToggleArrow.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(220) };
        }
        Loaded += OnLoaded;
        // ShowUpdate is routed through the page's dispatcher queue, so it runs on the UI thread
        // whichever thread raises Updater.Changed. The direct call below shows the state that
        // already exists at construction.
        Updater.Changed += () => DispatcherQueue.TryEnqueue(ShowUpdate);
        ShowUpdate();
        // Undoes what OnLoaded attached: the timer, the sync handler and the credits handler. The
        // pattern check skips the sync detach when no sync service exists.
        Unloaded += (_, _) =>
        {
            ageTimer.Stop();
            if (AppServices.Current.Sync is { } s) s.Changed -= OnSyncChanged;
            AiService.Changed -= OnCreditsChanged;
        };
    }

    /// <summary>
    /// The order matters. The sidebar state and title bar are set before the first navigation, the
    /// saved credits are drawn before the background refresh starts, and the guide is wired only
    /// after the dashboard is up.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AppServices.Current.Sync.Changed += OnSyncChanged;
        // Each tick starts a sync pill refresh and discards the task, so a slow refresh never
        // blocks the timer.
        ageTimer.Tick += (_, _) => _ = ShowSyncAsync();
        ageTimer.Start();
        var name = AppServices.Current.DoctorName;
        InitialsText.Text = Ui.Initials(name);
        ShowAccountMenu();
        // Opening the bell is what counts as having seen these notices.
        BellFlyout.Opened += async (_, _) => await MarkNoticesSeenAsync();
        // This is awaited so a folded sidebar is restored before the Today page appears.
        await RestoreSidebarAsync();
        App.Current?.Window?.SetTitleBar(TitleDrag);
        Go(typeof(TodayPage));

        // Wire the credits and show what was saved on the last run.
        AiService.Changed += OnCreditsChanged;
        // LoadAsync supplies the count saved on the last run, so ShowCredits can draw the chip
        // before the network refresh answers.
        await AiService.LoadAsync();
        ShowCredits();
        await ShowSyncAsync();
        // This is not awaited. Startup goes on while the refresh runs, and any change it brings
        // arrives through OnCreditsChanged.
        AiService.RefreshAsync(); // in the background, ahead of the first AI need

        // Sit a first launch down with the guide, once the dashboard is up and behind it.
        Guide.Stops = TourStops;
        Guide.Saved += () =>
        {
            InitialsText.Text = Ui.Initials(AppServices.Current.DoctorName);   // a renamed doctor refreshes here too
            Changed();
        };
        // The choice arrives as a plain string and is compared exactly.
        Guide.Chosen += choice =>
        {
            // Only "Patients" opens a new patient. Any other choice goes to prescription setup.
            if (choice == "Patients") AddPatient_Click(this, new RoutedEventArgs());
            else Go(typeof(PrescriptionSetupPage));
        };
        // This runs last so the guide opens over a loaded dashboard.
        await OfferGettingStartedAsync();
    }

    // Offered on a first launch, once everything else has settled; settled for good once the
    // account exists.
    private async Task OfferGettingStartedAsync()
    {
        // It returns at once when setup has already been settled, when the guide is already
        // showing, or when there is no store to ask.
        if (gettingStartedSettled || Guide.IsOpen || AppServices.Current.Store is null) return;
        // A single App.Data call reads three values: whether setup is still needed, whether an
        // account exists, and the settings passed to the guide.
        var (needs, sitDown, should)
            = await App.Data(store => (store.NeedsGettingStarted(), store.GetAccount() is not null, store.GetSettings()));
        // Once an account exists the flag blocks every later offer. The setup can still be shown
        // this one time if it is needed.
        if (sitDown) gettingStartedSettled = true;
        // Guide.IsOpen is checked again because the guide may have opened while the data call was
        // awaited.
        if (needs && !Guide.IsOpen)
            Guide.ShowSetup(should, AppServices.Current.DoctorName, false);
    }

    // Getting Started > Tour the app: replay the guide from its first stop, without asking.
    public void ReplayTour()
    {
        // The tour's first stop points at the sidebar, so the dashboard is opened first and the
        // replay starts from a known screen.
        Go(typeof(TodayPage));
        Guide.ShowTour(null);
    }

    // The screens a new doctor visits, in the order their day does.
    private IReadOnlyList<Stop> TourStops()
    {
        // Each stop gives a title, body text, an icon name, the element it points at and the side
        // its callout sits on. The seven entries play in list order.
        return
        [
            new("Everything has its place",
                "Move between the areas of your practice from the sidebar. The bar down its right edge folds it to a rail of icons when you want more room.",
                "layout-grid", NavList, "right"),
            new("Add your patients",
                "Every record starts here. Allergies and past history you record once follow the patient into every visit.",
                "user-plus", AddPatientButton, "right"),
            new("Record a visit",
                "Open a patient and start a new visit. The medicines you prescribe are checked against their allergies, other medicines and pregnancy, then you print the prescription.",
                "stethoscope", PatientsLink, "right"),
            new("Book appointments",
                "See your day and what is coming up, and mark each patient as they are seen.",
                "calendar-clock", AppointmentsLink, "right"),
            new("Your prescription",
                "Set the letterhead and layout your patients take home. It prints the same way on every visit.",
                "file-text", PrescriptionLink, "right"),
            new("Works without the internet",
                "Your records are kept on this PC and synced with ixralio.com whenever you are online. This shows where things stand; press it to sync now.",
                "cloud", SyncPill, "bottom"),
            new("Settings",
                "Change your clinic's details, manage staff and your subscription, and lock or sign out of this PC. You can replay this tour from here too.",
                "settings", SettingsLink, "right"),
        ];
    }

    private void OnCreditsChanged()
    {
        // The UI work is queued on the page's dispatcher and wrapped in AiService.Safely.
        // ShowNotificationsAsync is started without being awaited.
        DispatcherQueue.TryEnqueue(() => AiService.Safely(() =>
        {
            ShowCredits();
            ShowNotificationsAsync();
        }));
    }

    // The credits chip: hidden while AI is off or no count has been read, greyed while offline.
    private void ShowCredits()
    {
        // Enabled is a nullable check here, so both false and unknown hide the chip, as does a
        // credit count that has not been read yet.
        if (AiService.Enabled != true || AiService.Credits is not { } credits)
        {
            CreditsHost.Content = null;
            return;
        }

        var online = AiService.Ready;
        // What the doctor is one step from: running out stops the AI, until midnight.
        var level = credits.Unlimited ? "ok" : credits.Available == 0 ? "paused" : credits.LeftToday == 0 ? "over" : "ok";
        // When offline the grey triple replaces every level's colours, so a paused count still
        // shows grey.
        var (border, fore, dot) = online ? level switch
        {
            "paused" => ("#FCA5A5", "#B91C1C", "#DC2626"),
            "over" => ("#DDD6FE", "#92400E", "#D97706"),
            _ => ("#DDD6FE", "#6D28D9", "#7C3AED"),
        } : ("#E2E8F0", "#94A3B8", "#94A3B8");
        // N0 adds group separators and no decimals in the current culture; for example, 1234 shows
        // as "1,234" under en-US.
        var number = credits.Unlimited ? "Unlimited" : credits.Available.ToString("N0");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(AiKit.Sparkle(13, Ui.Brush(dot)));
        content.Children.Add(new TextBlock
        {
            Text = number,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush(fore),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var button = new Button
        {
            Content = content,
            Height = 34,
            Padding = new Thickness(12, 0, 13, 0),
            CornerRadius = new CornerRadius(17),
            Background = Ui.Brush("#FFFFFF"),
            BorderBrush = Ui.Brush(border),
            BorderThickness = new Thickness(Ui.Hair),
        };
        // Pointer states tint the fill and the ring violet.
        button.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#F5F3FF");
        // These per-button resource overrides replace the theme's hover and pressed brushes for
        // this chip only.
        button.Resources["ButtonBackgroundPressed"] = Ui.Brush("#EDE9FE");
        button.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush("#C4B5FD");
        button.Resources["ButtonBorderBrushPressed"] = Ui.Brush("#C4B5FD");
        // The spoken name carries the same number the chip shows, so a screen reader hears the
        // count without opening the flyout.
        AutomationProperties.SetName(button, credits.Unlimited ? "AI credits: unlimited" : "AI credits: " + number + " left");
        ToolTipService.SetToolTip(button, online ? "AI credits" : "AI credits when last online. AI needs a connection.");

        // The flyout holds a snapshot of the credits and the online state taken now. The next
        // ShowCredits call builds a fresh button and flyout in its place.
        button.Flyout = new Flyout { Content = CreditsMenu(credits, online), Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        CreditsHost.Content = button;
    }

    // Who is signed in, where they can be switched, and how to lock or leave. Built when a
    // flyout opens rather than once, so a doctor renamed in settings shows the new name.

    private void ShowAccountMenu()
    {
        // Only the flyout shell is made here. Its content is rebuilt on every Opening, so the name
        // and email are read fresh each time.
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        flyout.Opening += (_, _) =>
        {
            var menu = new StackPanel { Width = 248 };
            menu.Children.Add(new TextBlock
            {
                Text = AppServices.Current.DoctorName,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#1E293B"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            menu.Children.Add(new TextBlock
            {
                Text = AppServices.Current.DoctorEmail,
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 10),
            });
            menu.Children.Add(AccountRow("user-round", "Switch account", () => _ = ConfirmSignOut(switching: true)));
            // Lock goes through the app window. Nothing happens when there is no app or window.
            menu.Children.Add(AccountRow("lock", "Lock", () => App.Current?.Window?.Lock()));
            menu.Children.Add(AccountRow("log-out", "Sign out", () => _ = ConfirmSignOut(switching: false)));
            flyout.Content = menu;
        };
        AccountButton.Flyout = flyout;
    }

    private Button AccountRow(string icon, string text, Action act)
    {
        // The icon and label sit side by side, both centred vertically.
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        line.Children.Add(new LucideIcon { Icon = icon, FontSize = 14, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(new TextBlock { Text = text, FontSize = 14, Foreground = Ui.Brush("#1E293B"), VerticalAlignment = VerticalAlignment.Center });

        var row = new Button
        {
            Content = line,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 9, 10, 9),
            Margin = new Thickness(-10, 0, -10, 0),
            CornerRadius = new CornerRadius(6),
            Background = Ui.Brush("#00FFFFFF"),
            BorderThickness = new Thickness(0),
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = Ui.Brush("#F1F5F9"),
                ["ButtonBackgroundPressed"] = Ui.Brush("#E2E8F0"),
            },
        };
        row.Click += (_, _) =>
        {
            // The account flyout is hidden before the action runs, so anything the action opens
            // appears without the menu still showing.
            AccountButton.Flyout?.Hide();
            act();
        };
        return row;
    }

    // The credits flyout: today's allowance and the extras, a note when offline, and a way
    // to Settings.
    private static StackPanel CreditsMenu(AiCredits credits, bool online)
    {
        var panel = new StackPanel { Width = 264 };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(AiKit.Sparkle(14, Ui.Brush("#8B5CF6")));
        head.Children.Add(new TextBlock
        {
            Text = "AI credits",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#1E293B"),
        });
        panel.Children.Add(head);

        // Unlimited accounts get a short notice in place of the allowance, the bar and the extras.
        if (credits.Unlimited)
        {
            panel.Children.Add(new TextBlock { Text = "Unlimited credits", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") });
            panel.Children.Add(new TextBlock
            {
                Text = "Your AI use as the administrator is not counted or charged.",
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        else
        {
            // For example, with LeftToday at 3 and DailyCredits at 20 this reads "3 of 20 free
            // left today".
            panel.Children.Add(new TextBlock
            {
                Text = $"{credits.LeftToday:N0} of {credits.DailyCredits:N0} free left today",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#1E293B"),
            });
            panel.Children.Add(CreditsBar(credits));
            panel.Children.Add(new TextBlock
            {
                Text = "Renews at midnight",
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
                Margin = new Thickness(0, 6, 0, 0),
            });

            // Both texts share the grid's single cell. The label sits at the left and the count is
            // right-aligned, so they read as one row.
            var paid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            paid.Children.Add(new TextBlock
            {
                Text = "Extra credits",
                FontSize = 14,
                Foreground = Ui.Brush("#475569"),
            });
            paid.Children.Add(new TextBlock
            {
                Text = credits.ExtraCredits.ToString("N0"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#1E293B"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            panel.Children.Add(paid);

            // The warning appears only when no credits at all are left, both daily and extra.
            if (credits.Available == 0)
                panel.Children.Add(Note("No credits left today. Buy extra credits to carry on, or wait until tomorrow.",
                    back: "#FFFBEB", edge: "#FCD34D", fore: "#78350F"));
        }

        if (!online)
        {
            // The suffix gives the last check in local time as day, short month and 24-hour time.
            // It is left empty when no check has been recorded.
            var when = AiService.CheckedAt is { } at ? $" (as of {at.ToLocalTime():d MMM, HH:mm})" : "";
            panel.Children.Add(Note($"You're offline, so this is the last count{when}. AI needs a connection; everything else works offline.",
                back: "#F8FAFC", edge: "#E2E8F0", fore: "#475569"));
        }

        var link = new HyperlinkButton
        {
            Content = "See your credits in Settings",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, -4),
        };
        // The method is static, so it goes through Current. The null-conditional call does nothing
        // when no shell is set.
        link.Click += (_, _) => Current?.Open(typeof(SettingsPage), "credits");
        panel.Children.Add(link);

        return panel;
    }

    // Two grid columns whose stars split a 0-100 scale at what has been used today, with the
    // used part filled. Amber once today's allowance is spent. A sliver of use still shows at
    // least two per cent, and no use shows no fill. (DoD-credits-bar)
    public static Grid CreditsBar(AiCredits credits, double height = 8)
    {
        // For example, 7 used of 20 gives 35. With 1 used of 200, 0.5 rounds to 0 and is raised to
        // 2. With 30 used of 20, 150 is capped at 100. No use, or a daily allowance of 0, gives 0.
        var pct = credits.UsedToday > 0 && credits.DailyCredits > 0
            ? Math.Max(2, Math.Min(100, (int)Math.Round(credits.UsedToday * 100.0 / credits.DailyCredits)))
            : 0;
        var bar = new Grid
        {
            Height = height,
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(height / 2),
            Background = Ui.Brush("#F1F5F9"),
        };
        // The stars split the width in the ratio pct to 100 minus pct. At 35 the first column
        // takes 35 of the 100 star units.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pct, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - pct, GridUnitType.Star) });
        // The fill Border sets no column, so it sits in the first column, which is the used share.
        if (pct > 0)
            bar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(height / 2),
                Background = Ui.Brush(credits.LeftToday == 0 ? "#F59E0B" : "#8B5CF6"),
            });
        return bar;
    }

    /// <summary>
    /// A tinted, bordered box with wrapping text, used for the out-of-credits and offline notes.
    /// </summary>
    private static Border Note(string text, string back, string edge, string fore) => new()
    {
        Margin = new Thickness(0, 12, 0, 0),
        Padding = new Thickness(12, 8, 12, 9),
        CornerRadius = new CornerRadius(8),
        Background = Ui.Brush(back),
        BorderBrush = Ui.Brush(edge),
        BorderThickness = new Thickness(Ui.Hair),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Ui.Brush(fore),
            TextWrapping = TextWrapping.Wrap,
        },
    };

    // The sidebar's nav buttons, in rail order.
    private Button[] SideLinks => new[]
    {
        DashboardLink, PatientsLink, AppointmentsLink, QueueLink, TestsLink, EarningsLink,
        StockpileLink, PrescriptionLink, MessagesLink, SettingsLink,
    };

    private async Task RestoreSidebarAsync()
    {
        var db = AppServices.Current.Database;
        // With no database the sidebar simply stays expanded.
        if (db is null) return;
        // Only the stored value "1" folds the sidebar. A missing key or any other value leaves it
        // open.
        var collapsed = await App.Data(_ => db.GetMeta("sidebar_collapsed")) == "1";
        if (collapsed) SetSidebar(true, false);
    }

    private void SidebarToggle_PointerEntered(object sender, PointerRoutedEventArgs e) => HoverHandle(true);
    private void SidebarToggle_PointerExited(object sender, PointerRoutedEventArgs e) => HoverHandle(false);

    private void HoverHandle(bool over)
    {
        // On hover the ink turns white and the tab widens 18 per cent on its X axis only. The
        // constructor's transitions ease both changes when motion is on.
        SidebarToggleInk.Color = Ui.Brush(over ? "#FFFFFF" : "#9CC7EE").Color;
        SidebarHandleTab.Scale = new Vector3(over ? 1.18f : 1, 1, 1);
        // The arrow nudges toward the rail while the cursor is over the handle.
        SidebarToggleArrow.Translation = new Vector3(over ? -1.5f : 0, 0, 0);
    }

    private async void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // The state is flipped first and then read back into folded, so the value saved is the one
        // the sidebar now shows.
        SetSidebar(!sidebarCollapsed, true);
        var folded = sidebarCollapsed;
        var db = AppServices.Current.Database;
        if (db is not null)
            await App.Data(_ => db.SetMeta("sidebar_collapsed", folded ? "1" : null));
    }
}
