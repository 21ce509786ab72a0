/*
 * Immutable positional record holding vaccinations, other allergies and blood group as strings.
 */
namespace Ixralio.Core.Data;

public sealed record MoreHistory(string Vaccinations, string OtherAllergies, string BloodGroup);
