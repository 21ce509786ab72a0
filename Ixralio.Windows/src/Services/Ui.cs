using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace Ixralio.Windows.Services;

/// <summary>Native equivalents of the small .NET MAUI helpers the pages relied on: hairline
/// borders, status colour roles, and reusable UI fragments (chips, action buttons).</summary>
public static class Ui
{
    /// <summary>The painted size of one device-independent pixel ON THIS MONITOR: 1.0 at 100%,
    /// 1.5 at 150%. A WinUI Thickness is in DIPs, which desktop XAML forces to whole device pixels
    /// when painting — so a 1-DIP hairline is a full crisp pixel at 100% but rounds to zero at
    /// 150%, which is why every border/rule looked invisible on a typical dev laptop while looking
    /// right on 100% external monitors. The override fires when the window moves between monitors
    /// of different scale, so this is read once per AppWindow (tokens changed), never per paint.
    /// GetDpiForSystem, not GetDpiForWindow: WinUI's own hairline sample uses it, and it is exact
    /// between the usual 200% steps where GetDpiForWindow can return a visibly wrong value.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    public static double Hair { get; private set; } = 1;

    public static void UseHairlines(ResourceDictionary resources)
    {
        // 96 DPI is the 100% baseline, so scale is 1.0 at 96 DPI and 1.5 at 144 DPI.
        double scale = GetDpiForSystem() / 96.0;
        // Hair is the DIP length that paints as the largest whole device-pixel count not above one
        // DIP. At 150%: floor(1.5)=1, so 1/1.5 ≈ 0.667 DIP, which is exactly one pixel. At 250%:
        // 2/2.5 = 0.8 DIP, which is two pixels. Below 100%, Max keeps the count at one pixel, so
        // Hair comes out above 1.
        Hair = Math.Max(1, Math.Floor(scale)) / scale;
        // At whole-number scales (100%, 200%) and below 100%, Hair is 1 or more, and the shipped
        // 1-DIP tokens and styles are left untouched.
        if (Hair >= 1) return;

        // The tokens themselves…
        resources["Hairline"] = new Thickness(Hair);
        resources["HairlineBottom"] = new Thickness(0, 0, 0, Hair);
        resources["HairlineTop"] = new Thickness(0, Hair, 0, 0);
        resources["HairlineLeft"] = new Thickness(Hair, 0, 0, 0);

        // …WinUI's own focus/state/popup borders ship as a whole 1 DIP, which paints as two
        // physical pixels at 125%+ — that is the "heavy" input outline around the whole surface…
        foreach (string edge in new[]
        {
            "ButtonBorderThemeThickness", "TextControlBorderThemeThickness", "TextControlBorderThemeThicknessFocused",
            "ComboBoxBorderThemeThickness", "CalendarDatePickerBorderThemeThickness",
            "DateTimePickerFlyoutButtonBorderThickness", "InfoBarBorderThickness",
            "ExpanderHeaderBorderThickness", "ExpanderContentDownBorderThickness",
        })
        {
            resources[edge] = new Thickness(Hair);
        }

        // …and the setter values baked into the shared styles: DIP Thickness('1') is still a whole
        // device pixel when painted, no matter what the theme token says.
        foreach (var (name, type, property) in new[]
        {
            ("Card", typeof(Border), (DependencyProperty)Border.BorderThicknessProperty),
            ("Inset", typeof(Border), Border.BorderThicknessProperty),
            ("RowCardItem", typeof(ListViewItem), Control.BorderThicknessProperty),
            ("RowCardButton", typeof(Button), Control.BorderThicknessProperty),
        })
        {
            // BasedOn must read the current entry before the replacement below overwrites the same
            // key. Otherwise the new style would lose every other setter of the original.
            var style = new Style(type) { BasedOn = (Style)resources[name] };
            style.Setters.Add(new Setter(property, new Thickness(Hair)));
            resources[name] = style;   // replaces the app-scope entry native already resolved
        }
    }

    // Sourced from the SharedStyles.xaml ColorById table (Colors.Hex.*); resolved once and cached,
    // which the per-item chips and status badges depend on.
    private static readonly Dictionary<string, SolidColorBrush> Brushes = new();

    // Kept in sync with the ColorById table in SharedStyles.xaml.
    private static readonly Dictionary<string, (string Back, string Fore)> Tones = new()
    {
        ["blue"] = ("#E6F0FA", "#185791"), ["green"] = ("#ECFDF5", "#047857"),
        ["amber"] = ("#FEF3C7", "#92400E"), ["red"] = ("#FEE2E2", "#B91C1C"),
        ["violet"] = ("#F0ECFB", "#5141A9"), ["pink"] = ("#FCE7F3", "#BE185D"),
        ["teal"] = ("#E5F5F2", "#0F8A80"), ["slate"] = ("#EEF2F6", "#475569"),
    };

    public static SolidColorBrush Brush(string hex)
    {
        // The cache key is the exact string, so "#FFFFFF" and "#ffffff" get separate brushes. Text
        // that is not hex makes Convert.ToUInt32 throw.
        if (Brushes.TryGetValue(hex, out var cached)) return cached;
        uint v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        // With "#RRGGBB" (length 7), opaque alpha is forced: "#185791" becomes 0xFF185791. An
        // "#AARRGGBB" value keeps its own alpha byte.
        if (hex.Length <= 7) v |= 0xFF000000;
        cached = new SolidColorBrush(Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
        Brushes[hex] = cached;
        return cached;
    }

    /// <summary>
    /// Any tone missing from Tones, including "primary" and "danger", falls back to the blue pair.
    /// </summary>
    public static Brush Back(string tone) => Brush(Tones.GetValueOrDefault(tone, Tones["blue"]).Back);
    public static Brush Fore(string tone) => Brush(Tones.GetValueOrDefault(tone, Tones["blue"]).Fore);

    /// <summary>Status → tone role, mirroring VisitStatus.Tone in the .NET client.</summary>
    public static string StatusTone(string status) => status switch
    {
        "Visited" or "Completed" => "green",
        "Missed" => "red",
        "Cancelled" => "slate",
        _ => "blue",
    };

    /// <summary>
    /// Any status outside StatusTone's switch, including null-like or new values, shows as blue.
    /// </summary>
    public static Brush StatusBack(string status) => Back(StatusTone(status));
    public static Brush StatusFore(string status) => Fore(StatusTone(status));

    /// <summary>
    /// Whitespace-only text counts as empty and collapses the element.
    /// </summary>
    public static Visibility Shown(string? text) => string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>First letter of the first two meaningful name words — date chips, avatars.</summary>
    public static string Initials(string name)
    {
        // Words that start with a non-letter are dropped, and so is a "Dr" or "Dr." title. "Dr.
        // Anna van Berg" keeps A, V, B.
        var letters = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => char.IsLetter(part[0]) && !part.TrimEnd('.').Equals("Dr", StringComparison.OrdinalIgnoreCase))
            .Select(part => char.ToUpperInvariant(part[0])).ToArray();
        // Takes the first and last kept letters, so the example gives "AB". No kept words gives
        // "?".
        return letters.Length switch { 0 => "?", 1 => letters[0].ToString(), _ => $"{letters[0]}{letters[^1]}" };
    }

    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>A crisp vector icon, either a Lucide font glyph or a bundled package icon. Mixed
    /// app bars run these beside core glyphs: the two faces draw digits differently (Lucide's are
    /// cap-height) and differ in stroke weight, so a group only reads as one family when its icons
    /// share the same face and size — size them deliberately, never by eye.</summary>
    public static LucideIcon Icon(string glyph, double size, Brush? foreground = null)
    {
        LucideIcon icon = glyph.Length > 1 ? new LucideIcon { Icon = glyph, FontSize = size } : new LucideIcon { Glyph = glyph, FontSize = size };
        if (foreground != null) icon.Foreground = foreground;
        return icon;
    }

    /// <summary>Grouped icon action button — the SharedStyles.xaml TaskGroup look.</summary>
    public static Button IconAction(string icon, string tip, string tone = "", string? name = null)
    {
        bool glyph = icon.Length == 1;
        var glyphView = new LucideIcon { FontSize = 14 };
        if (glyph) glyphView.Glyph = icon; else glyphView.Icon = icon;
        // Only the primary tone overrides the glyph colour. Other tones inherit it from the button
        // style.
        if (tone == "primary") glyphView.Foreground = Brush("#FFFFFF");
        Button button = new()
        {
            Content = glyphView, Width = 36, Height = 36, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            Style = tone switch { "primary" => Style("PrimaryButton"), "danger" => Style("DangerButton"), _ => Style("IconButton") },
        };
        ToolTipService.SetToolTip(button, tip);
        // Without an explicit name, the tooltip text becomes the accessible name, so the icon-only
        // button is still announced.
        AutomationProperties.SetName(button, name ?? tip);
        return button;
    }

    public static Border Chip(string text, string tone = "blue", string? glyph = null)
    {
        TextBlock chipText = new() { Text = text, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Fore(tone), VerticalAlignment = VerticalAlignment.Center };
        UIElement content = chipText;
        // The glyph is a LucideIcon copy, not the shared instance: one element can only live in one
        // tree, and icon glyphs are cached anyway.
        if (glyph != null) content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { Icon(glyph, 11, Fore(tone)), chipText } };
        return new Border
        {
            Background = Back(tone), CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 4),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Child = content,
        };
    }

    /// <summary>
    /// Invariant upper-casing keeps the label the same under every UI culture.
    /// </summary>
    public static TextBlock Label(string text) => new() { Text = text.ToUpperInvariant(), Style = Style("SectionLabel"), FontSize = 11 };
    public static TextBlock Text(string text, string style = "Body") => new() { Text = text, Style = Style(style) };

    /// <summary>Sync-queue parity with VisitStatusChip/ProgressNoteStatusChip.SetPending in the
    /// .NET client: a queued change still has to reach the server, so it shows a waiting chip.</summary>
    public static Border Waiting() => Chip("Waiting to sync", "amber", "\uE895");
}
