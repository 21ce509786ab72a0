/*
 * Builds the pieces of the patient history view as WinUI elements: plain entry lists, label/value
 * rows, a blood-group pill, a vaccination grid with next-dose badges, and the allergy section with
 * its add box. Each of the three list builders returns the "Not recorded" placeholder for an empty
 * list instead of an empty container. All builders are static except AllergyBody, which needs the
 * page instance because its add box and button call AddAllergyAsync. Vaccination dates are kept as
 * yyyy-MM-dd strings, so they are compared ordinally and parsed only for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using FontStyle = Windows.UI.Text.FontStyle;

namespace Ixralio.Windows.Pages;

/// <summary>The single-patient record with its full history.</summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>Rows for a recorded list. An empty list still shows, as
    /// "Not recorded", because "nothing recorded" is itself information.</summary>
    private static UIElement EntryRows(List<Ixralio.Windows.Services.History.Entry> entries)
    {
        if (entries.Count == 0) return NotRecorded();
        // Each entry becomes a small stack: the primary text in bold, with the secondary line
        // below it only when there is one.
        return Rows(entries.Select<Ixralio.Windows.Services.History.Entry, UIElement>(entry =>
        {
            var stack = new StackPanel { Spacing = 2 };
            // Only the first character is upper-cased and the rest is kept as given, so
            // "penicillin" shows as "Penicillin" and "mRNA" as "MRNA".
            stack.Children.Add(new TextBlock
            {
                Text = char.ToUpperInvariant(entry.Primary[0]) + entry.Primary[1..],
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#10233C"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            if (entry.Secondary != "") stack.Children.Add(new TextBlock
            {
                Text = entry.Secondary,
                FontSize = 12,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
            });
            return stack;
        }));
    }

    private static UIElement LabelledRows(List<(string Label, string Value)> rows)
    {
        if (rows.Count == 0) return NotRecorded();
        return Rows(rows.Select<(string Label, string Value), UIElement>(row =>
        {
            // The label column is fixed at 104 so labels line up down the list, and the value
            // takes the remaining width and wraps.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(104) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock
            {
                Text = row.Label,
                FontSize = 14,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
            });
            var value = new TextBlock
            {
                Text = row.Value,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#10233C"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            return grid;
        }));
    }

    /// <summary>
    /// Returns a new TextBlock on each call, so a caller can restyle its copy, as AllergyBody does,
    /// without affecting other uses.
    /// </summary>
    private static TextBlock NotRecorded() => new()
    {
        Text = "Not recorded",
        FontSize = 14,
        FontStyle = FontStyle.Italic,
        FontWeight = FontWeights.Medium,
        Foreground = Ixralio.Windows.Services.Ui.Brush("#9AABBF"),
        Margin = HistoryRowPadding,
    };

    private static Border BloodGroupPill(string group)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        row.Children.Add(new LucideIcon
        {
            Icon = "droplet",
            FontSize = 13,
            Foreground = Ixralio.Windows.Services.Ui.Brush("#DC2626"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = "Blood group",
            FontSize = 13.5,
            Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // An empty group string shows the italic placeholder styling inside the pill instead of a
        // value.
        row.Children.Add(group == ""
            ? new TextBlock
            {
                Text = "Not recorded",
                FontSize = 13.5,
                FontStyle = FontStyle.Italic,
                FontWeight = FontWeights.Medium,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#9AABBF"),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 3, 0),
            }
            : new TextBlock
            {
                Text = group,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#10233C"),
                VerticalAlignment = VerticalAlignment.Center,
                IsTextSelectionEnabled = true,
            });
        return new Border
        {
            Background = Ixralio.Windows.Services.Ui.Brush("#FFFFFF"),
            BorderBrush = Ixralio.Windows.Services.Ui.Brush("#E2E8F0"),
            BorderThickness = new Thickness(Ixralio.Windows.Services.Ui.Hair),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 4, 14, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            // Hangs from the row it belongs to, so the identity facts still
            // read as one group.
            Margin = new Thickness(0, -8, 0, -2),
            Child = row,
        };
    }

    private static UIElement VaccinationRows(List<Ixralio.Windows.Services.History.Vaccination> entries, DateOnly today, int columns)
    {
        if (entries.Count == 0) return NotRecorded();
        // Clamped to at least one so that zero or a negative count cannot cause division by zero
        // in the row and column arithmetic below.
        columns = Math.Max(1, columns);

        string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Turns a stored ISO date into the en-GB display form, so "2024-03-05" becomes "5 Mar
        // 2024"; the input must be exactly yyyy-MM-dd or ParseExact throws.
        string Long(string date) => DateOnly
            .ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));

        // The cutoff passed here is two weeks after today, and a shot counts as due only if it is
        // in the returned set.
        var due = Ixralio.Windows.Services.History.VaccinationsDue(entries, Iso(today.AddDays(14)))
            .ToHashSet();
        // Finds the most recent given date for each vaccine, matching names case-insensitively.
        // Because the dates are ISO strings, ordinal order is date order, so "2024-11-15" sorts
        // after "2024-03-01".
        var latest = entries
            .GroupBy(entry => entry.Vaccine, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(entry => entry.Date).OrderByDescending(date => date, StringComparer.Ordinal).First(),
                StringComparer.OrdinalIgnoreCase);

        var grid = new Grid { ColumnSpacing = 24 };
        for (int i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int index = 0; index < entries.Count; index++)
        {
            var shot = entries[index];
            // A new auto-height row starts at every multiple of the column count. With 5 entries
            // in 2 columns, indexes 0, 2 and 4 each add a row, giving 3 rows.
            if (index % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var stack = new StackPanel { Spacing = 2 };
            var name = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#10233C"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            name.Inlines.Add(new Run { Text = shot.Vaccine });
            // The dose is appended as a smaller run on the same line as the vaccine name, so the
            // two wrap together.
            if (shot.Dose != "") name.Inlines.Add(new Run
            {
                Text = "   " + shot.Dose,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
            });
            stack.Children.Add(name);
            // Formats the given date only when one is present; otherwise a fixed text is shown in
            // its place.
            var given = shot.Date != "" ? $"Given {Long(shot.Date)}" : "Date not recorded";
            stack.Children.Add(new TextBlock
            {
                Text = shot.Note != "" ? $"{given} · {shot.Note}" : given,
                FontSize = 12,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            // A shot is superseded when a later dose of the same vaccine exists. For Tetanus given
            // on 2019-05-01 and 2024-05-01, the 2019 row compares "2024-05-01" > "2019-05-01" and
            // loses its badge, so only the newest dose shows a next-due date. Every vaccine is a
            // key in the lookup, so the empty default is never used.
            bool superseded = string.CompareOrdinal(latest.GetValueOrDefault(shot.Vaccine, ""), shot.Date) > 0;
            if (shot.NextDue != "" && !superseded)
            {
                bool isDue = due.Contains(shot);
                // Overdue is checked only for shots already due, and means the next-due date is
                // before today rather than within the two-week window.
                bool isOverdue = isDue && string.CompareOrdinal(shot.NextDue, Iso(today)) < 0;
                // There are three badge states: not yet due uses the neutral pair, due within two
                // weeks uses a warning pair, and overdue uses an alert pair and the "was due"
                // wording.
                var (background, foreground) = !isDue
                    ? ("#F1F5F9", "#475569")
                    : isOverdue ? ("#FEF2F2", "#B91C1C") : ("#FFFBEB", "#92400E");
                stack.Children.Add(new Border
                {
                    Background = Ixralio.Windows.Services.Ui.Brush(background),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 3),
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = $"Next dose {(isOverdue ? "was due" : "due")} {Long(shot.NextDue)}",
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Ixralio.Windows.Services.Ui.Brush(foreground),
                    },
                });
            }
            var cell = new Border
            {
                Padding = HistoryRowPadding,
                Child = stack,
                BorderBrush = Ixralio.Windows.Services.Ui.Brush("#EEF3F8"),
                BorderThickness = new Thickness(0, index >= columns ? Ixralio.Windows.Services.Ui.Hair : 0, 0, 0),
            };
            // Row and column come from integer division and remainder. Index 3 in 2 columns goes
            // to row 1, column 1.
            Grid.SetRow(cell, index / columns);
            Grid.SetColumn(cell, index % columns);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private UIElement AllergyBody(Record data)
    {
        var body = new StackPanel { Spacing = 10, Padding = new Thickness(0, 12, 0, 10) };

        // Everything that isn't a medicine: food, pollen, animals. Shown apart
        // from the medicine allergies.
        var other = Ixralio.Windows.Services.History.OtherAllergies(data.Patient);
        // The placeholder shows only when there are no medicine allergies and the unknown-drug
        // flag is off. Either one alone is enough to show the pill list instead.
        if (data.Allergies.Count == 0 && !data.Patient.AllergicToUnknownDrugs)
        {
            // With other allergies listed below, say which list is empty
            // instead of showing the bare placeholder.
            var empty = NotRecorded();
            // The placeholder copy is restyled here, which works because NotRecorded returns a
            // fresh element.
            empty.Margin = new(0, -2, 0, 0);
            // When other allergies follow, the placeholder text names the empty list and drops the
            // italic style.
            if (other.Count > 0)
            {
                empty.Text = "No medicine allergies recorded";
                empty.FontStyle = FontStyle.Normal;
                empty.FontSize = 13.5;
                empty.Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B");
            }
            body.Children.Add(empty);
        }
        else
        {
            var pills = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 8 };
            // The unknown-drug pill is added first, with a null allergy, so it leads the recorded
            // medicine pills and carries a tooltip explaining it.
            if (data.Patient.AllergicToUnknownDrugs)
            {
                var pill = AllergyPill("Unknown drugs", null);
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(pill, "The patient has reacted to a medicine they can't name");
                pills.Children.Add(pill);
            }
            foreach (var allergy in data.Allergies)
                pills.Children.Add(AllergyPill(allergy.Medication, allergy));
            body.Children.Add(pills);
        }

        // Allergies the patient reported are shown in their own box, and only when the parsed list
        // is non-null and non-empty.
        var declared = Ixralio.Core.Data.ClinicStore.ReportedItems(data.Patient.ReportedAllergies);
        if (declared != null && declared.Count > 0)
            body.Children.Add(ReportedAllergiesBox(data.Patient.LocalId, declared));

        // Non-medicine allergies go in a separate section with a hairline top border. Each row
        // shows the item in bold and adds its detail after a dot only when the detail is
        // non-empty.
        if (other.Count > 0)
        {
            var stack = new StackPanel { Spacing = 4, Padding = new Thickness(0, 10, 0, 0), BorderBrush = Ixralio.Windows.Services.Ui.Brush("#FDECC8"), BorderThickness = new Thickness(0, Ixralio.Windows.Services.Ui.Hair, 0, 0) };
            stack.Children.Add(new TextBlock
            {
                Text = "Other allergies (not medicines)",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B"),
            });
            foreach (var (item, detail) in other)
            {
                var row = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
                row.Inlines.Add(new Run { Text = item, FontWeight = FontWeights.SemiBold, Foreground = Ixralio.Windows.Services.Ui.Brush("#10233C") });
                if (detail != "") row.Inlines.Add(new Run { Text = $" · {detail}", Foreground = Ixralio.Windows.Services.Ui.Brush("#64748B") });
                stack.Children.Add(row);
            }
            body.Children.Add(stack);
        }

        // The add row places a stretching text box beside an auto-width button.
        var add = new Grid { ColumnSpacing = 8 };
        add.ColumnDefinitions.Add(new ColumnDefinition());
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var box = new TextBox { PlaceholderText = "Add a medicine they're allergic to", MaxLength = 120 };
        // Pressing Enter in the box and clicking the button both pass the same TextBox to
        // AddAllergyAsync, so the two paths behave alike.
        box.KeyDown += async (_, args) => { if (args.Key == global::Windows.System.VirtualKey.Enter) await AddAllergyAsync(box); };
        add.Children.Add(box);
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    Ixralio.Windows.Services.Ui.Icon("\uE710", 11)!,
                    new TextBlock { Text = "Add" },
                },
            },
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        button.Click += async (_, _) => await AddAllergyAsync(box);
        Grid.SetColumn(button, 1);
        add.Children.Add(button);
        body.Children.Add(add);

        return body;
    }
}
