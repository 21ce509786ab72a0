/*
 * Runs the Settings page, which shows seven sections one at a time behind a row of tab buttons
 * that is rebuilt on every switch. On navigation it loads the clinic profile and builds the AI
 * credits card, then opens the requested or last section. After that it refreshes the sync,
 * account and subscription text and starts an AI balance refresh. While the page is loaded, each
 * AiService change rebuilds the credits card on the UI thread. The save, sync, problems and
 * offline handlers write through App.Data or the sync service and then redraw from stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

public sealed partial class SettingsPage : Microsoft.UI.Xaml.Controls.Page, IRefreshable
{
    /// <summary>
    /// Order here is tab order; Name is the id matched by ShowSection and by a navigation
    /// parameter, Title the tab label. ShowCredits compares the tab count against these seven
    /// entries.
    /// </summary>
    private static readonly (string Name, string Title)[] Sections =
    [
        ("account", "Account"), ("clinic", "Clinic"), ("staff", "Staff"),
        ("subscription", "Subscription"), ("credits", "AI credits"),
        ("sync", "Sync"), ("privacy", "Privacy and security"),
    ];

    /// <summary>
    /// True only while RefreshAsync sets OfflineToggle.IsOn, so the Toggled handler ignores that
    /// programmatic change instead of saving it and starting a sync.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The open section id; it is the fallback when navigation names no known section, and it
    /// survives credits rebuilds.
    /// </summary>
    private string section = "account";
    /// <summary>
    /// Created the first time the Staff tab opens and reused on later visits.
    /// </summary>
    private StaffPanel? staffPanel;

    public SettingsPage()
    {
        InitializeComponent();
        // While the page is shown, a change to the AI credits rebuilds the credits card.
        Loaded += (_, _) => AiService.Changed += OnAiChanged;
        // Without the removal, AiService would keep calling into this page and rebuilding its card
        // after it has left.
        Unloaded += (_, _) => AiService.Changed -= OnAiChanged;
    }

    // The singletons notify from whichever thread changed them, including a thread pool one;
    // XAML is only touched on the UI thread the page was built on.
    private void OnAiChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        AiService.Safely(ShowCredits);
    });

    /// <summary>
    /// Either fills CreditsHost with a card or sets it to null; ShowSection reads that content to
    /// decide whether the credits tab exists.
    /// </summary>
    private void ShowCredits()
    {
        // Administrators are never charged, so this describes the entitlement rather than
        // a pair of numbers to watch: daily allowance, bought credits, and per-use cost.
        if (AiService.Enabled != true || AiService.Credits is not { } credits)
        {
            // Null content makes ShowSection leave out the credits tab and send a request for
            // "credits" to "account".
            CreditsHost.Content = null;
            return;
        }

        var rows = new System.Collections.Generic.List<UIElement>();
        // Unlimited accounts get only the chip and explanation, with no counts, price or web link.
        if (credits.Unlimited)
        {
            rows.Add(Ui.Chip("Unlimited", "violet"));
            rows.Add(new TextBlock
            {
                Text = "As the administrator you have unlimited AI credits. Diagnosis checks, patient summaries and lab report reading are not counted or charged on this account.",
                Style = Ui.Style("SectionHint"), TextWrapping = TextWrapping.Wrap,
            });
        }
        else
        {
            rows.Add(new TextBlock
            {
                Text = $"Each use is charged by its size: most use 1 credit, and only a long request uses more, up to 2 for a diagnosis check, 2 for a patient summary and 3 for reading an uploaded lab report. You are told when a use costs more than 1. You get {credits.DailyCredits} free credits every day to try these; they renew at midnight and unused ones do not carry over. After that, extra credits you have bought are used. Extra credits never expire.",
                Style = Ui.Style("SectionHint"), TextWrapping = TextWrapping.Wrap,
            });

            // No columns are defined, so both texts share one cell: the left-aligned title and the
            // right-aligned used count sit on the same line.
            var today = new Grid();
            today.Children.Add(new TextBlock
            {
                Text = $"{credits.LeftToday:N0} of {credits.DailyCredits:N0} free credits left today",
                Style = Ui.Style("RowTitle"),
            });
            today.Children.Add(new TextBlock
            {
                Text = $"{credits.UsedToday:N0} used today", Style = Ui.Style("Muted"),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            });
            var todayPanel = new Microsoft.UI.Xaml.Controls.StackPanel();
            todayPanel.Children.Add(today);
            todayPanel.Children.Add(ShellPage.CreditsBar(credits));
            rows.Add(todayPanel);

            var extra = new Grid();
            extra.Children.Add(new TextBlock
            {
                Text = $"Extra credits: {credits.ExtraCredits:N0}", Style = Ui.Style("Body"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            // The price is stored in cents and shown with two decimals, e.g. 250 becomes "$2.50".
            extra.Children.Add(new TextBlock
            {
                Text = $"${credits.CreditPriceCents / 100.0:0.00} per extra credit",
                Style = Ui.Style("Muted"),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            });
            rows.Add(new Microsoft.UI.Xaml.Controls.Border { Style = Ui.Style("Inset"), Padding = new Microsoft.UI.Xaml.Thickness(14, 11, 14, 11), Child = extra });
            rows.Add(new TextBlock
            {
                Text = "To buy extra credits, contact us. They are added to your account once payment is received.",
                Style = Ui.Style("SectionHint"), TextWrapping = TextWrapping.Wrap,
            });
            // The history is rich enough to belong on the web, next to the balance.
            rows.Add(PageKit.WebLink("AI credits on ixralio.com", "Your credit history and how to get more.", "/settings"));
        }

        // When AiService is not ready the counts are the last known ones. CheckedAt, if present,
        // is shown in local time as day, short month and 24-hour time; otherwise the sentence
        // omits the time.
        if (!AiService.Ready)
        {
            // Say it plainly: a placeholder number looks like a real balance of zero.
            var kept = AiService.CheckedAt is { } when ? $" from {when.ToLocalTime():d MMM, HH:mm}" : "";
            rows.Add(PageKit.Note(
                $"You're offline, so these are the last counts{kept}. AI needs a connection; everything else works offline.",
                "\uE753", "slate"));
        }
        // The tabs are rebuilt only if they already exist and their count differs from the seven
        // sections. With credits there are 7 tabs, without 6, so a card appearing after a 6-tab
        // build gives 6 ≠ 7 and adds the Credits tab, while an unchanged 7 skips the rebuild.
        CreditsHost.Content = PageKit.Card("\uE945", "violet", "AI credits", "Diagnosis checks, patient summaries and lab report reading.", [.. rows]);

        // A rebuild keeps whichever section was open.
        if (Tabs.Children.Count > 0 && Tabs.Children.Count != Sections.Length)
            ShowSection(section, arrive: false);
    }

    /// <summary>
    /// Order matters: the credits card must exist before ShowSection, or a request for "credits"
    /// would fall back to "account". The AI refresh is not awaited; its result returns through
    /// AiService.Changed.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        await ShowProfileAsync();
        ShowCredits();
        // Anything that opened Settings may ask for a section by name, so it opens there.
        string? wanted = e.Parameter as string;
        // A parameter is honoured only if it matches a Sections name, e.g. "sync" opens Sync,
        // while an unknown string keeps the current section.
        ShowSection(wanted != null && Sections.Any(option => option.Name == wanted) ? wanted : section, arrive: false);
        await RefreshAsync();
        _ = AiService.RefreshAsync();       // the balance may have changed from another sign-in
    }

    // One section at a time, chosen with the tabs at the head of the page.
    private void ShowSection(string id, bool arrive = true)
    {
        // Read from CreditsHost, so ShowCredits must have run before this is called.
        bool hasCredits = CreditsHost.Content is not null;
        if (id == "credits" && !hasCredits)
            id = "account";                  // there is nothing to read it from yet

        // Computed before section is overwritten; it gates both the animation and the staff
        // reload.
        bool switching = id != section;
        section = id;
        // Every panel except the chosen one is collapsed, so exactly one section is visible.
        Dictionary<string, StackPanel> panels = new()
        {
            ["account"] = AccountSection, ["clinic"] = ClinicSection, ["staff"] = StaffSection,
            ["subscription"] = SubscriptionSection, ["credits"] = CreditsSection,
            ["sync"] = SyncSection, ["privacy"] = PrivacySection,
        };
        foreach (var (name, panel) in panels)
            panel.Visibility = name == section ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Tab clicks use the default arrive = true; the page's own calls pass false, so only a
        // user switch animates.
        if (arrive && switching)
            Motion.Rise(panels[section]);
        // Staff loads when its own tab opens, not when the page does.
        if (section == "staff" && (switching || StaffHost.Content is null))
        {
            // The panel is shown again and refilled each time the tab is switched to, or if the
            // host is empty. ShowAsync is not awaited, so the tab appears at once while the list
            // fills.
            staffPanel ??= new StaffPanel();
            StaffHost.Content = staffPanel;
            _ = staffPanel.ShowAsync();
        }

        // Rebuilding every time keeps the selected underline and colour in step with section.
        Tabs.Children.Clear();
        foreach (var (name, title) in Sections)
        {
            // Leaving this tab out gives the six-tab count that ShowCredits checks against.
            if (name == "credits" && !hasCredits)
                continue;
            bool selected = name == section;
            var button = new Button
            {
                Content = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold },
                Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 12),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0),
                Background = Ui.Brush("#00FFFFFF"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 2),
                BorderBrush = Ui.Brush(selected ? "#1F6DB5" : "#00FFFFFF"),
                Foreground = Ui.Brush(selected ? "#0E4A97" : "#6C7C91"),
            };
            // The tabs are flat type on the page rather than grey buttons, so their hover
            // and pressed brushes are set here too.
            button.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#F3F8FD");
            button.Resources["ButtonBackgroundPressed"] = Ui.Brush("#E6F0FA");
            // Only the selected tab keeps its blue underline while hovered or pressed; the others
            // stay borderless.
            button.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush(selected ? "#1F6DB5" : "#00FFFFFF");
            button.Resources["ButtonBorderBrushPressed"] = Ui.Brush(selected ? "#1F6DB5" : "#00FFFFFF");
            button.Resources["ButtonForegroundPointerOver"] = Ui.Brush("#0E4A97");
            button.Resources["ButtonForegroundPressed"] = Ui.Brush("#0E4A97");
            // Each foreach iteration has its own name, so every button opens its own section.
            button.Click += (_, _) => ShowSection(name);
            Tabs.Children.Add(button);
        }
    }

    private async Task ShowProfileAsync()
    {
        var settings = await App.Data(s => s.GetSettings());
        ClinicNameBox.Text = settings.ClinicName;
        ClinicPhoneBox.Text = settings.ClinicPhone ?? "";
        ClinicEmailBox.Text = settings.ClinicEmail ?? "";
        ClinicAddressBox.Text = settings.ClinicAddress ?? "";
        PractitionerNameBox.Text = settings.PractitionerName;
        PractitionerRoleBox.Text = settings.PractitionerRole;
        CurrencyBox.ItemsSource = Ixralio.Core.Data.ClinicStore.Currencies;
        // A stored code missing from the currency list falls back to "LKR".
        CurrencyBox.SelectedItem = Ixralio.Core.Data.ClinicStore.Currencies.Contains(settings.CurrencyCode) ? settings.CurrencyCode : "LKR";
        // Shown while the saved settings are still marked pending.
        ProfileWaiting.Visibility = settings.Pending ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private async void SaveProfile_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // Re-reading and using with keeps every setting not on this form. The currency stays
            // unchanged if nothing is selected.
            var current = await App.Data(s => s.GetSettings());
            var changed = current with
            {
                ClinicName = ClinicNameBox.Text,
                ClinicPhone = ClinicPhoneBox.Text,
                ClinicEmail = ClinicEmailBox.Text,
                ClinicAddress = ClinicAddressBox.Text,
                PractitionerName = PractitionerNameBox.Text,
                PractitionerRole = PractitionerRoleBox.Text,
                CurrencyCode = (CurrencyBox.SelectedItem as string) ?? current.CurrencyCode,
            };
            // An ArgumentException from here or above is treated as a validation message and shown
            // in the InfoBar instead of the success text.
            await App.Data(s => s.UpdateSettings(changed, gettingStarted: false));
            ShellPage.Current?.Changed();
            ProfileResult.Severity = InfoBarSeverity.Success;
            ProfileResult.Message = PageKit.Online ? "Saved." : "Saved on this PC. It goes to ixralio.com when you're back online.";
            ProfileResult.IsOpen = true;
            // Reloads the form from the stored values so it shows what was actually saved and the
            // current pending state.
            await ShowProfileAsync();
        }
        catch (ArgumentException ex)
        {
            ProfileResult.Severity = InfoBarSeverity.Error;
            ProfileResult.Message = ex.Message;
            ProfileResult.IsOpen = true;
        }
    }

    public async Task RefreshAsync()
    {
        var services = AppServices.Current;
        var sync = services.Sync;
        // One App.Data call gathers all five values as a tuple.
        var (pending, conflictCount, lastSync, settingsPending, account) = await App.Data(s => (
            s.PendingChanges(), s.GetProblems().Count,
            services.Database.GetMeta("last_sync"),
            s.GetSettings().Pending, s.GetAccount()));

        // The subscription cards are replaced as a whole, not updated in place.
        SubscriptionHost.Children.Clear();
        foreach (var card in SubscriptionPage.Cards(account))
            SubscriptionHost.Children.Add(card);
        ProfileWaiting.Visibility = settingsPending ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        AccountText.Text = $"Signed in as {services.DoctorName} ({services.DoctorEmail}) on {LinkFlow.DeviceName}.";
        ServerText.Text = "Syncs with " + services.ServerUrl.Host;
        string never = "Not synced yet.";
        // Null or blank entries are dropped, e.g. with no conflicts and no LastMessage only the
        // date and pending lines remain. lastSync is stored as text and parsed back here.
        SyncText.Text = string.Join('\n', new[]
        {
            lastSync is null ? never : $"Last synced {DateTimeOffset.Parse(lastSync).ToLocalTime():d MMM yyyy, HH:mm}.",
            pending == 0 ? "Everything on this PC is on ixralio.com." : $"{pending} change(s) waiting to be sent.",
            conflictCount == 0 ? null : $"{conflictCount} change(s) weren't accepted.",
            sync.LastMessage,
        }.Where(line => !string.IsNullOrWhiteSpace(line)));

        // Suppresses OfflineToggle_Toggled for this assignment.
        loading = true;
        OfflineToggle.IsOn = sync.WorkOffline;
        loading = false;
        AccountWebHost.Content = PageKit.WebLink(
            "Deletion PIN and account security", "Set or change the PIN that protects deleting records and changing settings.", "/settings");
        SyncWebHost.Content = PageKit.WebLink(
            "Open your workspace on ixralio.com", "The same records in a browser, on any device.", "/dashboard");
        PrivacyWebHost.Content = PageKit.WebLink(
            "Signed-in devices and record activity", "See where your account is signed in and who opened which record.", "/settings");
        FolderText.Text = "Folder: " + services.Paths.Root;
        VersionText.Text = "Ixralio for Windows " + AppInfo.Version;
    }

    private async void SyncNow_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Runs a sync pass, then redraws the counts and messages it may have changed.
        await AppServices.Current.Sync.RunAsync();
        await RefreshAsync();
    }

    private async void Problems_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The page refreshes after the dialog closes, since resolving problems can change the
        // counts.
        await ProblemsDialog.ShowAsync(XamlRoot);
        await RefreshAsync();
    }

    private async void OfflineToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (loading)
            return;
        var sync = AppServices.Current.Sync;
        // The in-memory flag is set first, then stored as "1" when on or null when off, then a
        // sync pass runs and the page redraws.
        sync.WorkOffline = OfflineToggle.IsOn;
        bool on = OfflineToggle.IsOn;
        // The toggle state is captured before the lambda so the stored value matches the flag
        // already set.
        await App.Data(_ => AppServices.Current.Database.SetMeta("work_offline", on ? "1" : null));
        await sync.RunAsync();
        await RefreshAsync();
    }

    private void Lock_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => App.Current?.Window?.Lock();

    private void ReplayTour_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ShellPage.Current?.ReplayTour();

    private async void SignOut_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The pending count only chooses the dialog wording; signing out is allowed either way.
        int unsynced = await App.Data(s => s.PendingChanges());
        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = "Sign out and erase this PC's copy?",
            Content = unsynced == 0
                ? "Your records stay on ixralio.com. Signing in again downloads them again."
                : $"{unsynced} change(s) made on this PC haven't reached ixralio.com yet and will be lost. Sync first if you can.",
            PrimaryButtonText = "Sign out",
            CloseButtonText = "Cancel",
            Glyph = "\uF3B1",
            Danger = true,
        };
        // Only the primary button signs out; Cancel or closing the dialog leaves everything as it
        // is.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            App.Current?.Window?.SignOut("Signed out. This PC's copy of your records was erased.");
    }
}
