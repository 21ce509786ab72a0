/*
 * Immutable records for locally held medication stock: each item carries its quantity movements, a
 * nullable server id, a sync version and a pending flag. StockDetails holds descriptive fields,
 * with price as a decimal instead of integer cents.
 */
using System.Collections.Generic;

namespace Ixralio.Core.Data;

public sealed record StockItem
{
    public required string LocalId { get; init; }

    public int? ServerId { get; init; }

    public required string Medication { get; init; }

    public string Dosage { get; init; } = "";

    public string Route { get; init; } = "UNSPECIFIED";

    public string UnitType { get; init; } = "TABLET";

    public int UnitPriceCents { get; init; }

    public int LowStockThreshold { get; init; }

    public int Quantity { get; init; }

    public long SyncVersion { get; init; }

    public bool Pending { get; init; }

    public IReadOnlyList<StockMovement> Movements { get; init; } = [];

    /// <summary>
    /// Inclusive at the threshold, so quantity 5 with threshold 5 counts as low.
    /// </summary>
    public bool IsLow => Quantity <= LowStockThreshold;
}

public sealed record StockMovement(
    string LocalId,
    int? ServerId,
    string StockLocalId,
    int QuantityChange,
    string RecordedOn,
    string Note,
    string Source,
    long SyncVersion,
    bool Pending,
    bool Estimated);

public sealed record StockDetails(
    string Medication,
    string Dosage,
    string Route,
    string UnitType,
    decimal UnitPrice,
    int LowStockThreshold);
