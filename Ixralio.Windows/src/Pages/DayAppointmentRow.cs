using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

namespace Ixralio.Windows.Pages;

/// <summary>
/// One row of <see cref="TodayPage"/> / <see cref="SchedulePage"/>. The visit status arrives as the
/// RAW vocabulary code (<see cref="ClinicVocabularies.Terms.Arrived"/>, …) so a future rename in the
/// vocabulary cannot silently break the <c>Status == "Started"</c> comparison the row builder
/// needs. The <see cref="Appointment"/> is the local source row — it carries the walk-in
/// <c>PatientLocalId</c> that <c>ServerPatientId</c> cannot, and feeds <c>Start</c>
/// (checked-in → with-doctor).
/// </summary>
public sealed record DayAppointmentRow(Appointment Appointment, string When, string Time, string Day, string Patient, string Reason,
    string Status, bool FeePaid, bool Startable = false)
{
    public Visibility StartVisible => Startable ? Visibility.Visible : Visibility.Collapsed;

    public string PatientLocalId => Appointment.PatientLocalId;
    /// <summary>The server-side visit id when this booking is also in OUR own "Coming today" roster,
    /// so it can be moved/cancelled/undone by id; <c>null</c> otherwise.</summary>
    public int? ComingTodayServerId { get; init; }

    /// <summary>Chronic-care checks on this patient; <c>null</c> when none were read.</summary>
    public CareDue? Care { get; init; }
}

/// <summary>Chronic-care chips for a page's rows: one batched read of what is due, and a button that
/// opens the record's chronic care.</summary>
public static class CareChips
{
    /// <summary>Collapsed when there is nothing due.</summary>
    public static Visibility Shown(Ixralio.Core.Sync.CareDue? due) =>
        due is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>What there is to do, then a deep link to the record's chronic care (the row carries
    /// the LOCAL patient id).</summary>
    public static UIElement? Chip(Ixralio.Core.Sync.CareDue? due, string patientLocalId)
    {
        // This uses the same test as Shown, so a collapsed slot never has a chip built for it.
        if (due is null || due.Count == 0) { return null; }
        string what = due.Count == 1 ? "1 check due" : $"{due.Count} checks due";
        string detail = "Chronic care: " + string.Join(", ", due.Labels)
            + (due.Overdue > 0 ? $" ({due.Overdue} overdue)" : "");
        // Any overdue check switches the background, ink and border together, so change all three
        // as a set.
        string ground = due.Overdue > 0 ? "#FFFBEB" : "#F0FDFA";
        string ink = due.Overdue > 0 ? "#78350F" : "#134E4A";
        string edge = due.Overdue > 0 ? "#FDE68A" : "#99F6E4";

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(Services.Glance.Icon("heart-pulse", 12, ink));
        content.Children.Add(new TextBlock { Text = what, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Services.Ui.Brush(ink) });

        var chip = new Button
        {
            Content = content,
            Background = Services.Ui.Brush(ground),
            BorderBrush = Services.Ui.Brush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9, 2, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(chip, detail);
        // The tooltip text is repeated in the automation name, so a screen reader announces the
        // labels and the overdue count.
        AutomationProperties.SetName(chip, $"{what}: {detail}. Open the record's chronic care.");
        // A CLICK is an activation, not a KeyDown — the keyboard path is the same handler.
        chip.Click += (_, _) => ShellPage.Current?.Open(typeof(PatientPage),
            new PatientPage.Place(patientLocalId, "overview", "chronic-care"));
        return chip;
    }

    /// <summary>
    /// This state is static and shared by every page, so one page's read replaces Last for all of
    /// them.
    /// </summary>
    private static string lastKey = "";
    private static DateTime lastAt;
    /// <summary>The last verdict fetched, keyed by SERVER patient id. Handed back again while offline,
    /// for a repeat of the same set within a minute, and after a failed read.</summary>
    public static IReadOnlyDictionary<int, CareDue> Last { get; private set; } = new Dictionary<int, CareDue>();

    /// <summary>One batched read for a page's rows — the previous result when offline or the host serves
    /// no care. The same set is not fetched twice within a minute. Records and link problems are
    /// swallowed here: the chips are a decoration over a grid loaded by the main call.</summary>
    public static async Task<IReadOnlyDictionary<int, CareDue>> ReadAsync(IReadOnlyCollection<int> serverIds)
    {
        // Ids of zero or below are dropped, and duplicates removed and sorted, so the key ignores
        // order: {7, 3, 7, 0} gives "3,7".
        var wanted = serverIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        if (wanted.Count == 0 || !Services.PageKit.Online || Services.AppServices.Current.Records is not { } api) { return Last; }
        string key = string.Join(",", wanted);
        // Only a successful read stamps lastKey and lastAt, so a failed or refused read is retried
        // on the next call.
        if (key == lastKey && (DateTime.UtcNow - lastAt) < TimeSpan.FromMinutes(1)) { return Last; }
        try
        {
            // When the host serves no care, the previous verdict comes back unchanged and the
            // minute window is not restarted.
            if (!await App.Data(store => store.ServerTakes("care"))) { return Last; }
            // The whole map is replaced, so patients missing from this reply lose their chips even
            // if an earlier set had them.
            Last = (await api.GetCareDueAsync(wanted, CancellationToken.None)).ToDictionary(item => item.PatientId);
            (lastKey, lastAt) = (key, DateTime.UtcNow);
        }
        catch (Exception error) when (error is RecordsProblem or NotLinkedException) { return Last; }
        return Last;   // a transient fault never BLANKS chips the page already showed
    }

    /// <summary>Re-fetch on the next call.</summary>
    public static void Forget() { lastAt = default; }
}
