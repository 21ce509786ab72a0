/*
 * Builds an amount text box joined to a unit drop-down, with a row of up to five quick-pick
 * buttons underneath, and reports every edit through the changed callback. The caller supplies the
 * units and two functions: format composes stored text from an amount and a unit id, and split
 * parses stored text back into those pieces or returns null. Text, SetText and the pick buttons
 * all go through these two functions, so values only round-trip when split undoes format.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>An amount with unit on its right and a row of recently used sizes.</summary>
internal sealed class UnitBox
{
    readonly (string Id, string Symbol)[] units;
    readonly Func<string, string, string> format;
    readonly Func<string, (string Amount, string Id)?> split;
    readonly WrapPanel picks = new() { HorizontalSpacing = 6, VerticalSpacing = 6, Visibility = Visibility.Collapsed };

    public TextBox Amount { get; }
    public ComboBox Unit { get; }
    public StackPanel View { get; } = new() { Spacing = 6 };
    /// <summary>
    /// A SelectedIndex of -1 (nothing chosen) falls back to the first unit, so units must not be
    /// empty or this indexing throws.
    /// </summary>
    public string UnitId => units[Math.Max(0, Unit.SelectedIndex)].Id;

    /// <summary>The stored text (format), derived from the amount and unit chosen right now.</summary>
    public string Text => format(Amount.Text, UnitId);

    public UnitBox(string placeholder, (string Id, string Symbol)[] units, Func<string, string, string> format,
        Func<string, (string Amount, string Id)?> split, Action changed, string label)
    {
        this.units = units;
        this.format = format;
        this.split = split;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The left-only and right-only corner radii, plus the unit box's negative margin, make the
        // two controls read as one joined field.
        Amount = new TextBox
        {
            PlaceholderText = placeholder,
            MaxLength = 40,
            FontSize = 14,
            CornerRadius = new CornerRadius(4, 0, 0, 4), Padding = new Thickness(8, 8, 6, 9)
        };
        Unit = new ComboBox
        {
            ItemsSource = units.Select(unit => unit.Symbol).ToList(),
            SelectedIndex = 0,
            FontSize = 14,
            MinWidth = 0,
            CornerRadius = new CornerRadius(0, 4, 4, 0),
            Background = Ui.Brush("#F8FAFC"),
            Margin = new Thickness(-Ui.Hair, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(8, 5, 0, 7)
        };
        AutomationProperties.SetName(Amount, label);
        AutomationProperties.SetName(Unit, label + " unit");
        Grid.SetColumn(Unit, 1);
        row.Children.Add(Amount);
        row.Children.Add(Unit);

        View.Children.Add(row);
        View.Children.Add(picks);
        // There is no guard here, so programmatic changes from Set and SetText can raise changed
        // too, possibly once for the text and again for the unit.
        Amount.TextChanged += (_, _) => changed();
        Unit.SelectionChanged += (_, _) => changed();
    }

    /// <summary>Show an already formatted (amount, unit) without composing it again (loading, reconciling).</summary>
    public void Set(string amount, string? unitId)
    {
        Amount.Text = amount;
        if (unitId is not null)
            Unit.SelectedIndex = Math.Max(0, Array.FindIndex(units, unit => unit.Id == unitId));
    }

    /// <summary>Show a stored text: split into the pieces this control is made of, or as it is.</summary>
    public void SetText(string stored)
    {
        // When split cannot parse the text, the whole trimmed string goes into Amount and the
        // current unit stays selected.
        if (split(stored) is var (amount, unitId)) Set(amount, unitId);
        else Set(stored.Trim(), null);
    }

    public void SetPicks(IEnumerable<string> values)
    {
        // Each value is normalised through split then format, unparseable ones are dropped, and
        // duplicates are removed before keeping the first five.
        var distinct = values.Select(value => split(value) is var (amount, unitId) ? format(amount, unitId) : null).OfType<string>()
            .Distinct().Take(5).ToList();
        var shown = picks.Children.OfType<Button>().Select(button => (string)button.Tag!).ToList();
        // When the same values are already shown in the same order, the existing buttons are left
        // in place.
        if (distinct.SequenceEqual(shown)) return;
        picks.Children.Clear();
        foreach (var value in distinct)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = value, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Medium },
                Tag = value, MinWidth = 0, MinHeight = 0, Padding = new Thickness(8, 1, 8, 2),
                CornerRadius = new CornerRadius(10), Foreground = Ui.Brush("#475569"), BorderBrush = Ui.Brush("#E2E8F0")
            };
            // A click goes through SetText, so it fills the amount and unit and raises changed
            // like a typed edit.
            button.Click += (_, _) => SetText(value);
            picks.Children.Add(button);
        }
        picks.Visibility = distinct.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
