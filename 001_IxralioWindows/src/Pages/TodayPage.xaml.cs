using System;
using System.Collections.Generic;
using Ixralio.Core.Data;
using Ixralio.Core.Sync;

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
