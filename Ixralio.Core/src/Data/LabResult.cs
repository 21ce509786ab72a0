namespace Ixralio.Core.Data;

/// <summary>One lab parameter from a prescription's parsed lab assessment.</summary>
public sealed record LabResult(string Key, string Value, string Unit, string Flag, string Range)
{
    /// <summary>True when the flag marks this one off its reference range.</summary>
    public bool IsOff => Flag is "HIGH" or "LOW";
}
