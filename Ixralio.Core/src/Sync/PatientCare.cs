namespace Ixralio.Core.Sync;

/// <summary>One row of a patient's care checklist and its state.</summary>
public sealed record CareCheck(
    string Item, string Label, bool Exam, string Every, string State,
    string LastText, string StateText, string RequestKey, int? MarkId,
    string LastHow, bool MarkedToday)
{
    /// <summary>
    /// Only the exact lowercase states "overdue" and "due" count as due; any other or differently
    /// cased state reads as not due.
    /// </summary>
    public bool Due => State is "overdue" or "due";
}

/// <summary>A patient's disease care: their conditions and the
/// condition-driven checks, with last-done / state.</summary>
public sealed record PatientCare(IReadOnlyList<string> Conditions, IReadOnlyList<CareCheck> Checks);
