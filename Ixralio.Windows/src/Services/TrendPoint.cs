namespace Ixralio.Windows.Services;

/// <summary>One point on a trend graph: its date, its value, its label and an optional flag.</summary>
public sealed record TrendPoint(string Date, double Value, string Label, string Flag = "");
