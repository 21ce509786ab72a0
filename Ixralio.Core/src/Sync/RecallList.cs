namespace Ixralio.Core.Sync;

/// <summary>One patient on the recall list.</summary>
public sealed record RecallPatient(
    int PatientId, string Name, IReadOnlyList<string> Conditions,
    string LastVisitDay, string LastSeen, string Ago)
{
    /// <summary>
    /// Turns stored condition codes into short display labels. Matching is exact and
    /// case-sensitive, and any unlisted code is shown unchanged.
    /// </summary>
    public static string Short(string condition) => condition switch
    {
        "diabetes" => "Diabetes",
        "hypertension" => "High BP",
        "ckd" => "CKD",
        "cholesterol" => "Cholesterol",
        _ => condition,
    };
}

/// <summary>The recall list and the number of months it is based on.</summary>
public sealed record RecallList(int RecallMonths, IReadOnlyList<RecallPatient> Patients);
