/*
 * Builds the small display pieces the pages share as WinUI elements, made fresh on each call,
 * taking brushes, styles, chips and icons from Ui and animation from Motion. Numbers are formatted
 * with a fixed en-GB culture, so grouping and decimal marks do not follow the user's locale. The
 * only state is the Folds map, which outlives any one element: a Fold rebuilt with the same key
 * opens as the last one was left. Clickable pieces other than Fold call back through the Action
 * the caller passes and keep the look they were built with.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Ixralio.Windows.Services;

/// <summary>The at-a-glance blocks the pages share: figures, badges, meters, bars and folds.</summary>
public static class Glance
{
    /// <summary>
    /// One slice of a SegmentedBar: Value is both its star width in the bar and the figure in its
    /// legend, and Colour is a hex string for Ui.Brush.
    /// </summary>
    public sealed record Part(string Label, double Value, string Colour);

    /// <summary>
    /// One dot of a TrendLine: Label goes under the axis, Title starts the tooltip, and a non-empty
    /// Text replaces the formatted Value in the tooltip and spoken name but not in the figure drawn
    /// above the dot.
    /// </summary>
    public sealed record Point(string Label, string Title, double Value, string Text);

    /// <summary>
    /// A fixed culture, so "#,##0" and "0.#" give comma grouping and a full stop for decimals
    /// whatever the system locale is.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-GB");

    // Open or closed folds, by key, for as long as the app runs.
    private static readonly Dictionary<string, bool> Folds = new();

    // good/bad/warn/info/neutral → the Ui tone pairs, and a brighter ink for bars.
    private static string Tone(string tone) => tone switch
    {
        "good" => "green", "bad" => "red", "warn" => "amber", "info" => "blue", "neutral" => "slate", _ => tone,
    };

    /// <summary>
    /// Tones other than the four listed, "info" among them, fall to the last ink.
    /// </summary>
    private static string Ink(string tone) => tone switch
    {
        "good" => "#10B981", "bad" => "#DC2626", "warn" => "#F59E0B", "neutral" => "#94A3B8", _ => "#2A78D6",
    };

    /// <summary>
    /// The hex colour becomes a brush only when one is given; otherwise null goes through to
    /// Ui.Icon.
    /// </summary>
    public static LucideIcon Icon(string lucideName, double size, string? colourHex = null) =>
        Ui.Icon(lucideName, size, colourHex is null ? null : Ui.Brush(colourHex));

    /// <summary>
    /// Corners of half the size make the square a circle, and the initials are 38% of the diameter,
    /// so a 40 px avatar gets 15.2 px text.
    /// </summary>
    public static FrameworkElement Avatar(string name, double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Ui.Back("blue"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = Ui.Initials(name), FontSize = size * .38, FontWeight = FontWeights.SemiBold, Foreground = Ui.Fore("blue"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// The tone word goes through Tone, so "good" reaches Ui.Chip as "green", while an unlisted
    /// word passes through as it is.
    /// </summary>
    public static Border Badge(string text, string tone = "neutral", string? icon = null, string? tip = null)
    {
        var chip = Ui.Chip(text, Tone(tone), icon);
        if (tip != null) ToolTipService.SetToolTip(chip, tip);
        return chip;
    }

    /// <summary>
    /// The tone here comes from Ui.StatusTone on the status text itself, not from the Tone map.
    /// </summary>
    public static Border StatusBadge(string appointmentStatus) => Ui.Chip(appointmentStatus, Ui.StatusTone(appointmentStatus));

    /// <summary>An appointment's status, and beside it whether its fee was taken at booking.</summary>
    public static FrameworkElement StatusBadges(string status, bool feePaid)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(StatusBadge(status));
        // The fee badge appears only when the fee is paid; an unpaid fee adds nothing, so the row
        // may hold just one chip.
        if (feePaid) row.Children.Add(Badge("Fee paid", "good"));
        return row;
    }

    /// <summary>"NPR 950", "NPR 12.5k", "NPR 1.2M": money in cents, short enough for a tile.</summary>
    public static string CompactMoney(long cents, string? currency)
    {
        // Dividing by 100m keeps cents exact in decimal, and the band is picked on the absolute
        // amount, so negative sums shorten too. 1,250,000 cents is 12,500, which lands in the k
        // band as "12.5k"; 95,000 cents stays whole as "950"; 999,999 cents is 9,999.99, which
        // stays in the lowest band and rounds to "10,000" rather than "10k".
        decimal amount = cents / 100m;
        string text = Math.Abs(amount) switch
        {
            >= 1_000_000 => (amount / 1_000_000).ToString("0.#", En) + "M",
            >= 10_000 => (amount / 1_000).ToString("0.#", En) + "k",
            _ => amount.ToString("#,##0", En),
        };
        // A null or empty currency leaves the bare figure.
        return string.IsNullOrEmpty(currency) ? text : currency + " " + text;
    }

    /// <summary>"today", "yesterday", "3 days ago", "2 weeks ago", "5 months ago", "a year ago".</summary>
    public static string TimeAgo(DateOnly day, DateOnly today)
    {
        // Whole calendar days between the two dates; a day after today gives a negative count.
        int days = today.DayNumber - day.DayNumber;
        static string Ago(int n, string unit) => n == 1 ? $"a {unit} ago" : $"{n} {unit}s ago";
        // Days 2 to 13 are given as days, so weeks run from 2 (day 14) to 8 (days 56 to 59).
        // Months are 30-day blocks, from 2 at day 60 to 12 at days 360 to 364. Years divide by
        // 365, so day 400 gives "a year ago". Integer division drops the remainder each time.
        return days switch
        {
            < 0 => days == -1 ? "tomorrow" : $"in {-days} days",
            0 => "today",
            1 => "yesterday",
            < 14 => $"{days} days ago",
            < 60 => Ago(days / 7, "week"),
            < 365 => Ago(days / 30, "month"),
            _ => Ago(days / 365, "year"),
        };
    }

    /// <summary>A big figure with its words after it: "12 booked today".</summary>
    public static FrameworkElement Count(string value, string? label, bool strong, string colour)
    {
        // One TextBlock with two runs, so a long label wraps on after the figure instead of moving
        // to a block of its own.
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Run { Text = value, FontSize = strong ? 34 : 28, FontWeight = strong ? FontWeights.Bold : FontWeights.SemiBold, Foreground = Ui.Brush(colour) });
        // The leading space in the label is what separates it from the figure.
        if (label != null) text.Inlines.Add(new Run { Text = " " + label, FontSize = 15, Foreground = Ui.Brush("#475569") });
        return text;
    }

    public static FrameworkElement FilterChip(string label, int? count, bool selected, Action pick, string? icon = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The icon and the label share one ink, so a selected chip tints both.
        var ink = selected ? Ui.Fore("blue") : Ui.Brush("#475569");
        if (icon != null) content.Children.Add(Ui.Icon(icon, 13, ink));
        content.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ink });
        if (count != null) content.Children.Add(new TextBlock { Text = count.Value.ToString("N0", En), FontSize = 13, Foreground = Ui.Brush("#64748B") });
        var chip = new Button
        {
            Content = content, Padding = new Thickness(12, 4, 12, 5), MinHeight = 0, CornerRadius = new CornerRadius(15),
            Background = selected ? Ui.Back("blue") : Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush(selected ? "#B6D0EA" : "#D5DDE6"),
        };
        // Screen readers hear the count after the label, because the chip's visible parts are
        // separate text blocks.
        AutomationProperties.SetName(chip, count is null ? label : $"{label}, {count}");
        // The chip does not mark itself selected on click; selected is fixed when it is built.
        chip.Click += (_, _) => pick();
        return chip;
    }

    /// <summary>A card that opens and closes on its heading; it stays as the doctor left it while the
    /// app runs. The open body scrolls within <paramref name="height"/>.</summary>
    public static FrameworkElement Fold(string key, string title, string summary, UIElement body, double height)
    {
        var chevron = Ui.Icon("chevron-down", 16, Ui.Brush("#64748B"));
        // The title and summary take the star column, and the chevron takes the auto column on the
        // right.
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { new TextBlock { Text = title, Style = Ui.Style("SectionTitle") }, new TextBlock { Text = summary, Style = Ui.Style("Muted") } },
        });
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 1);
        head.Children.Add(chevron);
        // A transparent button with no padding or border makes the whole heading the click target.
        var toggle = new Button
        {
            Content = head, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent),
        };
        // A height of zero or less removes the cap, and the body then grows to its full size.
        var open = new ScrollViewer { Content = body, Margin = new Thickness(0, 14, 0, 0), MaxHeight = height > 0 ? height : double.PositiveInfinity };
        // Draws the fold from the shared map, not from a local flag. A key never toggled reads
        // false, so a fold starts closed.
        void Show()
        {
            bool shown = Folds.GetValueOrDefault(key);
            open.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            chevron.Icon = shown ? "chevron-up" : "chevron-down";
            AutomationProperties.SetName(toggle, $"{title}, {(shown ? "open" : "closed")}");
        }
        // Flips the stored state for the key and redraws only this fold.
        toggle.Click += (_, _) => { Folds[key] = !Folds.GetValueOrDefault(key); Show(); };
        // Drawn once at build time, so a rebuilt page shows the state left in Folds.
        Show();
        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(24, 18, 24, 18), Child = new StackPanel { Children = { toggle, open } } };
    }

    public static FrameworkElement HeadingLink(string text, Action click)
    {
        var link = new HyperlinkButton { Content = text, Padding = new Thickness(0), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        link.Click += (_, _) => click();
        return link;
    }

    public static FrameworkElement Meter(int value, int max, string tone, string label)
    {
        // A max of zero or less gives an empty track; otherwise the share is clamped to 0..1, so 3
        // of 4 fills three quarters and 6 of 4 fills the whole track.
        double share = max <= 0 ? 0 : Math.Clamp((double)value / max, 0, 1);
        var track = new Grid { Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush("#E8EEF5") };
        // The two star columns split the track by share, for example 0.75 and 0.25, and the
        // coloured Border sits in the first.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - share, GridUnitType.Star) });
        track.Children.Add(new Border { Background = Ui.Brush(Ink(tone)), CornerRadius = new CornerRadius(4) });
        AutomationProperties.SetName(track, label);
        ToolTipService.SetToolTip(track, label);
        return track;
    }

    /// <summary>An icon and a line of words, the strong part first. Children[1] is the TextBlock,
    /// so callers can add inlines.</summary>
    public static StackPanel Note(string icon, string? strong, string text)
    {
        var words = new TextBlock { FontSize = 14, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // The strong run comes first, darker and semi-bold, and the plain text follows in the same
        // block with no space added between them.
        if (strong != null) words.Inlines.Add(new Run { Text = strong, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") });
        words.Inlines.Add(new Run { Text = text });
        var mark = Icon(icon, 15, "#64748B");
        mark.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { mark, words } };
    }

    /// <summary>The page's overview card: a title, two columns, and an optional note under a rule.</summary>
    public static FrameworkElement Overview(string title, UIElement left, UIElement right, bool primary = false, UIElement? note = null)
    {
        var columns = new Grid { ColumnSpacing = 40 };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.Children.Add(left);
        // right must be a FrameworkElement, because the cast throws for any other UIElement; left
        // needs no cast since it stays in column 0.
        Grid.SetColumn((FrameworkElement)right, 1);
        columns.Children.Add(right);
        var stack = new StackPanel { Spacing = 18, Children = { new TextBlock { Text = title, Style = Ui.Style("SectionTitle") }, columns } };
        if (note != null)
        {
            // A top border of Ui.Hair width is the rule drawn above the note.
            stack.Children.Add(new Border { BorderBrush = Ui.Brush("#E2EAF3"), BorderThickness = new Thickness(0, Ui.Hair, 0, 0), Padding = new Thickness(0, 14, 0, 0), Child = note });
        }
        var card = new Border { Style = Ui.Style("Card"), Padding = new Thickness(24), Child = stack };
        // Set after the Card style is applied, so the primary tint overrides that style's
        // background.
        if (primary) card.Background = Ui.Brush("#F7FAFE");
        return card;
    }

    public static FrameworkElement Row(IEnumerable<FrameworkElement> tiles)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        foreach (var tile in tiles)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Each tile gets its own equal star column, in order; no tiles gives an empty grid.
            Grid.SetColumn(tile, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(tile);
        }
        return grid;
    }

    /// <summary>One bar split into coloured parts by value, with a legend under it.</summary>
    public static FrameworkElement SegmentedBar(IReadOnlyList<Part> parts, Func<double, string>? format = null, bool legend = true, bool animate = false, UIElement? header = null)
    {
        // Uses the caller's format, and falls back to grouped whole numbers when there is no
        // format or it returns null.
        string Shown(double value) => format?.Invoke(value) ?? value.ToString("N0", En);
        var stack = new StackPanel { Spacing = 12 };
        if (header != null) stack.Children.Add(header);
        var bar = new Grid { Height = 10, ColumnSpacing = 2, CornerRadius = new CornerRadius(5), Background = Ui.Brush("#E8EEF5") };
        // Only positive values take a column, so 30, 10 and 0 split the bar 3 to 1, while the
        // legend below still lists all three.
        foreach (var part in parts.Where(part => part.Value > 0))
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(part.Value, GridUnitType.Star) });
            var piece = new Border { Background = Ui.Brush(part.Colour) };
            ToolTipService.SetToolTip(piece, $"{part.Label}: {Shown(part.Value)}");
            Grid.SetColumn(piece, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(piece);
        }
        stack.Children.Add(bar);
        if (animate)
        {
            // The bar gets its starting state before it shows, and Motion.Fill runs again on each
            // Loaded.
            Motion.Fill(bar, false, false);
            bar.Loaded += (_, _) => Motion.Fill(bar, true, true);
        }
        if (legend)
        {
            var keys = new WrapPanel { HorizontalSpacing = 18, VerticalSpacing = 6 };
            // Legend keys wrap onto new lines when they outrun the width.
            foreach (var part in parts)
            {
                keys.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(part.Colour), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = part.Label, FontSize = 13, Foreground = Ui.Brush("#475569") },
                        new TextBlock { Text = Shown(part.Value), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#10233C") },
                    },
                });
            }
            stack.Children.Add(keys);
        }
        return stack;
    }

    public static FrameworkElement SideHeading(string text, UIElement? link = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Ui.Label(text));
        // A link that is not a FrameworkElement is left out, because Grid.SetColumn needs one.
        if (link is FrameworkElement right)
        {
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
        }
        return grid;
    }

    /// <summary>A figure tile: label, big value, caption, an icon tile in the corner, and whatever
    /// <paramref name="extra"/> holds under it. With <paramref name="open"/> the tile is a button.</summary>
    public static FrameworkElement StatTile(string label, string value, string caption, string icon, string tone, Action? open = null, UIElement? extra = null)
    {
        var grid = new Grid();
        // The 46 px right margin keeps the text clear of the icon tile, which shares the same grid
        // cell at the top right.
        var text = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 46, 0) };
        text.Children.Add(new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#5B6F86") });
        text.Children.Add(new TextBlock { Text = value, Style = Ui.Style("StatNumber"), Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = caption, Style = Ui.Style("Caption"), TextWrapping = TextWrapping.Wrap });
        if (extra != null) text.Children.Add(extra);
        grid.Children.Add(text);
        grid.Children.Add(new Border { Style = Ui.Style("IconTile"), Background = Ui.Back(tone), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Child = Ui.Icon(icon, 16, Ui.Fore(tone)) });
        // With no open action, the tile is a plain card and takes no clicks.
        if (open is null) return new Border { Style = Ui.Style("Card"), Padding = new Thickness(22, 20, 22, 20), Child = grid };
        var tile = new Button
        {
            Content = grid, Style = Ui.Style("RowCardButton"), Padding = new Thickness(22, 20, 22, 20),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
        };
        // The button's spoken name is the label and the value joined by a colon.
        AutomationProperties.SetName(tile, $"{label}: {value}");
        tile.Click += (_, _) => open();
        return tile;
    }

    /// <summary>A small line chart, one labelled dot per point, each value written above it.</summary>
    public static FrameworkElement TrendLine(IReadOnlyList<Point> points, Func<double, string> format, bool animate)
    {
        // Vertical layout in px: the canvas is 120 tall, with room at the top and bottom for the
        // value labels and the axis labels.
        const double Tall = 120, Top = 22, Bottom = 22;
        var canvas = new Canvas { Height = Tall };
        // Starts false only when animating, and turns true on the first draw that has points and
        // width, so only that draw wipes.
        bool arrived = !animate;
        canvas.SizeChanged += (_, e) =>
        {
            // Every size change rebuilds the whole chart from nothing, so no shape from an earlier
            // width is left behind.
            canvas.Children.Clear();
            double width = e.NewSize.Width;
            // No points or no width leaves the canvas empty, and arrived stays as it was for the
            // next change.
            if (points.Count == 0 || width <= 0) return;
            double low = points.Min(point => point.Value), high = points.Max(point => point.Value);
            // A single point sits in the middle; more points spread evenly with 20 px margins, so
            // 3 points at width 240 land at 20, 120 and 220.
            double X(int i) => points.Count == 1 ? width / 2 : 20 + i * (width - 40) / (points.Count - 1);
            // The highest value maps to y 30 (Top + 8) and the lowest to 90, after the 60 px span;
            // equal values all sit at the middle, 60, which also avoids dividing by zero.
            double Y(double value) => high == low ? Tall / 2 : Top + 8 + (high - value) / (high - low) * (Tall - Top - Bottom - 16);
            var line = new Polyline { Stroke = Ui.Brush("#1D70C2"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            for (int i = 0; i < points.Count; i++) line.Points.Add(new global::Windows.Foundation.Point(X(i), Y(points[i].Value)));
            canvas.Children.Add(line);
            // Each label is 56 px wide and is shifted left by half of that to centre it on x.
            void Label(string words, double x, double y, bool strong)
            {
                var block = new TextBlock
                {
                    Text = words, Width = 56, TextAlignment = TextAlignment.Center, FontSize = 11,
                    FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Ui.Brush(strong ? "#334155" : "#8A9BB0"),
                };
                Canvas.SetLeft(block, x - 28);
                Canvas.SetTop(block, y);
                canvas.Children.Add(block);
            }
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                // The tooltip and the spoken name prefer the point's own Text; the figure drawn
                // above the dot always uses format.
                string value = point.Text != "" ? point.Text : format(point.Value);
                var dot = new Ellipse { Width = 9, Height = 9, Fill = Ui.Brush("#FFFFFF"), Stroke = Ui.Brush("#1D70C2"), StrokeThickness = 2 };
                ToolTipService.SetToolTip(dot, $"{point.Title}: {value}");
                AutomationProperties.SetName(dot, $"{point.Title}: {value}");
                // An offset of 4.5, half the 9 px dot, centres the dot on the line's vertex.
                Canvas.SetLeft(dot, X(i) - 4.5);
                Canvas.SetTop(dot, Y(point.Value) - 4.5);
                canvas.Children.Add(dot);
                Label(format(point.Value), X(i), Y(point.Value) - 20, true);
                // Axis labels sit 16 px from the bottom, below the lowest possible dot at 90.
                Label(point.Label, X(i), Tall - 16, false);
            }
            if (!arrived)
            {
                arrived = true;
                // Motion.Wipe is given the width the chart was drawn at, the width of its first
                // full draw.
                Motion.Wipe(canvas, width);
            }
        };
        return canvas;
    }
}
