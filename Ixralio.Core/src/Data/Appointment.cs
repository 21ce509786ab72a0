/*
 * Immutable record for one appointment; the required members must be set in the object
 * initializer, and the rest keep their defaults.
 */
using System;

namespace Ixralio.Core.Data;

public sealed record Appointment
{
    public required string LocalId { get; init; }

    public int? ServerId { get; init; }

    public required string PatientLocalId { get; init; }

    public string PatientName { get; init; } = "";

    public string PatientNumber { get; init; } = "";

    public required DateTimeOffset StartsAt { get; init; }

    /// <summary>
    /// Starts as true unless an initializer sets it to false.
    /// </summary>
    public bool HasScheduledTime { get; init; } = true;

    public required string Reason { get; init; }

    public string? Notes { get; init; }

    public string Status { get; init; } = "Scheduled";

    /// <summary>
    /// Whole cents kept as an integer, so 1500 stands for 15.00.
    /// </summary>
    public int PrepaidCents { get; init; }

    public long SyncVersion { get; init; }

    public bool Pending { get; init; }
}
