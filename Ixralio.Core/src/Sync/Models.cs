/*
 * Records for pulled change pages, push outcomes with safety counts and link results, plus
 * exceptions for offline and not-linked failures.
 */
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

/// <summary>
/// Changes holds JSON objects under string keys; Account, Features and CounterInUse default to null
/// when omitted.
/// </summary>
public sealed record PullPage(long Cursor, bool HasMore, string? TimeZone, bool IsAdmin,
    Dictionary<string, List<JsonObject>> Changes, List<DeletedRow> Deleted, JsonObject? Account = null,
    IReadOnlyList<string>? Features = null, bool? CounterInUse = null);
public sealed record DeletedRow(string Table, int Id);

public sealed record PushResult(string Id, string Status, int? RecordId, string? Error, SafetyCounts Safety);
/// <summary>
/// Doses defaults to zero, so it can be left out.
/// </summary>
public sealed record SafetyCounts(int Warnings, int Flags, int Unresolved, int Doses = 0);

public sealed record LinkResult(string Token, string DoctorId, string DoctorName, string DoctorEmail);

public sealed class OfflineException(string message, Exception? inner = null) : Exception(message, inner);
/// <summary>
/// Code keeps a separate code value apart from the message.
/// </summary>
public sealed class NotLinkedException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
