using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>How often to take a medicine. Picking the last item reveals a free-text box for anything the
/// usual options cannot say.</summary>
internal sealed class FrequencyBox
{
    const string Custom = "Custom…";
    readonly List<string> options;
    readonly TextBox custom;
    bool setting;

    public StackPanel View { get; }
    public ComboBox List { get; }

    /// <summary>
    /// Nothing selected gives an empty string. With Custom selected, the typed text is returned
    /// untrimmed.
    /// </summary>
    public string Text => List.SelectedItem as string == Custom ? custom.Text : List.SelectedItem as string ?? "";

    public FrequencyBox(Action changed)
    {
        var frequencies = Clinical.Frequencies;
        options = [.. frequencies, Custom];
        custom = new TextBox { PlaceholderText = "Type how often", MaxLength = 80, FontSize = 14, Visibility = Visibility.Collapsed };
        View = new StackPanel { Spacing = 8 };
        List = new ComboBox
        {
            PlaceholderText = "Choose frequency", ItemsSource = options, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(List, "Frequency");
        AutomationProperties.SetName(custom, "Custom frequency");
        View.Children.Add(List);
        View.Children.Add(custom);
        List.SelectionChanged += (_, _) => {
            var other = List.SelectedItem as string == Custom;
            custom.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
            // Visibility follows every selection. While Set runs, no edit is reported and focus is
            // not moved.
            if (setting) return;
            // Choosing the custom item moves focus to the text box so typing can start at once
            if (other) custom.DispatcherQueue.TryEnqueue(() => custom.Focus(FocusState.Programmatic));
            changed();
        };
        custom.TextChanged += (_, _) => { if (!setting) changed(); };
    }

    /// <summary>Text that is not one of the standard ones is shown as typed by hand.</summary>
    public void Set(string value)
    {
        setting = true;
        // The match ignores case and surrounding spaces and selects the list's own spelling.
        var standard = Clinical.Frequencies.FirstOrDefault(frequency => frequency.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
        if (standard is not null) { custom.Text = ""; List.SelectedItem = standard; }
        else if (value.Trim() != "") { custom.Text = value; List.SelectedItem = Custom; }
        else { custom.Text = ""; List.SelectedIndex = -1; }
        // Re-selecting the current item raises no SelectionChanged, so visibility is set here as
        // well.
        custom.Visibility = List.SelectedItem as string == Custom ? Visibility.Visible : Visibility.Collapsed;
        setting = false;
    }
}
