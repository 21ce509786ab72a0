namespace Ixralio.Core.Sync;

/// <summary>What one sync achieved, for the status line.</summary>
/// <param name="Offline">The server couldn't be reached at all; nothing else was touched.</param>
/// <param name="NewProblems">Items that stopped syncing because they kept being refused, not because of this sync.</param>
public sealed record SyncReport(int Sent, int Received, int NewProblems, bool Offline, string Message);
