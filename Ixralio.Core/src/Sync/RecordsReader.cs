/*
 * Holds an uploaded file with its media type, a new lab report, and an exception that flags
 * offline or blocked failures.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync;

public sealed record PaperFile(string FileName, byte[] Bytes, string MediaType);

public sealed record NewReport(
    string FileName,
    string Title,
    string ReportDate,
    IReadOnlyList<LabResult> Results,
    IReadOnlyList<string> Conditions,
    string Note)
{
    /// <summary>
    /// True if any result is off; an empty results list gives false.
    /// </summary>
    public bool Abnormal => Results.Any(result => result.IsOff);
}

public sealed class RecordsProblem : Exception
{
    /// <summary>
    /// Both flags default to false, marking a plain failure.
    /// </summary>
    public RecordsProblem(string message, bool offline = false, bool blocked = false, Exception? inner = null)
        : base(message, inner)
    {
        Offline = offline;
        Blocked = blocked;
    }

    public bool Offline { get; }
    public bool Blocked { get; }
}
