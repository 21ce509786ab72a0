using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Ixralio.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixralio.Windows.Pages;

/// <summary>
/// A patient's chart.
/// </summary>
public sealed partial class PatientPage : Page, IRefreshable
{
    /// <summary>Whether a group is the one picked to report on.</summary>
    private bool isPickedLabGroup(Core.Data.LabCatalogue.Group group) => group.Id == labGroupId;

    /// <summary>Whether a group carries the given id.</summary>
    private static bool isLabGroup(Core.Data.LabCatalogue.Group group, string id) => group.Id == id;

    /// <summary>Report on another group.</summary>
    private void pickLabGroup(string id)
    {
        labGroupId = id;
        // This clears a message from the previous group so it does not show under the new one.
        labSaid = null;
        Render(false);
    }

    /// <summary>Remember the day the values were measured on.</summary>
    private void labDateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        // A cleared picker gives no date, and then the last chosen day is kept rather than
        // dropped.
        if (args.NewDate is { } date)
            labMeasuredOn = DateOnly.FromDateTime(date.Date);
    }

    /// <summary>Say on the add button how many values would be saved.</summary>
    private void refreshAddButton(Button add)
    {
        var count = LabFilled().Count;
        // Zero or one value both read "Add value"; the zero case is covered by disabling the
        // button below.
        add.Content = labBusy ? "Saving…" : count > 1 ? $"Add {count} values" : "Add value";
        add.IsEnabled = !labBusy && count > 0;
    }

    private async void addLab(Button add)
    {
        var connection = Connection;
        // The busy flag stops a second click from sending the same values again while a save is
        // still under way.
        if (connection is null || labBusy) return;

        var fields = LabFilled();
        if (fields.Count == 0) return;

        labBusy = true;
        labSaid = null;
        // The button is redrawn before the await so it shows "Saving…" and stays disabled during
        // the send.
        refreshAddButton(add);
        try
        {
            var (api, patientId) = connection.Value;
            // With no day picked, the values are sent as measured on ReportsToday. The day is
            // always written as year-month-day in invariant digits, whatever the PC's culture.
            var measuredOn = labMeasuredOn ?? ReportsToday;
            var added = await api.AddLabValuesAsync(patientId, measuredOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), fields);

            // Everything they typed is where it belongs now, so let go of their drafts.
            profileLabValues = [.. added, .. profileLabValues ?? []];
            labDrafts.Clear();
            labCustom.Clear();
            // One blank row is put back so there is always a free row to type into.
            labCustom.Add((string.Empty, string.Empty, string.Empty));
        }
        catch (Core.Sync.RecordsProblem error)
        {
            labSaid = error.Message;
        }
        catch (Core.Sync.NotLinkedException)
        {
            labSaid = "This PC is no longer linked to Ixralio.";
        }

        // The flag is also cleared after either handled error, so the button comes back and the
        // drafts stay for another try.
        labBusy = false;
        Render(false);
    }

    /// <summary>Start a blank value to type into.</summary>
    private void addLabRow(object sender, RoutedEventArgs e)
    {
        labCustom.Add((string.Empty, string.Empty, string.Empty));
        Render(false);
    }

    /// <summary>Keep a typed row's test, value and unit.</summary>
    private void labRowChanged(int at, TextBox test, TextBox value, TextBox unit, Button add)
    {
        labCustom[at] = (test.Text, value.Text, unit.Text);
        refreshAddButton(add);
    }

    /// <summary>Drop a typed row.</summary>
    private void removeLabRow(int at)
    {
        labCustom.RemoveAt(at);
        Render(false);
    }

    /// <summary>Keep what was typed for a catalogue test.</summary>
    private void labDraftChanged(Core.Data.LabCatalogue.Test test, TextBox value, TextBox unit, Button add)
    {
        labDrafts[test.Key] = (value.Text, unit.Text);
        refreshAddButton(add);
    }

    /// <summary>Where a run of values of one test sorts; unknown tests go last.</summary>
    private static int labOrder(IReadOnlyDictionary<string, int> order, List<Core.Sync.LabValue> values) =>
        order.GetValueOrDefault(values[0].Key, int.MaxValue);

    /// <summary>Whether a value is on its way off the server.</summary>
    private bool isRemoving(Core.Sync.LabValue item) => labRemoving.Contains(item.Id);

    private async void removeLabValue(Core.Sync.LabValue item)
    {
        await RemoveLabValueAsync(item);
    }

    /// <summary>Run something once the element has loaded, after what is already queued.</summary>
    private void runWhenLoaded(FrameworkElement element, Action act)
    {
        void loaded(object sender, RoutedEventArgs e)
        {
            // The handler unhooks itself, so the action runs on the first load only.
            element.Loaded -= loaded;
            // Low priority lets work already queued, such as layout, finish first.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => act());
        }

        element.Loaded += loaded;
    }

    /// <summary>Add the typed allergy and draw the chart again.</summary>
    internal async Task AddAllergyAsync(TextBox box)
    {
        var name = box.Text;
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await App.Data(store => store.AddAllergy(patientLocalId!, name));
            ShellPage.Current?.Changed();
            await RefreshAsync();
        }
        catch (ArgumentException error)
        {
            App.Current?.Window?.ShowError("Couldn't add the allergy", error.Message);
        }
    }

    /// <summary>Ask which day the fever began on, and tell the server if it changed.</summary>
    private async Task ChangeOnsetAsync(Core.Sync.DengueWatch watch)
    {
        // If the server's today can't be read, nothing is asked.
        if (Core.Data.Dengue.ParseDay(watch.Today) is not { } today) return;

        var picker = new CalendarDatePicker
        {
            Header = "The fever began on",
            Date = AsOffset(Core.Data.Dengue.ParseDay(watch.OnsetDay) ?? today),
            MinWidth = 240,
            // Two weeks back at most; days ahead of today are not days of fever.
            MinDate = AsOffset(today.AddDays(-13)),
            MaxDate = AsOffset(today),
            DateFormat = "{dayofweek.abbreviated} {day.integer} {month.abbreviated} {year.full}",
        };

        var preview = new TextBlock { Style = Ui.Style("Muted") };
        ShowFeverDayPreview(preview, picker, today);

        var panel = new StackPanel { Spacing = 8, Width = 320 };
        panel.Children.Add(picker);
        panel.Children.Add(preview);

        var answer = await new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = "Change the first day of fever",
            Note = patient?.FullName,
            Glyph = "\uE787",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        }.ShowAsync();
        // Cancel, or a picker left without a date, changes nothing.
        if (answer != ContentDialogResult.Primary || picker.Date is not { } chosen) return;

        var day = Core.Data.Dengue.DayText(DateOnly.FromDateTime(chosen.Date));
        // Same day as before: nothing to change.
        if (day == watch.OnsetDay) return;

        await ChangeDengueAsync("onset", OnsetChange(day));
    }

    /// <summary>Ask before removing something; true if they said yes.</summary>
    private async Task<bool> askAsync(string message, string action)
    {
        var dialog = new AppDialog
        {
            XamlRoot = XamlRoot,
            Title = message,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            Glyph = "\uE74D",
            Danger = true,
        };

        // Any way of closing except the action button counts as no.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
