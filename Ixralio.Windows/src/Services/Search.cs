/*
 * Provides two pieces for keyboard-driven search: checks that decide whether a global shortcut may
 * act, and a result list that renders pages its owner pushes in. SearchKeys.Free refuses while a
 * blocking popup is open, while a visible element named LockOverlay exists, or while focus sits
 * outside the given owner; IsTyping reports focus in a text-entry control. SearchResults builds
 * its ScrollViewer once, and each Show call rebuilds the rows and resets the selection. Key, hover
 * and taps all work on one shared active index and one Open path, which raises Opened before
 * running an entry's action. Marked and Flash are static helpers for highlighting matched words
 * and briefly tinting an element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Input_FocusManager = Microsoft.UI.Xaml.Input.FocusManager;

namespace Ixralio.Windows.Services;

/// <summary>
/// Predicates for the global shortcuts. A shortcut must not swallow text-entry keystrokes
/// and must not act while a popup (other than a tooltip or the search results) or the lock
/// overlay owns the window.
/// </summary>
public static class SearchKeys
{
    /// <summary>
    /// Tag a popup's child with this value so Free does not treat that popup as blocking.
    /// </summary>
    public const string ResultsTag = "search-results";

    public static bool IsTyping(XamlRoot root)
    {
        UIElement? focused = Input_FocusManager.GetFocusedElement(root) as UIElement;
        // An editable ComboBox takes typed text, so it counts as typing; a non-editable one does
        // not.
        return focused is TextBox or RichEditBox or PasswordBox or AutoSuggestBox or NumberBox
               || (focused is ComboBox combo && combo.IsEditable);
    }

    /// <summary>False while a popup or the lock overlay covers the window, or focus sits outside <paramref name="owner"/>.</summary>
    public static bool Free(XamlRoot? root, UIElement? owner)
    {
        if (root == null)
        {
            return false;
        }

        // Any open popup blocks unless its child is a ToolTip or a FrameworkElement tagged
        // ResultsTag, so an open results popup still lets shortcuts run.
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
            .Any(popup => popup.Child is not ToolTip and not FrameworkElement { Tag: ResultsTag }))
        {
            return false;
        }

        // The overlay is looked up by name in the root content's namescope; if the content is not
        // a FrameworkElement or has no such name, the result is null and this check passes.
        UIElement? overlay = (root.Content as FrameworkElement)?.FindName("LockOverlay") as UIElement;
        if (overlay is { Visibility: Visibility.Visible })
        {
            return false;
        }

        // Walks up the visual tree from the focused element; reaching owner means focus is inside
        // it. A null owner never matches, because the loop only runs while node is non-null.
        for (DependencyObject? node = Input_FocusManager.GetFocusedElement(root) as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node == owner)
            {
                return true;
            }
        }

        // Focus held somewhere outside owner blocks shortcuts, but no focus at all allows them.
        return Input_FocusManager.GetFocusedElement(root) == null;
    }
}

/// <summary>
/// The result list both search surfaces render: groups, icon tiles, highlighted text, a
/// keyboard selection and Enter-opens. Holds no results of its own - the owner computes
/// them and pushes each page through Show().
/// </summary>
public sealed class SearchResults
{
    public const string RingTag = "search-ring";
    private readonly StackPanel list = new() { Padding = new Thickness(8, 4, 8, 8) };
    /// <summary>
    /// Pairs each rendered row with its entry in display order; positions here are the selection
    /// indexes. Headers, the lead element and the empty line live only in list.Children.
    /// </summary>
    private readonly List<(Border Row, Entry Entry)> rows = [];
    private int active;

    public SearchResults(double maxHeight)
    {
        View = new ScrollViewer { Content = list, MaxHeight = maxHeight, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, IsTabStop = false };
    }

    /// <summary>Fires before an entry opens, so the host can dismiss itself first.</summary>
    public event Action? Opened;

    /// <summary>The scrolling surface, capped at the given height, ready to parent into a popup.</summary>
    public ScrollViewer View { get; }

    /// <summary>
    /// Counts selectable entries only, not headers, the lead element or the empty line.
    /// </summary>
    public int Count => rows.Count;

    /// <summary>
    /// Replaces the list. <paramref name="words"/> are highlighted wherever they occur;
    /// <paramref name="empty"/> is the line shown when the page holds no entries at all.
    /// </summary>
    public void Show(IReadOnlyList<Entry> entries, string[] words, string? empty, UIElement? lead = null)
    {
        list.Children.Clear();
        rows.Clear();
        // Every new page starts with its first entry selected; Key checks Count, so an empty page
        // never indexes rows.
        active = 0;

        if (lead != null)
        {
            list.Children.Add(lead);
        }

        // With no entries and a null empty, the list shows only the lead element, if one is given.
        if (entries.Count == 0 && empty != null)
        {
            list.Children.Add(new TextBlock { Text = empty, FontSize = 14, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 12, 10, 8) });
        }

        // Starts as null so the first entry always reaches the header check. A header is added
        // whenever the group changes between neighbours, so entries must arrive grouped: groups A,
        // B, A yield three headers.
        string? group = null;
        foreach (Entry entry in entries)
        {
            if (entry.Group != group)
            {
                group = entry.Group;
                // An empty Group suppresses the header but still becomes the tracked group.
                if (group != "")
                {
                    // A header above the first row gets a 6 top margin; later ones get 12 to
                    // separate them from the rows above.
                    list.Children.Add(new TextBlock { Text = group, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#8AA0BA"), Margin = new Thickness(10, rows.Count == 0 ? 6 : 12, 10, 4) });
                }
            }

            // rows.Count before the Add equals the new row's index, which the row's hover handler
            // captures.
            Border row = Row(entry, words, rows.Count);
            rows.Add((row, entry));
            list.Children.Add(row);
        }

        Paint();
        // Scrolls back to the top without animation, since the last argument disables it.
        View.ChangeView(null, 0, null, true);
    }

    /// <summary>Handles ↓ ↑ Enter for the keyboard selection; true when consumed.</summary>
    public bool Key(VirtualKey key, bool shift)
    {
        switch (key)
        {
            case VirtualKey.Down when rows.Count > 0:
                // Clamps at the ends instead of wrapping: with 3 rows and active 2, Min(3, 2)
                // keeps the selection at 2.
                Highlight(Math.Min(active + 1, rows.Count - 1));
                return true;
            case VirtualKey.Up when rows.Count > 0:
                Highlight(Math.Max(active - 1, 0));
                return true;
            case VirtualKey.Enter when rows.Count > 0:
                // Shift runs the entry's Extra action when it has one; without Extra, Shift+Enter
                // opens the entry normally.
                Open(rows[active].Entry, shift);
                return true;
            default:
                return false;
        }
    }

    private void Open(Entry entry, bool extra)
    {
        // Raised before either action runs, so the host is dismissed first.
        Opened?.Invoke();
        if (extra && entry.Extra is { } tuple)
        {
            tuple.Action();
        }
        else
        {
            entry.Open();
        }
    }

    private void Highlight(int index)
    {
        active = index;
        Paint();
        rows[active].Row.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = double.NaN });
    }

    private void Paint()
    {
        for (int i = 0; i < rows.Count; i++)
        {
            bool on = i == active;
            // Inactive rows get a transparent brush; the row's 90 ms BackgroundTransition fades
            // the change.
            rows[i].Row.Background = Ui.Brush(on ? "#EEF5FF" : "#00FFFFFF");
            // Grid child 2 is the Enter hint only on rows without Extra; on rows with Extra it is
            // a Button, so the match fails and the button stays visible.
            if (rows[i].Row.Child is Grid grid && grid.Children is { Count: > 2 } && grid.Children[2] is LucideIcon enter)
            {
                enter.Opacity = on ? 1 : 0;
            }
        }
    }

    private Border Row(Entry entry, string[] words, int index)
    {
        Grid grid = new()
        {
            ColumnSpacing = 11,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        {
            (string tile, string ink) = entry.Tone == "amber" ? ("#FEF3C7", "#B45309") : ("#EAF2FD", "#1F6DB5");
            // Any Tone other than "amber", including the default "blue", gets the blue tile and
            // icon colors.
            grid.Children.Add(new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(4),
                Background = Ui.Brush(tile),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new LucideIcon { Icon = entry.Icon, FontSize = 15, Foreground = Ui.Brush(ink) }
            });
        }

        StackPanel text = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // Title and snippet get word highlighting; the subtitle is shown plain.
        text.Children.Add(Marked(
            new TextBlock { FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis },
            entry.Title, words));
        if (!string.IsNullOrWhiteSpace(entry.Subtitle))
        {
            text.Children.Add(new TextBlock { Text = entry.Subtitle, FontSize = 12, Foreground = Ui.Brush("#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
        }

        if (!string.IsNullOrWhiteSpace(entry.Snippet))
        {
            text.Children.Add(Marked(
                new TextBlock { FontSize = 12, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = 18, Margin = new Thickness(0, 2, 0, 0) },
                entry.Snippet, words));
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The extra action becomes a button in column 2. It is kept out of the tab order, so it is
        // reached by click or Shift+Enter.
        if (entry.Extra is (string label, Action _))
        {
            Button second = new() { Content = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 4, 10, 5), MinHeight = 0, Style = Ui.Style("PrimaryButton"), VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
            ToolTipService.SetToolTip(second, label + " (Shift+Enter)");
            second.Click += (_, _) => Open(entry, true);
            Grid.SetColumn(second, 2);
            grid.Children.Add(second);
        }
        else
        {
            LucideIcon hint = new()
            {
                Icon = "corner-down-left",
                FontSize = 13,
                Foreground = Ui.Brush("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0
            };
            Grid.SetColumn(hint, 2);
            grid.Children.Add(hint);
        }

        Border row = new() { Child = grid, CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8, 10, 8) };
        row.BackgroundTransition = new BrushTransition { Duration = TimeSpan.FromMilliseconds(90) };
        // The accessible name joins the non-blank parts with a comma, e.g. "Report, Finance", or
        // just "Report" when the subtitle is blank; the snippet is left out.
        AutomationProperties.SetName(row, string.Join(", ", new[] { entry.Title, entry.Subtitle }.Where(part => !string.IsNullOrWhiteSpace(part))));

        // Hover moves the same index the arrow keys use, so Enter after hovering opens the hovered
        // row. The captured index stays valid because Show rebuilds rows as a whole.
        row.PointerEntered += (_, _) => { active = index; Paint(); };
        row.Tapped += (_, args) =>
        {
            // A click that landed on an inner button already ran that button's own action.
            if (args.OriginalSource is DependencyObject source && IsInside<Button>(source, row))
            {
                return;
            }

            Open(entry, false);
        };
        return row;
    }

    private static bool IsInside<T>(DependencyObject element, DependencyObject stop) where T : DependencyObject
    {
        // The walk stops before reaching stop, so the row itself and its ancestors are never
        // tested.
        for (DependencyObject? node = element; node != null && node != stop; node = VisualTreeHelper.GetParent(node))
        {
            if (node is T)
            {
                return true;
            }
        }

        return false;
    }

    public static TextBlock Marked(TextBlock block, string text, string[] words)
    {
        block.Text = text;
        // Matching the block's own foreground means only the background changes on matches.
        TextHighlighter highlighter = new() { Background = Ui.Brush("#FDF0C4"), Foreground = block.Foreground };
        foreach (string word in words.Where(word => word.Length > 0))
        {
            // Uses an ordinal, case-insensitive search that resumes past each match, so one word's
            // matches never overlap: "aa" in "aaa" marks only index 0. Different words can still
            // mark overlapping ranges.
            int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                highlighter.Ranges.Add(new TextRange { StartIndex = at, Length = word.Length });
                at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase);
            }
        }

        // The highlighter is attached only when at least one range matched.
        if (highlighter.Ranges.Count > 0)
        {
            block.TextHighlighters.Add(highlighter);
        }

        return block;
    }

    /// <summary>Scrolls <paramref name="element"/> into view and flashes its background blue; an element tagged RingTag flashes a deeper blue.</summary>
    public static void Flash(FrameworkElement element, bool bringIntoView = true, double ms = 1300)
    {
        if (bringIntoView)
        {
            // Whether the scroll animates follows Motion.Enabled; the element settles about 30%
            // down the viewport.
            element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = Motion.Enabled, VerticalAlignmentRatio = 0.3 });
        }

        // Holds the background from before the flash, so the timer can restore it.
        Brush? was;
        Action<Brush?> set;
        if (element is Border border)
        {
            was = border.Background;
            // ??= keeps an existing transition, such as the 90 ms one on result rows, and adds a
            // 600 ms fade only when none is set.
            border.BackgroundTransition ??= new BrushTransition { Duration = TimeSpan.FromMilliseconds(600) };
            set = brush => border.Background = brush;
        }
        else if (element is Panel panel)
        {
            was = panel.Background;
            panel.BackgroundTransition ??= new BrushTransition { Duration = TimeSpan.FromMilliseconds(600) };
            set = brush => panel.Background = brush;
        }
        else if (element is Control control)
        {
            // Controls get no transition, so their tint appears and clears at once.
            was = control.Background;
            set = brush => control.Background = brush;
        }
        else
        {
            // Other element types cannot be tinted; the method returns after the optional scroll.
            return;
        }

        set(Ui.Brush(element.Tag as string == RingTag ? "#93C5FD" : "#DBEAFE"));
        var timer = element.DispatcherQueue.CreateTimer();
        // The floor of 1 ms means a zero or negative ms still schedules the restore.
        timer.Interval = TimeSpan.FromMilliseconds(Math.Max(ms, 1));
        timer.IsRepeating = false;
        // A background that was null comes back as a transparent brush.
        timer.Tick += (_, _) => set(was ?? Ui.Brush("#00FFFFFF"));
        timer.Start();
    }

    /// <summary>
    /// Group drives the section headers, Open runs on Enter or tap, and Extra adds an optional
    /// labelled second action reached by Shift+Enter or its button.
    /// </summary>
    public sealed record Entry(string Group, string Icon, string Title, string Subtitle, string Snippet, Action Open, string Tone = "blue", (string Label, Action Action)? Extra = null);
}
