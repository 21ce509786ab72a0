/*
 * Builds the switchable trend cards on the patient page. SwitchCard picks one view from a list by
 * key and wraps everything in a white bordered card. The card holds a title row with an expand
 * button, an optional colour legend, a switcher or headline, and the chosen view's chart or table.
 * The page's trendsAsTable field decides both whether the legend appears and whether the body
 * comes from Table or Chart. Switcher buttons only call pick with a view key, so showing a
 * different view means the caller rebuilds the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixralio.Core;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage
{
    private static Border TrendCard(UIElement content) => new()
    {
        Background = Ui.Brush("#FFFFFF"), BorderBrush = Ui.Brush("#DCE6F0"), BorderThickness = new Thickness(Ui.Hair),
        CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 14, 16, 12), Child = content
    };

    /// <summary>
    /// The accessible name includes the view title so that several expand buttons on one page can
    /// be told apart, while the tooltip stays the same for all. The negative top and right margins
    /// pull the button up into the card's padding corner.
    /// </summary>
    private static Button ExpandButton(string title, Action expand)
    {
        var button = new Button
        {
            Content = new LucideIcon { Icon = "maximize-2", FontSize = 12, Foreground = Ui.Brush("#94A3B8") },
            Style = Ui.Style("GhostIconButton"), Width = 26, Height = 26,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -5, -6, 0)
        };
        ToolTipService.SetToolTip(button, "Open large");
        AutomationProperties.SetName(button, $"Open {title} large");
        button.Click += (_, _) => expand();
        return button;
    }

    /// <summary>
    /// The title is uppercased with the invariant culture, so its casing does not change with the
    /// user's culture settings.
    /// </summary>
    private static StackPanel CardTitle(string glyph, string title) => new()
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7,
        Children =
        {
            Ui.Icon(glyph, 12, Ui.Brush("#64748B")),
            new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold, CharacterSpacing = 90, Foreground = Ui.Brush("#64748B") }
        }
    };

    private Border SwitchCard(string glyph, string title, List<TrendView> views, string current, Action<string> pick, bool withValues)
    {
        // If current matches no key, the first view is shown. The views list must not be empty,
        // because views[0] throws on an empty list.
        var chosen = views.FirstOrDefault(view => view.Key == current) ?? views[0];
        var stack = new StackPanel { Spacing = 10 };
        var header = new Grid();
        header.Children.Add(CardTitle(glyph, title));
        // The legend is built here but added only after the switcher and headline, so it sits
        // directly above the chart body. In table mode it is skipped.
        StackPanel? zonePanel = null;
        if (chosen.Legend is { } legend && !trendsAsTable)
        {
            zonePanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 2, 0, 0) };
            foreach (var (name, colour) in legend)
            {
                var item = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                item.Children.Add(new Border { Width = 12, Height = 2, CornerRadius = new CornerRadius(1), Background = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center });
                item.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = Ui.Brush("#64748B") });
                zonePanel.Children.Add(item);
            }
        }
        // The button shares the header grid's single cell with the title. Its right and top
        // alignment keeps it in the corner instead of giving it its own column.
        header.Children.Add(ExpandButton(chosen.Title, chosen.Expand));
        stack.Children.Add(header);

        // A single view never gets a switcher. With several views and withValues, each view
        // becomes a clickable value card. Otherwise the views get plain title tabs, and only the
        // chosen view's value is shown as a headline.
        if (views.Count > 1 && withValues)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            // Each view adds one equal-width column, so for example three views each take a third
            // of the row.
            for (var i = 0; i < views.Count; i++)
            {
                var view = views[i];
                var active = view == chosen;
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var text = new StackPanel { Spacing = 1 };
                text.Children.Add(new TextBlock { Text = view.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(active ? "#1E40AF" : "#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
                text.Children.Add(new TextBlock { Text = view.Value ?? "", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#10233C"), TextTrimming = TextTrimming.CharacterEllipsis });
                if (view.Caption is not null) text.Children.Add(new TextBlock { Text = view.Caption, FontSize = 11.5, Foreground = Ui.Brush("#64748B"), TextTrimming = TextTrimming.CharacterEllipsis });
                var card = new Button
                {
                    Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 7, 10, 8), CornerRadius = new CornerRadius(6),
                    Background = Ui.Brush(active ? "#EFF6FF" : "#FFFFFF"), BorderBrush = Ui.Brush(active ? "#93C5FD" : "#E2E8F0")
                };
                // A null Value leaves only the title and a trailing space in the spoken name.
                AutomationProperties.SetName(card, $"{view.Title} {view.Value}");
                // The view variable is declared inside the loop body, so each click handler
                // captures its own view rather than the last one.
                card.Click += (_, _) => pick(view.Key);
                Grid.SetColumn(card, i);
                grid.Children.Add(card);
            }
            stack.Children.Add(grid);
        }
        else
        {
            if (views.Count > 1)
            {
                var tabs = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                foreach (var view in views)
                {
                    var active = view == chosen;
                    var tab = new Button
                    {
                        Content = view.Title, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Padding = new Thickness(10, 4, 10, 5), CornerRadius = new CornerRadius(6), MinHeight = 0,
                        Background = Ui.Brush(active ? "#F3F8FF" : "#FFFFFF"), Foreground = Ui.Brush(active ? "#1E40AF" : "#475569"), BorderBrush = Ui.Brush(active ? "#93C5FD" : "#E2E8F0")
                    };
                    tab.Click += (_, _) => pick(view.Key);
                    tabs.Children.Add(tab);
                }
                stack.Children.Add(tabs);
            }
            // The value and caption share one wrapping line, with the caption offset by two
            // spaces. With only a caption, the caption shows alone, and with neither, no headline
            // is added.
            if (chosen.Value is not null)
            {
                var headline = new TextBlock { TextWrapping = TextWrapping.Wrap };
                headline.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = chosen.Value, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#10233C") });
                if (chosen.Caption is not null)
                    headline.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"  {chosen.Caption}", FontSize = 12.5, Foreground = Ui.Brush("#64748B") });
                stack.Children.Add(headline);
            }
            else if (chosen.Caption is not null)
            {
                stack.Children.Add(new TextBlock { Text = chosen.Caption, FontSize = 12.5, Foreground = Ui.Brush("#64748B") });
            }
        }
        if (zonePanel is not null) stack.Children.Add(zonePanel);
        // A new Table or Chart element is requested on every build and given a small top margin.
        FrameworkElement body = trendsAsTable ? chosen.Table() : chosen.Chart();
        body.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(body);
        return TrendCard(stack);
    }

    /// <summary>
    /// Delegates directly to Charts.LabColour for the group's colour.
    /// </summary>
    private static string LabColour(string group) => Charts.LabColour(group);
}
