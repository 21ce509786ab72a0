/*
 * Builds the WinUI elements that show medicine safety findings. Findings splits the items into two
 * groups. Loud findings get full cards under a count header. Quiet paired interactions below high
 * collapse into a row of severity dots built by QuietInteractions. Both groups render each finding
 * through Card, which takes its colours from LevelLook and builds its lines with Labelled and
 * ShortDate, and unresolved drugs become Soft notes after the cards. The caller's Options.OpenDots
 * set is read and changed in place, so which dots are open carries over when the same set is
 * passed to a later render.
 */
using Ixralio.Core.Safety;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Ixralio.Windows.Services;

/// <summary>Renders safety findings. There is one renderer for every screen that
/// shows a safety result, so the worst warning leads wherever it is seen.</summary>
public static class SafetyView
{
    // -- Shared look ------------------------------------------------------------

    public static (string back, string text, string accent, string blockBack, string blockBorder, string blockText, string word)
        LevelLook(string level) => level switch
        {
            "high" => ("#FEF2F2", "#450A0A", "#DC2626", "#FEF2F2", "#FCA5A5", "#991B1B", "high"),
            "medium" => ("#FFF7ED", "#431407", "#EA580C", "#FFF7ED", "#FDBA74", "#9A3412", "medium"),
            _ => ("#FEFCE8", "#422006", "#CA8A04", "#FEFCE8", "#FDE047", "#713F12", "low"),
        };

    /// <summary>An ISO date as a British short date, e.g. 10/07/2025.</summary>
    public static string ShortDate(string iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToLocalTime().ToString("d", System.Globalization.CultureInfo.GetCultureInfo("en-GB"))
            : iso;

    /// <summary>A bold label followed by its text, one flowing line.</summary>
    public static TextBlock Labelled(string label, string text, string colour)
    {
        // The label and text are two runs of one TextBlock rather than two blocks, so a long text
        // wraps under the label instead of forming a separate column.
        var block = new TextBlock { FontSize = 14, LineHeight = 24, Foreground = Ui.Brush(colour), TextWrapping = TextWrapping.Wrap };
        block.Inlines.Add(new Run { Text = label + " ", FontWeight = FontWeights.SemiBold });
        block.Inlines.Add(new Run { Text = text });
        return block;
    }

    /// <summary>A tinted note: a title over its sentences.</summary>
    public static Border Soft(string back, string fore, string title, string text)
    {
        // Title and text share the fore colour, and only size and weight set them apart; Findings
        // uses this for its notes about unresolved drugs.
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush(fore), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = text, FontSize = 14, LineHeight = 22,
            Foreground = Ui.Brush(fore), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Background = Ui.Brush(back),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack,
        };
    }

    /// <summary>
    /// Subject follows the count in the header, CheckedLater is spliced into the not-known note
    /// after the word checked, and OpenDots is changed by the dot buttons, so a caller keeps the
    /// same set across renders to preserve which severities are open.
    /// </summary>
    public sealed record Options(
        string Subject,
        System.Collections.Generic.HashSet<string> OpenDots,
        bool Animate,
        string CheckedLater,
        Func<SafetyItem, UIElement?>? Extra = null);

    /// <summary>Renders a list of findings into a panel: one card per finding, minor
    /// interactions quieted to one line, a note for unconfirmed items. <see cref="Options.Extra"/>
    /// appends a screen's own detail under a card; <see cref="Options.Animate"/> staggers
    /// the cards in on arrival.</summary>
    public static void Findings(
        Panel panel, List<SafetyItem> items,
        List<(SafetyDrug drug, string reason)> unresolved, Options options)
    {
        // Quiet items are paired interactions below high; a high interaction, and any item without
        // a Pair, stays loud and gets a full card. Except yields distinct items, so a repeated
        // item appears once among the loud.
        var quiet = items.Where(item => item.Pair is not null && item.Level != "high").ToList();
        var loud = items.Except(quiet).ToList();
        // Only the three named levels are counted, e.g. loud levels high, low, low give high 1,
        // medium 0, low 2.
        var counts = new[] { "high", "medium", "low" }.ToDictionary(level => level, level => loud.Count(item => item.Level == level));

        // The header appears when there is something to warn about; quiet interactions alone get
        // only the dot row.
        if (loud.Count > 0 || unresolved.Count > 0)
        {
            // The icon takes the accent of the worst loud level, and the medium look when Highest
            // gives null, as with a header shown only for unresolved drugs.
            var look = LevelLook(SafetyFindings.Highest(loud) ?? "medium");
            var head = new WrapPanel { HorizontalSpacing = 10, VerticalSpacing = 6 };
            head.Children.Add(new LucideIcon
            {
                Glyph = "\uE7BA", FontSize = 14,
                Foreground = Ui.Brush(look.accent), VerticalAlignment = VerticalAlignment.Center,
            });
            var summary = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#0F172A"), VerticalAlignment = VerticalAlignment.Center };
            // Loud findings take precedence in the wording: 2 loud and 3 unresolved reads "2
            // safety warnings", while 0 loud and 1 unresolved reads "1 medicine not checked".
            summary.Inlines.Add(new Run { Text = loud.Count > 0 ? $"{loud.Count} safety {(loud.Count == 1 ? "warning" : "warnings")}" : $"{unresolved.Count} {(unresolved.Count == 1 ? "medicine" : "medicines")} not checked" });
            summary.Inlines.Add(new Run { Text = " · " + options.Subject, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#64748B") });
            head.Children.Add(summary);
            // Level pills appear only with several warnings; with 1 high and 2 low loud items they
            // read "1 high" then "2 low", and levels with a zero count are skipped.
            if (loud.Count > 1)
                foreach (var level in new[] { "high", "medium", "low" }.Where(level => counts[level] > 0))
                {
                    var colours = LevelLook(level);
                    head.Children.Add(new Border
                    {
                        Background = Ui.Brush(colours.blockBack),
                        BorderBrush = Ui.Brush(colours.blockBorder),
                        BorderThickness = new Thickness(Ui.Hair),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(8, 1, 8, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = $"{counts[level]} {colours.word}", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(colours.blockText) },
                    });
                }
            panel.Children.Add(head);
        }

        var cards = loud.Select(item => Card(item, options.Extra)).ToList();
        // Unresolved drugs split by reason: NOT_ON_THIS_PC goes to the blue note, and any other
        // reason goes to the medium-tinted could-not-be-checked note, which is added first.
        var unknown = unresolved.Where(entry => entry.reason == "NOT_ON_THIS_PC").Select(entry => entry.drug.Label).ToList();
        var unmatched = unresolved.Where(entry => entry.reason != "NOT_ON_THIS_PC").Select(entry => entry.drug.Label).ToList();

        if (unmatched.Count > 0)
        {
            var look = LevelLook("medium");
            // The medium look is used whatever the levels of the loud findings.
            cards.Add(Soft(look.back, look.text, "Could not be checked",
                string.Join(", ", unmatched) + " could not be matched to a known drug, so no safety conclusion was made for " +
                (unmatched.Count == 1 ? "it" : "them") + ". Verify manually."));
        }
        if (unknown.Count > 0)
            cards.Add(Soft("#F3F8FD", "#172D49", "Not known on this PC yet",
                $"{string.Join(", ", unknown)} {(unknown.Count == 1 ? "is" : "are")} checked {options.CheckedLater}. Everything else was checked here."));

        for (var index = 0; index < cards.Count; index++)
        {
            panel.Children.Add(cards[index]);
            // The notes are in the cards list too, so they stagger with the finding cards; the
            // last Rise argument grows 40 per card and stops growing at index 8 (320).
            if (options.Animate) Motion.Rise(cards[index], 6, 240, Math.Min(index, 8) * 40);
        }
        // The dot row goes after every card and note and is not staggered here; its cards use the
        // same Card and Extra as the loud ones.
        if (quiet.Count > 0) panel.Children.Add(QuietInteractions(quiet, item => Card(item, options.Extra), options.OpenDots));
    }

    /// <summary>One finding as a card: badge, effects, action, the screen's own
    /// additions, then the sources.</summary>
    public static Border Card(SafetyItem item, Func<SafetyItem, UIElement?>? extra = null)
    {
        var look = LevelLook(item.Level);
        var stack = new StackPanel { Spacing = 4 };

        // Badge and title share one wrapping block, so the badge reads as a prefix of the title.
        var title = new TextBlock { FontSize = 15, LineHeight = 20, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(look.text), TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Run { Text = item.Badge + ": " });
        title.Inlines.Add(new Run { Text = item.Title, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(title);

        if (item.Subtitle is not null)
            stack.Children.Add(new TextBlock { Text = item.Subtitle, FontSize = 12, Opacity = 0.75, Foreground = Ui.Brush(look.text), TextWrapping = TextWrapping.Wrap });

        // Each effect and each action gets its own labelled line, so a finding with two actions
        // shows "Action:" twice.
        foreach (var effect in item.Effects)
            stack.Children.Add(Labelled("Adverse effects:", effect, look.text));

        foreach (var action in item.Actions)
            stack.Children.Add(Labelled("Action:", action, look.text));

        if (item.Detail is not null)
            stack.Children.Add(new TextBlock { Text = item.Detail, FontSize = 14, LineHeight = 24, Foreground = Ui.Brush(look.text), TextWrapping = TextWrapping.Wrap });

        // The screen's extra element goes after the finding's own text and before the sources; a
        // null from Extra adds nothing.
        if (extra?.Invoke(item) is { } added) stack.Children.Add(added);

        // Source notes are shown only when there are several sources, to tell them apart, and a
        // date is appended unless it is empty. For example, source A with note x and an undated
        // source B give "Sources: A (x)  |  B".
        var several = item.Sources.Count > 1;
        if (item.Sources.Count > 0)
            stack.Children.Add(new TextBlock
            {
                Text = (several ? "Sources: " : "Source: ") + string.Join("  |  ", item.Sources.Select(
                    source => source.Name + (several && !string.IsNullOrEmpty(source.Note) ? " (" + source.Note + ")" : "") +
                              (source.Date != "" ? " · updated " + ShortDate(source.Date) : ""))),
                FontSize = 11, LineHeight = 16, Opacity = 0.7, Foreground = Ui.Brush(look.text), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });

        return new Border { Background = Ui.Brush(look.back), CornerRadius = new CornerRadius(4), Padding = new Thickness(16, 12, 16, 12), Child = stack };
    }

    /// <summary>The quiet interactions as one line of severity dots. Clicking a dot
    /// toggles that severity's interactions below; they stagger in when it opens.</summary>
    private static StackPanel QuietInteractions(List<SafetyItem> quiet, Func<SafetyItem, Border> card, HashSet<string> openDots)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var opened = new StackPanel { Spacing = 8 };
        var dots = new List<(string level, Ellipse ring)>();
        // Drops open levels that have no quiet items in this render, so a stale entry in the
        // shared set cannot leave a severity open with nothing under it, and that level starts
        // closed if it returns later.
        openDots.IntersectWith(quiet.Select(item => item.Level));
        // Medium comes before low, so the moderate dot sits left of the minor one, and a level
        // with no items gets no dot.
        foreach (var level in new[] { "medium", "low" })
        {
            var found = quiet.Where(item => item.Level == level).ToList();
            if (found.Count == 0) continue;
            var word = level == "medium" ? "moderate" : "minor";

            // A filled circle, ringed in the severity colour while open.
            var ring = new Ellipse { Width = 18, Height = 18, StrokeThickness = 1.5 };
            var glyph = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            glyph.Children.Add(ring);
            glyph.Children.Add(new Ellipse
            {
                Width = 10, Height = 10, Fill = Ui.Brush(DotColour(level)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });

            // Dot on the left, text after it.
            var dotLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            dotLabel.Children.Add(glyph);
            dotLabel.Children.Add(new TextBlock
            {
                Text = $"{found.Count} {word}", FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(level == "medium" ? "#9A3412" : "#713F12"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1),
            });
            // Transparent background and border and no minimum size leave only the dot and its
            // label visible.
            var button = new Button
            {
                Content = dotLabel, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(5, 3, 9, 3),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Brush("#00FFFFFF"), BorderBrush = Ui.Brush("#00FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A soft tint on hover and press; the border stays clear.
            button.Resources["ButtonBackgroundPointerOver"] = Ui.Brush("#F1F5F9");
            button.Resources["ButtonBackgroundPressed"] = Ui.Brush("#E2E8F0");
            button.Resources["ButtonBorderBrushPointerOver"] = Ui.Brush("#00FFFFFF");
            button.Resources["ButtonBorderBrushPressed"] = Ui.Brush("#00FFFFFF");
            // The tooltip lists every title, e.g. "2 minor interactions: A; B", while the
            // automation name keeps only the count phrase.
            var label = $"{found.Count} {word} {(found.Count == 1 ? "interaction" : "interactions")}";
            ToolTipService.SetToolTip(button, label + ": " + string.Join("; ", found.Select(item => item.Title)));
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) =>
            {
                // HashSet.Add returns false when the level was already open, so one click either
                // opens a closed level or removes an open one; the panel is then rebuilt,
                // animating only a newly opened level.
                var opening = openDots.Add(level);
                if (!opening) openDots.Remove(level);
                show(opening ? level : null);
            };
            dots.Add((level, ring));
            stack.Children.Add(button);
        }
        // Pulls the row left by the buttons' 5-unit left padding, so the first dot lines up with
        // the content above it.
        stack.Margin = new Thickness(-5, 0, 0, 0);

        var bar = new StackPanel();
        bar.Spacing = 8;
        bar.Children.Add(stack);
        bar.Children.Add(opened);
        // The first build passes null, so levels already open in the shared set show without
        // animation.
        show(null);
        return bar;

        void show(string? fresh = null)
        {
            // Each call rebuilds the open cards from scratch in dot order and sets each ring to
            // the severity colour when open or transparent when closed.
            opened.Children.Clear();
            foreach (var (level, ring) in dots)
            {
                var open = openDots.Contains(level);
                ring.Stroke = Ui.Brush(open ? DotColour(level) : "#00FFFFFF");
                if (!open) continue;
                foreach (var item in quiet.Where(item => item.Level == level))
                {
                    var row = card(item);
                    opened.Children.Add(row);
                    // Only the just-opened level's cards animate; their stagger uses their
                    // position in the whole open list, capped at 6 (240).
                    if (level == fresh)
                        Motion.Rise(row, 4, 240, Math.Min(opened.Children.Count - 1, 6) * 40);
                }
            }
            // The panel is collapsed when nothing is open.
            opened.Visibility = opened.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // When a severity has just been opened, the first card is revealed.
            if (fresh != null)
                Motion.Reveal(opened.Children.FirstOrDefault());
        }
    }

    /// <summary>
    /// Matches the medium and low accents in LevelLook; quiet items reaching here are never high,
    /// since Findings keeps high ones loud.
    /// </summary>
    private static string DotColour(string level) => level == "medium" ? "#EA580C" : "#CA8A04";
}
