using System.Globalization;
using System.Linq;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using History = Ixralio.Windows.Services.History;

namespace Ixralio.Windows.Pages;

/// <summary>The dialog for recording a vaccination: what was given, when, and when it's due next. The
/// vaccine is a suggestion list with free text; the quick picks set the next-due date from the given date
/// so the common interval is one click.</summary>
public static class VaccinationDialog
{
    /// <summary>A patient record is capped at this many vaccination entries.</summary>
    private const int MaxDoses = 100;

    /// <summary>How far forward "next dose due" quick-picks go. Each sets the next-due date to the given
    /// date plus the interval (the months added first, then the days).</summary>
    private static readonly (string Label, int Days, int Months)[] NextDuePicks =
    {
        ("1 week", 7, 0),
        ("1 month", 0, 1),
        ("6 months", 0, 6),
        ("1 year", 0, 12),
        ("10 years", 0, 120),
    };

    private static readonly CultureInfo British = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>Returns true when a dose was added, so the caller can reload its own list.</summary>
    public static async Task<bool> AddAsync(XamlRoot root, Patient patient)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);

        var vaccine = new AutoSuggestBox
        {
            Header = "Vaccine",
            PlaceholderText = "Choose or type a vaccine",
            MaxSuggestionListHeight = 280,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        vaccine.TextChanged += (sender, args) =>
        {
            // Only typing refilters the list. Text set by picking a suggestion does not reopen it.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                sender.ItemsSource = Suggestions(sender.Text.Trim());
        };
        vaccine.GotFocus += (_, _) =>
        {
            // An empty box shows the whole list on focus, for browsing before typing.
            if (vaccine.Text.Trim() == "")
            {
                vaccine.ItemsSource = History.CommonVaccines;
                vaccine.IsSuggestionListOpen = true;
            }
        };

        // Index 0 means no dose was recorded, and it is saved as an empty string.
        var doseNames = new List<string> { "Not recorded" };
        doseNames.AddRange(History.VaccineDoses);
        var dose = new ComboBox
        {
            Header = "Dose",
            ItemsSource = doseNames,
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // A dose cannot be given in the future.
        var given = new CalendarDatePicker
        {
            Header = "Given on",
            Date = On(today),
            MaxDate = On(today),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
        };
        // The next-due date starts from tomorrow, matching the default given date of today.
        var nextDue = new CalendarDatePicker
        {
            Header = "Next dose due (optional)",
            PlaceholderText = "If another dose is due",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{day.integer} {month.abbreviated} {year.full}",
            MinDate = On(today.AddDays(1)),
        };
        var chipRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, -4, 0, 0),
        };
        AutomationProperties.SetName(chipRow, "Next dose due in");
        chipRow.Children.Add(new TextBlock
        {
            Text = "In",
            FontSize = 12,
            Foreground = Ui.Brush("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Months are added before days, and AddMonths clamps to the month's end, so "1 month" from
        // 31 January lands on the last day of February. Without a given date there is no target.
        DateOnly? Target(int days, int months) =>
            Date(given) is { } from ? from.AddMonths(months).AddDays(days) : null;

        var chips = new List<(Button Button, int Days, int Months)>();
        foreach (var pick in NextDuePicks)
        {
            var button = new Button { Content = pick.Label, FontSize = 12, Padding = new Thickness(8, 2, 8, 3), MinHeight = 0, MinWidth = 0 };
            button.Click += (_, _) =>
            {
                if (Target(pick.Days, pick.Months) is not { } target) return;
                // A chip toggles: clicking the one whose date is already set clears the next-due
                // date instead of setting it again.
                nextDue.Date = Date(nextDue) == target ? null : On(target);
            };
            chips.Add((button, pick.Days, pick.Months));
            chipRow.Children.Add(button);
        }

        // The chips need a given date to count from, so they are disabled while it is empty.
        void RefreshChips()
        {
            var from = Date(given);
            foreach (var (button, days, months) in chips)
                button.IsEnabled = from is not null;
        }

        // Moving the given date keeps the next-due date from being picked on or before it.
        given.DateChanged += (_, _) =>
        {
            if (Date(given) is { } date)
                nextDue.MinDate = On(date.AddDays(1));
            RefreshChips();
        };
        nextDue.DateChanged += (_, _) => RefreshChips();
        RefreshChips();

        var note = new TextBox { Header = "Batch number or note (optional)", MaxLength = 300, PlaceholderText = "e.g. Batch AB123, given at the clinic" };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var dateRow = new Grid { ColumnSpacing = 12 };
        dateRow.ColumnDefinitions.Add(new ColumnDefinition());
        dateRow.ColumnDefinitions.Add(new ColumnDefinition());
        dateRow.Children.Add(dose);
        Grid.SetColumn(given, 1);
        dateRow.Children.Add(given);

        var content = new StackPanel { Spacing = 12, Width = 440 };
        content.Children.Add(vaccine);
        content.Children.Add(dateRow);
        content.Children.Add(nextDue);
        content.Children.Add(chipRow);
        content.Children.Add(note);
        content.Children.Add(error);

        bool added = false;
        var dialog = new AppDialog
        {
            XamlRoot = root,
            Title = "Add vaccination",
            Note = patient.FullName,
            Glyph = "syringe",
            Content = content,
            PrimaryButtonText = "Add vaccination",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the save is awaited. It is completed in the
            // finally block so the dialog can never be left waiting.
            var deferral = args.GetDeferral();
            try
            {
                // Runs of spaces collapse to one and the ends are trimmed, so "  Hep   B " is
                // saved as "Hep B".
                string vaccineName = string.Join(' ', vaccine.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (vaccineName == "")
                    throw new ArgumentException("Enter the vaccine.");
                if (vaccineName.Length > 120)
                    throw new ArgumentException("Keep the vaccine's name to 120 characters.");

                var givenDate = Date(given);
                var nextDueDate = Date(nextDue);
                // The order rule is checked again at save time, so it holds whatever dates the
                // pickers ended up with.
                if (givenDate is { } g && nextDueDate is { } nd && nd <= g)
                    throw new ArgumentException("The next dose has to be due after the date this one was given.");

                string[] row =
                {
                    vaccineName,
                    dose.SelectedIndex > 0 ? (string)dose.SelectedItem! : "",
                    VaccinationDate(givenDate),
                    VaccinationDate(nextDueDate),
                    note.Text.Trim(),
                };

                await App.Data(store =>
                {
                    // The patient is read again inside the store call, so the cap and the appended
                    // row work on the stored record rather than on the copy passed in.
                    var current = store.GetPatient(patient.LocalId)
                        ?? throw new InvalidOperationException("This patient is no longer on this PC.");
                    var entries = History.ReadEntries(current.Vaccinations, History.VaccinationFields);
                    // Only entries with a non-blank vaccine name count, so with 100 named entries
                    // the 101st is refused.
                    if (entries.Count(entry => entry[0].Trim() != "") >= MaxDoses)
                        throw new ArgumentException($"Record no more than {MaxDoses} vaccine doses.");
                    entries.Add(row);
                    // Allergies and blood group are written back unchanged, with null stored as an
                    // empty string.
                    store.UpdateMoreHistory(patient.LocalId,
                        new MoreHistory(History.WriteVaccinations(entries), current.OtherAllergies ?? "", current.BloodGroup ?? ""));
                });
                // This is set only after the save returns, so the caller reloads its list only
                // when a dose was really added.
                added = true;
                ShellPage.Current?.Changed();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                error.Message = ex.Message;
                error.IsOpen = true;
                // Cancelling keeps the dialog open with the error showing, so the input is not
                // lost.
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        await dialog.ShowAsync();
        return added;
    }

    /// <summary>Midnight local time, as the date pickers expect.</summary>
    internal static DateTimeOffset On(DateOnly day) => new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// Only the calendar day is kept, and the picker's time of day is dropped.
    /// </summary>
    internal static DateOnly? Date(CalendarDatePicker picker) => picker.Date is { } date ? DateOnly.FromDateTime(date.Date) : null;

    /// <summary>The common vaccines that match what's been typed: the ones that start with it, then the
    /// ones that have it inside — both groups in the list's own order, with the rest kept out of the way.
    /// Blank shows them all, for someone who knows the list but not the letter the name starts with.</summary>
    internal static IReadOnlyList<string> Suggestions(string text)
    {
        if (text == "")
            return History.CommonVaccines;
        // A prefix match ranks first, and the second group excludes those names so none appears
        // twice.
        var starts = History.CommonVaccines.Where(name => name.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        var within = History.CommonVaccines.Where(name => !name.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                                                          && name.Contains(text, StringComparison.OrdinalIgnoreCase));
        return starts.Concat(within).ToArray();
    }

    /// <summary>How a dose's dates are kept on the record: year, month, day, so a date sorts the way it
    /// reads.</summary>
    internal static string VaccinationDate(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
}
