namespace Ixralio.Core.Sync;

/// <summary>
/// A completed dengue notice: the clinic, doctor, patient and fever-course
/// details that make up the printed notification letter.
///
/// It carries no timing or audit fields, so the printed document is self-contained.
/// </summary>
public sealed record DengueNotice(
    string ClinicName,
    string ClinicAddress,
    string ClinicPhone,
    string DoctorName,
    string DoctorRole,
    string PatientName,
    string Age,
    string Gender,
    string Address,
    string Phone,
    bool Child,
    string OnsetDay,
    string FirstSeenDay,
    int FirstSeenFeverDay,
    FbcPoint Lowest,
    string LatestDay,
    int? LatestFeverDay,
    string LatestText,
    string Today,
    string NotifiedDay);
