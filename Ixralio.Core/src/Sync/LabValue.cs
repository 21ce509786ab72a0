using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

/// <summary>
/// A number a patient enters herself rather than takes from a report, such as a meter reading or a
/// blood pressure, keyed so it can be looked up by what it measures.
/// </summary>
public sealed record LabValue(
    int Id,
    string Key,
    string Value,
    string Unit,
    string MeasuredAt,
    string EnteredByName)
{
    /// <summary>What it is called, said the way a letter would.</summary>
    public string Label => LabCatalogue.Label(Key);

    /// <summary>The entered value with its unit, as the catalogue phrases it.</summary>
    public string Text => LabCatalogue.EnteredValueText(Key, Value, Unit);
}
