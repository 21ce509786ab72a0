/*
 * Static helpers that build small styled controls for the visit pages. Toggle buttons are coloured
 * by writing brushes into their own Resources under the ToggleButton theme keys, which the button
 * finds before app-wide resources; Resting fills the unchecked states and Chosen the checked ones,
 * and PickChip uses both. Field, Rich, RemoveLink and Measure return plain panels, text and
 * buttons for the caller to place and wire up. Every colour is a string passed to
 * Services.Ui.Brush.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Shared chips, labels and fields for the visit pages. The toggle buttons here carry their own
/// rest, hover and press colours.
/// </summary>
internal static class VisitUi
{
    /// <summary>A checked state; hover and press may use a stronger colour.</summary>
    public static void Chosen(ToggleButton button, string back, string fore, string? border = null, string? hover = null)
    {
        // The "" suffix is the plain checked key, and PointerOver and Pressed share the hover
        // colour: Chosen(b, "#1F6DB5", "#FFFFFF", hover: "#185791") sets BackgroundChecked to
        // #1F6DB5 and both BackgroundCheckedPointerOver and BackgroundCheckedPressed to #185791.
        foreach (string state in new[] { "", "PointerOver", "Pressed" })
        {
            button.Resources["ToggleButtonBackgroundChecked" + state] =
                Services.Ui.Brush(state == "" ? back : hover ?? back);
            button.Resources["ToggleButtonForegroundChecked" + state] = Services.Ui.Brush(fore);
            // With no border given, the border matches the background, so the checked button shows
            // no separate edge colour.
            button.Resources["ToggleButtonBorderBrushChecked" + state] = Services.Ui.Brush(border ?? back);
        }
    }

    /// <summary>A resting state over white. Hover either reads softly or lifts to white.</summary>
    public static void Resting(ToggleButton button, string back, string fore, string border, bool quietHover = false)
    {
        // The suffix-free keys are the unchecked rest state.
        button.Resources["ToggleButtonBackground"] = Services.Ui.Brush(back);
        button.Resources["ToggleButtonForeground"] = Services.Ui.Brush(fore);
        button.Resources["ToggleButtonBorderBrush"] = Services.Ui.Brush(border);
        // Hover and press get the same colours.
        foreach (string state in new[] { "PointerOver", "Pressed" })
        {
            // quietHover keeps the caller's border on hover; otherwise hover and press use fixed
            // colours whatever was passed.
            button.Resources["ToggleButtonBackground" + state] = Services.Ui.Brush(quietHover ? "#FFFFFF" : "#F3F8FD");
            button.Resources["ToggleButtonForeground" + state] = Services.Ui.Brush(quietHover ? "#0F172A" : "#185791");
            button.Resources["ToggleButtonBorderBrush" + state] = Services.Ui.Brush(quietHover ? border : "#9FC2E3");
        }
    }

    /// <summary>A choosable chip: a check once chosen, a plus otherwise.</summary>
    public static ToggleButton PickChip(string text, bool on, Action toggle)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The glyph is chosen once from on; later clicks flip IsChecked and the checked colours
        // but leave the icon as built.
        content.Children.Add(new LucideIcon { Glyph = on ? "\uE73E" : "\uE710", FontSize = 9 });
        content.Children.Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold });
        ToggleButton button = new()
        {
            Content = content,
            IsChecked = on,
            Padding = new Thickness(8, 3, 8, 4),
            MinHeight = 0,
            MinWidth = 0,
        };
        Resting(button, "#FFFFFF", "#475569", "#E2E8F0");
        Chosen(button, "#0F2C48", "#FFFFFF", hover: "#183D61");
        // toggle receives no state; by the time it runs, the button has already flipped its own
        // IsChecked.
        button.Click += (_, _) => toggle();
        return button;
    }

    /// <summary>A label above a control. Detail labels read smaller and slate; medicine labels read medium weight.</summary>
    public static StackPanel Field(string label, FrameworkElement control,
        string kind = "medicine", string? optional = null)
    {
        // Any kind other than "detail" or "medicine" gets 12pt, SemiBold and the same colour as
        // medicine.
        TextBlock name = new()
        {
            FontSize = kind == "detail" ? 11 : 12,
            FontWeight = kind == "medicine" ? FontWeights.Medium : FontWeights.SemiBold,
            Foreground = Services.Ui.Brush(kind == "detail" ? "#64748B" : "#475569"),
        };
        name.Inlines.Add(new Run { Text = label });
        // The optional note follows the label after a single space inside the same TextBlock.
        if (optional != null)
        {
            // Not bold: it is an aside beside the label.
            Run note = new() { Text = " " + optional };
            note.FontWeight = FontWeights.Normal;
            note.Foreground = Services.Ui.Brush("#94A3B8");
            name.Inlines.Add(note);
        }
        // Label sits above the control with 6 between them.
        return new StackPanel
        {
            Spacing = 6,
            Children = { name, control },
        };
    }

    /// <summary>A small text action with an icon, red or muted.</summary>
    public static HyperlinkButton RemoveLink(string text, bool red)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The red form gets a larger icon. No Click handler is attached; the caller wires the
        // action.
        content.Children.Add(new LucideIcon { Glyph = "\uE711", FontSize = red ? 11 : 9 });
        content.Children.Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold });
        return new HyperlinkButton
        {
            Content = content,
            Foreground = Services.Ui.Brush(red ? "#DC2626" : "#64748B"),
            Padding = new Thickness(8, 3, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
    }

    /// <summary>Body text with a few bold runs.</summary>
    public static TextBlock Rich(double size, string colour, params (string Text, bool Bold)[] runs)
    {
        TextBlock block = new() { FontSize = size, Foreground = Services.Ui.Brush(colour), TextWrapping = TextWrapping.Wrap };
        // Runs are added in order with nothing between them, so callers include their own spaces.
        foreach ((string text, bool bold) in runs)
            block.Inlines.Add(new Run { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
        return block;
    }

    /// <summary>A text field beside a fixed unit suffix.</summary>
    public static (Grid Panel, TextBox Box) Measure(string unit, string placeholder, int maxLength)
    {
        Grid grid = new();
        // The first column takes the remaining width and the second is sized to the unit text.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only the left corners are rounded so the box meets the suffix with a square edge.
        TextBox box = new()
        {
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            FontSize = 14,
            CornerRadius = new CornerRadius(4, 0, 0, 4),
        };
        Border suffix = new()
        {
            Background = Services.Ui.Brush("#F8FAFC"),
            BorderBrush = Services.Ui.Brush("#D2E1E9"),
            BorderThickness = new Thickness(0, Services.Ui.Hair, Services.Ui.Hair, Services.Ui.Hair),
            CornerRadius = new CornerRadius(0, 4, 4, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Child = new TextBlock
            {
                Text = unit,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = Services.Ui.Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(suffix, 1);
        grid.Children.Add(box);
        grid.Children.Add(suffix);
        // Both are returned so the caller can place Panel and read or bind Box.
        return (grid, box);
    }
}
