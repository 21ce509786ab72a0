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

/// <summary>Where a paper reading's entry came from: the paper's number and the place on it, whether
/// it was hard to read, and whether the record already holds the same thing.</summary>
public sealed record PaperSource(int Paper, string Where, bool Unclear, bool Already);

public sealed record PaperCondition(string Name, string SinceYear, PaperSource Source);

public sealed record PaperMedicine(string Drug, string Dose, string Frequency, string Written, PaperSource Source);

public sealed record PaperAllergy(string Substance, bool Medicine, string Reaction, PaperSource Source);

public sealed record PaperOperation(string Name, string Year, PaperSource Source);

public sealed record PaperReading(string Key, string Label, string Value, string Unit, string Date, PaperSource Source);
