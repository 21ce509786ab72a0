/*
 * Immutable positional record for one patient note; CreatedAt is held as a string.
 */
namespace Ixralio.Core.Data;

public sealed record ClinicalNote(
    string LocalId,
    int? ServerId,
    string PatientLocalId,
    string Title,
    string Content,
    bool Important,
    string CreatedAt,
    long SyncVersion,
    bool Pending);
