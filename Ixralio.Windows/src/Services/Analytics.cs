/*
 * Positional records hold summary measures, lab trends and counted shares; Change and Lines may be
 * null, and LabTrend's range texts stay settable, defaulting to empty.
 */
using Ixralio.Core;

namespace Ixralio.Windows.Services;

public sealed record SummaryMeasure(string Key, string Label, string Tone,
    string Value, string Unit, string Date, string Flag,
    (double Delta, string Date)? Change, List<(string Name, List<TrendPoint> Values)>? Lines);

public sealed record LabTrend(string Label, string Group, List<TrendPoint> Points)
{
    public string Range { get; set; } = "";
    public string RangeDate { get; set; } = "";
}

public sealed record Share(string Label, int Count, string? Rest = null);
