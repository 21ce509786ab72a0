/*
 * Builds and maintains the page's medicine entry cards, each a set of input controls inside a
 * bordered card, tracked in the medicines list in on-screen order. Adding or removing a card
 * renumbers the cards, lays out its field grid and recomputes the notes on every card.
 * ShowAllMedicineNotes works out, per card, the quantity to give, a notice for names outside the
 * medicine lists, and a stock and fee banner, counting earlier cards for the same medicine against
 * stock. Settle records the trimmed name a card last committed, so drug cards and checks rerun
 * only when it changes. MedicinesComplete gates saving and focuses the first incomplete field.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Ixralio.Windows.Pages;

public sealed partial class VisitPage
{
    /// <summary>
    /// Creates one medicine card, wires its events, appends it to the page and returns it. The name
    /// box's handlers read the row from names.Tag, which is only set further down, so Settle
    /// receives null and returns until the row exists.
    /// </summary>
    private MedicineRow AddMedicine(bool animate = false)
    {
        var names = new AutoSuggestBox
        {
            PlaceholderText = "Choose medicine", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(names, "Medicine");
        var editor = new MedicineRowEditor { page = this, name = names };
        names.TextChanged += (box, args) =>
        {
            // Only typing is handled, so the programmatic Text assignment in SuggestionChosen does
            // not run the editor's name logic a second time.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            editor.OnNameChanged(box, args);
            Settle(box.Tag as MedicineRow);
        };
        names.SuggestionChosen += (box, args) =>
        {
            if (args.SelectedItem is not string medicine || box.Tag is not MedicineRow row) return;
            box.Text = medicine;
            Settle(row);
            // After a suggestion is picked, focus moves on to the dose amount so entry can
            // continue.
            row.Dose.Amount.Focus(FocusState.Programmatic);
        };
        names.LostFocus += (_, _) => Settle(names.Tag as MedicineRow);

        // Despite its name, this is the dose input; its changes go through editor.Refresh, while
        // the duration input below only recomputes the notes.
        var row = new UnitBox("e.g. 500", VisitText.DoseUnits, VisitText.Dose, VisitText.SplitDose, editor.Refresh, "Dose");

        var route = new ComboBox
        {
            ItemsSource = Clinical.Routes.Select(r => r.Label).ToList(),
            SelectedIndex = 0, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(route, "Route");

        var frequency = new FrequencyBox(editor.Refresh);
        var duration = new UnitBox("e.g. 5", VisitText.DurationUnits, VisitText.Duration, VisitText.SplitDuration,
            () => ShowAllMedicineNotes(), "Duration");

        var advice = new AutoSuggestBox
        {
            PlaceholderText = "Optional", Text = "Take after food",
            FontSize = 14, MaxSuggestionListHeight = 320, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(advice, "Advice");
        advice.GotFocus += (_, _) =>
        {
            // The fixed advice suggestions are offered only when the field is blank or whitespace,
            // so existing text keeps its own suggestions.
            if (advice.Text.Trim() == "")
                advice.ItemsSource = new[] { "After food", "Before food", "Before bedtime", "Morning and night", "On an empty stomach" };
        };
        editor.advice = advice;
        advice.TextChanged += editor.OnAdviceChanged;

        var title = new TextBlock
        {
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center
        };
        var removeButton = VisitUi.RemoveLink("Remove", true);
        var header = new Grid();
        header.Children.Add(title);
        header.Children.Add(removeButton);

        var fields = new Grid { ColumnSpacing = 8, RowSpacing = 12 };
        // The order of these six fields matters: Lay places children by index, so index 0 is
        // Medicine and index 5 is Advice.
        foreach (FrameworkElement field in new FrameworkElement[]
                 {
                     VisitUi.Field("Medicine", names, "medicine"), VisitUi.Field("Dose", row.View, "medicine"),
                     VisitUi.Field("Route", route, "medicine"), VisitUi.Field("Frequency", frequency.View, "medicine"),
                     VisitUi.Field("Duration", duration.View, "medicine"), VisitUi.Field("Advice", advice, "medicine")
                 })
        {
            field.VerticalAlignment = VerticalAlignment.Top;
            fields.Children.Add(field);
        }

        var note = new TextBlock
        {
            FontSize = 12, Foreground = Ui.Brush("#64748B"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };

        var unlistedNote = new Grid
        {
            ColumnSpacing = 6, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };
        unlistedNote.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        unlistedNote.ColumnDefinitions.Add(new ColumnDefinition());
        unlistedNote.Children.Add(new LucideIcon
        {
            Glyph = "\uE946", FontSize = 13,
            Foreground = Ui.Brush("#1F6DB5"), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        });

        var stockStatus = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(16, 11, 16, 12),
            Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed
        };

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(new Border { Height = 8 });
        content.Children.Add(fields);
        content.Children.Add(note);
        content.Children.Add(unlistedNote);
        content.Children.Add(stockStatus);

        // The white border is only visible once NumberMedicines gives a card a top thickness.
        var box = new Border { Padding = new Thickness(16), BorderBrush = Ui.Brush("#FFFFFF"), Child = content };

        // Ids come from an incrementing counter, so a removed card's id is not handed out again on
        // this page.
        var listedRow = new MedicineRow
        {
            Id = nextMedicineId++, View = box, Fields = fields, Title = title,
            Name = names, Dose = row, Route = route, Frequency = frequency, Duration = duration, Advice = advice,
            QuantityNote = note, UnlistedNote = unlistedNote, StockStatus = stockStatus
        };
        names.Tag = listedRow;
        editor.row = editor.added = listedRow;
        route.SelectionChanged += editor.OnSelectionChanged;
        removeButton.Click += (_, _) => RemoveMedicine(listedRow);
        // The accessible name uses the count before the row is added, which equals the new card's
        // 1-based position at creation.
        AutomationProperties.SetName(removeButton, $"Remove medication {medicines.Count + 1}");

        // The row joins the list before Lay, NumberMedicines and ShowAllMedicineNotes run, so they
        // include it.
        medicines.Add(listedRow);
        MedicineRows.Children.Add(box);
        Lay(listedRow);
        NumberMedicines();
        ShowAllMedicineNotes();
        SyncCards();
        if (animate)
        {
            Motion.Rise(box, 6, 240);
            Motion.Reveal(box, false);
            box.DispatcherQueue.TryEnqueue(() =>
            {
                // Focusing is queued on the dispatcher so it runs after the animated card is in
                // place; the first card never takes focus this way.
                if (medicines.Count > 1) names.Focus(FocusState.Programmatic);
            });
        }
        return listedRow;
    }

    /// <summary>
    /// Removing from the list first keeps alerts, numbering, notes and stock sums from counting the
    /// leaving card while Motion.Leave animates its view out of MedicineRows.
    /// </summary>
    private void RemoveMedicine(MedicineRow row)
    {
        medicines.Remove(row);
        ShowAlerts();
        Motion.Leave(MedicineRows, row.View);
        // The replacement banner is hidden only when it points at this card.
        if (replaced?.Row == row) HideReplaced();
        NumberMedicines();
        ShowAllMedicineNotes();
        ShowRepeat();
        SyncCards();
        ScheduleCheck(false);
    }

    /// <summary>
    /// Titles follow list position, so after removing card 2 of 3 the old third card becomes
    /// "Medicine 2"; only the first card has no top divider.
    /// </summary>
    private void NumberMedicines()
    {
        for (int i = 0; i < medicines.Count; i++)
        {
            medicines[i].Title.Text = $"Medicine {i + 1}";
            medicines[i].View.BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0);
        }
    }

    /// <summary>
    /// Rebuilds the field grid for the current mode. Wide: six star columns of different weights in
    /// one row. Narrow: three equal columns and two rows, child i going to row i / 3 and column i %
    /// 3, so child 4 (Duration) lands at row 1, column 1.
    /// </summary>
    private void Lay(MedicineRow row)
    {
        var grid = row.Fields;
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        double[] widths = wideMedicines
            ? new[] { 1.3, 1.05, 0.8, 1.45, 1.0, 1.2 }
            : new[] { 1.0, 1.0, 1.0 };
        foreach (double width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (!wideMedicines) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < grid.Children.Count; i++)
        {
            var field = (FrameworkElement)grid.Children[i];
            Grid.SetRow(field, wideMedicines ? 0 : i / 3);
            Grid.SetColumn(field, wideMedicines ? i : i % 3);
        }
    }

    private void MedicineRows_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A width of 0 means the scroller has not been measured yet and is treated as wide; cards
        // are laid out again only when the mode flips.
        bool wide = Scroller.ActualWidth >= 990 || Scroller.ActualWidth == 0;
        if (wide == wideMedicines) return;
        wideMedicines = wide;
        foreach (var row in medicines) Lay(row);
    }

    /// <summary>
    /// Null comes from a name box whose Tag is not yet set. Comparing the trimmed name with Settled
    /// means adding spaces or choosing the same name again triggers nothing.
    /// </summary>
    private void Settle(MedicineRow? row)
    {
        if (row == null) return;
        string name = row.Name.Text.Trim();
        if (name == row.Settled) return;
        row.Settled = name;
        ShowAllMedicineNotes();
        ShowDrugCards();
        ScheduleCheck(false);
    }

    private StockItem? StockFor(MedicineRow row)
        => StockFor(row.Name.Text, row.Dose.Text, row.RouteValue);

    /// <summary>
    /// Returns the first stock item that VisitText.SameMedicine matches against name, dose and
    /// route, or null when none does.
    /// </summary>
    private StockItem? StockFor(string name, string dose, string route)
        => stock.FirstOrDefault(item => VisitText.SameMedicine(item.Medication, item.Dosage, item.Route, name, dose, route));

    /// <summary>
    /// A kept quantity is a manual amount stored with the inputs it was picked for. It wins only
    /// while frequency and duration still match, and also name, dose and route unless no figure can
    /// be worked out. For example, a kept 20 stops applying once duration changes, and the
    /// calculated amount, or 1 when there is none, is used instead.
    /// </summary>
    private int QuantityOf(MedicineRow row)
    {
        var worked = WorkedOut(row);
        if (row.Kept is var kept && kept != null && row.Frequency.Text == kept.Value.Picked.Frequency
            && row.Duration.Text == kept.Value.Picked.Duration
            && (worked == null || (row.Name.Text == kept.Value.Picked.Name
                && row.Dose.Text == kept.Value.Picked.Dose && row.RouteValue == kept.Value.Picked.Route)))
            return kept.Value.Amount;
        return worked?.Amount ?? 1;
    }

    /// <summary>
    /// Bottle-sold stock yields no calculation, since the amount is not derived from frequency and
    /// duration.
    /// </summary>
    private (int Amount, double PerDay, double Days)? WorkedOut(MedicineRow row)
        => StockFor(row)?.UnitType == "BOTTLE"
            ? null
            : VisitText.Calculate(row.Frequency.Text, row.Duration.Text);

    private void ShowAllMedicineNotes()
    {
        for (int i = 0; i < medicines.Count; i++)
        {
            var row = medicines[i];
            string name = row.Name.Text.Trim();
            bool named = name != "";
            string dose = row.Dose.Text;
            var stocked = StockFor(row);
            int quantity = QuantityOf(row);

            // Dose picks are the dosages of stock items whose key equals the typed name's key; an
            // unnamed card gets none.
            row.Dose.SetPicks(named ? stock.Where(item => VisitText.Key(item.Medication) == VisitText.Key(name))
                .Select(item => item.Dosage) : Array.Empty<string>());

            row.QuantityNote.Visibility = named ? Visibility.Visible : Visibility.Collapsed;
            row.QuantityNote.Inlines.Clear();
            if (named)
            {
                var worked = WorkedOut(row);
                row.QuantityNote.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Give " });
                row.QuantityNote.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = $"{quantity} {VisitText.UnitLabel(stocked?.UnitType ?? "OTHER", quantity)}",
                    FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#334155")
                });
                // The breakdown is shown only when the quantity equals the calculated amount. For
                // example, Amount 15 over Days 5 reads "(per-day text × 5 days)"; days use
                // invariant "0.##" formatting, so 2.5 prints as 2.5, and exactly 1 prints "day".
                row.QuantityNote.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = worked is { } figures && figures.Amount == quantity
                        ? $" ({VisitText.DescribePerDay(figures.PerDay)} × {figures.Days.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {(figures.Days == 1 ? "day" : "days")})"
                        : stocked?.UnitType == "BOTTLE" ? " (sold by the bottle)" : " (add frequency and duration)"
                });
            }

            // The notice needs a settled name and a non-empty listedMedicines that lacks its key;
            // with an empty list no card is flagged.
            bool unlisted = row.Settled != "" && listedMedicines.Count > 0
                && !listedMedicines.Contains(VisitText.Key(row.Settled));
            row.UnlistedNote.Visibility = unlisted ? Visibility.Visible : Visibility.Collapsed;
            // Child 0 is the icon. The text at child 1 carries the settled name in its Tag, so it
            // is rebuilt only when missing or when the name has changed.
            if (unlisted && (row.UnlistedNote.Children.Count < 2
                             || (string)((FrameworkElement)row.UnlistedNote.Children[1]).Tag != row.Settled))
            {
                if (row.UnlistedNote.Children.Count > 1) row.UnlistedNote.Children.RemoveAt(1);
                var text = VisitUi.Rich(12, "#64748B",
                    (row.Settled, true),
                    (" is not on the medicine lists. Saving the visit adds it to your own list and sends it to an admin, who can add it for every doctor.", false));
                ((Microsoft.UI.Xaml.Documents.Run)text.Inlines[0]).Foreground = Ui.Brush("#334155");
                text.Tag = row.Settled;
                Grid.SetColumn(text, 1);
                row.UnlistedNote.Children.Add(text);
            }

            // The stock banner appears only when stock tracking is on and the card has both a name
            // and a non-blank dose.
            bool stockNamed = stockpile && named && dose.Trim() != "";
            row.StockStatus.Visibility = stockNamed ? Visibility.Visible : Visibility.Collapsed;
            if (stockNamed)
            {
                // Stock is shared out in card order: earlier cards for the same medicine use it
                // first. With 30 in stock and an earlier card giving 20, a card wanting 15 sees
                // remaining 10 and gets the warning.
                int same = medicines.Take(i).Where(earlier => VisitText.SameMedicine(
                        earlier.Name.Text, earlier.Dose.Text, earlier.RouteValue, name, dose, row.RouteValue))
                    .Sum(QuantityOf);
                int remaining = (stocked?.Quantity ?? 0) - same;
                if (stocked != null && quantity > 0 && remaining >= quantity)
                {
                    var content = new Grid { ColumnSpacing = 8 };
                    content.ColumnDefinitions.Add(new ColumnDefinition());
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    content.Children.Add(new TextBlock
                    {
                        Text = $"{quantity} {VisitText.UnitLabel(stocked.UnitType, quantity)} in stock",
                        FontSize = 14, FontWeight = FontWeights.Medium,
                        Foreground = Ui.Brush("#064E3B"), TextWrapping = TextWrapping.Wrap
                    });
                    // The fee is the unit price in cents times the quantity, formatted with the
                    // page's currency.
                    var fee = new TextBlock
                    {
                        Text = $"Medicine fee {Display.Money(stocked.UnitPriceCents * quantity, currency)}",
                        FontSize = 14, FontWeight = FontWeights.SemiBold,
                        Foreground = Ui.Brush("#047857")
                    };
                    Grid.SetColumn(fee, 1);
                    content.Children.Add(fee);
                    row.StockStatus.Background = Ui.Brush("#ECFDF5");
                    row.StockStatus.Child = content;
                }
                else
                {
                    // Remaining goes negative when earlier cards use more than the stock, so the
                    // displayed count is clamped to 0.
                    int left = Math.Max(remaining, 0);
                    var warning = new StackPanel { Spacing = 4 };
                    warning.Children.Add(new TextBlock
                    {
                        Text = "Not in your stock", FontSize = 14, FontWeight = FontWeights.SemiBold,
                        Foreground = Ui.Brush("#431407")
                    });
                    warning.Children.Add(new TextBlock
                    {
                        Text = stocked != null
                            ? $"Only {left} {VisitText.UnitLabel(stocked.UnitType, left)} left in stock, so no fee is added."
                            : $"{name} {dose} is not in your stock, so no fee is added.",
                        FontSize = 14, Foreground = Ui.Brush("#C2410C"), TextWrapping = TextWrapping.Wrap
                    });
                    row.StockStatus.Background = Ui.Brush("#FFF7ED");
                    row.StockStatus.Child = warning;
                }
            }
        }
        // In reading mode the index view is refreshed to reflect the new notes.
        if (reading) ShowIndex();
    }

    /// <summary>
    /// Named rows are those with a non-blank name; settled state is not required here.
    /// </summary>
    private List<MedicineRow> NamedRows()
        => medicines.Where(row => row.Name.Text.Trim() != "").ToList();

    /// <summary>
    /// Checked rows also need a settled name, so names still being typed are left out.
    /// </summary>
    private List<MedicineRow> CheckedRows()
        => medicines.Where(row => row.Settled != "" && row.Name.Text.Trim() != "").ToList();

    /// <summary>
    /// Builds one prescription per named row. Name, frequency and advice are trimmed, dose and
    /// duration are passed as typed, and the quantity comes from QuantityOf.
    /// </summary>
    private List<NewPrescription> Prescriptions()
        => NamedRows().Select(row => new NewPrescription(
                row.Name.Text.Trim(), row.Dose.Text, row.RouteValue,
                row.Frequency.Text.Trim(), row.Duration.Text, row.Advice.Text.Trim(), QuantityOf(row))).ToList();

    /// <summary>
    /// Stops at the first named row lacking a dose or frequency, checking dose first. It shows an
    /// error and focuses the missing field, then returns false; it returns true when every named
    /// row has both.
    /// </summary>
    private bool MedicinesComplete()
    {
        foreach (var row in NamedRows())
        {
            bool missingDose = row.Dose.Text.Trim() == "";
            if (!missingDose && row.Frequency.Text.Trim() != "") continue;
            // Reading mode is left and the medicine layout shown before the error points at the
            // field.
            if (reading) { reading = false; ShowMedicineLayout(); }
            ErrorBar.Title = missingDose
                ? "Enter the dose for " + row.Name.Text.Trim()
                : "Choose how often " + row.Name.Text.Trim() + " is taken";
            ErrorBar.Message = "Every medicine needs its dose, route and frequency.";
            ErrorBar.IsOpen = true;
            Control box = missingDose ? row.Dose.Amount : row.Frequency.List;
            row.View.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.3 });
            // Focus is queued on the dispatcher so it runs after the scroll into view has been
            // requested.
            box.DispatcherQueue.TryEnqueue(() => box.Focus(FocusState.Programmatic));
            return false;
        }
        return true;
    }
}
