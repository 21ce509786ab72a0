/*
 * Shows a modal form that registers a new patient or edits an existing one, then saves the result.
 * ShowAsync fills the controls from the existing record and lays them out with Place. It also ties
 * the gender picker to the pregnancy/breastfeeding picker. On the primary button it builds a
 * PatientDetails and creates or updates the patient through App.Data. An ArgumentException shows
 * its message in the InfoBar and keeps the dialog open. After the dialog closes, a newly created
 * patient's id goes to PatientPage.StartHistoryFor, and the saved patient is returned, or null if
 * nothing was saved.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Ixralio.Windows.Pages;

/// <summary>Add/edit a patient's demographic details.</summary>
public static class PatientDialog
{
    /// <summary>
    /// Passing null runs the dialog in registration mode: empty fields, the registration title and
    /// the Create button.
    /// </summary>
    public static Task<Patient?> AddAsync(XamlRoot root) => ShowAsync(root, null);

    public static async Task<Patient?> ShowAsync(XamlRoot root, Patient? existing)
    {
        var first = new TextBox { Header = "First name", Text = existing?.FirstName ?? "", MaxLength = 100 };
        var last = new TextBox { Header = "Last name", Text = existing?.LastName ?? "", MaxLength = 100 };
        // A missing or unparsable stored date leaves dob null, so all three pickers start
        // unselected. For example, "1985-03-07" selects day index 6 and month index 2.
        DateOnly? dob = DateOnly.TryParse(existing?.DateOfBirth, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        // Years run newest first, from the current year back 130 years, so index 0 is this year. A
        // stored year outside that span makes IndexOf return -1, which leaves the year unselected.
        var years = Enumerable.Range(0, 131).Select(back => DateTime.Now.Year - back).ToList();
        var day = new ComboBox { PlaceholderText = "Day", ItemsSource = Enumerable.Range(1, 31).ToList(), SelectedIndex = dob is { } selected ? selected.Day - 1 : -1 };
        // The culture's MonthNames array holds 13 entries with a trailing empty one, hence
        // Take(12). A selected index plus one is the month number.
        var month = new ComboBox
        {
            PlaceholderText = "Month",
            ItemsSource = System.Globalization.CultureInfo.GetCultureInfo("en-GB").DateTimeFormat.MonthNames.Take(12).ToList(),
            SelectedIndex = dob is { } selectedMonth ? selectedMonth.Month - 1 : -1,
        };
        var year = new ComboBox
        {
            PlaceholderText = "Year",
            ItemsSource = years,
            SelectedIndex = dob is { } selectedYear ? years.IndexOf(selectedYear.Year) : -1,
        };
        AutomationProperties.SetName(day, "Day of birth");
        AutomationProperties.SetName(month, "Month of birth");
        AutomationProperties.SetName(year, "Year of birth");
        var dateGrid = new Grid { ColumnSpacing = 12 };
        dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // Column widths are in the ratio 1 : 2 : 1.3, so the month picker gets twice the day
        // picker's share of width.
        dateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        Place(dateGrid, day, 0, 0);
        Place(dateGrid, month, 0, 1);
        Place(dateGrid, year, 0, 2);
        // Builds the stored yyyy-MM-dd text from the three picker indexes.
        string DateValue()
        {
            // Returns an empty string whenever any of the three parts is still unselected.
            if (day.SelectedIndex < 0 || month.SelectedIndex < 0 || year.SelectedIndex < 0) return "";
            // Rejects days that don't exist in the chosen month. For 29 February 2023 the day
            // index is 28 and DaysInMonth is 28, so the result is empty. In 2024 the same picks
            // give "2024-02-29".
            if (day.SelectedIndex >= DateTime.DaysInMonth(years[year.SelectedIndex], month.SelectedIndex + 1)) return "";
            return $"{years[year.SelectedIndex]:0000}-{month.SelectedIndex + 1:00}-{day.SelectedIndex + 1:00}";
        }
        var dateBlock = new StackPanel { Spacing = 8 };
        dateBlock.Children.Add(new TextBlock { Text = "Date of birth", FontSize = 14, Foreground = Ui.Brush("#334862") });
        dateBlock.Children.Add(dateGrid);

        var gender = new ComboBox { Header = "Gender", ItemsSource = ClinicStore.Genders, SelectedItem = existing?.Gender, HorizontalAlignment = HorizontalAlignment.Stretch };
        var phone = new TextBox
        {
            Header = "Phone (optional)",
            Text = existing?.Phone ?? "",
            MaxLength = 30,
            InputScope = Scope(InputScopeNameValue.TelephoneNumber),
        };
        var email = new TextBox
        {
            Header = "Email (optional)",
            Text = existing?.Email ?? "",
            MaxLength = 254,
            InputScope = Scope(InputScopeNameValue.EmailSmtpAddress),
        };
        var address = new TextBox
        {
            Header = "Home address (optional)",
            Text = existing?.Address ?? "",
            MaxLength = 300,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Printed on disease notifications to the MOH",
        };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var statuses = ReproductiveStatus.Options;
        // FindIndex yields -1 when there is no existing patient or its code matches no option,
        // which leaves the placeholder showing.
        var status = new ComboBox
        {
            Header = "Pregnancy / breastfeeding",
            ItemsSource = statuses.Select(option => option.Label).ToList(),
            PlaceholderText = "Not recorded",
            SelectedIndex = Array.FindIndex(statuses, option => option.Code == existing?.ReproductiveStatus),
        };
        void SyncStatus()
        {
            // The status picker shows only when the gender is exactly "Female". Any other gender
            // collapses it without clearing its selection.
            bool female = gender.SelectedItem is "Female";
            status.Visibility = female ? Visibility.Visible : Visibility.Collapsed;
            // Default an unrecorded female patient being registered to NONE;
            // a recorded value is left untouched.
            if (female && existing is null && status.SelectedIndex < 0)
                status.SelectedIndex = Array.FindIndex(statuses, option => option.Code == "NONE");
        }
        gender.SelectionChanged += (_, _) => SyncStatus();

        var panel = new Grid { ColumnSpacing = 12, RowSpacing = 12, Width = 480 };
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        // Seven auto-height rows, one for each row index 0–6 used by the Place calls below.
        for (int i = 0; i < 7; i++) panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(panel, first, 0, 0);
        Place(panel, last, 0, 1);
        Place(panel, dateBlock, 1, 0, 2);
        Place(panel, gender, 2, 0);
        Place(panel, phone, 2, 1);
        Place(panel, email, 3, 0, 2);
        Place(panel, address, 4, 0, 2);
        Place(panel, status, 5, 0, 2);
        Place(panel, error, 6, 0, 2);
        // Gender's initial SelectedItem is set before the handler is attached, so this call makes
        // the first visibility and default match the prefilled gender.
        SyncStatus();

        var dialog = new AppDialog
        {
            XamlRoot = root,
            Title = existing is null ? "Register new patient" : "Edit patient details",
            Glyph = existing is null ? "\uE8FA" : "\uE70F",
            Note = existing is null ? "Enter the patient's basic information." : existing.FullName,
            Content = panel,
            PrimaryButtonText = existing is null ? "Create Patient" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        Patient? saved = null;
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral holds the dialog open while the async save runs. Setting Cancel in the
            // catch then keeps it open so the error can be fixed.
            var deferral = args.GetDeferral();
            try
            {
                // The status code comes from the picker only for Female with a selection.
                // Otherwise the existing stored value is passed through, which is null for a new
                // patient.
                var details = new PatientDetails(
                    first.Text, last.Text, DateValue(), gender.SelectedItem as string ?? "",
                    gender.SelectedItem as string == "Female" && status.SelectedIndex >= 0
                        ? statuses[status.SelectedIndex].Code : existing?.ReproductiveStatus,
                    phone.Text, email.Text, address.Text);
                // A new patient is created; an edited one is updated and reloaded.
                saved = await App.Data<Patient>(store =>
                {
                    if (existing is null) return store.CreatePatient(details);
                    store.UpdatePatient(existing.LocalId, details);
                    // The reload gives the caller the patient as stored after the update, not the
                    // pre-edit object.
                    return store.GetPatient(existing.LocalId)!;
                });
                // Tells the current shell page, if there is one, that data changed after a
                // successful save.
                ShellPage.Current?.Changed();
            }
            catch (ArgumentException ex) { error.Message = ex.Message; error.IsOpen = true; args.Cancel = true; }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        // A newly registered patient goes straight to history-taking.
        if (existing is null && saved is not null) PatientPage.StartHistoryFor = saved.LocalId;
        return saved;
    }

    /// <summary>
    /// Controls are stretched to fill their cell. Non-Control elements such as the date StackPanel
    /// keep their own alignment.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column, int span = 1)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, span);
        if (element is Control control)
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(element);
    }
    /// <summary>
    /// Wraps one input scope name so touch keyboards offer a telephone or email layout.
    /// </summary>
    private static InputScope Scope(InputScopeNameValue value) => new() { Names = { new InputScopeName(value) } };
}
