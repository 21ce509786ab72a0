/*
 * Positional record of five free-text medical history fields, all required.
 */
namespace Ixralio.Core.Data;

public sealed record PatientHistory(
    string Diseases,
    string Medications,
    string Surgeries,
    string SocialHistory,
    string FamilyHistory);
