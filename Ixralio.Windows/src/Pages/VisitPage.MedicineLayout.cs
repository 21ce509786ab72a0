using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage : Page
{
    private static StackPanel SectionBlock(DrugGuide.Section section, string titleColour,
        string textColour, string? glyph, double size)
    {
        StackPanel heading = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (glyph is not null)
        {
            heading.Children.Add(new LucideIcon { Glyph = glyph, FontSize = 12,
                Foreground = Ui.Brush(titleColour), VerticalAlignment = VerticalAlignment.Center });
        }
        heading.Children.Add(new TextBlock { Text = section.Title, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush(titleColour), VerticalAlignment = VerticalAlignment.Center });
        if (section.Unchecked)
        {
            Border draft = new()
            {
                Background = Ui.Brush("#E2E8F0"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 0, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "DRAFT", FontSize = 10, FontWeight = FontWeights.SemiBold,
                    CharacterSpacing = 40, Foreground = Ui.Brush("#475569") },
            };
            ToolTipService.SetToolTip(draft, "Drafted text, not yet checked by a clinician");
            heading.Children.Add(draft);
        }

        StackPanel block = new() { Spacing = 2 };
        block.Children.Add(heading);
        List<string> points = DrugGuide.Points(section.Text);
        // Text with fewer than two points is shown as one paragraph, not as a list with one
        // bullet.
        if (points.Count < 2)
        {
            block.Children.Add(new TextBlock { Text = section.Text, FontSize = size, LineHeight = 24,
                Foreground = Ui.Brush(textColour), TextWrapping = TextWrapping.Wrap });
            return block;
        }
        foreach (string point in points)
        {
            Grid line = new() { ColumnSpacing = 6 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.Children.Add(new TextBlock { Text = "•", FontSize = size, LineHeight = 24, Foreground = Ui.Brush("#94A3B8") });
            TextBlock text = new() { Text = point, FontSize = size, LineHeight = 24,
                Foreground = Ui.Brush(textColour), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            block.Children.Add(line);
        }
        return block;
    }

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        reading = !reading;
        if (reading)
        {
            // Stay on the medicine the doctor was reading, not back at the top of the list.
            List<MedicineRow> named = NamedRows();
            // The focused row may be gone or unnamed; then the first named card is used. With no
            // named card, nothing is focused.
            MedicineRow? target = named.FirstOrDefault(row => row.Id == focusedRow) ?? named.FirstOrDefault();
            ShowMedicineLayout();
            if (target is not null)
            {
                FocusCard(target);
            }
            return;
        }
        ShowMedicineLayout();
    }

    private void BackToEditing_Click(object sender, RoutedEventArgs e)
    {
        reading = false;
        ShowMedicineLayout();
    }

    private void ShowIndex()
    {
        MedicineIndexItems.Children.Clear();
        for (int index = 0; index < medicines.Count; index++)
        {
            MedicineRow row = medicines[index];
            string name = row.Name.Text.Trim();
            bool current = focusedRow == row.Id;
            // Blank parts are skipped, so a missing frequency leaves no empty "·" between parts.
            string dose = string.Join(" · ", new[] { row.Dose.Text, row.Frequency.Text, row.Duration.Text }
                .Select(piece => piece.Trim()).Where(piece => piece != ""));

            StackPanel detail = new();
            // An unnamed row shows its 1-based position, so index 0 reads "Medicine 1".
            detail.Children.Add(new TextBlock { Text = name == "" ? $"Medicine {index + 1}" : name,
                FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            detail.Children.Add(new TextBlock
            {
                Text = row.HasCard == false ? (name == "" ? "Not chosen yet" : "No guide entry")
                    : (dose == "" ? "Dose not set yet" : dose),
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            Grid content = new() { ColumnSpacing = 10 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.Children.Add(new LucideIcon { Glyph = "\uE946", FontSize = 14,
                Foreground = Ui.Brush(row.HasCard == true ? "#1F6DB5" : "#CBD5E1"),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(detail, 1);
            content.Children.Add(detail);

            Button all = new()
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsEnabled = row.HasCard == true,
                Background = Ui.Brush(current ? "#F3F8FD" : "#00FFFFFF"),
                BorderBrush = Ui.Brush(current ? "#C9DDF1" : "#00FFFFFF"),
                Foreground = Ui.Brush(current ? "#164A7A" : "#334155"),
                Padding = new Thickness(12, 9, 12, 10),
            };
            // A disabled entry keeps a transparent fill and border instead of the button's own.
            all.Resources["ButtonBackgroundDisabled"] = Ui.Brush("#00FFFFFF");
            all.Resources["ButtonBorderBrushDisabled"] = Ui.Brush("#00FFFFFF");
            all.Click += (_, _) => FocusCard(row);
            MedicineIndexItems.Children.Add(all);
        }
    }

    private void ShowMedicineLayout()
    {
        // Before the first layout ActualWidth is 0, which is treated as wide enough for two
        // columns.
        bool twoColumns = Scroller.ActualWidth >= TwoColumnWidth || Scroller.ActualWidth == 0;
        // Reading only makes sense beside the index; on one column it steps down to the collapsed view.
        if (!twoColumns)
        {
            // Reading is cleared here rather than hidden, so widening the window again returns to
            // editing.
            reading = false;
        }

        // Reading (two columns only) gives the index a narrow left column; the info column takes the rest.
        MedicineLeft.Width = twoColumns && reading ? new GridLength(240) : new GridLength(1, GridUnitType.Star);
        // Widths: reading gives 240 and the rest; editing gives the rest and 352; one column gives
        // the right column 0.
        MedicineRight.Width = !twoColumns ? new GridLength(0)
            : reading ? new GridLength(1, GridUnitType.Star)
            : new GridLength(352);
        Grid.SetColumn(InfoAside, twoColumns ? 1 : 0);
        // One column: the info column sits below the medicines.
        Grid.SetRow(InfoAside, twoColumns ? 0 : 1);

        MedicineIndex.Visibility = reading ? Visibility.Visible : Visibility.Collapsed;
        MedicineEditor.Visibility = reading ? Visibility.Collapsed : Visibility.Visible;
        ExpandIcon.Glyph = reading ? "\uE73F" : "\uE740";
        ExpandText.Text = reading ? "Collapse" : "Expand";
        AsideTitle.FontSize = reading ? 18 : 16;
        AsideContent.Padding = new Thickness(reading ? 24 : 20);
        // Beside the editor: no taller than the view, scrolling on its own.
        AsideScroller.MaxHeight = twoColumns && !reading
            ? Math.Max(240, Scroller.ViewportHeight - 48)
            : double.PositiveInfinity;
        AsideScroller.VerticalScrollMode = twoColumns && !reading
            ? ScrollMode.Auto : ScrollMode.Disabled;
        foreach (MedicineRow row in medicines)
        {
            DrawCard(row);
        }
        if (reading)
        {
            ShowIndex();
        }
        ShowSafety();
    }

    private void Scroller_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        Stick();
    }

    // Keeps the info column (or, when reading, the index column) in view: once the medicine
    // grid has scrolled past the top, it is shifted down with the scroll, never past the grid's end.
    private void Stick()
    {
        // Shifts are cleared first, so every early return leaves both columns unshifted.
        AsideShift.Y = 0;
        ColumnShift.Y = 0;
        if (!ready || step != 3 || Scroller.ActualWidth < TwoColumnWidth || MedicineGrid.ActualHeight == 0)
        {
            return;
        }

        double top = MedicineGrid.TransformToVisual(ScrollContent)
            .TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y;
        // For example, with an offset of 500 and the grid at 300, the shift is 216. The 16 keeps a
        // gap at the top of the view.
        double shift = Scroller.VerticalOffset - top + 16;
        if (shift <= 0)
        {
            return;
        }
        if (reading)
        {
            // For example, a grid 1200 high and a column 800 high allow at most 400, so the
            // column's bottom never passes the grid's. A column taller than the grid is not
            // shifted.
            ColumnShift.Y = Math.Min(shift, Math.Max(0, MedicineGrid.ActualHeight - MedicineColumn.ActualHeight));
            return;
        }
        AsideShift.Y = Math.Min(shift, Math.Max(0, MedicineGrid.ActualHeight - InfoAside.ActualHeight));
    }

    // Looks up the usual sets for the diagnosis typed, leaving out the visit being edited.
    private async void LoadUsual()
    {
        // LoadUsual runs on every diagnosis lookup, so Ctrl+U is hooked only on the first call;
        // hooking it again would add it twice.
        if (!usualKeyHooked)
        {
            usualKeyHooked = true;
            KeyboardAccelerator ctrlU = new()
            {
                Key = VirtualKey.U,
                Modifiers = VirtualKeyModifiers.Control,
            };
            ctrlU.Invoked += (_, args) =>
            {
                // Outside step 3 the shortcut is left unhandled, so the key press goes on to other
                // handlers.
                if (step != 3)
                {
                    return;
                }
                args.Handled = true;
                AddFirstUsual();
            };
            MedicinesPanel.KeyboardAccelerators.Add(ctrlU);
            MedicinesPanel.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        }

        string diagnosis = DiagnosisBox.Text.Trim();
        // The same trimmed diagnosis keeps the sets already loaded and only redraws them. This
        // also holds after a failed lookup, because usualFor is set before the query.
        if (diagnosis == usualFor)
        {
            ShowUsual();
            return;
        }
        usualFor = diagnosis;

        // A new visit has nothing to exclude, and exclude is null.
        string? exclude = editing?.LocalId;
        try
        {
            (List<UsualSet> sets, string? band) = await App.Data(store =>
                (store.FindUsualSets(patientLocalId, diagnosis, exclude), store.UsualBandFor(patientLocalId)));
            // A newer call may have started while this one awaited; if the diagnosis has changed
            // since, these results are dropped so they cannot overwrite the newer lookup.
            if (diagnosis != usualFor)
            {
                return;
            }
            usualSets = sets;
            usualBand = band;
        }
        catch (Exception exception)
        {
            App.Log(exception);
            // On failure only the sets are cleared; usualBand keeps its previous value.
            usualSets = [];
        }
        // New sets make earlier checks stale, and UsualAddable offers nothing until checks are in
        // again or marked unchecked.
        usualChecks = null;
        usualCheckKey = "";
        ShowUsual();
    }

    // Trimmed and without case: the same spelling must not show once as a pool medicine
    // on a set and again as a card this visit already carries.
    private static string UsualName(string name)
    {
        return VisitText.Key(name);
    }

    // Whether a card this visit carries already names the medicine.
    private bool UsualPresent(string name)
    {
        return NamedRows().Any(row => UsualName(row.Name.Text) == UsualName(name));
    }

    private AlternativeResult? UsualCheck(string name)
    {
        return usualChecks is not null && usualChecks.TryGetValue(UsualName(name), out var result) ? result : null;
    }

    // The medicines a set can still add: none while its checks are pending; once they are in,
    // or marked unchecked, those not on a card already, less any the checks mark as avoided.
    private List<UsualMedicine> UsualAddable(UsualSet set)
    {
        // A medicine with no check result is still addable; only one whose check says "avoid" is
        // left out.
        return usualChecks is not null || usualCheckKey == "unchecked"
            ? set.Medicines.Select(entry => entry.Medicine)
                .Where(medicine => !UsualPresent(medicine.Medication)
                    && UsualCheck(medicine.Medication)?.Status != "avoid")
                .ToList()
            : [];
    }

    // An undo is only offered while the doctor has not touched any of its cards since.
    private bool UsualCanUndo(out List<(MedicineRow Row, MedicineValues Values)> still)
    {
        still = usualAdded?.Entries.Where(entry => medicines.Contains(entry.Row)).ToList() ?? [];
        // Cards removed since the add no longer count. Undo needs at least one remaining card, and
        // every remaining card must still hold the values it was added with.
        return still.Count > 0 && still.All(entry => entry.Row.Values == entry.Values);
    }

    // The named cards as usual medicines, as a set would be saved.
    private List<UsualMedicine> CurrentAsUsual()
    {
        return NamedRows().Select(row => new UsualMedicine(row.Name.Text.Trim(), row.Dose.Text.Trim(),
            row.RouteValue, row.Frequency.Text.Trim(), row.Duration.Text.Trim(), row.Advice.Text.Trim())).ToList();
    }
}
