/*
 * Draws a TextBlock with a fixed style inside a bordered key shape that has a thicker bottom edge;
 * the Text property reads and writes that TextBlock directly.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Services;

/// <summary>A small keyboard key showing a shortcut, such as "⌘K".</summary>
public sealed partial class Keycap : UserControl
{
    private readonly TextBlock text = new() { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("#64748B") };

    public Keycap()
    {
        // Not a tab stop, so keyboard focus passes over it.
        IsTabStop = false;
        Content = new Border
        {
            Child = text, Padding = new Thickness(6, 1, 6, 2), CornerRadius = new CornerRadius(5),
            Background = Ui.Brush("#F1F5F9"), BorderBrush = Ui.Brush("#CBD5E1"), BorderThickness = new Thickness(1, 1, 1, 2),
        };
    }

    public string Text { get => text.Text; set => text.Text = value; }
}
