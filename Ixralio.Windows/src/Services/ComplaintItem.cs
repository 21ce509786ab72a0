namespace Ixralio.Windows.Services;

// The app's property DTOs — shaped by HomepageAPI's TechnicianDashboardDto / TechnicianVisitDetailsDto.

public sealed class ComplaintItem
{
    /// <summary>Matched case-insensitively (HomepageAPI.OnsiteComplaints.Normalize): "Pain" and
    /// "pain" are one complaint — exactly what duplicate report rows kept sneaking in.</summary>
    public required string Name { get; init; }
    /// <summary>
    /// These detail fields start as empty strings rather than null. Name has no default and must be
    /// set on creation.
    /// </summary>
    public string Duration { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Onset { get; set; } = "";
    public string Pattern { get; set; } = "";
    /// <summary>Free text; only appended to the report when filled in.</summary>
    public string Note { get; set; } = "";

    /// <summary>The follow-up chip is its own concept: instead of a pain form, tapping it shows
    /// the last visit's note for the same patient.</summary>
    public bool IsFollowUp => Name.Trim().Equals("follow-up visit", StringComparison.OrdinalIgnoreCase);
}
