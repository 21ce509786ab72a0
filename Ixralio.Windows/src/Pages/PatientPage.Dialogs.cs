/*
 * Builds three patient-page dialogs from code-created WinUI controls: logging a phone call,
 * opening a conversation with the patient, and adding or editing a clinical note. Each dialog
 * stacks its controls in a StackPanel inside an AppDialog and wires the primary button to a save
 * handler (SaveCall or SaveNoteHandler), which is given the inline error InfoBar and the input
 * controls. After a call is saved, the page's cached call list is updated and the overview is
 * re-rendered, but only if the page still shows the patient the dialog was opened for. Messaging
 * checks the phone number and sync state before it hands off to a web page.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>Logs a phone call with this patient: who called, when, what they said and the advice given.</summary>
    async Task LogCallAsync()
    {
        // Nothing can be logged without both a connection and a loaded patient; the captured
        // connection is what the later patient check compares against.
        if (Connection is not { } connection || patient is not { } current) return;

        var now = DateTime.Now;
        // Index 0, "They called", is preselected, so a direction is always chosen.
        var direction = new RadioButtons { Header = "The call", MaxColumns = 2 };
        direction.Items.Add("They called");
        direction.Items.Add("I called them");
        direction.SelectedIndex = 0;

        var spokeWith = new TextBox { Header = "Spoke with (if not the patient)", PlaceholderText = "Mother", MaxLength = PhoneCall.SpokeWithMax };

        // Only today and the previous 14 days can be picked: if now is a Wednesday, the earliest
        // day offered is the Wednesday two weeks before.
        var day = new CalendarDatePicker
        {
            Date = AsOffset(now),
            MinDate = AsOffset(now.AddDays(-14)),
            MaxDate = AsOffset(now),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{dayofweek.abbreviated} {day.integer} {month.abbreviated} {year.full}",
        };
        AutomationProperties.SetName(day, "Day of the call");

        // Seconds are dropped, so a call logged at 14:37:52 defaults to 14:37.
        var time = new TimePicker { ClockIdentifier = "12HourClock", SelectedTime = new TimeSpan(now.Hour, now.Minute, 0) };
        AutomationProperties.SetName(time, "Time of the call");

        // Row 0 holds the labels and row 1 the pickers; the day column takes the leftover width
        // and the time column only what the picker needs.
        var when = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        when.ColumnDefinitions.Add(new ColumnDefinition());
        when.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        when.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        when.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Closes over the grid, so each element is placed in a cell and added in one step.
        void Place(FrameworkElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            when.Children.Add(element);
        }

        Place(new TextBlock { Text = "Day" }, 0, 0);
        Place(new TextBlock { Text = "Time" }, 0, 1);
        Place(day, 1, 0);
        Place(time, 1, 1);

        var reported = new TextBox
        {
            Header = "What they told you (optional)",
            PlaceholderText = "Fever 39 °C since this evening, drinking well, no vomiting.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 86,
            MaxLength = PhoneCall.TextMax,
        };
        var advice = new TextBox
        {
            Header = "Your advice",
            PlaceholderText = "Paracetamol every 6 hours, plenty of fluids, come in tomorrow morning. Come at once if vomiting or drowsy.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 106,
            MaxLength = PhoneCall.TextMax,
        };
        // A scroll bar appears only once the text outgrows the fixed box heights.
        ScrollViewer.SetVerticalScrollBarVisibility(reported, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(advice, ScrollBarVisibility.Auto);

        // The bar starts with no message and is handed to SaveCall.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(direction);
        panel.Children.Add(spokeWith);
        panel.Children.Add(when);
        panel.Children.Add(reported);
        panel.Children.Add(advice);
        panel.Children.Add(error);

        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = "Log a call",
            Note = current.FullName,
            Glyph = "\uE717",
            Content = panel,
            PrimaryButtonText = "Log the call",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        PhoneCall? saved = null;
        // SaveCall gets the click arguments, so it can keep the dialog open when input fails;
        // saved is set only through the callback.
        dialog.PrimaryButtonClick += (_, args) => SaveCall(args, connection, direction, spokeWith, day, time, reported, advice, error, call => saved = call);

        // A primary close without a saved call means nothing was recorded, so the page is left as
        // it is.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || saved == null) return;

        // The page may have moved on to someone else while the dialog was open.
        if (patient?.ServerId != connection.Item2) return;

        // The list may not have been loaded yet, so it is created on demand.
        calls ??= new List<PhoneCall>();
        calls.Add(saved);
        // A descending ordinal comparison of the CalledAt strings puts the latest call first.
        calls.Sort((a, b) => string.CompareOrdinal(b.CalledAt, a.CalledAt));
        // Clearing this cached value lets it be rebuilt from the updated list.
        callsSaid = null;
        // Other tabs do not show calls, so only the overview is redrawn.
        if (tab == "overview") Render(false);
    }

    /// <summary>Opens the conversation with this patient, or says why it can't.</summary>
    async void Message()
    {
        if (patient == null) return;
        // Trim removes the stray space when the first or last name is empty.
        var name = $"{patient.FirstName} {patient.LastName}".Trim();

        // An empty number and an unusable number get different titles and wording.
        if (!CanWhatsApp(patient.Phone))
        {
            var edit = await new AppDialog
            {
                XamlRoot = XamlRoot,
                Glyph = "\uE717",
                Tone = "amber",
                Title = patient.Phone == "" ? "No phone number to message" : "This number can't be messaged",
                Content = patient.Phone == ""
                    ? patient.FirstName + " has no phone number on record, so there is nowhere to send a message. Add a mobile number in the patient's details and the Message button works straight after."
                    : "The number on record, " + patient.Phone + ", is not one that can be messaged. Correct it in the patient's details and the Message button works straight after.",
                PrimaryButtonText = "Edit patient",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
            }.ShowAsync() == ContentDialogResult.Primary;

            // The page is refreshed only when the details dialog returns a result, not when it is
            // cancelled.
            if (edit && await PatientDialog.ShowAsync(XamlRoot, patient) != null)
                await RefreshAsync();
            return;
        }

        // A patient with no ServerId has not reached the server, and the messages address needs
        // that id.
        if (patient.ServerId is not { } id)
        {
            await new AppDialog
            {
                XamlRoot = XamlRoot,
                Glyph = "\uE895",
                Tone = "amber",
                Title = "Not on ixralio.com yet",
                Content = patient.FirstName + " was added on this PC and has not synced yet. Messages are sent by ixralio.com, so sync first (the button at the top right), then message.",
                CloseButtonText = "Close",
            }.ShowAsync();
            return;
        }

        // Nothing opens if there is no current shell; the page type, local id and name go along
        // with the address.
        ShellPage.Current?.Open(typeof(WebPage), new WebArea($"/messages?patient={id}", "Messages", typeof(PatientPage), patientLocalId, name));
    }

    /// <summary>Adds a clinical note, or edits the one given. True when it was saved.</summary>
    async Task<bool> EditNoteAsync(ClinicalNote? existing)
    {
        var title = new TextBox
        {
            Header = "Title",
            MaxLength = 120,
            Text = existing?.Title ?? "",
            PlaceholderText = "For example: Follow-up consultation",
        };
        var content = new TextBox
        {
            Header = "Note",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 160,
            MaxLength = ClinicStore.MaxNoteLength,
            Text = existing?.Content ?? "",
            PlaceholderText = "Enter the clinical note",
        };
        ScrollViewer.SetVerticalScrollBarVisibility(content, ScrollBarVisibility.Auto);
        // A new note starts unchecked.
        var important = new CheckBox { Content = "Important (shown first)", IsChecked = existing?.Important ?? false };
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };

        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(title);
        panel.Children.Add(content);
        panel.Children.Add(important);
        panel.Children.Add(error);

        // The title and button text depend on whether a note is being added or edited.
        var dialog = new AppDialog { XamlRoot = XamlRoot };
        dialog.Title = existing == null ? "Add a clinical note" : "Edit clinical note";
        dialog.Glyph = "\uE70B";
        dialog.Content = panel;
        dialog.PrimaryButtonText = existing == null ? "Add note" : "Save";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // The handler built here does the saving and is given the error bar to show problems in.
        dialog.PrimaryButtonClick += SaveNoteHandler(existing, title, content, important, error);

        // Closing through the primary button is what counts as saved; Cancel or dismissing returns
        // false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
