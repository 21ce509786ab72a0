/*
 * Holds one patient's demographic and medical-history fields as an immutable record, with a
 * required local id beside an optional server id, and dates kept as strings that AgeOn parses on
 * demand.
 */
namespace Ixralio.Core.Data;

public sealed record Patient
{
    public required string LocalId { get; init; }
    public int? ServerId { get; init; }
    public string PatientNumber { get; init; } = "";
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public string DateOfBirth { get; init; } = "";
    public string Gender { get; init; } = "";
    public string? ReproductiveStatus { get; init; }
    public string? ReproductiveStatusUpdatedAt { get; init; }
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    public string? CreatedAt { get; init; }
    public string? PastDiseases { get; init; }
    public string? Medications { get; init; }
    public string? PastSurgeries { get; init; }
    public string? SocialHistory { get; init; }
    public string? FamilyHistory { get; init; }
    public string? Vaccinations { get; init; }
    public string? OtherAllergies { get; init; }
    public string? BloodGroup { get; init; }
    public bool AllergicToUnknownDrugs { get; init; }
    public string? ReportedAllergies { get; init; }
    public long SyncVersion { get; init; }
    public string? Problem { get; init; }
    public bool Pending { get; init; }
    /// <summary>
    /// Trim removes the joining space when either name is empty.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    public int? AgeOn(DateOnly today)
    {
        // An empty or unparseable DateOfBirth yields null rather than an age.
        if (!DateOnly.TryParse(DateOfBirth, out var dob)) return null;
        var age = today.Year - dob.Year;
        // Subtract one when this year's birthday is still ahead of today, so age counts only whole
        // years completed.
        if (dob > today.AddYears(-age)) age--;
        return age;
    }
}
