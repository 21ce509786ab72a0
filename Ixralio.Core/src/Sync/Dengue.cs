namespace Ixralio.Core.Sync;

/// <summary>
/// What the dengue clinic page shows for one patient: onset and fever day, the blood test days and
/// schedule, report dates, the table rows and the platelet, PCV and WBC trends.
/// </summary>
public sealed record DengueWatch(
    string OnsetDay, string Today, int FeverDay, IReadOnlyList<int> FbcDays, IReadOnlyList<FbcDate> Schedule,
    bool AskResults, string CannotMessage, string SentDay, string NotifiedDay, string StartedDay,
    string StartedByName, IReadOnlyList<FbcRow> Rows,
    IReadOnlyList<FbcPoint> Platelets, IReadOnlyList<FbcPoint> Pcv, IReadOnlyList<FbcPoint> Wbc,
    int ReportsToRead);
/// <summary>One value of one lab test on one day.</summary>
public sealed record FbcPoint(string Day, int FeverDay, double Value, string Text);

/// <summary>The dengue care sheet, in the clinic's language.</summary>
public sealed record DengueSheet(
    string Language, IReadOnlyDictionary<string, string> Text, IReadOnlyList<string> WarningSigns,
    IReadOnlyList<string> Advice, bool PartlyEnglish, bool Reviewed, string Url, string QrSvg);
