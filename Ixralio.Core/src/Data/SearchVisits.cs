using System.Collections.Generic;

namespace Ixralio.Core.Data;

/// <summary>Result of a visit search: the merged filter, the chips, the hit rows, the total match count, whether the hits were capped, and whether the AI layer was used.</summary>
public sealed record SmartSearchResult(VisitFilter Filter, List<SearchChip> Chips, List<ClinicSearchHit> Hits, int Total, bool Capped, bool Ai);

/// <summary>A saved visit reduced to the fields the search matches against.</summary>
public sealed record SearchableVisit(
    string Day,
    string Status,
    string Diagnosis,
    string Text,
    double? Systolic, double? Diastolic, bool BpAbnormal,
    double? Pulse, double? Weight, double? Bmi,
    IReadOnlyList<string> Signs);
