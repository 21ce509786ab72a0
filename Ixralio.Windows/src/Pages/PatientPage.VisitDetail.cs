/*
 * Builds the read-only detail view of one visit on the patient page by appending sections to Body
 * in a fixed order. The order is: a header with complaint, date, fee and actions; safety banners;
 * a grid of physical examination results; the findings, diagnosis, tests and notes block; and the
 * prescriptions with counter status. ShowVisit reads page state (patient, counterInUse, record,
 * stockpileInUse) and Body's current width to choose column counts. Those layouts are fixed when
 * the view is built. The Part and PartTitle helpers give each text section a heading followed by
 * its text, or a muted placeholder when the text is blank.
 */
using System;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>
    /// Appends to Body without clearing it, so the caller controls what is already shown. The
    /// currency is only passed through to Display.Money for every amount in the view.
    /// </summary>
    private void ShowVisit(Visit visit, string currency)
    {
        var header = new Grid { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column takes the remaining width for the text, while the Auto column sizes
        // itself to the action menu.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock
        {
            Text = "Presenting complaint", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#64748B"),
        });
        text.Children.Add(new TextBlock
        {
            Text = visit.Reason, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#10233C"), TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });
        text.Children.Add(new TextBlock { Text = Display.Date(visit.VisitDate), FontSize = 14, Foreground = Ui.Brush("#64748B") });
        // Pending visits get a waiting indicator under the date, wrapped in a horizontal panel so
        // it keeps its natural width.
        if (visit.Pending)
            text.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), Children = { Ui.Waiting() } });
        text.Children.Add(new TextBlock
        {
            Text = "Session fee " + Display.Money(visit.ChargeCents, currency), FontSize = 14,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#334155"),
            Margin = new Thickness(0, 8, 0, 0),
        });
        header.Children.Add(text);
        // The menu is placed in the Auto column so it stays at the right edge however long the
        // complaint text wraps.
        var menu = VisitActions(visit);
        Grid.SetColumn(menu, 1);
        header.Children.Add(menu);

        // The print action exists only when there is something to print, either medicines or
        // requested tests. It is inserted at index 0 so it comes before the actions from
        // VisitActions. The handler relies on patient being non-null by the time the user clicks.
        if (visit.Prescriptions.Count > 0 || visit.TestsRequested.Count > 0)
        {
            var print = WordLink("Print prescription", false, "printer");
            print.Click += async (_, _) => await PrescriptionPrinter.PrintAsync(XamlRoot, patient!, visit);
            menu.Children.Insert(0, print);
        }

        // The negative margin cancels the padding, so the text lines up with the rest of Body
        // while the rounded background reaches slightly past it.
        header.Padding = new Thickness(10, 8, 10, 8);
        header.Margin = new Thickness(-10, -8, -10, -8);
        header.CornerRadius = new CornerRadius(6);
        // Wrapped by Mark with a "visit-" key built from LocalId so the header can be found again
        // by that key.
        Body.Children.Add(Mark("visit-" + visit.LocalId, header));

        // Not closable, because it describes a check that has not run yet rather than a result the
        // user can acknowledge.
        if (visit.SafetyPending)
        {
            Body.Children.Add(new InfoBar
            {
                IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Warning,
                Message = "Recorded offline: the medicines are checked for allergies and interactions "
                          + "when this PC is next online.",
            });
        }
        // The review text itself is the message. Closing the bar records the dismissal through the
        // store, keyed by the visit's LocalId.
        if (visit.SafetyReview is { } created)
        {
            var warning = new InfoBar
            {
                IsOpen = true, IsClosable = true, Severity = InfoBarSeverity.Error,
                Title = "Safety check after upload", Message = created,
            };
            warning.Closed += async (_, _) => await App.Data(store => store.DismissSafetyReview(visit.LocalId));
            Body.Children.Add(warning);
        }

        // Each returned entry is displayed as one cell, with an optional "label: value" split
        // applied below.
        var examination = Clinical.DescribeExamination(visit.Investigation);
        var physical = new StackPanel { Spacing = 8 };
        physical.Children.Add(PartTitle("Physical examination"));
        if (examination.Count == 0)
            physical.Children.Add(Missing("No physical examination recorded."));
        else
        {
            var width = Body.ActualWidth;
            // A width of 0 means Body has not been measured yet, and that case is treated as wide.
            // For example, a width of 600 gives 2 columns, and 5 entries then fill rows 0 to 2,
            // with the fifth at row 2, column 0.
            var columns = width == 0 || width >= 760 ? 3 : Body.ActualWidth >= 480 ? 2 : 1;
            var cells = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
            for (var column = 0; column < columns; column++)
                cells.ColumnDefinitions.Add(new ColumnDefinition());
            for (var item = 0; item < examination.Count; item++)
            {
                // A new Auto row is added each time an entry starts a row, so the row count is the
                // ceiling of count divided by columns.
                if (item % columns == 0)
                    cells.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Only the first ": " splits the entry. Requiring colon > 0 means a separator at
                // position 0, or no separator at all, shows the whole entry as the value with no
                // label.
                var colon = examination[item].IndexOf(": ", StringComparison.Ordinal);
                var cell = new StackPanel { Spacing = 4 };
                if (colon > 0)
                    cell.Children.Add(new TextBlock
                    {
                        Text = examination[item].Substring(0, colon), FontSize = 12,
                        FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#64748B"),
                    });
                cell.Children.Add(new TextBlock
                {
                    Text = colon > 0 ? examination[item].Substring(colon + 2) : examination[item], FontSize = 14,
                    Foreground = Ui.Brush("#1E293B"), TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                });
                var box = new Border
                {
                    Child = cell, Background = Ui.Brush("#F8FAFC"), BorderBrush = Ui.Brush("#E2E8F0"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 12, 14, 12),
                };
                // Row and column come from integer division and remainder, filling left to right
                // and then top to bottom.
                Grid.SetRow(box, item / columns);
                Grid.SetColumn(box, item % columns);
                cells.Children.Add(box);
            }
            physical.Children.Add(cells);
        }
        Body.Children.Add(physical);

        // Three Auto rows cover the wide layout; the narrow layout adds a fourth.
        var parts = new Grid { ColumnSpacing = 20, RowSpacing = 20 };
        for (var index = 0; index < 3; index++)
            parts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var diagnosisTitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { PartTitle("Diagnosis") } };
        // A chip appears only when a diagnosis exists and its status is exactly one of the two
        // strings; any other status shows the title alone.
        if (visit.Diagnosis is not null && visit.DiagnosisStatus == "CONFIRMED")
            diagnosisTitle.Children.Add(Ui.Chip("Confirmed", "green"));
        else if (visit.Diagnosis is not null && visit.DiagnosisStatus == "PROVISIONAL")
            diagnosisTitle.Children.Add(Ui.Chip("Not confirmed yet", "blue"));
        var diagnosis = Part(diagnosisTitle, visit.Diagnosis, "No diagnosis recorded.");
        var findings = Part("Investigation findings", visit.InvestigationFindings, "No findings recorded.");
        var notes = Part("Clinical notes", visit.Notes, "No clinical notes recorded.");
        var tests = RequestedTestsPart(visit);
        // Uses its own threshold of 560, separate from the examination grid's, and again treats an
        // unmeasured width of 0 as wide.
        var wide = Body.ActualWidth == 0 || Body.ActualWidth >= 560;
        // The wide layout puts findings at row 0, column 0 and diagnosis beside it. Tests span
        // both columns in row 1, and notes go in row 2, or row 1 when there are no tests. Notes
        // stay in column 0 only.
        if (wide)
        {
            parts.ColumnDefinitions.Add(new ColumnDefinition());
            parts.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(diagnosis, 1);
            if (tests is not null)
            {
                Grid.SetRow(tests, 1);
                Grid.SetColumnSpan(tests, 2);
            }
            Grid.SetRow(notes, tests is null ? 1 : 2);
        }
        else
        {
            // The narrow layout stacks everything in the single implicit column, with notes always
            // in row 3. That leaves row 2 empty when there are no tests.
            parts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(diagnosis, 1);
            if (tests is not null) Grid.SetRow(tests, 2);
            Grid.SetRow(notes, 3);
        }
        // Positions come from the attached Grid properties set above, not from the order in which
        // children are added.
        parts.Children.Add(findings);
        parts.Children.Add(diagnosis);
        if (tests is not null) parts.Children.Add(tests);
        parts.Children.Add(notes);
        Body.Children.Add(parts);

        var prescriptions = new StackPanel { Spacing = 12 };
        var header2 = new Grid { ColumnSpacing = 12 };
        header2.ColumnDefinitions.Add(new ColumnDefinition());
        header2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header2.Children.Add(PartTitle("Prescriptions"));
        // The pill shows the visit's MedicineChargeCents rather than a sum computed from the
        // prescriptions listed below.
        var total = new Border
        {
            Background = Ui.Brush("#ECFDF5"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 5, 12, 6),
            Child = new TextBlock
            {
                Text = "Total medicine charge " + Display.Money(visit.MedicineChargeCents, currency),
                FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#047857"),
            },
        };
        Grid.SetColumn(total, 1);
        header2.Children.Add(total);
        prescriptions.Children.Add(header2);

        var chips = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6 };
        // A receipt gives a green chip with words, amount, collector and time. When ShortCents is
        // positive, an amber chip adds the shortfall.
        var receipt = CounterRecord.Of(visit);
        if (receipt is not null)
        {
            chips.Children.Add(Ui.Chip(
                $"{receipt.Words} · {Display.Money(receipt.PaidCents, currency)} collected by {receipt.By}, {receipt.Time}", "green"));
            if (receipt.ShortCents > 0)
                chips.Children.Add(Ui.Chip(Display.Money(receipt.ShortCents, currency) + " less than charged", "amber"));
        }
        else if (counterInUse && visit.ServerId is not null && record is { } loaded
                 && visit.VisitDate == loaded.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            chips.Children.Add(Ui.Chip("Waiting at the counter", "slate"));
        // The chip row is added only when it has content, so no empty gap appears under the
        // header.
        if (chips.Children.Count > 0) prescriptions.Children.Add(chips);
        if (visit.Prescriptions.Count == 0)
            prescriptions.Children.Add(new TextBlock
            {
                Text = "No medication prescribed.", FontSize = 14, Foreground = Ui.Brush("#10233C"),
            });
        foreach (var prescription in visit.Prescriptions)
        {
            var lines = new StackPanel { Spacing = 4 };
            lines.Children.Add(new TextBlock
            {
                Text = prescription.Medication, FontSize = 16, FontWeight = FontWeights.Medium,
                Foreground = Ui.Brush("#10233C"), TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            // An empty string from Display.Medicine means there is no dose line to show.
            var dose = Display.Medicine(prescription);
            if (dose != "")
                lines.Children.Add(new TextBlock
                {
                    Text = dose, FontSize = 14, Foreground = Ui.Brush("#475569"), TextWrapping = TextWrapping.Wrap,
                });
            var detail = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            detail.ColumnDefinitions.Add(new ColumnDefinition());
            detail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var amount = new TextBlock
            {
                FontSize = 14, Foreground = Ui.Brush("#475569"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A null UnitType falls back to "OTHER" for the unit label, and the quantity is passed
            // along with it.
            amount.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = $"Quantity: {prescription.Quantity} {VisitText.UnitLabel(prescription.UnitType ?? "OTHER", prescription.Quantity)}",
            });
            // The handed-over note is looked up only for stock medicines, and is appended as an
            // emphasised run on the same line as the quantity.
            if (prescription.FromStock)
            {
                var handed = CounterRecord.HandedOver(prescription);
                if (handed is not null)
                    amount.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = " · " + handed, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#B45309"),
                    });
            }

            detail.Children.Add(amount);
            // Stock medicines show their own fee pill. Non-stock medicines show a pharmacy badge
            // only while stockpileInUse is set; otherwise nothing appears in the second column.
            FrameworkElement? fee = prescription.FromStock
                ? new Border
                {
                    Background = Ui.Brush("#D1FAE5"), CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 3, 12, 4), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Medicine fee " + Display.Money(prescription.MedicineFeeCents, currency),
                        FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#065F46"),
                    },
                }
                : stockpileInUse ? Glance.Badge("Buy from pharmacy · No clinic charge", "warn", "shopping-bag") : null;
            if (fee is not null)
            {
                Grid.SetColumn(fee, 1);
                detail.Children.Add(fee);
            }
            lines.Children.Add(detail);
            // Instructions that are null, empty or whitespace are left out rather than shown as a
            // blank line.
            if (!string.IsNullOrWhiteSpace(prescription.Instructions))
                lines.Children.Add(new TextBlock
                {
                    Text = prescription.Instructions, FontSize = 14, Foreground = Ui.Brush("#64748B"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
                });
            // Each card is wrapped by Mark with an "rx-" key built from the prescription's
            // LocalId.
            prescriptions.Children.Add(Mark("rx-" + prescription.LocalId,
                new Border
                {
                    Background = Ui.Brush("#F8FAFC"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
                    Child = lines,
                }));
        }
        // The top border and padding separate the prescriptions from the clinical sections above.
        Body.Children.Add(new Border
        {
            BorderBrush = Ui.Brush("#E2E8F0"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 20, 0, 0), Margin = new Thickness(0, 4, 0, 0), Child = prescriptions,
        });
    }

    /// <summary>
    /// Placeholder text shown in place of a missing section, in the same muted colour as the
    /// labels.
    /// </summary>
    private static TextBlock Missing(string text) =>
        new() { Text = text, FontSize = 15, Foreground = Ui.Brush("#64748B") };

    private static TextBlock PartTitle(string title) =>
        new()
        {
            Text = title, FontSize = 13.5, FontWeight = FontWeights.Medium, Foreground = Ui.Brush("#5B6F86"),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Convenience overload that turns a plain title into a PartTitle heading.
    /// </summary>
    private static StackPanel Part(string title, string? text, string missing) =>
        Part(PartTitle(title), text, missing);

    /// <summary>
    /// Blank or whitespace text falls back to the placeholder in the Muted style. Either way the
    /// value is set to size 15 and made selectable after Ui.Text creates it.
    /// </summary>
    private static StackPanel Part(UIElement heading, string? text, string missing)
    {
        var section = new StackPanel { Spacing = 4, Children = { heading } };
        var value = string.IsNullOrWhiteSpace(text) ? Ui.Text(missing, "Muted") : Ui.Text(text, "Body");
        value.FontSize = 15;
        value.IsTextSelectionEnabled = true;
        section.Children.Add(value);
        return section;
    }
}
