namespace Ixralio.Core.Data;

public sealed record PapersReading(
    IReadOnlyList<(int Id, string Title)> Papers,
    IReadOnlyList<string> PatientNames,
    IReadOnlyList<PaperCondition> Conditions,
    IReadOnlyList<PaperMedicine> Medicines,
    IReadOnlyList<PaperAllergy> Allergies,
    IReadOnlyList<PaperOperation> Operations,
    IReadOnlyList<PaperReading> Readings,
    IReadOnlyList<string> CheckThese)
{
    /// <summary>
    /// Counts only the five item lists, so a reading holding just papers, names or check items
    /// still reports nothing found.
    /// </summary>
    public bool NothingFound =>
        Conditions.Count + Medicines.Count + Allergies.Count + Operations.Count + Readings.Count == 0;
}

public sealed record PapersHistory(
    string? Diseases,
    string? Medications,
    string? Surgeries,
    string? OtherAllergies);

public sealed record PapersAdded(
    int Conditions,
    int Medicines,
    int Allergies,
    int Operations,
    int Readings);
