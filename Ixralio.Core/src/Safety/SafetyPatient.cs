namespace Ixralio.Core.Safety;

/// <summary>The signals SafetyCheck already uses for the patient.</summary>
public sealed record SafetyPatient(
    string Gender,
    string DateOfBirth,
    string ReproductiveStatus,
    string Medications,
    string PastDiseases,
    string SocialHistory,
    IReadOnlyList<(string Type, string Text)> Notes,
    IReadOnlyList<string> VisitDiagnoses,
    IReadOnlyList<string> Allergies);
