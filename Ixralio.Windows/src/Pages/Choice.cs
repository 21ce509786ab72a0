/*
 * Builds a labelled row of toggle buttons that acts as a single-choice group, with label, spacing,
 * sizing and colours set by the look string. Each option becomes one grid column, and its Value is
 * kept in the button's Tag. A click clears every other button, updates Value from the clicked
 * button's checked state, then calls the changed callback. Set drives the same buttons from code
 * without calling back, so a page can restore a saved answer.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>
/// A single-choice option group in one of three looks: segment, solid or pair. Solid options size to
/// their text; the others share the width equally.
/// </summary>
internal sealed class Choice
{
    /// <summary>
    /// Back, Fore and Border are the checked colours handed to VisitUi.Chosen; when Border is null,
    /// Chosen uses Back for the border too.
    /// </summary>
    public sealed record Option(string Text, string Value, string Back, string Fore, string? Border = null);

    /// <summary>
    /// Kept in option order; both the click handler and Set walk this list to keep at most one
    /// button checked.
    /// </summary>
    private readonly List<ToggleButton> buttons = new();

    public StackPanel View { get; } = new();

    /// <summary>The selected value, or empty.</summary>
    public string Value { get; private set; } = "";

    /// <summary>
    /// look is compared against "pair", "segment" and "solid"; changed runs after every click, once
    /// Value is already updated.
    /// </summary>
    public Choice(string? label, Option[] options, Action changed, string look)
    {
        if (label != null)
            View.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = look == "pair" ? 11 : 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Services.Ui.Brush(look == "pair" ? "#64748B" : "#475569"),
                Margin = new Thickness(0, 0, 0, look == "pair" ? 6 : 8),
            });
        Grid grid = new() { ColumnSpacing = look == "segment" ? 4 : 8 };
        for (int i = 0; i < options.Length; i++)
        {
            Option option = options[i];
            // Solid columns are Auto, so each option is as wide as its text; the other looks use
            // one star each, so three options each get a third of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = look == "solid" ? GridLength.Auto : new GridLength(1, GridUnitType.Star),
            });
            ToggleButton button = new()
            {
                Content = new TextBlock
                {
                    Text = option.Text,
                    FontSize = look == "pair" ? 12 : 14,
                    FontWeight = look == "solid" ? FontWeights.Medium : FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                Tag = option.Value,
                Padding = look == "solid" ? new Thickness(16, 7, 16, 8) : look == "pair" ? new Thickness(12, 7, 12, 8) : new Thickness(12, 5, 12, 6),
                MinWidth = 0,
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Segments keep a quiet hover; the other looks lift.
            if (look == "segment")
            {
                VisitUi.Resting(button, "#00FFFFFF", "#475569", "#00FFFFFF", quietHover: true);
            }
            else
            {
                VisitUi.Resting(button, "#FFFFFF", look == "pair" ? "#475569" : "#334155", "#CBD5E1");
            }
            VisitUi.Chosen(button, option.Back, option.Fore, option.Border);
            // The ToggleButton flips its own IsChecked before Click fires, so clicking the chosen
            // option again unchecks it and the group can end up with nothing chosen.
            button.Click += (_, _) =>
            {
                // One option at a time: the others are cleared.
                foreach (ToggleButton other in buttons.Where(other => other != button))
                    other.IsChecked = false;
                // Example: options "a" and "b", with "a" chosen; clicking "b" clears "a" and Value
                // becomes "b", while clicking "a" again leaves Value as "".
                Value = button.IsChecked == true ? (string)button.Tag : "";
                changed();
            };
            // Column i matches the ColumnDefinition added in this same pass.
            Grid.SetColumn(button, i);
            buttons.Add(button);
            grid.Children.Add(button);
        }
        View.Children.Add(grid);
    }

    /// <summary>Selects a value without firing the changed callback.</summary>
    public void Set(string? value)
    {
        // A null value or one matching no Tag gives ""; if two options share a Value, the loop
        // below checks both.
        Value = buttons.Any(button => (string)button.Tag == value) ? value! : "";
        // Setting IsChecked from code raises no Click, so changed is not called here.
        foreach (ToggleButton button in buttons)
            button.IsChecked = Value != "" && (string)button.Tag == Value;
    }
}
