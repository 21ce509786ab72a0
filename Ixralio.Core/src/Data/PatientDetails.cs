/*
 * Positional record of a patient's personal and contact fields; only Address has a default.
 */
namespace Ixralio.Core.Data;

public sealed record PatientDetails(
    string FirstName,
    string LastName,
    string DateOfBirth,
    string Gender,
    string ReproductiveStatus,
    string Phone,
    string Email,
    string Address = "");
