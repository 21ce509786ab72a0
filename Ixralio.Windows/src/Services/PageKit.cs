/*
 * Builds WinUI element trees in code for the job pages: headers, section cards, figure cards,
 * equal-width column grids, notes, segmented pickers, glyph buttons and a browser link row. Each
 * builder returns a new element and keeps no reference to it. The only shared state is the online
 * check, which combines the sync service's settings with an internet flag. A nested static class
 * keeps that flag current from Windows network status events. Every Ui.Style key used here must
 * resolve to a style, and WebLink reads the online check only once, when the row is built.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace Ixralio.Windows.Services;

/// <summary>Composition blocks shared by the job pages — the page head, the card with its glyph tile, the figure
/// card, the column grid — so each page is its data and states rather than a fresh layout.</summary>
public static class PageKit
{
    /// <summary>
    /// True only when a sync service exists, it is not set to work offline, its state is not
    /// Offline, and Windows reports internet access. It is evaluated anew on each read, and
    /// Internet.Up is reached only when the three sync checks pass.
    /// </summary>
    public static bool Online
    {
        get { var s = AppServices.Current.Sync; return s is not null && !s.WorkOffline && s.State != SyncState.Offline && Internet.Up; }
    }

    // Whether Windows reports an internet connection, kept apart from the server link.
    private static class Internet
    {
        /// <summary>
        /// Written from thread-pool and network-event threads and read from the caller's thread,
        /// hence volatile. It starts true, so reads made before the first check finishes count as
        /// online.
        /// </summary>
        private static volatile bool up = true;
        /// <summary>
        /// Runs on the first touch of Internet.Up. It subscribes before the first check so that a
        /// change during that check still triggers another one, and Task.Run keeps the first
        /// network query off the calling thread.
        /// </summary>
        static Internet()
        {
            NetworkInformation.NetworkStatusChanged += _ => Check();
            Task.Run(Check);
        }
        public static bool Up => up;
        private static void Check()
        {
            // Only InternetAccess counts as up. No profile gives null, which is false, and so do
            // limited or local-only levels. If the query throws, the flag falls back to up.
            try { up = NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess; }
            catch { up = true; }
        }
    }

    /// <summary>The page's H1: a quiet title over the subtitle, and whatever sits at the trailing
    /// edge (a status badge, a button) spanning both rows.</summary>
    public static Grid Header(string title, string subtitle, UIElement? right = null)
    {
        // The star column holds the title and subtitle, and the auto column holds the trailing
        // element. Both rows are sized to their content.
        var head = new Grid { ColumnSpacing = 16, RowSpacing = 4 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = title, Style = Ui.Style("PageTitle"), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
        var sub = new TextBlock { Text = subtitle, Style = Ui.Style("PageSubtitle"), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(sub, 1);
        head.Children.Add(sub);
        // A null right argument, or one that is not a FrameworkElement, adds nothing and leaves
        // the trailing column empty.
        if (right is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Margin = new Thickness(0, -4, 0, -4); // optically centred against the two-line heading
            Grid.SetColumn(fe, 1);
            head.Children.Add(fe);
        }
        return head;
    }

    /// <summary>The bordered section panel: a glyph tile and title (with the optional hint under it),
    /// then whatever the section holds.</summary>
    public static Border Card(string glyph, string tone, string title, string? hint, params UIElement[] content)
    {
        // The header row comes first, and the content elements follow in argument order, 14 apart.
        var stack = new StackPanel { Spacing = 14 };
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The tone string picks both the tile background and the glyph colour, so a card reads as
        // a single colour family.
        header.Children.Add(new Border { Style = Ui.Style("IconTile"), Background = Ui.Back(tone), Child = Ui.Icon(glyph, 16, Ui.Fore(tone)) });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock { Text = title, Style = Ui.Style("SectionTitle") });
        // Only null omits the hint. An empty string still adds an empty hint line.
        if (hint != null)
        {
            text.Children.Add(new TextBlock { Text = hint, Style = Ui.Style("SectionHint"), TextWrapping = TextWrapping.Wrap });
        }
        header.Children.Add(text);
        stack.Children.Add(header);
        // With no content the card shows only its header.
        foreach (var c in content)
        {
            stack.Children.Add(c);
        }
        return new Border { Style = Ui.Style("Card"), Child = stack };
    }

    /// <summary>A figure card: the tile moved to the corner, numeral huge beneath a caption.</summary>
    public static Border Figure(string label, string value, string caption, string glyph, string tone)
    {
        var g = new Grid();
        // The text and the tile share the grid's single cell. The 46 right margin keeps the label
        // and caption clear of the right-aligned tile that overlaps them.
        var text = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 46, 0) };
        text.Children.Add(new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#5B6F86") });
        // The value trims with an ellipsis instead of wrapping, so a long numeral stays on one
        // line.
        text.Children.Add(new TextBlock { Text = value, Style = Ui.Style("StatNumber"), Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = caption, Style = Ui.Style("Caption"), TextWrapping = TextWrapping.Wrap });
        g.Children.Add(text);
        g.Children.Add(new Border { Style = Ui.Style("IconTile"), Background = Ui.Back(tone), HorizontalAlignment = HorizontalAlignment.Right, Child = Ui.Icon(glyph, 16, Ui.Fore(tone)) });
        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(22, 20, 22, 20), Child = g };
    }

    /// <summary>
    /// Each cell gets its own equal star column in argument order. With three cells and spacing 16,
    /// for example, each takes a third of the width left after two 16-wide gaps. A cell that is not
    /// a FrameworkElement fails the cast, and no cells gives an empty grid.
    /// </summary>
    public static Grid Columns(double spacing, params UIElement[] cells)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        for (var i = 0; i < cells.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn((FrameworkElement)cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    /// <summary>
    /// The defaults give a blue info note.
    /// </summary>
    public static Border Note(string text, string glyph = "\uE946", string tone = "blue")
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Ui.Icon(glyph, 14, Ui.Fore(tone));
        // The glyph is top-aligned with a 3 offset so it lines up with the first line of text when
        // the body wraps to several lines.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        grid.Children.Add(icon);
        var body = new TextBlock { Text = text, Style = Ui.Style("SectionHint"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return new Border { Style = Ui.Style("Inset"), Padding = new Thickness(14, 11, 14, 11), Child = grid };
    }

    /// <summary>A segmented control: one pill per option (its key, its words, an
    /// optional glyph), the chosen one highlighted.</summary>
    public static StackPanel Segments((string Key, string Label, string? Glyph)[] options, string chosen, Action<string> choose)
    {
        var rail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(6),
            BorderBrush = Ui.Brush("#D3DFEC"),
            BorderThickness = new Thickness(Ui.Hair),
            Background = Ui.Brush("#FFFFFF"),
        };
        foreach (var option in options)
        {
            // Keys are compared as ordinal strings. If chosen matches no key, no segment is
            // highlighted; if keys repeat, each matching segment is highlighted.
            var on = option.Key == chosen;
            var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (option.Glyph != null)
            {
                face.Children.Add(new LucideIcon { Glyph = option.Glyph, FontSize = 12 });
            }
            face.Children.Add(new TextBlock { Text = option.Label, FontSize = 13, FontWeight = FontWeights.SemiBold });
            var segment = new Button
            {
                Content = face,
                Padding = new Thickness(11, 5, 11, 6),
                MinHeight = 0,
                MinWidth = 0,
                CornerRadius = new CornerRadius(4),
                Background = Ui.Brush(on ? "#E6F0FA" : "#00FFFFFF"),
                BorderThickness = new Thickness(0),
                Foreground = Ui.Brush(on ? "#185791" : "#5B6F86"),
            };
            // These resource overrides replace the theme's hover and pressed brushes for this
            // button. Without them the chosen segment would lose its tint on hover, and pressing
            // any segment would show the theme colours.
            segment.Resources["ButtonBackgroundPointerOver"] = Ui.Brush(on ? "#E6F0FA" : "#F3F8FD");
            segment.Resources["ButtonBackgroundPressed"] = Ui.Brush("#E6F0FA");
            segment.Resources["ButtonForegroundPointerOver"] = Ui.Brush("#185791");
            segment.Resources["ButtonForegroundPressed"] = Ui.Brush("#185791");
            // The content is a panel, so screen readers get the label through this name.
            AutomationProperties.SetName(segment, option.Label);
            // Clicking the chosen segment does nothing. The highlight is fixed when the rail is
            // built, so after choose runs the caller must rebuild the rail with the new key to
            // move it.
            segment.Click += (_, _) => { if (!on) choose(option.Key); };
            rail.Children.Add(segment);
        }
        return rail;
    }

    /// <summary>
    /// The face is a 13-size glyph followed by the text. Primary only swaps in the PrimaryButton
    /// style; otherwise the button keeps the default look.
    /// </summary>
    public static Button Button(string text, string glyph, RoutedEventHandler click, bool primary = false)
    {
        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        face.Children.Add(Ui.Icon(glyph, 13, null));
        face.Children.Add(new TextBlock { Text = text });
        var button = new Button { Content = face };
        if (primary)
        {
            button.Style = Ui.Style("PrimaryButton");
        }
        button.Click += click;
        return button;
    }

    /// <summary>An ordinary list row that opens a ixralio.com address in the default browser.</summary>
    public static Button WebLink(string title, string hint, string path)
    {
        // Online is sampled once here, so the row's enabled state, hint and opacity stay as built
        // until the row is rebuilt.
        var online = Online;

        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(8),
            Background = Ui.Brush("#EAF3FC"), VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Icon("\uE774", 17, Ui.Brush("#1F6DB5")),
        });

        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = title, Style = Ui.Style("RowTitle"), TextTrimming = TextTrimming.CharacterEllipsis });
        // Offline, the caller's hint is replaced by a fixed explanation.
        words.Children.Add(new TextBlock { Text = online ? hint : "Needs an internet connection.", Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(words, 1);
        row.Children.Add(words);

        var go = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // When the path is "/", only the host is shown; otherwise the path is appended, so a host
        // H with path "/plans" shows "H/plans".
        go.Children.Add(new TextBlock
        {
            Text = AppServices.Current.ServerUrl.Host + (path == "/" ? "" : path),
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#1F6DB5"), VerticalAlignment = VerticalAlignment.Center,
        });
        go.Children.Add(Ui.Icon("\uE8A7", 13, Ui.Brush("#1F6DB5")));
        Grid.SetColumn(go, 2);
        row.Children.Add(go);

        // Offline, the row is disabled and dimmed to 0.6 rather than hidden, so the list keeps its
        // layout.
        var button = new Button { Style = Ui.Style("RowCardButton"), Content = row, IsEnabled = online, Opacity = online ? 1 : 0.6 };
        AutomationProperties.SetName(button, title + ", opens ixralio.com in your web browser");
        button.Click += async (_, _) =>
        {
            // The path is resolved against ServerUrl, and a leading slash replaces the base URL's
            // path. Errors from building the URI or launching it are swallowed inside this async
            // handler, so a failure leaves the click with no effect instead of reaching the app.
            try { await global::Windows.System.Launcher.LaunchUriAsync(new Uri(AppServices.Current.ServerUrl, path)); }
            catch { }
        };
        return button;
    }
}
