namespace Ixralio.Core.Data;

/// <summary>
/// Clinic-wide settings, with a sync version and a pending flag.
/// </summary>
public sealed record ClinicSettings(
    string ClinicName,
    string ClinicPhone,
    string ClinicEmail,
    string ClinicAddress,
    string PractitionerName,
    string PractitionerRole,
    string CurrencyCode,
    bool StockpileEnabled = false,
    long SyncVersion = 0,
    bool Pending = false);
