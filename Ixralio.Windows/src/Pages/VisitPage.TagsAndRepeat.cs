/*
 * Builds the medicines strip of a visit: an allergy button whose flyout edits stored allergies, a
 * badge for unknown-drug allergies, and for female patients a pregnancy status combo handled by a
 * picker object. ShowMedicineTags rebuilds the strip and ends with ShowRepeat, which shows either
 * a button that repeats the last visit's prescriptions not yet present or an undo button while the
 * repeated rows are unchanged. RepeatLast stores each added row with a snapshot of its values in
 * `repeated`, which ShowRepeat and UndoRepeat read. Replace keeps one row's earlier values in
 * `replaced` for ten seconds so UndoReplace_Click can restore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The visit's prescribing page: the patient's allergy and pregnancy tags, and repeating or replacing
/// medicines from the last visit.
/// </summary>
public sealed partial class VisitPage
{
    /// <summary>
    /// Clears the strip first so calling this again never stacks duplicate tags; with no patient it
    /// stops there and leaves the strip empty without drawing the repeat button.
    /// </summary>
    void ShowMedicineTags()
    {
        MedicineTags.Children.Clear();
        if (patient is null)
        {
            return;
        }

        // Kept in a field so ShowAllergyTag can restyle this same button after edits without
        // rebuilding the strip.
        allergyTag = new Button
        {
            Padding = new Thickness(14, 6, 14, 7), CornerRadius = new CornerRadius(16),
        };
        ToolTipService.SetToolTip(allergyTag, "Edit medication allergies");
        allergyTag.Flyout = AllergyEditor();
        ShowAllergyTag();
        MedicineTags.Children.Add(allergyTag);

        // A read-only Border rather than a button, since this flag is not edited from the strip.
        if (patient.AllergicToUnknownDrugs)
        {
            var icon = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            icon.Children.Add(new LucideIcon { Glyph = "\uE7BA", FontSize = 14, Foreground = Ui.Brush("#991B1B") });
            icon.Children.Add(new TextBlock { Text = "Allergic to Unknown drugs", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#991B1B") });
            var tag = new Border
            {
                Background = Ui.Brush("#FEF2F2"),
                BorderBrush = Ui.Brush("#FCA5A5"), BorderThickness = new(Ui.Hair),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 6, 14, 7),
                VerticalAlignment = VerticalAlignment.Center, Child = icon,
            };
            ToolTipService.SetToolTip(tag, "Recorded in the medical history: the patient has reacted to a medicine they cannot name");
            MedicineTags.Children.Add(tag);
        }

        // An exact string comparison: any other value, including a different casing, gets no
        // pregnancy combo.
        if (patient.Gender == "Female")
        {
            var statuses = Ixralio.Windows.Services.VisitText.ReproductiveStatuses;
            var options = statuses.Select(option => option.Label).ToList();
            // FindIndex returns -1 when the stored status matches no option, which leaves nothing
            // selected and shows the placeholder text.
            var combo = new ComboBox
            {
                ItemsSource = options, CornerRadius = new CornerRadius(16), FontSize = 14, FontWeight = FontWeights.Bold,
                PlaceholderText = "Pregnancy status not recorded",
                Padding = new Thickness(14, 5, 0, 7),
                SelectedIndex = Array.FindIndex(statuses, option => option.Value == patient.ReproductiveStatus),
            };
            AutomationProperties.SetName(combo, "Pregnancy / breastfeeding status");

            var saved = new TextBlock { FontSize = 12, Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center };

            // Saved on its own, rather than waiting on a visit to close: it is the patient's record, not
            // part of this consultation's, so other GPs should see it change as soon as it does.
            var picker = new ReproductiveStatusPicker { status = combo, statuses = statuses, saved = saved, page = this };
            // Attached only after SelectedIndex was set in the initializer, so that initial
            // selection does not reach OnStatusChanged.
            combo.SelectionChanged += picker.OnStatusChanged;

            MedicineTags.Children.Add(combo);
            MedicineTags.Children.Add(saved);
        }

        ShowRepeat();
    }

    /// <summary>The one edit box for this patient's stored medication allergies, in flow with the field tags.</summary>
    void ShowAllergyTag()
    {
        // The allergies count picks both the wording and the red or neutral colours below.
        bool any = allergies.Count > 0;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (any)
        {
            content.Children.Add(new LucideIcon { Glyph = "\uE7BA", FontSize = 14 });
        }
        // For allergies Penicillin and Aspirin this reads "Allergic to: Penicillin, Aspirin.
        // Cannot be prescribed."; MaxWidth makes long lists wrap instead of widening the strip.
        content.Children.Add(new TextBlock
        {
            Text = any ? "Allergic to: " + string.Join(", ", allergies.Select(allergy => allergy.Medication)) + ". Cannot be prescribed." : "No medication allergies recorded",
            FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, MaxWidth = 620,
        });
        content.Children.Add(new LucideIcon { Glyph = "\uE70F", FontSize = 11, Opacity = 0.7 });
        // Content is replaced as a whole, so repeated calls do not add to the old content.
        allergyTag.Content = content;
        allergyTag.Background = Ui.Brush(any ? "#FEF2F2" : "#FFFFFF");
        allergyTag.BorderBrush = Ui.Brush(any ? "#FCA5A5" : "#CBD5E1");
        allergyTag.Foreground = Ui.Brush(any ? "#991B1B" : "#475569");
    }

    /// <summary>The flyout behind the allergy box: this patient's stored medication allergies, with editing.</summary>
    Flyout AllergyEditor()
    {
        var list = new StackPanel();
        var box = new AutoSuggestBox { PlaceholderText = "Search for a medicine", FontSize = 14 };
        AutomationProperties.SetName(box, "Medication allergy to add");
        var add = new Button { Content = "Add", Style = Ui.Style("PrimaryButton"), Padding = new Thickness(16, 6, 16, 7), IsEnabled = false, VerticalAlignment = VerticalAlignment.Top };
        var status = new TextBlock { FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap, MinHeight = 16 };
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        // One state object holds every control of the flyout, and its handlers work through these
        // references.
        var editor = new AllergyEditorState { status = status, page = this, list = list, flyout = flyout, box = box, add = add };

        // The task from ShowAllergies is discarded, so Refresh returns before the list has been
        // redrawn.
        void Refresh(string? message = null) { editor.ShowStatus(message); _ = editor.ShowAllergies(); }

        // The editor offers the medicine names; this handler then holds back what cannot be added.
        box.TextChanged += editor.OnBoxTextChanged;
        // Added after the editor's handler, so it runs second for each change. Only typed text is
        // checked: trimmed blank text or exactly "Unknown" (so " Unknown " too, but not "unknown")
        // clears the suggestions and disables Add.
        box.TextChanged += (_, e) =>
        {
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                bool valid = box.Text.Trim() is not ("" or "Unknown");
                if (!valid) box.ItemsSource = null;
                add.IsEnabled = valid;
                status.Text = "";
            }
        };
        box.QuerySubmitted += editor.OnQuerySubmitted;
        add.Click += editor.OnAddClick;

        // The box takes the star column and fills the width left after the auto-sized Add button.
        var entry = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        entry.ColumnDefinitions.Add(new ColumnDefinition());
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entry.Children.Add(box);
        Grid.SetColumn(add, 1);
        entry.Children.Add(add);

        var content = new StackPanel { Width = 352 };
        content.Children.Add(new TextBlock { Text = "Medication allergies", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1E293B") });
        content.Children.Add(list);
        content.Children.Add(entry);
        status.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(status);

        // Filled once when built and again on each Opening, so the list is current every time the
        // flyout appears.
        Refresh();
        flyout.Content = content;
        flyout.Opening += (_, _) =>
        {
            // Setting Text from code is not UserInput, so the validating handler above does not
            // run for this reset.
            box.Text = "";
            Refresh();
        };
        // Focus waits for Opened, when the box is in the visual tree and can take focus.
        flyout.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        return flyout;
    }

    /// <summary>
    /// Only name, dose and route are compared; a row with a different frequency or duration still
    /// counts as the same medicine.
    /// </summary>
    static bool SameAsPrevious(MedicineRow row, Prescription previous) =>
        VisitText.SameMedicine(row.Name.Text, row.Dose.Text, row.RouteValue, previous.Medication, previous.Dosage, previous.Route);

    /// <summary>The button that repeats the last visit's prescriptions, or undoes a repeat still untouched.</summary>
    void ShowRepeat()
    {
        // ShowUsual runs on each call, even when there is no earlier visit to repeat.
        ShowUsual();
        var last = lastVisitWithMedicines;
        if (last is null)
        {
            RepeatHost.Content = null;
            return;
        }

        // Each entry pairs a repeated row with its values when added; rows since deleted are
        // dropped, and a null `repeated` gives an empty list.
        var stillThere = repeated?.Where(entry => medicines.Contains(entry.Item1)).ToList() ?? [];
        // Undo is offered only while every remaining repeated row is unedited. With three
        // repeated, one deleted and two untouched, the key becomes "undo:2"; editing either one
        // switches back to repeat mode.
        bool undo = stillThere.Count > 0 && stillThere.All(entry => entry.Item1.Values == entry.Item2);
        // Previous prescriptions with no named row matching them by SameAsPrevious.
        var missing = last.Prescriptions.Where(previous => !NamedRows().Any(row => SameAsPrevious(row, previous))).ToList();

        // The key encodes mode and count, for example "repeat:2", and an identical key already
        // shown means the button is left alone instead of rebuilt.
        string key = undo ? $"undo:{stillThere.Count}" : $"repeat:{missing.Count}";
        if (RepeatHost.Content is FrameworkElement shown && (string)shown.Tag == key)
        {
            return;
        }

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var text = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var button = new Button { Content = content, Padding = new Thickness(12, 6, 14, 7), CornerRadius = new CornerRadius(16), Tag = key };

        if (undo)
        {
            content.Children.Add(new LucideIcon { Glyph = "\uE7A7", FontSize = 13 });
            text.Inlines.Add(new Run { Text = "Undo" });
            text.Inlines.Add(new Run
            {
                Text = " · remove the " + (stillThere.Count == 1 ? "medicine" : $"{stillThere.Count} medicines") + " just added",
                FontWeight = FontWeights.Normal,
            });
            button.Background = Ui.Brush("#FFFBEB");
            button.BorderBrush = Ui.Brush("#FCD34D");
            button.Foreground = Ui.Brush("#92400E");
            button.Click += (_, _) => UndoRepeat(stillThere.Select(entry => entry.Item1).ToList());
        }
        else
        {
            string date = Display.Date(last.VisitDate);
            bool done = missing.Count == 0;
            content.Children.Add(new LucideIcon { Glyph = done ? "\uE73E" : "\uE81C", FontSize = 13 });
            // None missing gives the disabled "Last prescription added"; all missing gives "Repeat
            // last prescription"; with three previous and one present the text is "Add the other 2
            // from last prescription".
            text.Inlines.Add(new Run
            {
                Text = done ? "Last prescription added"
                    : missing.Count == last.Prescriptions.Count ? "Repeat last prescription"
                    : "Add the other " + (missing.Count == 1 ? "one" : missing.Count.ToString(CultureInfo.InvariantCulture)) + " from last prescription",
                FontWeight = done ? FontWeights.Medium : FontWeights.SemiBold,
            });
            text.Inlines.Add(new Run { Text = " · " + date, FontWeight = FontWeights.Normal });
            button.IsEnabled = !done;
            button.Background = Ui.Brush(done ? "#F8FAFC" : "#F3F8FD");
            button.BorderBrush = Ui.Brush(done ? "#E2E8F0" : "#C9DDF1");
            button.Foreground = Ui.Brush(done ? "#64748B" : "#185791");
            // Each entry is trimmed so an empty dosage leaves no trailing space.
            ToolTipService.SetToolTip(button, "Last visit, " + date + ": " + string.Join(", ", last.Prescriptions.Select(p => (p.Medication + " " + p.Dosage).Trim())));
            button.Click += (_, _) => RepeatLast(last);
        }

        content.Children.Add(text);
        RepeatHost.Content = button;
    }

    /// <summary>Adds the last visit's prescriptions not already on this visit, in place of any blank rows.</summary>
    void RepeatLast(Visit last)
    {
        // Recomputed at click time, since rows may have changed after the button was drawn.
        var missing = last.Prescriptions.Where(previous => !NamedRows().Any(row => SameAsPrevious(row, previous))).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // ToList takes a copy first, so removing rows does not disturb the enumeration; each blank
        // row leaves both the list and the panel.
        foreach (var blank in medicines.Where(row => row.Name.Text.Trim() == "").ToList())
        {
            medicines.Remove(blank);
            MedicineRows.Children.Remove(blank.View);
        }

        // A new list rather than an append, so undo removes only the rows from this click.
        repeated = [];
        foreach (var previous in missing)
        {
            var row = AddMedicine(false);
            // Null duration or instructions are filled as empty text.
            row.Fill(previous.Medication, previous.Dosage, previous.Route, previous.Frequency, previous.Duration ?? "", previous.Instructions ?? "");
            // The snapshot lets ShowRepeat tell later whether the row was edited.
            repeated.Add((row, row.Values));
        }

        NumberMedicines();
        ShowAllMedicineNotes();
        // Runs after `repeated` is set, so the button turns into the undo button.
        ShowRepeat();
        ShowDrugCards();
        ScheduleCheck(false);
    }

    void UndoRepeat(List<MedicineRow> rows)
    {
        foreach (var row in rows)
        {
            medicines.Remove(row);
            MedicineRows.Children.Remove(row.View);
        }
        // Cleared so ShowRepeat goes back to offering the repeat.
        repeated = null;

        // Keeps at least one row, a blank one, on the visit.
        if (medicines.Count == 0)
        {
            AddMedicine(false);
        }

        NumberMedicines();
        ShowAllMedicineNotes();
        ShowRepeat();
        SyncCards();
        ScheduleCheck(false);
    }

    /// <summary>Swaps a row's medicine for another, clearing its dose, with a note that can undo it for ten seconds.</summary>
    void Replace(MedicineRow row, string medication)
    {
        // The `with` copy keeps route and instructions but clears dose, frequency and duration for
        // the new medicine.
        var before = row.Values;
        // Only one replacement is remembered; a second Replace overwrites the undo of the first.
        replaced = (row, before);
        row.Fill(before with { Name = medication, Dose = "", Frequency = "", Duration = "" });
        ShowAllMedicineNotes();
        ShowRepeat();

        ReplacedText.Text = $"Replaced {before.Name.Trim()} with {medication}. Enter its dose.";
        ReplacedNote.Visibility = Visibility.Visible;
        // Stops any earlier timer so it cannot hide this newer note before its own ten seconds.
        replacedTimer?.Stop();
        replacedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        replacedTimer.Tick += (_, _) => HideReplaced();
        replacedTimer.Start();

        ShowDrugCards();
        FocusCard(row);
        ScheduleCheck(false);
    }

    void HideReplaced()
    {
        // Clearing `replaced` here is what ends the undo window once the timer fires.
        replacedTimer?.Stop();
        replaced = null;
        ReplacedNote.Visibility = Visibility.Collapsed;
    }

    void UndoReplace_Click(object sender, RoutedEventArgs e)
    {
        // Restores only if the row is still on the visit; the note is hidden either way.
        if (replaced is { } entry && medicines.Contains(entry.Item1))
        {
            entry.Item1.Fill(entry.Item2);
            ShowAllMedicineNotes();
            ShowRepeat();
            ShowDrugCards();
            ScheduleCheck(false);
        }
        HideReplaced();
    }

    /// <summary>
    /// Passes PatientAlerts.LevelRank through unchanged.
    /// </summary>
    static Dictionary<string, int> LevelRank => PatientAlerts.LevelRank;
}
