namespace Ixralio.Core.Sync;

/// <summary>A date of fever in the dengue watch: which fever day and the day it was recorded.</summary>
public sealed record FbcDate(int FeverDay, string Day, string When);

/// <summary>One row of the dengue watch's count grid: a platelets/PCV/WBC measured on a
/// fever day and the day it was recorded.</summary>
public sealed record FbcRow(string Day, int FeverDay, string Platelets, string Pcv, string Wbc);
