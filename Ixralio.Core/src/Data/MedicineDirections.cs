namespace Ixralio.Core.Data;

/// <summary>
/// One line of directions as the doctor wrote it, before it is worked out how to read it.
/// </summary>
public sealed record DirectionsLine(
    string Medication,
    string Dosage,
    string Route,
    string Frequency,
    string Duration,
    string Instructions);

/// <summary>
/// One piece of what is said, and whether it is in English.
/// </summary>
public sealed record DirectionPart(string Text, bool English);

/// <summary>
/// What a doctor's directions read out as: one piece for the dose, one for how
/// often, one for how long, one for the route, then any advice.
/// </summary>
public sealed record MedicineDirections(
    string Name,
    IReadOnlyDictionary<string, string> Slots,
    DirectionPart Dose,
    DirectionPart Often,
    DirectionPart HowLong,
    DirectionPart Route,
    IReadOnlyList<DirectionPart> Advice)
{
    /// <summary>
    /// Null parts are dropped and the rest keep this order. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<DirectionPart> Line => new[] { Dose, Often, HowLong, Route }.OfType<DirectionPart>().ToList();

    /// <summary>
    /// True if any line part or any piece of advice is in English.
    /// </summary>
    public bool AnyEnglish => Line.Concat(Advice).Any(part => part.English);
}
