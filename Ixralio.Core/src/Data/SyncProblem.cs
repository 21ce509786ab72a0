namespace Ixralio.Core.Data;

/// <summary>
/// An operator-visible sync problem: its kind, a short message and the detail text.
/// </summary>
public sealed record SyncProblem(
    string Id,
    DateTimeOffset CreatedAt,
    string Kind,
    string Message,
    string Detail);
