/*
 * Immutable records that carry a visit, with its nested prescriptions and requested tests, through
 * sync; they hold data only, and with-expressions give changed copies.
 */
namespace Ixralio.Core.Data;

/// A prescribed medication as exchanged during sync.
public sealed record Prescription(
    string LocalId,
    string Medication,
    string? Dosage,
    string? Route,
    string? Frequency,
    string? Duration,
    string? Instructions,
    int Quantity,
    bool FromStock = false,
    int? HandedOver = default,
    int MedicineFeeCents = 0,
    string? UnitType = null);

/// A visit as exchanged during sync, with its requested tests and
/// prescriptions nested.
public sealed record Visit
{
    /// <summary>
    /// Required members must be set in the object initializer, so every visit has a local id,
    /// patient link, date and reason, while ServerId may stay null.
    /// </summary>
    public required string LocalId { get; init; }
    public int? ServerId { get; init; }

    public required string PatientLocalId { get; init; }

    public required string VisitDate { get; init; }
    public required string Reason { get; init; }
    public string? Investigation { get; init; }
    public string? InvestigationFindings { get; init; }
    public string? Diagnosis { get; init; }
    public string? DiagnosisStatus { get; init; }
    public string? Notes { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers need no null check unless a caller sets null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<RequestedTest> TestsRequested { get; init; } = [];

    /// <summary>
    /// Money is held in whole cents as integers, so 1250 means 12.50.
    /// </summary>
    public int ChargeCents { get; init; }
    public int MedicineChargeCents { get; init; }
    public DateTimeOffset? CounterAt { get; init; }
    public string? CounterByName { get; init; }
    public int? CounterPaidCents { get; init; }
    public IReadOnlyList<Prescription> Prescriptions { get; init; } = [];
    public bool SafetyPending { get; init; }
    public string? SafetyReview { get; init; }
    public long SyncVersion { get; init; }

    public bool Pending { get; init; }
}
