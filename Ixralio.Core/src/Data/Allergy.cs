/*
 * Immutable positional record for one allergy, with a local id and an optional server id.
 */
namespace Ixralio.Core.Data;

public sealed record Allergy(string LocalId, int? ServerId, string PatientLocalId, string Medication, bool Pending);
