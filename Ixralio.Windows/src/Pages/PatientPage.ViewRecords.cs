/*
 * Nested private records for the patient page: one captures the selected tab, section, group,
 * visit and note, the other describes a trend card.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixralio.Windows.Services;

namespace Ixralio.Windows.Pages;

public sealed partial class PatientPage : Page, IRefreshable
{
    private sealed partial record Record;

    private sealed record ViewState(string Tab, string OverviewSection, string AppointmentGroup, string VisitId, string NoteId);

    /// <summary>
    /// Table and Chart are functions that run only when invoked; Legend stays null unless pairs are
    /// given.
    /// </summary>
    private sealed record TrendView(string Key, string Title, string Value, string Caption,
        Action Expand,
        Func<FrameworkElement> Table,
        Func<FrameworkElement> Chart,
        (string Color, string Name)[] Legend = null);
}
