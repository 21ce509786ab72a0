/*
 * Draws the chart sections that come from the server: dengue watch, chronic care, phone calls and
 * lab values. It also carries out the changes started from them and from the page's own actions.
 * Each section writes a heading and then appends its elements to Body. Server changes go through
 * Connection, meaning the records API and the patient's server id, with fields such as dengueBusy
 * and dengueSaid carrying progress and messages between renders. Local changes go through App.Data
 * and are followed, in this order, by ShellPage.Current.Changed and then RefreshAsync, so the
 * shell and the page both pick up the new record.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;

namespace Ixralio.Windows.Pages;

/// <summary>
/// The chart's sections that are read from the server (dengue watch, chronic care, calls, lab
/// values) and the changes made from them.
/// </summary>
public sealed partial class PatientPage
{
    /// <summary>Where the lab entry form sits, to bring it back into view after a redraw.</summary>
    private FrameworkElement? labFormAnchor;

    /// <summary>Reads the server's part of the record in the background; the page redraws as it arrives.</summary>
    private async void LoadServerAsync() => await FetchProfileDataAsync();

    /// <summary>Runs once the navigation has settled, when the shell's own history is known.</summary>
    private void AfterNavigatedTo() => UpdateHistoryButtons();

    /// <summary>
    /// Without a watch, only the heading and an empty state are drawn and no actions are offered.
    /// </summary>
    private void RenderDengue()
    {
        if (dengue is not { } watch)
        {
            Heading("Dengue watch");
            Empty("\uE9CA", "No dengue watch", "A watch is started from a visit, when the patient has a fever.");
            return;
        }
        // Dengue actions are offered only when connected and no other dengue action is in
        // progress, that is while dengueBusy is null.
        var idle = dengueBusy == null && Connection.HasValue;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        var onset = DengueLink("calendar", "Change the first day", idle);
        var end = DengueLink("circle-stop", "End the watch", idle);
        WireDengueButtons(onset, end, watch);
        actions.Children.Add(onset);
        actions.Children.Add(end);
        Heading("Dengue watch", $"Fever since {Dengue.ShortDay(watch.OnsetDay)} · started by {watch.StartedByName}", actions);
        // Done picks green for a finished action and amber for a failed one.
        if (dengueSaid is { } said)
            Body.Children.Add(new TextBlock { Text = said.Item, FontSize = 13.5, Foreground = Ui.Brush(said.Done ? "#047857" : "#B45309"), TextWrapping = TextWrapping.Wrap });
        // The fever-day box takes its natural width in the first column, and the day strip fills
        // the rest.
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.Children.Add(FeverDayBox(watch.FeverDay));
        var days = DengueDays(watch, idle);
        Grid.SetColumn(days, 1);
        top.Children.Add(days);
        Body.Children.Add(top);
        Body.Children.Add(DengueCounts(watch));
        Body.Children.Add(DenguePatient(watch, idle));
        Body.Children.Add(DengueNotice(watch, idle));
    }

    /// <summary>Prints one of the dengue papers while the watch is kept busy; reads the watch again when the paper changed it.</summary>
    private async Task DengueDialogAsync(string key, Func<(RecordsApi Api, int PatientId), Task<bool>> work)
    {
        // Only one dengue action can run at a time, and none can run offline.
        if (Connection is not { } connection || dengueBusy != null) return;
        // The busy key is set and the previous message cleared before redrawing, so the links show
        // as disabled while the work runs.
        dengueBusy = key;
        dengueSaid = null;
        Render(false);
        try
        {
            // The watch is read again only when the work reports a change, the read succeeds, and
            // the page still shows the same server patient after the awaits. Otherwise the result
            // could land on a patient opened in the meantime.
            if (await work(connection) && await ReadDengueAsync(connection.Api, connection.ServerId) is (true, var updated)
                && patient?.ServerId == connection.ServerId)
                dengue = updated;
        }
        catch (Exception error) when (error is RecordsProblem or NotLinkedException)
        {
            // The message is stored with Done false, so RenderDengue shows it in amber.
            dengueSaid = (error.Message, false);
        }
        finally
        {
            // The finally block clears busy on every path, but redraws only on the overview tab,
            // where the section is drawn.
            dengueBusy = null;
            if (tab == "overview") Render(false);
        }
    }

    private void RenderChronicCare()
    {
        // The subtitle lists the known conditions followed by CareHint, and it is null when there
        // are no conditions.
        Heading("Chronic care", care is { Conditions.Count: > 0 } known ? string.Join(", ", known.Conditions) + " · " + CareHint : null);
        if (careSaid is { } said)
            Body.Children.Add(new TextBlock { Text = said, FontSize = 13.5, Foreground = Ui.Brush("#B45309"), TextWrapping = TextWrapping.Wrap });
        // No register entry and an entry with no checks both end in the same empty state.
        if (care is not { Checks.Count: > 0 } shown)
        {
            Empty("\uE95E", "Nothing to follow", "The clinic's care register has no checks for this patient.");
            return;
        }
        var online = Connection.HasValue;
        var rows = new StackPanel();
        for (var index = 0; index < shown.Checks.Count; index++)
            rows.Children.Add(CareRow(shown.Checks[index], online, index == shown.Checks.Count - 1));
        Body.Children.Add(new Border { Style = Ui.Style("Card"), Padding = new Thickness(0), Child = rows });
    }

    private Button CareMarkButton(CareCheck check, string label, string how, bool primary, bool online, bool busy)
    {
        // Marking needs a connection and no care change already in progress.
        var button = new Button { Content = label, FontSize = 13, Padding = new Thickness(12, 4, 12, 5), IsEnabled = online && !busy };
        if (primary) button.Style = Ui.Style("PrimaryButton");
        // The check's label is added to the accessible name so that screen readers can tell apart
        // identical buttons on different rows.
        AutomationProperties.SetName(button, check.Label + ": " + label);
        // The mark goes through ChangeCareAsync, keyed by the check's item, with the how value
        // chosen for this button.
        button.Click += async (_, _) => await ChangeCareAsync(check.Item, api => api.MarkCareAsync(patient!.ServerId!.Value, check.Item, how));
        return button;
    }

    /// <summary>
    /// An undo goes through the same ChangeCareAsync path as a mark, keyed by the same item, and
    /// names the mark by its id.
    /// </summary>
    private Task UndoCareMarkAsync(CareCheck check, int markId) =>
        ChangeCareAsync(check.Item, api => api.UndoCareAsync(patient!.ServerId!.Value, markId));

    private void RenderCalls()
    {
        // Calls can only be logged while connected.
        var log = new Button { Content = CallWords("phone", "Log a call"), Style = Ui.Style("PrimaryButton"), IsEnabled = Connection.HasValue, VerticalAlignment = VerticalAlignment.Top };
        log.Click += LogCall_Click;
        Heading("Phone calls", $"Calls of the last {PhoneCall.BackDays} days: what was said, and what was advised.", log);
        if (callsSaid is { } said)
            Body.Children.Add(new TextBlock { Text = said, FontSize = 13.5, Foreground = Ui.Brush("#B45309"), TextWrapping = TextWrapping.Wrap });
        // While calls is null, a missing callsNote means the read is still running, shown as
        // loading. A note means the calls could not be read here, and the note is shown as the
        // text.
        if (calls is null)
        {
            Empty("\uE717", callsNote == null ? "Loading the calls…" : "Calls are not on this PC", callsNote ?? "They are being read from ixralio.com.", callsNote == null);
            return;
        }
        // An empty list is a finished read with nothing in it, which is kept apart from a read
        // that has not arrived.
        if (calls.Count == 0)
        {
            Empty("\uE717", "No calls logged", "Log a call when the patient phones, or when you phone them.");
            return;
        }
        var online = Connection.HasValue;
        foreach (var call in calls)
            Body.Children.Add(CallCard(call, online));
    }

    /// <summary>The log-a-call dialog's primary button: sends the call and hands it back, or keeps the dialog open with the reason.</summary>
    private async void SaveCall(ContentDialogButtonClickEventArgs args, (RecordsApi Api, int ServerId) connection, RadioButtons direction,
        TextBox spokeWith, CalendarDatePicker day, TimePicker time, TextBox reported, TextBox advice, InfoBar error, Action<PhoneCall> saved)
    {
        // The deferral keeps the dialog waiting for the server. The finally block completes it on
        // every path, so the dialog never stays stuck.
        var deferral = args.GetDeferral();
        try
        {
            // A missing day falls back to today and a missing time to midnight, giving a local
            // date and time with the PC's offset.
            var at = new DateTimeOffset((day.Date ?? DateTimeOffset.Now).Date + (time.SelectedTime ?? TimeSpan.Zero));
            // The time is formatted with the invariant culture so that the user's regional
            // settings cannot change the digits or separators. Direction index 1 sends "OUT" and
            // any other index sends "IN".
            saved(await connection.Api.AddCallAsync(connection.ServerId, at.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                direction.SelectedIndex == 1 ? "OUT" : "IN", spokeWith.Text.Trim(), reported.Text.Trim(), advice.Text.Trim()));
        }
        catch (Exception e) when (e is RecordsProblem or NotLinkedException)
        {
            error.Message = e.Message;
            error.IsOpen = true;
            // Cancelling the click keeps the dialog open with the reason shown. Exceptions other
            // than these two types are not caught here.
            args.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>The values typed in or read from reports, test by test, with the form that adds more.</summary>
    private UIElement LabValuesCard()
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = new Grid();
        head.Children.Add(new TextBlock { Text = "Lab values", Style = Ui.Style("RowTitle"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        // The add/close toggle appears only when connected.
        if (Connection.HasValue)
        {
            var toggle = WordLink(labEntryOpen ? "Close" : "Add values", false, labEntryOpen ? "x" : "plus");
            toggle.HorizontalAlignment = HorizontalAlignment.Right;
            toggle.Click += LabForm_Click;
            head.Children.Add(toggle);
        }
        stack.Children.Add(head);
        if (labEntryOpen)
            stack.Children.Add(labFormAnchor = LabEntryForm());
        // Maps each test key to its position in the flattened catalogue. DistinctBy keeps the
        // first position, so a key listed at 2 and again at 9 maps to 2.
        var order = LabCatalogue.Groups.SelectMany(group => group.Tests).Select((test, at) => (test.Key, at))
            .DistinctBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.at);
        // Readings are grouped by test key, and the groups are sorted through labOrder using that
        // position map.
        foreach (var values in profileLabValues!.GroupBy(value => value.Key).Select(group => group.ToList()).OrderBy(group => labOrder(order, group)))
        {
            var rows = new StackPanel { Spacing = 2 };
            rows.Children.Add(new TextBlock
            {
                Text = $"{LabCatalogue.Find(values[0].Key)?.Label ?? values[0].Key} · {GroupLabel(values[0].Key)} · {Readings(values.Count)}",
                FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            });
            foreach (var value in values)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                line.Children.Add(new TextBlock { Text = LabDay(value.MeasuredAt) + " · " + LabReading(value), FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
                // A reading being removed shows "Removing…" and cannot be removed a second time;
                // offline, removal is disabled altogether.
                var remove = WordLink(isRemoving(value) ? "Removing…" : "Remove", true);
                remove.IsEnabled = Connection.HasValue && !isRemoving(value);
                remove.Click += (_, _) => removeLabValue(value);
                line.Children.Add(remove);
                rows.Children.Add(line);
            }
            stack.Children.Add(rows);
        }
        return new Border { Style = Ui.Style("Card"), Padding = new Thickness(16, 13, 16, 14), Child = stack };
    }

    /// <summary>A small text action on a test's row.</summary>
    private static HyperlinkButton RowAction(string label, string tip, Action act)
    {
        // The tip is both the tooltip and the accessible name, because a short word alone may not
        // say enough.
        var link = WordLink(label);
        ToolTipService.SetToolTip(link, tip);
        AutomationProperties.SetName(link, tip);
        link.Click += (_, _) => act();
        return link;
    }

    /// <summary>Opens a report's stored file inside the app, with this patient as the way back.</summary>
    private void Report(int patientServerId, int reportId, string title) =>
        ShellPage.Current?.Open(typeof(WebPage), new WebArea($"/api/patients/{patientServerId}/reports/{reportId}/file", title,
            typeof(PatientPage), patientLocalId, patient?.FullName));

    /// <summary>Saves a reviewed reply: its flag, and the private note written on it.</summary>
    private Task SetReplyAsync(ThreadReply reply, string flag, string note) => ChangeReplyAsync(reply.Id, async (api, id) =>
    {
        // A null flag counts as empty, so the flag call is made only on a real change. The review
        // note is always sent.
        if (flag != (reply.Flag ?? "")) await api.FlagReplyAsync(id, reply.Id, flag);
        await api.ReviewReplyAsync(id, reply.Id, note);
    }, true);

    private void Message_Click(object sender, RoutedEventArgs e) => Message();

    private async Task ChangeStatusAsync(string status)
    {
        try
        {
            // A rejected status is reported and the method returns early, so nothing is refreshed.
            await App.Data(store => store.SetReproductiveStatus(patientLocalId!, status));
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            App.Current?.Window?.ShowError("Couldn't change the status", error.Message);
            return;
        }
        // The shell is told first, then the page reloads from the store.
        ShellPage.Current?.Changed();
        await RefreshAsync();
    }

    private Task EditVisitAsync(Visit visit)
    {
        // Only opens the visit page for editing; there is nothing to await.
        ShellPage.Current?.Open(typeof(VisitPage), new VisitPage.EditVisit(patientLocalId!, visit.LocalId));
        return Task.CompletedTask;
    }

    private async Task DeleteVisitAsync(Visit visit)
    {
        // A null PIN means the dialog was cancelled, and nothing is deleted.
        if (await AskDeletionPinAsync("Delete this visit?", VisitName(visit) + " and its prescriptions come off the record, here and on ixralio.com when this PC syncs.") is not { } pin)
            return;
        try
        {
            await App.Data(store => store.DeleteVisit(visit.LocalId, pin));
        }
        catch (InvalidOperationException error)
        {
            App.Current?.Window?.ShowError("Couldn't delete the visit", error.Message);
            return;
        }
        ShellPage.Current?.Changed();
        // The deleted visit can no longer be selected, so the selection is cleared before the
        // refresh.
        visitId = null;
        await RefreshAsync();
    }

    private async Task DeleteNoteAsync(ClinicalNote note)
    {
        // Notes are deleted after a plain confirmation, with no PIN asked.
        if (!await askAsync("Delete “" + note.Title + "”?", "Delete")) return;
        await App.Data(store => store.DeleteNote(note.LocalId));
        ShellPage.Current?.Changed();
        noteId = null;
        await RefreshAsync();
    }

    private async void DeletePatient_Click(object sender, RoutedEventArgs e)
    {
        if (patient is not { } shown || await AskDeletionPinAsync("Delete this patient?", $"{shown.FullName} and all their visits, prescriptions, allergies, notes and appointments come off this PC, and off ixralio.com when this PC syncs. This cannot be undone.") is not { } pin)
            return;
        try
        {
            await App.Data(store => store.DeletePatient(shown.LocalId, pin));
        }
        catch (InvalidOperationException error)
        {
            App.Current?.Window?.ShowError("Couldn't delete the patient", error.Message);
            return;
        }
        ShellPage.Current?.Changed();
        // The patient no longer exists, so the page goes up to the patients list instead of
        // refreshing.
        ShellPage.Current?.GoUp(typeof(PatientsPage), null);
    }

    /// <summary>Asks to go ahead with a deletion; the deletion PIN typed, or null when cancelled.</summary>
    private async Task<string?> AskDeletionPinAsync(string title, string text)
    {
        var pin = new PasswordBox { Header = "Deletion PIN (if you set one)", MaxLength = 64 };
        var stack = new StackPanel { Spacing = 12, Width = 440 };
        stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(pin);
        var dialog = new AppDialog { XamlRoot = XamlRoot, Title = title, Content = stack, PrimaryButtonText = "Delete", CloseButtonText = "Cancel", Glyph = "\uE74D", Danger = true };
        // Only the primary button returns the password, which is an empty string when nothing was
        // typed. Any other result returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? pin.Password : null;
    }
}
