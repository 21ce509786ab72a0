/*
 * Two immutable records carry a new visit's data, with prescriptions passed through the
 * constructor and requested tests set separately.
 */
namespace Ixralio.Core.Data;

/// <summary>Input for opening a visit.</summary>
public sealed record NewVisit(
    string VisitDate,
    string Reason,
    string Investigation,
    string InvestigationFindings,
    string Diagnosis,
    string DiagnosisStatus,
    string Notes,
    decimal Charge,
    IReadOnlyList<NewPrescription> Prescriptions,
    bool SafetyChecked)
{
    /// <summary>
    /// This is set only by an object initializer, so if it is omitted it stays null and readers
    /// must handle that.
    /// </summary>
    public IReadOnlyList<RequestedTest> TestsRequested { get; init; }
}

/// <summary>
/// This is one entry in NewVisit.Prescriptions, and Quantity is 1 when not given.
/// </summary>
public sealed record NewPrescription(
    string Medication,
    string Dosage,
    string Route,
    string Frequency,
    string Duration,
    string Instructions,
    int Quantity = 1);
