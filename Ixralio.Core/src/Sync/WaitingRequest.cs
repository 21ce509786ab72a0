using System.Collections.Generic;

namespace Ixralio.Core.Sync;

/// <summary>One item the hospital has requested the patient answer.</summary>
public sealed record WaitingRequest(
    int Id, string Name, string SentAt, string DueAt, bool Overdue);

/// <summary>The headline figure on the patient home screen.</summary>
public sealed record LatestLab(
    string Label, string Value, string Unit, string Date, string Flag, string Source);

/// <summary>A medical report, whether hospital-issued or self-reported.</summary>
public sealed record RecordReport(
    int Id,
    string Title,
    string Date,
    string Status,
    string Flag,
    IReadOnlyList<string> Conditions,
    bool FromPatient,
    bool HasFile);
