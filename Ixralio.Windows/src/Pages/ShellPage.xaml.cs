using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Ixralio.Windows.Services;
using Windows.System;
using Windows.UI.Core;

namespace Ixralio.Windows.Pages;

public sealed partial class ShellPage : Page
{
    private bool hotkeysReady;

    // search holds user data, so it lives on this page rather than inside the
    // guide.
    private SearchResults? searchResults;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? searchTimer;

    // Each keystroke and each reading of the records starts a new reading, and
    // an older one must not write over the newer result.
    private int searchTurn;
    private SearchAnswer? searchAnswer;
    private AiReading? searchAi;

    // While the box holds someone opened and not yet linked, the list is waiting
    // for a person rather than wrong.
    private (string Text, Core.Data.SmartSearchResult? Data)? searchEdited;
    private bool searchEditing;
    private System.Threading.CancellationTokenSource? searchAiCancel;

    // The control that had focus before search opened, so closing can put it back.
    private UIElement? focusBeforeSearch;

    // What was last handed to the input source, since PlaceSearchTrigger runs on
    // every resize.
    private global::Windows.Graphics.RectInt32? shownPassthrough;
    private bool searchReady;
    private bool gettingStartedSettled;
    // Collapsed, the sidebar is an icon rail.
    private const double SidebarWide = 272;
    private const double SidebarRail = 80;
    private bool sidebarCollapsed;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? sidebarTimer;
    private int goTurn;
    private int shownRevision;
    private bool shownOffline;
    // A stream declined for holding unlanded work, remembered for the life of this
    // running app only, so a prompt set aside is not served again.
    private string? updateSetAside;
    private const string SeenNoticesKey = "notices_seen";
    // The two sync chips trade places on a live count.
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? syncSwap;
    private bool syncingByHand;
    private bool arrivingByUp;
    // The argument the active page was navigated with, so Dashboard's chips can
    // preselect the range that was asked for.
    private object? currentParameter;
    // The sidebar item the glide last settled on, so a change of theme or colour
    // can move the bar again without it chasing the cursor through hover.
    private Button? shownLink;
    // A single early settle of the glide, so a card still loading does not leave
    // the bar alone at the top.
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? glideLanding;

    private (Button Link, VirtualKey Key)[] HotLinks =>
    [
        (DashboardLink, VirtualKey.D),
        (PatientsLink, VirtualKey.P),
        (AppointmentsLink, VirtualKey.A),
        // The screen is named Queue everywhere it is shown; Q is its letter, the
        // same way D, P and A are Dashboard, Patients and Appointments.
        (QueueLink, VirtualKey.Q),
        (TestsLink, VirtualKey.L),
        (EarningsLink, VirtualKey.E),
        (StockpileLink, VirtualKey.S),
        (PrescriptionLink, VirtualKey.X),
        (MessagesLink, VirtualKey.M),
        (SettingsLink, VirtualKey.T),
    ];

    /// One-letter jumps to the ten sidebar places, added once to the page, so
    /// they hold on whatever page is showing rather than being re-added on every
    /// navigation. Click's own guards are reused, not reimplemented here.
    private void SetUpHotkeys()
    {
        // Each accelerator is added only once, however often this is called.
        if (hotkeysReady)
        {
            return;
        }
        hotkeysReady = true;

        foreach (var (link, key) in HotLinks)
        {
            // VirtualKey letters share their character codes, so VirtualKey.D casts to "D".
            var letter = ((char)key).ToString();
            // applies leaves a hidden item's letter unhandled, so the key passes on instead of
            // opening a place that is not shown.
            KeyboardAccelerators.Add(Hotkey(key, () => Nav_Click(link, new RoutedEventArgs()),
                applies: () => link.Visibility == Visibility.Visible));
            AutomationProperties.SetAcceleratorKey(link, letter);
            // The label beside the name shows the letter that jumps there.
            var label = HotkeyLabel(link);
            if (label is not null)
            {
                ShowHotkey(label, letter);
                continue;
            }
            // An item whose template is not applied yet has no label to find, so
            // it is looked up again once the item loads.
            link.Loaded += (_, _) =>
            {
                if (HotkeyLabel(link) is TextBlock block)
                {
                    ShowHotkey(block, letter);
                }
            };
        }
        // N has no applies check; the guards in Hotkey still hold.
        KeyboardAccelerators.Add(Hotkey(VirtualKey.N, () => AddPatient_Click(AddPatientButton, new RoutedEventArgs())));
        AutomationProperties.SetAcceleratorKey(AddPatientButton, "N");
        ToolTipService.SetToolTip(AddPatientButton, "Add Patient (N)");
        // Only while a patient's page is showing.
        KeyboardAccelerators.Add(Hotkey(VirtualKey.R,
            () => (ContentFrame.Content as PatientPage)?.RecordVisit(),
            applies: () => ContentFrame.Content is PatientPage));
    }

    private void ShowHotkey(TextBlock label, string letter)
    {
        label.Text = letter;
        // The letter stays hidden while the sidebar is a rail.
        label.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    private KeyboardAccelerator Hotkey(VirtualKey key, Action act, Func<bool>? applies = null)
    {
        var accelerator = new KeyboardAccelerator { Key = key };
        accelerator.Invoked += (_, args) =>
        {
            // Not while the guide is up, and not over the open search, so the
            // search is spelled out letter by letter instead.
            if (XamlRoot is null || Guide.Visibility == Visibility.Visible || SearchLayer.Visibility == Visibility.Visible)
            {
                return;
            }
            // Keys read as shortcuts are bare letters, the way they are shown, so
            // they yield to any of the window's fields and combo boxes.
            if (SearchKeys.IsTyping(XamlRoot) || FocusManager.GetFocusedElement(XamlRoot) is ComboBox
                || !SearchKeys.Free(XamlRoot, this))
            {
                return;
            }
            if (applies is not null && !applies())
            {
                return;
            }
            // Handled is set only when the key acts, so declined keys reach other handlers.
            args.Handled = true;
            act();
        };
        return accelerator;
    }

    private string WithHotkey(Button link, string name)
    {
        foreach (var (l, key) in HotLinks)
        {
            if (l == link)
            {
                // For example, "Patients" with P gives "Patients (P)".
                return $"{name} ({(char)key})";
            }
        }
        return name;
    }

    /// <summary>
    /// The label is found only when the link's first visual child is a Grid; before the template
    /// applies there is none, and this returns null.
    /// </summary>
    private static TextBlock? HotkeyLabel(Button link)
        => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(link) > 0
            && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(link, 0) is Grid content
                ? content.Children.OfType<TextBlock>().FirstOrDefault(block => block.Name == "Key")
                : null;

    // The title bar takes the pointer over the top strip, so the pill is given a
    // passthrough region of its own while it is showing.
    private void SearchTrigger_Loaded(object sender, RoutedEventArgs e)
    {
        // Guards against a second Loaded before Unloaded, which would hook the handlers twice.
        if (searchReady)
        {
            return;
        }
        searchReady = true;

        // Built once for the page's life, so the shortcuts, hotkeys and shadow are never added
        // twice, while the handlers below are hooked again on every load.
        if (searchResults is null)
        {
            searchResults = new SearchResults(384);
            // Opening a person closes the search without dragging focus back to
            // the pill behind it, which belongs to the page just left.
            searchResults.Opened += () => CloseSearch(false);
            SearchResultsHost.Content = searchResults.View;

            KeyboardAccelerators.Add(SearchShortcut(VirtualKey.K, VirtualKeyModifiers.Control));
            // The / key on the main block.
            KeyboardAccelerators.Add(SearchShortcut((VirtualKey)191, VirtualKeyModifiers.None));
            KeyboardAccelerators.Add(SearchShortcut(VirtualKey.Divide, VirtualKeyModifiers.None));
            // Hidden keeps the accelerator keys out of tooltips; the add patient tooltip spells
            // its N out itself.
            KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

            SetUpHotkeys();

            var panelShadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
            panelShadow.Receivers.Add(SearchBackdrop);
            SearchPanel.Shadow = panelShadow;
            // Lifted so its shadow falls on the backdrop.
            SearchPanel.Translation = new System.Numerics.Vector3(0, 0, 40);
        }

        TopBar.SizeChanged += TopBar_SizeChanged;
        XamlRoot.Changed += XamlRoot_Changed;
        PlaceSearchTrigger();
    }

    private void SearchTrigger_Unloaded(object sender, RoutedEventArgs e)
    {
        TopBar.SizeChanged -= TopBar_SizeChanged;
        // XamlRoot can already be null by unload, so it is read once and checked.
        var xamlRoot = XamlRoot;
        if (xamlRoot is not null)
        {
            xamlRoot.Changed -= XamlRoot_Changed;
        }
        var aw = App.Current?.Window?.AppWindow;
        if (aw is not null)
        {
            // Without clearing it, the old rect would keep that strip of the title bar from
            // dragging after the pill is gone.
            InputNonClientPointerSource.GetForWindowId(aw.Id)
                .ClearRegionRects(NonClientRegionKind.Passthrough);
        }
        // Clearing it makes the next load set the region again even if the rect matches.
        shownPassthrough = null;
        // Lets the next load hook the top bar and the window again.
        searchReady = false;
    }

    private void TopBar_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceSearchTrigger();
    private void XamlRoot_Changed(XamlRoot sender, XamlRootChangedEventArgs args) => PlaceSearchTrigger();
    private void SearchTrigger_Click(object sender, RoutedEventArgs e) => OpenSearch();

    // Outside the panel closes it, even while a request is running and even with
    // text in the field.
    private void SearchBackdrop_Tapped(object sender, TappedRoutedEventArgs e) => CloseSearch(true);

    /// The pill sits in the centre of the TopBar's first column. It is wider on a
    /// wide window and is hidden when the column leaves too little room for it.
    private void PlaceSearchTrigger()
    {
        // Before the first layout there is no width to place against.
        if (XamlRoot is null || TopBarGrid.ActualWidth <= 0)
        {
            return;
        }
        var columnWidth = TopBarGrid.ColumnDefinitions[0].ActualWidth;
        // For example, a 1200-wide window with a 500-wide column gives min(416, 468) = 416. A
        // 140-wide column gives 108, which hides the pill.
        double width = Math.Min(XamlRoot.Size.Width >= 1400 ? 544 : 416, columnWidth - 32);
        SearchTrigger.Visibility = width < 120 ? Visibility.Collapsed : Visibility.Visible;
        if (width >= 120)
        {
            // A fixed width centred on the bar, clamped inside the column.
            double center = TopBar.ActualWidth / 2 - TopBar.Padding.Left;
            // The clamp's lower bound never passes its upper one, because width is at most
            // columnWidth - 32, so columnWidth - 16 - width is at least 16. For example, a
            // 1000-wide bar with no padding and a 416-wide pill gives a left margin of 292.
            double left = Math.Clamp(center - width / 2, 16, columnWidth - 16 - width);
            SearchTrigger.Width = width;
            SearchTrigger.Margin = new Thickness(left, 0, 0, 0);
        }
        // This runs at low priority so that layout has applied the new width and margin before
        // UpdatePassthrough reads the pill's bounds.
        DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            UpdatePassthrough);
    }

    private void UpdatePassthrough()
    {
        // searchReady is false after unload, so an update still queued from before then sets no
        // region.
        if (XamlRoot is null || App.Current?.Window is not MainWindow window || !searchReady)
        {
            return;
        }
        var nonClient = InputNonClientPointerSource.GetForWindowId(window.AppWindow.Id);
        if (SearchTrigger.Visibility != Visibility.Visible || SearchTrigger.ActualWidth <= 0)
        {
            nonClient.ClearRegionRects(NonClientRegionKind.Passthrough);
            shownPassthrough = null;
            return;
        }
        // Region rects are in physical pixels. At scale 1.5, a pill 416 wide becomes 624.
        double scale = XamlRoot.RasterizationScale;
        // TransformBounds reads where the pill actually is on the window.
        var bounds = SearchTrigger.TransformToVisual(null).TransformBounds(
            new global::Windows.Foundation.Rect(0, 0, SearchTrigger.ActualWidth, SearchTrigger.ActualHeight));
        var rect = new global::Windows.Graphics.RectInt32(
            (int)Math.Round(bounds.X * scale), (int)Math.Round(bounds.Y * scale),
            (int)Math.Round(bounds.Width * scale), (int)Math.Round(bounds.Height * scale));
        // An unchanged rect is not handed over again on every resize.
        if (shownPassthrough is { } shown && shown.Equals(rect))
        {
            return;
        }
        // This replaces the whole passthrough set with this one rect.
        nonClient.SetRegionRects(NonClientRegionKind.Passthrough, [rect]);
        shownPassthrough = rect;
    }
}
