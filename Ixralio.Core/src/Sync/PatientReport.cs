using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

/// <summary>
/// A report your clinic has sent you, with its status, the conditions it names, its results and
/// the attached file.
/// </summary>
public sealed record PatientReport(
    int Id,
    string Title,
    string Status,
    IReadOnlyList<string> Conditions,
    IReadOnlyList<LabResult> Results,
    string Note,
    string ReportDate,
    string FileName,
    int SizeBytes,
    string UploadedByName)
{
    /// <summary>
    /// Only the exact, case-sensitive "ABNORMAL" counts; any other status, including empty, does
    /// not.
    /// </summary>
    public bool Abnormal => Status == "ABNORMAL";

    /// <summary>No clinician has reviewed it yet.</summary>
    public bool Unreviewed { get; init; }

    /// <summary>
    /// False unless set.
    /// </summary>
    public bool FromPatient { get; init; }

    /// <summary>When the report was created; empty when not given.</summary>
    public string CreatedAt { get; init; } = "";
}
