/*
 * Lists the patients on this PC that match the search box, rebuilding the list on each navigation
 * to the page and on each keystroke. RefreshAsync gathers everything in one App.Data call: today,
 * the server time zone, the visit timeline, today's appointments, the patients with visits to
 * review, the matching patients and the count. It then redraws the header and the rows. A refresh
 * overtaken by a later one discards its result. Each row is a button that opens PatientPage by the
 * patient's local id.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Ixralio.Windows.Pages;

/// <summary>The patients on this PC, found by name, number or phone; each row opens its patient.</summary>
public sealed partial class PatientsPage : Page, IRefreshable
{
    /// <summary>
    /// Counts refreshes started, so each one can tell whether a later refresh has begun.
    /// </summary>
    private int turn;

    public PatientsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e) => await RefreshAsync();

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => await RefreshAsync();

    public async Task RefreshAsync()
    {
        // The search text is read before the await, so the rows match the text that was current
        // when this refresh began.
        var search = SearchBox.Text;
        // A read that a later keystroke has overtaken is not shown.
        var mine = ++turn;
        var (count, rows) = await App.Data(store =>
        {
            var today = store.Today;
            var zone = store.ServerTimeZone;
            var timeline = store.GetPatientTimeline();
            // Covers today up to the next day, leaving out cancelled appointments. When a patient
            // has several, the first one in the returned order gives the time shown.
            var booked = store.GetAppointments(today, today.AddDays(1)).Where(a => a.Status != "Cancelled")
                .GroupBy(a => a.PatientLocalId).ToDictionary(group => group.Key, group => Display.When(group.First(), zone, false));
            // The patients with offline visits to review, which the sidebar's badge counts.
            var review = store.GetVisitsNeedingReview().Select(pair => pair.Patient?.LocalId).ToHashSet();
            var rows = store.GetPatients(search).Select(p =>
            {
                // The last visit is empty when there is no timeline entry, no LastVisit, or DayOf
                // returns null.
                var last = timeline.TryGetValue(p.LocalId, out var seen) && seen.LastVisit is { } at ? Display.DayOf(at) ?? "" : "";
                // The amber state picks the first that applies: the patient's Problem, then a
                // visit to review, then waiting to sync, otherwise nothing.
                return new PatientRow(p.LocalId, p.FullName, Ui.Initials(p.FullName), Display.PatientLine(p, today), p.Phone, p.Email,
                    p.Problem ?? (review.Contains(p.LocalId) ? "Visit to review" : p.Pending ? "Waiting to sync" : ""),
                    last, booked.TryGetValue(p.LocalId, out var time) ? "Today " + time : "",
                    last == "" ? "No visits yet" : "Last visit " + last) { Number = p.PatientNumber };
            }).ToList();
            // PatientCount is called without the search text, unlike GetPatients.
            return (store.PatientCount(), rows);
        });
        // For example, typing "a" then "ab" starts turns 1 and 2. If read 1 finishes last, 1 no
        // longer equals 2 and its rows are dropped.
        if (mine != turn) return;

        // Only a count of exactly 1 takes the singular.
        HeadHost.Content = PageKit.Header("Patients", count == 1 ? "1 patient on this PC" : $"{count} patients on this PC");
        Rows.Children.Clear();
        foreach (var row in rows) Rows.Children.Add(Row(row));
        // With a blank search there are no patients at all; otherwise the search matched none.
        if (rows.Count == 0)
            Rows.Children.Add(Ui.Text(search.Trim() == "" ? "No patients yet. Add one from the sidebar." : "No patient matches that.", "Muted"));
    }

    private static Button Row(PatientRow row)
    {
        var line = new Grid { ColumnSpacing = 12 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(new Border
        {
            Style = Ui.Style("Avatar"), Width = 36, Height = 36,
            Child = new TextBlock { Text = row.Initials, Style = Ui.Style("AvatarText"), FontSize = 13 },
        });
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock { Text = row.Name, Style = Ui.Style("RowTitle") });
        who.Children.Add(new TextBlock { Text = row.Details, Style = Ui.Style("Caption") });
        Grid.SetColumn(who, 1);
        line.Children.Add(who);
        var side = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // A chip is drawn only for a non-empty state, and likewise only for a non-empty time
        // today.
        if (row.State != "") side.Children.Add(Ui.Chip(row.State, "amber"));
        if (row.Today != "") side.Children.Add(Ui.Chip(row.Today, "blue"));
        side.Children.Add(new TextBlock { Text = row.Visits, Style = Ui.Style("Muted"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(side, 2);
        line.Children.Add(side);
        var button = new Button { Content = line, Style = Ui.Style("RowCardButton") };
        // The row opens its patient by local id, read from the row when it is clicked.
        button.Click += (_, _) => ShellPage.Current?.Open(typeof(PatientPage), row.LocalId);
        return button;
    }
}
