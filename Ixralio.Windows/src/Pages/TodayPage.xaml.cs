using System;
using System.Collections.Generic;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>One appointment row in TodayPage's list. Equality covers every
/// field of the row.</summary>
internal sealed record TodayRow(
    string PatientLocalId,
    string Time,
    string Patient,
    string Reason,
    string Status)
{
    /// <summary>True when the status reads "Visited" or "Completed".</summary>
    public bool Seen => Status is "Visited" or "Completed";
    /// <summary>True for the appointment that is marked as the current one.</summary>
    public bool Next { get; init; }
    /// <summary>Server-side id for the patient behind this row, if known.</summary>
    public int? PatientServerId { get; init; }
    /// <summary>Alerts for the patient. Empty when none are known.</summary>
    public IReadOnlyList<RecordAlert> Alerts { get; init; } = Array.Empty<RecordAlert>();
    /// <summary>The patient's most recent past visit, or null when there is none.</summary>
    public Visit? LastVisit { get; init; }
}

/// <summary>The first screen, the sidebar's Dashboard: a greeting, how the day stands, and
/// today's appointments, each opening its patient.</summary>
public sealed partial class TodayPage : Page, IRefreshable
{
    public TodayPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e) => await RefreshAsync();

    public async Task RefreshAsync()
    {
        var (name, rows, nextTime, tomorrow, problems) = await App.Data(store =>
        {
            var zone = store.ServerTimeZone;
            var today = store.Today;
            // Cancelled bookings are not part of the day, as CountAppointments counts it.
            var booked = store.GetAppointments(today, today.AddDays(1)).Where(a => a.Status != "Cancelled").ToList();
            var next = booked.FirstOrDefault(a => a.Status == "Scheduled");
            var rows = booked.Select(a => new TodayRow(a.PatientLocalId, Display.When(a, zone, false), a.PatientName, a.Reason, a.Status)
                { Next = a == next }).ToList();
            return (store.GetSettings().PractitionerName, rows, next is { HasScheduledTime: true } ? Display.When(next, zone, false) : "",
                store.CountAppointments(today.AddDays(1)), store.GetProblems().Count);
        });

        var now = DateTime.Now;
        var next = rows.FirstOrDefault(row => row.Next);
        Root.Children.Clear();
        Root.Children.Add(PageKit.Header(
            Greeting.For(now) + (string.IsNullOrWhiteSpace(name) ? AppServices.Current.DoctorName : name),
            Greeting.Day(now, rows.Count, rows.Count(row => row.Seen), next?.Patient, nextTime, tomorrow)));
        // The sync pill sends doctors here when changes were turned down.
        if (problems > 0)
            Root.Children.Add(PageKit.Card("triangle-alert", "red",
                problems == 1 ? "1 change wasn't saved" : $"{problems} changes weren't saved",
                "ixralio.com turned them down. See what they were and enter them again.",
                PageKit.Button("See what they were", "list", async (_, _) =>
                {
                    await ProblemsDialog.ShowAsync(XamlRoot);
                    await RefreshAsync();
                })));
        var list = new StackPanel { Spacing = 4 };
        foreach (var row in rows) list.Children.Add(Row(row));
        Root.Children.Add(PageKit.Card("calendar", "blue", "Today's appointments",
            rows.Count == 0 ? "Nothing is booked for today." : null, list));
    }

    private static Button Row(TodayRow row)
    {
        var line = new Grid { ColumnSpacing = 14 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(new TextBlock { Text = row.Time, Style = Ui.Style("Muted"), VerticalAlignment = VerticalAlignment.Center });
        var who = new StackPanel();
        who.Children.Add(new TextBlock { Text = row.Patient, Style = Ui.Style("RowTitle") });
        if (row.Reason != "") who.Children.Add(new TextBlock { Text = row.Reason, Style = Ui.Style("Caption") });
        Grid.SetColumn(who, 1);
        line.Children.Add(who);
        var status = row.Next ? Ui.Chip("Next", "blue") : Ui.Chip(row.Status, Ui.StatusTone(row.Status));
        Grid.SetColumn(status, 2);
        line.Children.Add(status);
        var button = new Button { Content = line, Style = Ui.Style("RowCardButton") };
        button.Click += (_, _) => ShellPage.Current?.Open(typeof(PatientPage), row.PatientLocalId);
        return button;
    }
}
