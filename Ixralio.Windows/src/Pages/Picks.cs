/*
 * Builds a labelled, wrapping set of toggle chips where several can be on at once. Each chip's Tag
 * is its option text, and Selected reads the checked Tags fresh on each call. An optional alone
 * option is exclusive: checking it clears every other chip, and checking any other chip clears it.
 * Set replaces the checked state from a list without calling changed.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>A wrapping set of multi-select chips.</summary>
internal sealed class Picks
{
    private readonly List<ToggleButton> buttons = new();

    public StackPanel View { get; } = new() { Spacing = 8 };

    /// <summary>
    /// A new list on each read, in option order; empty when nothing is checked.
    /// </summary>
    public List<string> Selected => buttons.Where(button => button.IsChecked == true).Select(button => (string)button.Tag).ToList();

    /// <summary>
    /// alone only has an effect when it equals one of the options; when it is null the chips are
    /// independent.
    /// </summary>
    public Picks(string label, string[] options, Action changed, string? alone = null)
    {
        View.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Services.Ui.Brush("#475569"),
        });
        WrapPanel wrap = new() { HorizontalSpacing = 8, VerticalSpacing = 8 };
        foreach (string option in options)
        {
            ToggleButton button = new()
            {
                Content = new TextBlock { Text = option, FontSize = 14, FontWeight = FontWeights.Medium },
                Tag = option,
                Padding = new Thickness(14, 7, 14, 8),
                MinWidth = 0,
                MinHeight = 0,
            };
            VisitUi.Resting(button, "#FFFFFF", "#334155", "#CBD5E1");
            VisitUi.Chosen(button, "#1F6DB5", "#FFFFFF", hover: "#185791");
            button.Click += (_, _) =>
            {
                // Only a chip being switched on clears others; unchecking a chip leaves the rest
                // alone.
                if (button.IsChecked == true && alone != null)
                {
                    // Example: options "A", "B", "None" with alone "None": checking "None" clears
                    // "A" and "B", while checking "A" clears only "None".
                    foreach (ToggleButton other in buttons.Where(other => other != button && (option == alone || (string)other.Tag == alone)))
                        other.IsChecked = false;
                }
                changed();
            };
            buttons.Add(button);
            wrap.Children.Add(button);
        }
        View.Children.Add(wrap);
    }

    public void Set(IEnumerable<string> selected)
    {
        // Duplicates collapse and unknown values are ignored; the alone rule is not applied here,
        // so Set can check alone together with other chips.
        HashSet<string> set = selected.ToHashSet();
        foreach (ToggleButton button in buttons)
            button.IsChecked = set.Contains((string)button.Tag);
    }
}
