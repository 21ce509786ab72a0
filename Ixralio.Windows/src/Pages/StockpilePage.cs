/*
 * Builds the medicine stockpile page in code, with either the list of stock items or the detail
 * view of one item, plus the dialogs for adding or editing items, recording stock changes and
 * deleting items. Every view is produced by RefreshAsync, which reads settings, items and the
 * clinic's current date through App.Data, clears Root and rebuilds all controls from those values.
 * The page keeps two fields across rebuilds: openId, which selects the detail view, and filter,
 * which selects the level chip for the list. Each dialog saves through App.Data, calls
 * ShellPage.Current?.Changed() and then awaits RefreshAsync, so the view is redrawn after every
 * successful save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Globalization.NumberFormatting;

namespace Ixralio.Windows.Pages;

/// <summary>Quantities, unit prices, stock updates and the low-stock alerts.</summary>
public sealed partial class StockpilePage : Page, IRefreshable
{
    /// <summary>
    /// Id of the item to show in the detail view. OnNavigatedTo sets it from a
    /// "medicine:&lt;id&gt;" parameter, and RefreshAsync clears it when the item is missing or the
    /// stockpile is off, so the list is shown instead.
    /// </summary>
    private string? openId;
    /// <summary>
    /// Fixed culture for the quantity and money text on this page, so 12345 is written as "12,345"
    /// whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Navigation parameters that start with this prefix open one item. ItemCard builds "medicine:"
    /// + LocalId, and OnNavigatedTo removes the prefix again to get the id.
    /// </summary>
    public const string MedicinePrefix = "medicine:";
    /// <summary>
    /// Set only while the header toggle is being constructed. The Toggled handler returns early
    /// while it is true.
    /// </summary>
    private bool loading;

    /// <summary>
    /// Sorts an item into one of three levels by comparing its quantity with its threshold. With a
    /// threshold of 10, a quantity of 0 or less gives "out", 1 to 10 gives "low" (a quantity equal
    /// to the threshold is still low), and 11 or more gives "ok".
    /// </summary>
    internal static string Level(StockItem item) =>
        item.Quantity <= 0 ? "out" : item.Quantity > item.LowStockThreshold ? "ok" : "low";

    /// <summary>
    /// Tests an item against a filter key. "all" matches every item, "restock" matches any item
    /// that is not "ok" (low or out), and any other key must equal the item's level exactly.
    /// </summary>
    internal static bool Matches(StockItem item, string level) =>
        level == "all" ? true
        : level == "restock" ? Level(item) != "ok"
        : Level(item) == level;

    /// <summary>
    /// The level chip currently selected: "all", "restock", "low", "out" or "ok". It stays set
    /// across refreshes of the same page instance.
    /// </summary>
    private string filter = "all";

    public StockpilePage() => InitializeComponent();

    /// <summary>
    /// Reads the navigation parameter before the first build. "restock" preselects that filter, and
    /// "medicine:&lt;id&gt;" opens the detail view. Any other parameter leaves filter and openId as
    /// they were.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        if (e.Parameter is "restock")
        {
            filter = "restock";
        }

        if (e.Parameter is string open && open.StartsWith(MedicinePrefix, StringComparison.Ordinal))
        {
            // Uses ordinal matching and a range slice, so "medicine:abc" gives the id "abc". A
            // bare "medicine:" gives an empty id, which will not match any item.
            openId = open[MedicinePrefix.Length..];
        }

        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Reads settings, items and today in one App.Data call, so all three come from the same
        // store read. Root is then emptied because each refresh rebuilds the whole page.
        var (settings, items, today) = await App.Data(
            store => (store.GetSettings(), store.GetStockItems(), store.Today));
        Root.Children.Clear();

        // The detail view needs the stockpile to be on and the item to still exist. If the item
        // was deleted or the stockpile was switched off, openId is cleared below and the list is
        // drawn.
        if (openId is not null && settings.StockpileEnabled)
        {
            var item = items.FirstOrDefault(item => item.LocalId == openId);
            if (item is not null)
            {
                ShowMedicine(item, settings.CurrencyCode, today);
                return;
            }
        }

        openId = null;

        // The toggle is created with loading set, and the handler is attached only after loading
        // is cleared. A flip by the user then saves the new state, tells the shell something
        // changed, and rebuilds the page, so the "Add medicine" button and the body follow the new
        // state.
        loading = true;
        var toggle = new ToggleSwitch
        {
            IsOn = settings.StockpileEnabled,
            OnContent = "Stockpile on",
            OffContent = "Stockpile off",
            MinWidth = 0,
        };
        loading = false;
        toggle.Toggled += async (_, _) =>
        {
            if (loading)
            {
                return;
            }

            var on = toggle.IsOn;
            await App.Data(store => store.SetStockpileEnabled(on));
            ShellPage.Current?.Changed();
            await RefreshAsync();
        };
        var headerActions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 18 };
        headerActions.Children.Add(toggle);
        // "Add medicine" is offered only while the stockpile is on. EditAsync with null opens the
        // dialog in add mode.
        if (settings.StockpileEnabled)
        {
            headerActions.Children.Add(PageKit.Button("Add medicine", "\ue710", async (_, _) =>
                await EditAsync(null, settings.CurrencyCode), primary: true));
        }

        Root.Children.Add(PageKit.Header("Medicine stockpile", "Track clinic medicine quantities, unit prices, and every stock update.", headerActions));

        // When the stockpile is off, only the header and an explanation are shown. The extra
        // sentence about kept medicines appears only when items still exist.
        if (!settings.StockpileEnabled)
        {
            Root.Children.Add(Empty("The stockpile is switched off",
                "Switch it on if you keep and sell your own medicines. Prescriptions are then matched to your stock, taken from it and charged at your stock prices. While it is off, a prescription is just a prescription." +
                (items.Count > 0 ? " The medicines you recorded here before are kept." : "")));
            return;
        }

        if (items.Count == 0)
        {
            Root.Children.Add(Empty("The stockpile is empty", "Add medicine before dispensing it through a prescription."));
            return;
        }

        // Formats cents as whole currency units with the currency code in front. For example,
        // 123456 cents becomes 1234.56 and is shown as the code followed by "1,235", because the
        // "#,##0" format drops the fraction and rounds.
        string Money(long cents) => settings.CurrencyCode + " " + (cents / 100.0m).ToString("#,##0", Culture);
        // Counts the items in a level using the same rules as Matches. It feeds the chip counts,
        // the "All n to restock" link and the restock fallback below.
        int Count(string level) => items.Count(item =>
            level == "all" ? true
            : level == "restock" ? Level(item) != "ok"
            : Level(item) == level);
        // If the clinic returns to a level with nothing in it (every medicine has been restocked,
        // say), fall straight back to the whole stockpile rather than strand them.
        if (filter == "restock" && Count("restock") == 0)
        {
            filter = "all";
        }
        // Value on the shelf. A negative quantity counts as 0, and the long cast keeps quantity ×
        // price from overflowing int. For example, 20 units at 150 cents add 3000, and an item at
        // −5 adds nothing.
        long CentsOnShelf() => items.Sum(item => (long)Math.Max(item.Quantity, 0) * item.UnitPriceCents);
        // Values the last 30 days of prescription dispensing at the item's current unit price. For
        // example, 12 units dispensed at 150 cents give 1800.
        long CentsDispensed(StockItem item) => (long)Dispensed(item, today) * item.UnitPriceCents;

        var english = CultureInfo.GetCultureInfo("en-GB");
        var glance = new StackPanel();
        glance.Children.Add(Glance.Count(Money(CentsOnShelf()), null, true, "#0B7A70"));
        glance.Children.Add(new TextBlock
        {
            Text = $"on the shelf at your prices, across {items.Count:N0} {(items.Count == 1 ? "medicine" : "medicines")}",
            FontSize = 14,
            Foreground = Ui.Brush("#475569"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 0),
        });

        // The note beside the shelf total shows the amount only when something was dispensed, and
        // a plain sentence otherwise.
        var dispensedCents = items.Sum(CentsDispensed);
        var note = dispensedCents > 0
            ? Glance.Note("pill", Money(dispensedCents), " dispensed in the last 30 days")
            : Glance.Note("pill", null, "Nothing dispensed in the last 30 days");

        // Up to three low or out items, ordered by quantity as a share of the threshold, so the
        // most depleted come first. For example, 5 units against a threshold of 50 (0.1) comes
        // before 2 units against 10 (0.2). Math.Max guards against a zero threshold; such an item
        // is listed only at 0 or below, which gives a ratio of 0 or less.
        var running = items.Where(item => Level(item) != "ok")
            .OrderBy(item => (double)item.Quantity / Math.Max(item.LowStockThreshold, 1))
            .Take(3).ToList();
        var restock = new StackPanel();
        // The "All n to restock" link appears only when more items need restocking than the three
        // shown. Clicking it switches the filter and rebuilds the page.
        restock.Children.Add(Glance.SideHeading(
            running.Count > 0 ? "Running out first" : "Stock levels",
            Count("restock") > running.Count
                ? Glance.HeadingLink($"All {Count("restock"):N0} to restock", async () =>
                {
                    filter = "restock";
                    await RefreshAsync();
                })
                : null));
        // With nothing low or out, the side panel shows a reassurance line instead of rows.
        if (running.Count == 0)
        {
            var clear = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
            };
            clear.Children.Add(Glance.Icon("circle-check", 15, "#059669"));
            clear.Children.Add(new TextBlock
            {
                Text = "Every medicine is above its warning level.",
                FontSize = 14,
                Foreground = Ui.Brush("#475569"),
            });
            restock.Children.Add(clear);
        }

        // One row per item that is running out: name and dose, a meter, the remaining count and a
        // Restock button. The last row has no bottom border; the check compares item references
        // with running.Last().
        foreach (var item in running)
        {
            var row = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 10),
                BorderBrush = Ui.Brush("#E2EAF3"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, item == running.Last() ? 0 : Ui.Hair),
            };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var detail = new StackPanel { Spacing = 6 };
            var headline = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#10233C"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            headline.Inlines.Add(new Run { Text = item.Medication });
            if (item.Dosage != "")
            {
                headline.Inlines.Add(new Run { Text = " " + item.Dosage, FontWeight = FontWeights.Normal, Foreground = Ui.Brush("#64748B") });
            }
            detail.Children.Add(headline);

            var gauge = new Grid();
            gauge.ColumnDefinitions.Add(new ColumnDefinition { MaxWidth = 192 });
            gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The meter's full scale is three times the threshold, with a floor of 1. A threshold
            // of 10 fills it at 30, and 0 keeps the scale at 1. Every item in this list is low or
            // out, so the tone is only "bad" or "warn".
            gauge.Children.Add(Glance.Meter(item.Quantity, Math.Max(item.LowStockThreshold * 3, 1),
                item.Quantity <= 0 ? "bad" : "warn", $"{item.Medication} {item.Dosage}: {item.Quantity} in stock"));
            detail.Children.Add(gauge);
            row.Children.Add(detail);

            var count = new TextBlock
            {
                Text = item.Quantity <= 0 ? "None left" : $"{item.Quantity:N0} left",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.Brush(item.Quantity <= 0 ? "#B91C1C" : "#C2410C"),
            };
            Grid.SetColumn(count, 1);
            row.Children.Add(count);

            var reorder = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            reorder.Children.Add(Glance.Icon("arrow-up-down", 13, "#1F6DB5"));
            reorder.Children.Add(new TextBlock
            {
                Text = "Restock",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#1F6DB5"),
            });
            var button = new Button
            {
                Content = reorder,
                Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 11, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Ui.Brush("#FFFFFF"),
                BorderBrush = Ui.Brush("#B6D0EA"),
            };
            // Opens the stock-change dialog for a new movement on this item. It does not edit an
            // existing history entry.
            button.Click += async (_, _) => await MovementAsync(item, null);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, $"Update {item.Medication} {item.Dosage} stock");
            Grid.SetColumn(button, 2);
            row.Children.Add(button);

            restock.Children.Add(row);
        }

        Root.Children.Add(Glance.Overview("The stockpile at a glance", glance, restock, primary: true, note: note));

        var filters = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, -4),
        };
        // Chip keys match the filter values. "Needs restocking" is inserted second only when at
        // least one item is low or out. Because an empty "restock" filter is reset to "all" above,
        // the selected chip is always one that is shown.
        var chips = new List<(string Key, string Label, string? Icon)>
        {
            ("all", "All", null),
            ("low", "Running low", "triangle-alert"),
            ("out", "Out of stock", "package-x"),
            ("ok", "Well stocked", "circle-check"),
        };
        if (Count("restock") > 0)
        {
            chips.Insert(1, ("restock", "Needs restocking", "triangle-alert"));
        }

        foreach (var (level, label, icon) in chips)
        {
            // Each chip shows its level's count and is marked selected when it equals the current
            // filter. Clicking it stores the key and rebuilds the page.
            filters.Children.Add(Glance.FilterChip(label, Count(level), filter == level, async () =>
            {
                filter = level;
                await RefreshAsync();
            }, icon));
        }
        Root.Children.Add(filters);

        // The restock list uses the same most-depleted-first order as the glance panel. The other
        // filters keep the order the store returned.
        var shown = filter == "restock"
            ? items.Where(item => Level(item) != "ok").OrderBy(item => (double)item.Quantity / Math.Max(item.LowStockThreshold, 1)).ToList()
            : items.Where(item => Matches(item, filter)).ToList();
        // A placeholder card appears when the chosen level, for example "out", has no items.
        if (shown.Count == 0)
        {
            Root.Children.Add(new Border
            {
                Style = Ui.Style("Card"),
                Child = new TextBlock
                {
                    Text = "No medicines to show here.",
                    Style = Ui.Style("Muted"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 18),
                }
            });
        }
        foreach (var item in shown)
        {
            Root.Children.Add(ItemCard(item, settings.CurrencyCode, today));
        }
    }

    /// <summary>
    /// Centred card with an icon, a title and wrapped text, used for the "switched off" and "empty"
    /// states.
    /// </summary>
    private static Border Empty(string title, string text)
    {
        var inner = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 620,
            Padding = new Microsoft.UI.Xaml.Thickness(0, 40, 0, 40),
        };
        inner.Children.Add(new Border
        {
            Style = Ui.Style("IconTile"),
            Width = 52,
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Ui.Icon("\ue7b8", 22, Ui.Fore("blue")),
        });
        inner.Children.Add(new TextBlock { Text = title, Style = Ui.Style("SectionTitle"), FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = text, Style = Ui.Style("Muted"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        return new Border { Style = Ui.Style("Card"), Child = inner };
    }

    /// <summary>
    /// Picks the unit word for a type and count. Math.Abs makes −1 singular ("tablet") while 0
    /// stays plural ("tablets"). Any type other than TABLET or BOTTLE gives "unit" or "units".
    /// </summary>
    public static string Unit(string unitType, int count) => unitType switch
    {
        "TABLET" when Math.Abs(count) == 1 => "tablet",
        "TABLET" => "tablets",
        "BOTTLE" when Math.Abs(count) == 1 => "bottle",
        "BOTTLE" => "bottles",
        _ when Math.Abs(count) == 1 => "unit",
        _ => "units",
    };

    /// <summary>
    /// Adds up the units taken by prescriptions on or after the day 30 days before today. A change
    /// of −4 counts as 4. Manual movements and increases are left out. The ordinal string
    /// comparison orders dates correctly only because both sides use the fixed-width "yyyy-MM-dd"
    /// format.
    /// </summary>
    private static int Dispensed(StockItem item, DateOnly today)
    {
        var monthAgo = today.AddDays(-30).ToString("yyyy-MM-dd");
        return item.Movements.Where(movement =>
            movement.Source == "PRESCRIPTION" && movement.QuantityChange < 0
            && string.CompareOrdinal(movement.RecordedOn, monthAgo) >= 0).Sum(movement => -movement.QuantityChange);
    }

    /// <summary>
    /// Builds the chip row for an item. The list card passes the medicine name as the title, while
    /// the detail view passes null because its header already shows the name.
    /// </summary>
    private static StackPanel Chips(StockItem item, string? title)
    {
        var level = Level(item);
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        if (title is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Style = Ui.Style("SectionTitle"),
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        // An empty dosage shows a "Dose not recorded" chip instead of being left out, and the
        // route chip is added only when Display.Route returns a non-empty string.
        stack.Children.Add(Ui.Chip(item.Dosage == "" ? "Dose not recorded" : item.Dosage, "blue"));
        var route = Display.Route(item.Route);
        if (route is { Length: > 0 })
        {
            stack.Children.Add(Ui.Chip(route, "teal"));
        }

        // The badge follows Level: out → "bad", low → "warn", otherwise "good". A waiting
        // indicator is appended for items marked Pending.
        stack.Children.Add(level == "out"
            ? Glance.Badge("Out of stock", "bad", "package-x")
            : level == "low"
                ? Glance.Badge("Low stock", "warn", "triangle-alert")
                : Glance.Badge("In stock", "good", "circle-check"));
        if (item.Pending)
        {
            stack.Children.Add(Ui.Waiting());
        }

        return stack;
    }

    /// <summary>
    /// Edit, update-stock and delete buttons shared by the list card and the detail header. The
    /// accessible name uses the trimmed "medication dosage", so an empty dose leaves no trailing
    /// space.
    /// </summary>
    private StackPanel Actions(StockItem item, string currency)
    {
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var name = (item.Medication + " " + item.Dosage).Trim();
        var edit = Ui.IconAction("pencil", "Edit medicine", name: "Edit " + name);
        edit.Click += async (_, _) => await EditAsync(item, currency);
        var update = Ui.IconAction("arrow-up-down", "Update stock", tone: "primary", name: "Update " + name + " stock");
        update.Click += async (_, _) => await MovementAsync(item, null);
        var delete = Ui.IconAction("\ue74d", "Delete", tone: "danger", name: "Delete " + name);
        delete.Click += async (_, _) => await DeleteAsync(item);
        stack.Children.Add(edit);
        stack.Children.Add(update);
        stack.Children.Add(delete);
        return stack;
    }

    /// <summary>
    /// Shows the add or edit dialog: add when existing is null, edit otherwise. Only add mode shows
    /// an initial quantity. The page is rebuilt only when the dialog closes through a successful
    /// save.
    /// </summary>
    private async Task EditAsync(StockItem? existing, string currency)
    {
        // Suggest medicine names already used elsewhere, or already typed here, rather than make
        // the clinic spell out the same one twice. It is only a suggestion: a new one stays free.
        var (medications, _) = await SafetyService.ListsAsync();

        var medication = new AutoSuggestBox
        {
            Header = "Medicine name",
            PlaceholderText = "Choose or type a medicine",
            Text = existing?.Medication ?? "",
            MaxSuggestionListHeight = 260,
        };
        Suggestions.Attach(medication, medications, 1, 8);

        var dosage = new TextBox
        {
            Header = "Dose / strength",
            PlaceholderText = "For example: 500 mg",
            Text = existing?.Dosage ?? "",
            MaxLength = 80,
        };
        // Routes and unit types are (code, label) pairs. The combo boxes show the labels, and the
        // selected index maps back to the code when saving. A new item starts at BY_MOUTH and
        // TABLET. A stored code that is not in the list leaves the box unselected, which blocks
        // the save below.
        var routes = Clinical.Routes.ToList();
        var route = new ComboBox
        {
            Header = "Route",
            PlaceholderText = "Select route",
            ItemsSource = routes.Select(r => r.Item2).ToList(),
            SelectedIndex = routes.FindIndex(r => r.Item1 == (existing?.Route ?? "BY_MOUTH")),
        };
        var units = Core.Data.ClinicStore.UnitTypes.ToList();
        var unit = new ComboBox
        {
            Header = "Medicine type",
            PlaceholderText = "Select medicine type",
            ItemsSource = units.Select(u => u.Item2).ToList(),
            SelectedIndex = units.FindIndex(u => u.Item1 == (existing?.UnitType ?? "TABLET")),
        };
        // The price is edited in currency units but stored in cents, so 250 cents is shown as
        // 2.50. An empty box gives NaN, which the save handler rejects.
        var price = new NumberBox
        {
            Header = $"Unit price ({currency})",
            Value = (existing?.UnitPriceCents ?? 0) / 100.0,
            Minimum = 0,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            NumberFormatter = new DecimalFormatter { FractionDigits = 2, IntegerDigits = 1 },
        };
        // Only added to the form in add mode. In edit mode its value stays 0 and is not sent,
        // because UpdateStockItem takes no quantity.
        var initial = new NumberBox
        {
            Header = "Initial quantity",
            Value = 0,
            Minimum = 0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var threshold = new NumberBox
        {
            Header = "Low-stock warning level",
            Value = existing?.LowStockThreshold ?? 10,
            Minimum = 0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12, Width = 500 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Lays the fields out on a two-column grid, left to right, where each entry spans 1 or 2
        // columns. In add mode: name on row 0, dose and route on row 1, type and price on row 2,
        // initial quantity and warning level on row 3, error on row 4. In edit mode the warning
        // level sits alone on row 3, because the error needs both columns and wraps to row 4.
        var fields = new List<(FrameworkElement Element, int Columns)>
        {
            (medication, 2),
            (dosage, 1),
            (route, 1),
            (unit, 1),
            (price, 1),
        };
        if (existing is null)
        {
            fields.Add((initial, 1));
        }
        fields.Add((threshold, 1));
        fields.Add((error, 2));

        var row = 0;
        var column = 0;
        foreach (var (element, columns) in fields)
        {
            // Starts a new row when the next field would overflow the two columns.
            if (column + columns > 2)
            {
                column = 0;
                row++;
            }

            // Rows are added only as the layout reaches them, each sized to its content.
            if (grid.RowDefinitions.Count <= row)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, columns);
            if (element is Control control)
            {
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            grid.Children.Add(element);
            column += columns;
        }

        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = existing is null ? "Add medicine" : "Edit medicine",
            Glyph = existing is null ? "\ue710" : "\ue70f",
            Content = grid,
            PrimaryButtonText = existing is null ? "Add medicine" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        // The deferral keeps the dialog open while the save is awaited. On an ArgumentException or
        // InvalidOperationException, including one raised during the store call, the message goes
        // to the InfoBar and args.Cancel keeps the dialog open. The finally block always completes
        // the deferral, so the dialog never stays blocked.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // Only the two combo boxes are checked here, although the message also names the
                // medicine and dose.
                if (route.SelectedIndex < 0 || unit.SelectedIndex < 0)
                {
                    throw new ArgumentException("Enter a valid medicine name, dose, route, and type.");
                }

                if (double.IsNaN(price.Value))
                {
                    throw new ArgumentException("Enter a valid unit price with up to two decimal places.");
                }

                // The price is rounded to two decimals, so 2.499 is saved as 2.50. An empty
                // threshold becomes 0, and a fractional one is truncated by the int cast, so 7.8
                // becomes 7.
                var details = new StockDetails(medication.Text, dosage.Text, routes[route.SelectedIndex].Item1,
                    units[unit.SelectedIndex].Item1, decimal.Round((decimal)price.Value, 2),
                    double.IsNaN(threshold.Value) ? 0 : (int)threshold.Value);
                // The opening quantity follows the same rules: empty gives 0, and fractions are
                // truncated.
                var opening = double.IsNaN(initial.Value) ? 0 : (int)initial.Value;
                await App.Data(store =>
                {
                    if (existing is null)
                    {
                        store.AddStockItem(details, opening);
                    }
                    else
                    {
                        store.UpdateStockItem(existing.LocalId, details);
                    }
                });
                ShellPage.Current?.Changed();
            }
            catch (Exception problem) when (problem is ArgumentException or InvalidOperationException)
            {
                error.Message = problem.Message;
                error.IsOpen = true;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Rebuilds only after a successful save. Cancel, or a save that failed and then was
        // cancelled, leaves the page as it is.
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Shows the stock-change dialog. With existing null it adds a movement to item. Otherwise it
    /// edits that movement, starting from its quantity, date and note.
    /// </summary>
    private async Task MovementAsync(StockItem item, StockMovement? existing)
    {
        // The clinic's "today" comes from the store. It is the default date for a new movement and
        // the latest date the picker allows, so updates cannot be dated in the future.
        var clinicToday = await App.Data(store => store.Today);
        // NaN leaves the box empty for a new movement instead of showing 0.
        var change = new NumberBox
        {
            Header = "Quantity change",
            PlaceholderText = "For example: 20 or -3",
            Value = existing?.QuantityChange ?? double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var date = new CalendarDatePicker
        {
            Header = "Update date",
            Date = new DateTimeOffset((existing is null ? clinicToday : DateOnly.ParseExact(existing.RecordedOn, "yyyy-MM-dd", CultureInfo.InvariantCulture)).ToDateTime(TimeOnly.MinValue)),
            MaxDate = new DateTimeOffset(clinicToday.ToDateTime(TimeOnly.MinValue)),
        };
        var note = new TextBox
        {
            Header = "Note",
            PlaceholderText = "For example: New delivery",
            Text = existing?.Note ?? "",
            MaxLength = 500,
        };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };
        var stack = new StackPanel { Spacing = 12, Width = 440 };
        stack.Children.Add(new TextBlock
        {
            Text = $"Use a positive number when adding stock and a negative number for corrections or disposal. Current stock: {item.Quantity} {Unit(item.UnitType, item.Quantity)}.",
            Style = Ui.Style("Muted"),
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var control in new Control[] { change, date, note })
        {
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        stack.Children.Add(change);
        stack.Children.Add(date);
        stack.Children.Add(note);
        stack.Children.Add(error);

        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = existing is null ? "Update stock" : "Edit history",
            Note = (item.Medication + " " + item.Dosage).Trim(),
            Glyph = "\ue7b8",
            Content = stack,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // Rejects an empty box or a fractional value such as 2.5. A whole number, positive
                // or negative, goes on to the date check.
                if (double.IsNaN(change.Value) || change.Value != Math.Round(change.Value))
                {
                    throw new ArgumentException("Enter a non-zero whole-number stock change.");
                }

                // The date picker can be cleared, so a missing date is reported through the same
                // error path.
                var chosenDate = date.Date ?? throw new ArgumentException("Choose the date of the update.");
                var quantity = (int)change.Value;
                // Keeps only the calendar date of the chosen value. The values are copied out of
                // the controls before the store call.
                var on = DateOnly.FromDateTime(chosenDate.Date);
                var text = note.Text;
                await App.Data(store =>
                {
                    if (existing is null)
                    {
                        store.AddStockMovement(item.LocalId, quantity, on, text);
                    }
                    else
                    {
                        store.UpdateStockMovement(existing.LocalId, quantity, on, text);
                    }
                });
                ShellPage.Current?.Changed();
            }
            catch (Exception problem) when (problem is ArgumentException or InvalidOperationException)
            {
                error.Message = problem.Message;
                error.IsOpen = true;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Deletion is offered only when PageKit.Online is true when the dialog opens. Offline, the PIN
    /// box is replaced by a note and the primary button text is empty, so the dialog cannot return
    /// Primary.
    /// </summary>
    private async Task DeleteAsync(StockItem item)
    {
        var online = PageKit.Online;
        var pin = new PasswordBox 
        {
            Header = "Deletion PIN (if you set one)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxLength = 64,
        };
        var stack = new StackPanel { Spacing = 12, Width = 440 };
        stack.Children.Add(new Border 
        { 
            Background = Ui.Brush("#FEF2F2"), 
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4), 
            Padding = new Microsoft.UI.Xaml.Thickness(14, 12, 14, 12),
            Child = new TextBlock 
            { 
                Text = $"This removes {item.Medication} {item.Dosage} and its stock history. Existing prescription charges remain unchanged.", 
                Foreground = Ui.Brush("#991B1B"), 
                TextWrapping = TextWrapping.Wrap 
            } 
        });
        if (online)
        {
            stack.Children.Add(pin);
        }
        else
        {
            stack.Children.Add(PageKit.Note(
                "Removing a medicine needs an internet connection, because ixralio.com checks your deletion PIN. Everything else on this page works offline.",
                "\ueb5e", "amber"));
        }
        var dialog = new AppDialog 
        { 
            XamlRoot = XamlRoot, 
            Title = "Delete medicine", 
            Content = stack, 
            PrimaryButtonText = online ? "Delete" : "", 
            CloseButtonText = online ? "Cancel" : "Close", 
            Glyph = "\ue74d", 
            Danger = true 
        };
        // The PIN is read after the dialog closes; it is empty if nothing was typed. After the
        // store call the page is rebuilt, and if a sync service is registered a sync run is
        // awaited.
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            var entered = pin.Password;
            await App.Data(store => store.DeleteStockItem(item.LocalId, entered));
            ShellPage.Current?.Changed();
            await RefreshAsync();
            var service = AppServices.Current.Sync;
            if (service is not null)
            {
                await service.RunAsync();
            }
        }
    }

    /// <summary>
    /// Larger meter for list cards and the detail view. It uses the same three-times-threshold
    /// scale as the glance rows, with the tone taken from Level, so "ok" items show as "good".
    /// </summary>
    private FrameworkElement Meter(StockItem item)
    {
        var level = Level(item);
        var meter = Glance.Meter(item.Quantity, Math.Max(item.LowStockThreshold * 3, 1),
            level == "out" ? "bad" : level == "low" ? "warn" : "good",
            $"{item.Medication} {item.Dosage}: {item.Quantity} in stock, warning level {item.LowStockThreshold}");
        meter.Width = 240;
        meter.HorizontalAlignment = HorizontalAlignment.Left;
        meter.Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0);
        return meter;
    }

    /// <summary>
    /// Builds the detail view for one item in place of the list. RefreshAsync calls it when openId
    /// matches an item, and it fills Root directly.
    /// </summary>
    private void ShowMedicine(StockItem item, string currency, DateOnly today)
    {
        var level = Level(item);
        var controls = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        // Back is enabled only when the shell has history. "Medicine stockpile" asks the shell to
        // go up to this page type, which leads back to the list.
        var back = new Button
        {
            Content = Ui.Icon("arrow-left", 14),
            Width = 32,
            Height = 32,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            IsEnabled = ShellPage.Current?.CanGoBack ?? false,
        };
        ToolTipService.SetToolTip(back, "Back");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(back, "Back");
        back.Click += (_, _) => ShellPage.Current?.GoBack();
        var all = new Button
        {
            Content = "Medicine stockpile",
            Height = 32,
            Padding = new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0),
            FontSize = 13.5,
        };
        all.Click += (_, _) => ShellPage.Current?.GoUp(typeof(StockpilePage));
        controls.Children.Add(back);
        controls.Children.Add(all);
        Root.Children.Add(controls);

        var header = PageKit.Header(item.Medication, "", Actions(item, currency));
        Root.Children.Add(header);
        var statusChips = Chips(item, null);
        // The negative top margin pulls the status chips up under the header, whose description
        // line is empty.
        statusChips.Margin = new Microsoft.UI.Xaml.Thickness(0, -26, 0, 0);
        Root.Children.Add(statusChips);

        // The first column holds the on-hand block at its natural width, and each of the three
        // details below gets an equal star column after it.
        var stats = new Grid { ColumnSpacing = 48 };
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var onHand = new StackPanel();
        onHand.Children.Add(new TextBlock
        {
            Text = item.Quantity.ToString("N0", Culture),
            FontSize = 36,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush(level == "ok" ? "#047857" : "#C2410C"),
        });
        onHand.Children.Add(new TextBlock { Text = Unit(item.UnitType, item.Quantity) + " available", Style = Ui.Style("Muted") });
        onHand.Children.Add(Meter(item));
        stats.Children.Add(onHand);

        // Unit(item.UnitType, 1) gives the singular word, so the label reads "Price per tablet".
        // The dispensed figure uses the same 30-day window as the list.
        var details = new[]
        {
            ($"Price per {Unit(item.UnitType, 1)}", Display.Money(item.UnitPriceCents, currency)),
            ("Warning level", item.LowStockThreshold.ToString("N0", Culture)),
            ("Dispensed in the last 30 days", Dispensed(item, today).ToString("N0", Culture)),
        };
        for (var i = 0; i < details.Length; i++)
        {
            stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(new TextBlock { Text = details[i].Item1, Style = Ui.Style("Muted"), TextWrapping = TextWrapping.Wrap });
            cell.Children.Add(new TextBlock { Text = details[i].Item2, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#0F172A") });
            Grid.SetColumn(cell, i + 1);
            stats.Children.Add(cell);
        }
        Root.Children.Add(new Border { Style = Ui.Style("Card"), Padding = new Microsoft.UI.Xaml.Thickness(24), Child = stats });

        Root.Children.Add(new TextBlock { Text = "Stock update history", Style = Ui.Style("SectionTitle"), FontSize = 18, Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, -8) });
        // The history is wrapped in a card only when there are movements. An empty history shows
        // its message without a card.
        Root.Children.Add(item.Movements.Count == 0
            ? History(item)
            : new Border { Style = Ui.Style("Card"), Padding = new Microsoft.UI.Xaml.Thickness(24, 8, 24, 8), Child = History(item) });
    }

    /// <summary>
    /// One list card. The whole card is a button that navigates to this page with "medicine:" +
    /// LocalId, which OnNavigatedTo turns into the detail view. The action buttons are layered over
    /// the card in the same Grid cell.
    /// </summary>
    private FrameworkElement ItemCard(StockItem item, string currency, DateOnly today)
    {
        var level = Level(item);
        var dispensed = Dispensed(item, today);
        var grid = new Grid { ColumnSpacing = 20 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The fixed 124-wide third column stays empty inside the card, leaving room at the right
        // for the action buttons laid over it.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });

        var detail = new StackPanel { Spacing = 6 };
        var statusChips = Chips(item, item.Medication);
        detail.Children.Add(statusChips);
        detail.Children.Add(new TextBlock
        {
            Text = $"{Display.Money(item.UnitPriceCents, currency)} per {Unit(item.UnitType, 1)} · alert at {item.LowStockThreshold}" + (dispensed > 0 ? $" · {dispensed:N0} dispensed in the last 30 days" : ""),
            Style = Ui.Style("Muted"),
        });
        detail.Children.Add(Meter(item));
        grid.Children.Add(detail);

        var count = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        count.Children.Add(new TextBlock
        {
            Text = item.Quantity.ToString("N0", Culture),
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Ui.Brush(level == "ok" ? "#047857" : "#C2410C"),
        });
        count.Children.Add(new TextBlock { Text = Unit(item.UnitType, item.Quantity) + " available", Style = Ui.Style("Caption"), HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(count, 1);
        grid.Children.Add(count);

        var name = (item.Medication + " " + item.Dosage).Trim();
        var content = new Button
        {
            Style = Ui.Style("RowCardButton"),
            Padding = new Microsoft.UI.Xaml.Thickness(22),
            Content = grid,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(content, "Open " + name);
        content.Click += (_, _) => ShellPage.Current?.Open(typeof(StockpilePage), MedicinePrefix + item.LocalId);

        var actions = Actions(item, currency);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 22, 0);
        // Both children share the Grid's single cell. actions is added after content, so it is
        // drawn on top, and its 22 right margin matches the card's padding.
        return new Grid { Children = { content, actions } };
    }

    /// <summary>
    /// Lists the item's movements in the order item.Movements holds them, or a single "No stock
    /// updates yet." line when there are none.
    /// </summary>
    private StackPanel History(StockItem item)
    {
        var stack = new StackPanel { Spacing = 0 };
        if (item.Movements.Count == 0)
        {
            stack.Children.Add(new TextBlock { Text = "No stock updates yet.", Style = Ui.Style("Muted") });
            return stack;
        }

        foreach (var movement in item.Movements)
        {
            var row = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 10),
                BorderBrush = Ui.Brush("#EEF3F8"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, Ui.Hair),
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { Spacing = 2 };
            var change = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            // Positive changes get a "+" and green text. Negative values already carry their minus
            // sign and are shown in red. The unit word uses the change itself, so −1 reads
            // "tablet".
            change.Children.Add(new TextBlock
            {
                Text = $"{(movement.QuantityChange > 0 ? "+" : "")}{movement.QuantityChange} {Unit(item.UnitType, movement.QuantityChange)}",
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush(movement.QuantityChange > 0 ? "#047857" : "#B91C1C"),
            });
            // Movements that are Pending or Estimated show the waiting indicator.
            if (movement.Pending || movement.Estimated)
            {
                change.Children.Add(Ui.Waiting());
            }

            text.Children.Add(change);
            // Prescription movements are always labelled as dispensing. Other movements show their
            // note, or "Manual update" when the note is null.
            text.Children.Add(new TextBlock { Text = Display.Date(movement.RecordedOn) + " · " + (movement.Source == "PRESCRIPTION" ? "Prescription dispensing" : movement.Note ?? "Manual update"), Style = Ui.Style("Muted") });
            row.Children.Add(text);
            // Only MANUAL movements that are not Estimated can be edited. Prescription movements
            // cannot be changed from here.
            if (movement.Source == "MANUAL" && !movement.Estimated)
            {
                var edit = new HyperlinkButton
                { 
                    Content = "Edit history", 
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                edit.Click += async (_, _) => await MovementAsync(item, movement);
                Grid.SetColumn(edit, 1);
                row.Children.Add(edit);
            }
            stack.Children.Add(row);
        }

        return stack;
    }
}
