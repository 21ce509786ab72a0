/*
 * Draws the usual-medicines panel on the visit page: sets of medicines for the typed diagnosis,
 * either saved by the prescriber or learned from past visits, each with an add or undo button and
 * one chip per medicine. ShowUsual builds a key from every input it reads and rebuilds the panel
 * only when that key changes. UsualSetView draws one set, and DescribeUsual turns a medicine into
 * a line of text. Button clicks hand off to SaveUsualAsync, ForgetUsualAsync, AddUsual and
 * UndoUsual. The fields usualFor, usualSets, usualChecks, usualAdded, usualError and usualState
 * are shared with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;
namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage
{
    private void ShowUsual()
    {
        // With no usualFor there is nothing to draw, and the panel is left exactly as it is.
        if (usualFor is null) return;
        // Runs on every pass, before the unchanged-state return below, so the check is scheduled
        // even when nothing is redrawn.
        ScheduleUsualCheck();
        string diagnosis = DiagnosisBox.Text.Trim();
        // A saved set matches the typed diagnosis only through this key, which is compared with
        // each set's Key.
        string wholeKey = UsualMedicines.DiagnosisKey(diagnosis);
        List<UsualMedicine> current = CurrentAsUsual();
        UsualSet? mine = usualSets.FirstOrDefault(set => set.Source == "saved" && set.Key == wholeKey);
        // The save offer needs four things: a non-empty key, sets loaded for exactly this
        // diagnosis text, at least one written medicine, and either no saved set or one holding
        // different medicines. For example, if the saved set holds A and B and the visit also has
        // A and B, SameMedicines is true and no save is offered.
        bool distinctive = wholeKey != "" && usualFor == diagnosis && current.Count > 0
            && (mine is null || !UsualMedicines.SameMedicines(mine.Medicines.Select(m => m.Medicine).ToList(), current));
        // removable holds the rows an undo would still take out; its count goes into the key so
        // the undo label follows it.
        bool removing = UsualCanUndo(out var removable);
        // This key covers every input the panel draws from: the sets, presence and check status of
        // each medicine, undo state, error, count and the written medicines. Anything new the view reads must be added
        // here, or the panel will not redraw when it changes.
        string state = $"{usualFor}#{usualBand}#{distinctive}#{mine is not null}#{(removing ? $"undo:{usualAdded?.Key}:{removable.Count}" : "")}#{usualError}#{current.Count}#"
            + (usualChecks is null ? "checking" : string.Join(",", usualChecks.Select(pair => pair.Key + "=" + pair.Value.Status)))
            + "#" + string.Join("|", usualSets.SelectMany(set => set.Medicines.Select(m => $"{set.Key}:{m.Medicine.Medication}:{UsualPresent(m.Medicine.Medication)}")))
            + "#" + JsonSerializer.Serialize(current);
        // Returning on an unchanged key keeps repeated calls from rebuilding every control.
        if (state == usualState) return;
        usualState = state;

        // With no sets and nothing to save, the host is emptied and collapsed instead of showing
        // an empty card.
        if (usualSets.Count == 0 && !distinctive)
        {
            UsualHost.Content = null;
            UsualHost.Visibility = Visibility.Collapsed;
            return;
        }

        StackPanel stack = new() { Spacing = 10 };
        bool child = usualBand == "child";
        for (int index = 0; index < usualSets.Count; index++)
        {
            UsualSet set = usualSets[index];
            // A hairline divider goes between sets, never above the first.
            if (index > 0)
                stack.Children.Add(new Border { Height = Ui.Hair, Background = Ui.Brush("#E2E8F0") });
            // Only the first one is ever offered the advance keystroke.
            stack.Children.Add(UsualSetView(set, index == 0, removing && usualAdded?.Key == set.Key, removable));
        }

        // The children note appears only when there are sets to which it applies.
        if (child && usualSets.Count > 0)
            stack.Children.Add(new TextBlock
            {
                Text = "For a child the doses are left for you to enter.",
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
            });

        if (distinctive)
        {
            // The divider above the save row is drawn only when sets sit above it.
            if (usualSets.Count > 0)
                stack.Children.Add(new Border { Height = Ui.Hair, Background = Ui.Brush("#E2E8F0") });
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
            // The wording depends on the case: "Update" when a saved set exists; otherwise "Save
            // this" for one medicine, or the count for several.
            HyperlinkButton save = new()
            {
                Content = mine is not null
                    ? "Update my usual for " + diagnosis
                    : current.Count == 1
                        ? "Save this as my usual for " + diagnosis
                        : $"Save these {current.Count} as my usual for {diagnosis}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(0),
            };
            // The lambda captures diagnosis and current from this pass, so the click saves that
            // snapshot.
            save.Click += async (_, _) => await SaveUsualAsync(diagnosis, current);
            row.Children.Add(save);
            row.Children.Add(new TextBlock
            {
                Text = child ? "Saved for children, without the doses."
                    : mine is not null ? "Replaces the set saved before."
                    : "Offered first whenever you write this diagnosis.",
                FontSize = 12,
                Foreground = Ui.Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // A save error shows in red beside the save link, and only in this row.
            if (usualError != "")
                row.Children.Add(new TextBlock
                {
                    Text = usualError,
                    FontSize = 12,
                    Foreground = Ui.Brush("#B91C1C"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            stack.Children.Add(row);
        }

        // The whole stack is wrapped in one rounded, bordered card before the host is made
        // visible.
        UsualHost.Content = new Border
        {
            Background = Ui.Brush("#F8FAFC"),
            BorderBrush = Ui.Brush("#E2E8F0"),
            BorderThickness = new Thickness(Ui.Hair),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack,
        };
        UsualHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds a header grid, with the label in the star column and the button in the auto column,
    /// over a wrapping row of chips. first decides whether the Alt + U hint is shown, undoHere
    /// swaps the add button for undo, and still lists the rows an undo would remove.
    /// </summary>
    private FrameworkElement UsualSetView(UsualSet set, bool first, bool undoHere, List<(MedicineRow Row, MedicineValues Values)> still)
    {
        StackPanel stack = new() { Spacing = 8 };

        Grid head = new() { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel label = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new LucideIcon { Icon = "list-plus", FontSize = 14, Foreground = Ui.Brush("#2563EB"), VerticalAlignment = VerticalAlignment.Center });
        label.Children.Add(new TextBlock
        {
            Text = "Your usual for " + set.Label,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#1E293B"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The subtitle separates saved sets from learned ones and gives the visit count for
        // learned sets. Sets in the child band also get a children suffix.
        label.Children.Add(new TextBlock
        {
            Text = (set.Source == "saved" ? "Saved by you" : $"From your last {set.Visits} visits for it")
                + (set.Band == "child" ? " · children" : ""),
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Only saved sets offer Forget; learned sets have nothing stored to remove.
        if (set.Source == "saved")
        {
            HyperlinkButton forget = new()
            {
                Content = "Forget",
                FontSize = 12,
                Padding = new Thickness(0),
                Foreground = Ui.Brush("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            forget.Click += async (_, _) => await ForgetUsualAsync(set);
            label.Children.Add(forget);
        }
        head.Children.Add(label);

        // Both branches fill label2, and it is placed in the button once, below.
        TextBlock label2 = new()
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        StackPanel buttonInner = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button button = new()
        {
            Content = buttonInner,
            Padding = new Thickness(12, 6, 14, 7),
            CornerRadius = new CornerRadius(16),
        };
        Grid.SetColumn(button, 1);
        if (undoHere)
        {
            buttonInner.Children.Add(new LucideIcon { Icon = "undo-2", FontSize = 13 });
            label2.Inlines.Add(new Run { Text = "Undo" });
            label2.Inlines.Add(new Run { Text = " · remove the " + (still.Count == 1 ? "medicine" : $"{still.Count} medicines") + " just added", FontWeight = FontWeights.Normal });
            button.Background = Ui.Brush("#FFFBEB");
            button.BorderBrush = Ui.Brush("#FCD34D");
            button.Foreground = Ui.Brush("#92400E");
            // The click removes only the rows that were still removable when the panel was drawn.
            button.Click += (_, _) => UndoUsual(still.Select(entry => entry.Row).ToList());
        }
        else
        {
            List<UsualMedicine> addable = UsualAddable(set);
            // A null usualChecks means results are still pending, unless usualCheckKey is
            // "unchecked"; in that case the button does not say it is checking.
            bool checking = usualChecks is null && usualCheckKey != "unchecked";
            buttonInner.Children.Add(new LucideIcon { Icon = addable.Count == 0 && !checking ? "check" : "list-plus", FontSize = 13 });
            // With three medicines and all three addable, this reads "Add all 3". If one is
            // already present and two are addable, it reads "Add the other 2". If fewer are
            // addable than the set holds but none is present, it reads "Add 2 medicines".
            label2.Text = checking ? "Checking…"
                : addable.Count == 0 ? "Nothing more to add"
                : addable.Count == set.Medicines.Count ? addable.Count == 1 ? "Add it" : addable.Count == 2 ? "Add both" : $"Add all {addable.Count}"
                : set.Medicines.Any(entry => UsualPresent(entry.Medicine.Medication)) ? "Add the other " + (addable.Count == 1 ? "one" : addable.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : addable.Count == 1 ? "Add 1 medicine" : $"Add {addable.Count} medicines";
            // Only the first set is offered the advance keystroke.
            if (addable.Count > 0 & first)
            {
                // On the first set, label2 goes in here, ahead of the shortcut hint, so the text
                // reads before "Alt + U".
                buttonInner.Children.Add(label2);
                buttonInner.Children.Add(new Border
                {
                    Background = Ui.Brush("#FFFFFF"),
                    BorderBrush = Ui.Brush("#BFDBFE"),
                    BorderThickness = new Thickness(Ui.Hair),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "Alt + U", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#2563EB") },
                });
            }
            // The button is disabled when nothing can be added, and it takes the muted colours.
            button.IsEnabled = addable.Count > 0;
            button.Background = Ui.Brush(addable.Count > 0 ? "#F3F8FD" : "#FFFFFF");
            button.BorderBrush = Ui.Brush(addable.Count > 0 ? "#C9DDF1" : "#E2E8F0");
            button.Foreground = Ui.Brush(addable.Count > 0 ? "#185791" : "#64748B");
            button.Click += (_, _) => AddUsual(set);
        }
        // This covers the undo branch and any set without the hint, so label2 sits after the icon
        // exactly once.
        if (!buttonInner.Children.Contains(label2))
            buttonInner.Children.Add(label2);

        head.Children.Add(button);
        stack.Children.Add(head);

        WrapPanel list = new() { HorizontalSpacing = 8, VerticalSpacing = 8 };
        foreach (UsualSetMedicine entry in set.Medicines)
        {
            UsualMedicine medicine = entry.Medicine;
            bool present = UsualPresent(medicine.Medication);
            AlternativeResult? advice = UsualCheck(medicine.Medication);
            // Advice counts only for medicines not yet written. A medicine already present shows
            // the green check and no warning.
            bool avoided = !present && advice?.Status == "avoid";
            bool caution = !present && advice?.Status == "caution";
            bool unverified = !present && advice?.Status == "unchecked";

            StackPanel inner = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (present)
                inner.Children.Add(new LucideIcon { Icon = "check", FontSize = 12, Foreground = Ui.Brush("#047857"), VerticalAlignment = VerticalAlignment.Center });
            if (avoided)
                inner.Children.Add(new LucideIcon { Icon = "x", FontSize = 12, Foreground = Ui.Brush("#EF4444"), VerticalAlignment = VerticalAlignment.Center });
            if (caution)
                inner.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush("#F59E0B"), VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(new TextBlock
            {
                Text = DescribeUsual(medicine),
                FontSize = 13,
                Foreground = Ui.Brush(avoided ? "#94A3B8" : present ? "#065F46" : "#334155"),
                TextDecorations = avoided ? TextDecorations.Strikethrough : TextDecorations.None,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // advice is non-null here because avoided or caution could only be true if
            // advice?.Status matched. The first reason shows inline; the tooltip gives all of
            // them.
            if ((avoided || caution) && advice!.Reasons.Count > 0)
                inner.Children.Add(new TextBlock
                {
                    Text = advice.Reasons[0],
                    FontSize = 12,
                    FontWeight = avoided ? FontWeights.Medium : FontWeights.Normal,
                    Foreground = Ui.Brush(avoided ? "#B91C1C" : "#92400E"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            // Chip colours follow a fixed priority: avoided first, then present, then caution,
            // then plain.
            Border chip = new()
            {
                Background = Ui.Brush(avoided ? "#F1F5F9" : present ? "#ECFDF5" : "#FFFFFF"),
                BorderBrush = Ui.Brush(avoided ? "#E2E8F0" : present ? "#A7F3D0" : caution ? "#FDE68A" : "#E2E8F0"),
                BorderThickness = new Thickness(Ui.Hair),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 10, 5),
                Child = inner,
            };
            // The tooltip joins the advice reasons with "; ". For a learned set without a warning
            // it gives the share of visits, for example "Given in 3 of those 5 visits". Saved sets
            // without a warning get no tooltip.
            string? tip = avoided || caution || unverified ? string.Join("; ", advice!.Reasons)
                : set.Source == "learned"
                    ? $"Given in {entry.Given} of those {set.Visits} visits"
                    : null;
            if (tip is not null)
                ToolTipService.SetToolTip(chip, tip);
            list.Children.Add(chip);
        }
        stack.Children.Add(list);
        return stack;
    }

    /// <summary>
    /// The route is left out when it is "BY_MOUTH", "UNSPECIFIED" or empty. Otherwise it is shown
    /// by the label of the matching Clinical.Routes option, or as empty when that label is null.
    /// </summary>
    private static string DescribeUsual(UsualMedicine medicine)
    {
        string route = medicine.Route is "BY_MOUTH" or "UNSPECIFIED" or ""
            ? ""
            : Clinical.Routes.FirstOrDefault(option => option.Value == medicine.Route).Label ?? "";
        // Empty parts are dropped before joining. For example, medication "Amoxicillin", dosage
        // "500 mg", no route, frequency "three times a day" and an empty duration give
        // "Amoxicillin 500 mg · three times a day".
        return string.Join(" · ", new[]
        {
            (medicine.Medication + " " + medicine.Dosage).Trim(),
            route,
            medicine.Frequency,
            medicine.Duration,
        }.Where(part => part != ""));
    }
}
