namespace Ixralio.Core.Safety;

// Daily dose limits for one drug: adult maximum, child mg/kg and child maximum, with their source.
public sealed record DoseLimit(
    string Rxcui,
    string Name,
    string DrugClass,
    double? AdultMaxDailyMg,
    double? ChildMgPerKgDaily,
    double? ChildMaxDailyMg,
    string Note,
    string Source,
    string SourceVersionDate);
