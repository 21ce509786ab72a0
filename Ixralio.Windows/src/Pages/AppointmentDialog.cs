/*
 * Shows a modal dialog that books a new appointment or edits or deletes an existing one. ShowAsync
 * first reads the server time zone and, only for a new booking with no given patient, loads up to
 * 500 patients through App.Data; it then builds the controls into a StackPanel hosted in an
 * AppDialog. The primary-button handler validates the form, turns the picked date and time into a
 * day plus an "HH:mm" string, and calls the store's create or update. Any ArgumentException is
 * shown in an InfoBar and keeps the dialog open. Delete closes the form and asks for confirmation
 * in a second dialog; after any write the shell page is notified, and the method returns true.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixralio.Core.Data;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

/// <summary>The appointment booking / edit dialog.</summary>
public static class AppointmentDialog
{
    /// <summary>Shows the dialog. <paramref name="existing"/> null books a new one for
    /// <paramref name="patient"/>; otherwise edits in place. Returns true when saved or deleted.</summary>
    public static async Task<bool> ShowAsync(XamlRoot root, Patient? patient,
        Appointment? existing = null, DateOnly? day = null, string? reason = null)
    {
        // Dates are judged against the *server's* local today, so resolve that zone before
        // building the date options — never the device's clock or zone.
        var zone = await App.Data(s => s.ServerTimeZone);

        // Only a new booking without a given patient needs the list to pick from.
        var patients = patient is null && existing is null
            ? await App.Data(s => s.GetPatients(null, 500)) : [];

        // This box is placed in the panel only when neither a patient nor an existing appointment
        // is given, and it searches just the preloaded list.
        var search = new AutoSuggestBox
        {
            Header = "Patient", PlaceholderText = "Search by name or number",
            QueryIcon = new SymbolIcon(Symbol.Find), HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // This is the given patient, or null. In the picker case it changes only when a suggestion
        // is chosen, so typing a name without picking it leaves the value as it was.
        var chosen = patient;
        search.TextChanged += (sender, args) =>
        {
            // Skips changes made by the control itself, such as the text it writes when a
            // suggestion is chosen, so the list is not rebuilt then.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            var text = sender.Text.Trim();
            // Matches name or number case-insensitively and keeps at most 10 hits, each shown as
            // "name · number"; an empty or blank query clears the list.
            sender.ItemsSource = string.IsNullOrEmpty(text) ? null : patients
                .Where(p => p.FullName.Contains(text, StringComparison.OrdinalIgnoreCase)
                            || p.PatientNumber.Contains(text, StringComparison.OrdinalIgnoreCase))
                .Take(10).Select(p => p.FullName + " · " + p.PatientNumber).ToList();
        };
        // Matches the picked text back to a patient by rebuilding the same "name · number" string.
        // The first of any identical pair wins, and no match sets chosen to null.
        search.SuggestionChosen += (_, args)
            => chosen = patients.FirstOrDefault(p => p.FullName + " · " + p.PatientNumber == args.SelectedItem as string);

        // The existing appointment stores a real UTC instant; the form works in server-zone wall time.
        var serverWall = existing is { } e ? TimeZoneInfo.ConvertTime(e.StartsAt, zone) : (DateTimeOffset?)null;
        // The start date comes from the existing appointment's server-zone date, else the day
        // argument, else the device's current date.
        var date = new CalendarDatePicker
        {
            Header = "Date", HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{dayofweek.abbreviated} {day.integer} {month.abbreviated} {year.full}",
            Date = serverWall is { } wall
                ? new DateTimeOffset(wall.Date)
                : (day is { } d ? new DateTimeOffset(d.ToDateTime(default)) : DateTimeOffset.Now.Date),
        };
        // Starts checked only when editing an appointment that has no scheduled time.
        var anyTime = new CheckBox { Content = "No set time", IsChecked = existing is not null && !existing.HasScheduledTime };
        // Starts at 09:00 unless the existing appointment has a time. The null-forgiving operator
        // holds because serverWall is set only when existing is non-null.
        var time = new TimePicker
        {
            Header = "Time", ClockIdentifier = "24HourClock", MinuteIncrement = 5,
            SelectedTime = serverWall is not null && existing!.HasScheduledTime
                ? serverWall.Value.TimeOfDay : new TimeSpan(9, 0, 0),
        };
        anyTime.Checked += (_, _) => time.IsEnabled = false;
        anyTime.Unchecked += (_, _) => time.IsEnabled = true;
        // IsChecked was set in the initializer before the handlers were attached, so the starting
        // enabled state is synced here by hand.
        time.IsEnabled = !anyTime.IsChecked!.Value;

        // The reason text is taken from the existing appointment first, then the reason argument,
        // then left empty.
        var reasonBox = new TextBox { Header = "Reason", Text = existing?.Reason ?? reason ?? "", MaxLength = 500 };
        var notes = new TextBox
        {
            Header = "Notes (optional)", Text = existing?.Notes ?? "", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Height = 80, MaxLength = 2000,
        };
        // "Completed" is only offered for a booking that is already completed.
        var statuses = ClinicStore.AppointmentStatuses
            .Where(name => name != "Completed" || existing?.Status == "Completed").ToList();
        // This combo box is added to the panel only when editing, so a new booking always goes
        // through the create call with no status.
        var status = new ComboBox
        {
            Header = "Status", ItemsSource = statuses,
            SelectedItem = existing?.Status ?? "Scheduled", HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // The save handler opens this bar with the message of a failed validation.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };
        var panel = new StackPanel { Spacing = 12, Width = 440 };
        if (patient is null && existing is null)
        {
            panel.Children.Add(search);
        }
        else
        {
            // The banner uses the given patient's name, or the existing appointment's PatientName
            // when no patient was passed.
            panel.Children.Add(PatientBanner(patient?.FullName ?? existing!.PatientName));
        }
        panel.Children.Add(date);

        // Quick-date chips: skip a calendar trip for the common "see them again soon" intervals.
        if (existing is null)
        {
            // Chip dates count from today in the server zone, matching how dates are judged, even
            // when the device's date differs.
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.Now, zone).DateTime);
            var quick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, -4, 0, 0) };
            AutomationProperties.SetName(quick, "Quick dates");
            var chips = new List<(Button Chip, DateOnly Day)>();

            // Re-run whenever the date changes — paints the chip matching the current choice
            // blue-tinted, so the connection between the button and the date it set stays visible
            // after editing the picker afterwards.
            void Highlight()
            {
                // When the picker has no date, current is null and no chip is highlighted.
                var current = date.Date is { } stamp ? DateOnly.FromDateTime(stamp.Date) : (DateOnly?)null;
                foreach (var (chip, chipDay) in chips)
                {
                    var isSelected = current == chipDay;
                    chip.Background = Ui.Brush(isSelected ? "#EFF6FF" : "#FFFFFF");
                    chip.BorderBrush = Ui.Brush(isSelected ? "#60A5FA" : "#E2E8F0");
                    chip.Foreground = Ui.Brush(isSelected ? "#1E40AF" : "#475569");
                }
            }

            // The chips are Today (gap 0), Tomorrow (gap 1), then each FollowUpGaps entry; if
            // server today is 3 March, "1 week" gives 10 March.
            foreach (var (label, gapDays) in new[] { ("Today", 0), ("Tomorrow", 1) }.Concat(FollowUpGaps))
            {
                var chipDay = today.AddDays(gapDays);
                var chip = new Button { Content = label, FontSize = 12, Padding = new Thickness(8, 2, 8, 3), MinHeight = 0, MinWidth = 0 };
                // The tooltip always uses the en-GB format, whatever the user's culture.
                ToolTipService.SetToolTip(chip, chipDay.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-GB")));
                // Setting the date raises DateChanged, which re-runs Highlight.
                chip.Click += (_, _) => date.Date = new DateTimeOffset(chipDay.ToDateTime(TimeOnly.MinValue));
                chips.Add((chip, chipDay));
                quick.Children.Add(chip);
            }
            date.DateChanged += (_, _) => Highlight();
            // The picker's date was set before the handler was attached, so the first paint
            // happens here.
            Highlight();
            panel.Children.Add(quick);
        }

        var timeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        timeRow.Children.Add(time);
        anyTime.VerticalAlignment = VerticalAlignment.Bottom;
        timeRow.Children.Add(anyTime);
        panel.Children.Add(timeRow);
        panel.Children.Add(reasonBox);
        panel.Children.Add(notes);
        if (existing is not null)
        {
            panel.Children.Add(status);
        }
        panel.Children.Add(error);

        var dlg = new AppDialog { XamlRoot = root };
        dlg.Title = existing is null ? "Book an appointment" : "Edit appointment";
        dlg.Glyph = "\uE787";
        dlg.Content = panel;
        dlg.PrimaryButtonText = existing is null ? "Book" : "Save";
        // An empty label hides the Delete button, so only an edit can end with the Secondary
        // result.
        dlg.SecondaryButtonText = existing is null ? "" : "Delete";
        dlg.CloseButtonText = "Cancel";
        dlg.DefaultButton = ContentDialogButton.Primary;
        var saved = false;
        dlg.PrimaryButtonClick += async (_, args) =>
        {
            // Without the deferral, the dialog would close before the awaited save finishes and
            // before a validation error could cancel the close.
            var deferral = args.GetDeferral();   // stay open across the async save
            try
            {
                // Form checks throw ArgumentException so they share one error path with
                // ArgumentExceptions thrown by the store calls.
                if (existing is null && chosen is null)
                {
                    throw new ArgumentException("Choose the patient from the list.");
                }
                if (date.Date is null)
                {
                    throw new ArgumentException("Choose a date.");
                }

                var day = DateOnly.FromDateTime(date.Date.Value.Date);
                // An empty string means no set time; otherwise hours and minutes are zero-padded,
                // so 9:05 becomes "09:05".
                var hhmm = anyTime.IsChecked == true || time.SelectedTime is not { } sel
                    ? "" : $"{sel.Hours:00}:{sel.Minutes:00}";

                await App.Data(store =>
                {
                    if (existing is null)
                    {
                        store.CreateAppointment(chosen!.LocalId, day, hhmm, reasonBox.Text, notes.Text);
                    }
                    else
                    {
                        // If no status item is selected, the appointment's current status is sent
                        // back unchanged.
                        store.UpdateAppointment(existing.LocalId, day, hhmm, reasonBox.Text, notes.Text,
                            status.SelectedItem as string ?? existing.Status);
                    }
                });
                // saved is set only after the awaited write succeeds, so a failed write never
                // makes the method return true.
                saved = true;
                ShellPage.Current?.Changed();
            }
            catch (ArgumentException ex)
            {
                error.Message = ex.Message;
                error.IsOpen = true;
                // Cancelling the click keeps the dialog open so the user can correct the form.
                args.Cancel = true;
            }
            finally
            {
                // The deferral is completed on both paths; until then the dialog cannot finish
                // closing.
                deferral.Complete();
            }
        };

        var result = await dlg.ShowAsync();
        if (result == ContentDialogResult.Secondary && existing is not null)
        {
            // The Close button is the default here, so pressing Enter cancels rather than deletes.
            var confirm = new AppDialog
            {
                XamlRoot = root, Title = "Delete this appointment?",
                Glyph = "\uE74D", Danger = true,
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, FontSize = 14,
                    Foreground = Ui.Brush("#475569"),
                    Text = $"{existing.PatientName}, " +
                           $"{TimeZoneInfo.ConvertTime(existing.StartsAt, zone)
                               .ToString(existing.HasScheduledTime ? "ddd d MMM yyyy, HH:mm" : "ddd d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-GB"))}. This action cannot be undone.",
                },
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Cancelling here falls through to return saved, which is false because the form was
            // closed with Delete, not a save.
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                await App.Data(store => store.DeleteAppointment(existing.LocalId));
                ShellPage.Current?.Changed();
                return true;
            }
        }
        // This is true only when the primary handler completed a create or update.
        return saved;
    }

    /// <summary>Selected-patient chip at the top of the dialog (new appointments filed from a
    /// chart, editing existing ones).</summary>
    private static Border PatientBanner(string name)
    {
        // The banner is a row with an initials avatar next to the full name, wrapped in an inset
        // border.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new Border
        {
            Style = Ui.Style("Avatar"), Width = 36, Height = 36,
            Child = new TextBlock { Text = Ui.Initials(name), Style = Ui.Style("AvatarText"), FontSize = 13 },
        });
        row.Children.Add(new TextBlock { Text = name, Style = Ui.Style("RowTitle"), VerticalAlignment = VerticalAlignment.Center });
        return new Border { Style = Ui.Style("Inset"), Padding = new Thickness(10), Child = row };
    }

    /// <summary>Follow-up intervals offered as quick dates, counted from the server's local today.</summary>
    public static readonly (string Label, int Days)[] FollowUpGaps =
        [("1 week", 7), ("2 weeks", 14), ("1 month", 30), ("3 months", 91)];
}
