namespace Ixralio.Core.Data;

// One line of clinic search results: what it is, a key, the words shown on the
// line, and the patient and record to open on a pick.
public sealed record ClinicSearchHit(
    string Kind,
    string Key,
    string Title,
    string Subtitle,
    string PatientLocalId,
    string ItemLocalId
);
