using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Ixralio.Core.Data;

/// <summary>Prescription-letter layout. Margins are in millimetres; syncVersion is the
/// doctor-account copy's version — 0 until the letter has been saved to the account.
/// Pending marks local changes (letter edits or logo add/remove) not yet written back.</summary>
public sealed record PrescriptionSetup(
    string HeaderHtml, string? SourceFileName, string Paper,
    int MarginTopMm, int MarginRightMm, int MarginBottomMm, int MarginLeftMm,
    long SyncVersion, bool Pending)
{
    /// <summary>
    /// Layout used before any letter exists: A4 with 15 mm on every side, no header or source file.
    /// SyncVersion 0 means it was never saved to the account, and Pending false means nothing waits
    /// to be written back.
    /// </summary>
    public static readonly PrescriptionSetup Default =
        new("", null, "A4", 15, 15, 15, 15, 0, false);
}

/// <summary>The app's local copy of the account billing summary (offline cache).</summary>
public sealed record AccountSummary(
    bool Exempt, int? MonthlyCents, int? CardFeeCents, string Status,
    string? CardMethod, string? CardLastFour, string? CardExpiry,
    DateTimeOffset? AccessUntil, DateTimeOffset? TrialEndsAt, DateTimeOffset? NextChargeAt,
    string? LastError, DateTimeOffset? AsOf);

/// <summary>One patient visit in the doctor's earnings business report, or — when
/// BookingFeeBy is non-null — an appointment's patient-paid booking fee (Kind="booking").
/// VisitLocalId is the local row id (visits), the server visit id (appointments whose
/// consultation is already done), or the appointment reservation id (not yet done).</summary>
public sealed record EarningVisit(string VisitLocalId, string PatientLocalId, string PatientName,
    string Reason, string VisitDate, int SessionFeeCents, int MedicineFeeCents,
    bool FromAppointment, bool Pending, string? BookingFeeBy = null,
    /// <summary>Collected "at the counter" for an appointment — clinic-paid, so it adds to
    /// the clinic revenue (never the doctor): for a visit row its header OverridePaidCents,
    /// for a booking row the reservation's FeePaidCents. Null for plain walk-in visits.</summary>
    int? CounterPaidCents = null)
{
    /// <summary>
    /// Only a null BookingFeeBy marks a visit row; any other value makes the row an appointment
    /// booking fee, whatever Kind says, so set it only for booking rows.
    /// </summary>
    public bool IsVisit => BookingFeeBy == null;
}
