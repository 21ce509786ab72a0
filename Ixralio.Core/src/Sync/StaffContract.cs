using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixralio.Core.Sync;

/// <summary>
/// One staff account served by the browser, such as a doctor or the clinic's
/// receptionist. Each has their own PIN, a set of permissions, whether a sign-in
/// link is waiting, and the browsers they have signed in on.
/// </summary>
public sealed record StaffMember(
    int Id,
    string Name,
    bool CanAddPatients,
    bool CanBookAppointments,
    bool LinkWaiting,
    IReadOnlyList<StaffDevice> Devices,
    bool CanDispense = false);
// CanDispense defaults false so a browser built before that flag existed still
// deserialises.

/// <summary>
/// One browser that has signed in: which browser it is (as it announces itself),
/// and when it signed in and last answered.
/// </summary>
public sealed record StaffDevice(
    int Id,
    string Browser,
    DateTimeOffset SignedInAt,
    DateTimeOffset LastActiveAt);

/// <summary>
/// What one sign-in-link mint produced: the staff name it is for, the address
/// the staff types or opens, the address of a QR rendering of it, and the
/// lifetime in minutes.
/// </summary>
public sealed record StaffLink(string StaffName, string Url, string QrDataUrl, int Minutes);

/// <summary>
/// The allowances the serving browser is running with: how long a link lasts,
/// how long a device may sit idle, how many devices one member may have, and how
/// many members there may be.
/// </summary>
public sealed record StaffLimits(int LinkMinutes, int DeviceIdleDays, int MaxDevices, int MaxStaff);

/// <summary>The staff card's whole reading from the serving browser: everyone signed
/// in, the allowances, and a mint awaiting consumption if the browser is holding one.</summary>
public sealed record StaffAnswer(
    IReadOnlyList<StaffMember> Staff, StaffLimits Limits, StaffLink Link);

/// <summary>
/// The staff API said no: the browser could not be reached, the PIN was wrong,
/// the browser is too old for staff PINs at all, or any other refusal worth naming.
/// </summary>
public sealed class StaffProblem : Exception
{
    /// <summary>
    /// All three flags default to false, so a refusal built from only a message is the general
    /// "other" case. Nothing stops more than one flag being set at once, so callers should test
    /// each flag on its own rather than treat them as one choice. The inner exception, when given,
    /// is passed to the base and kept as InnerException.
    /// </summary>
    public StaffProblem(string message, bool offline = false, bool wrongPin = false,
        bool unsupported = false, Exception? inner = null)
        : base(message, inner)
    {
        Offline = offline;
        WrongPin = wrongPin;
        Unsupported = unsupported;
    }

    /// <summary>
    /// Get-only, so the kind of refusal is fixed once raised.
    /// </summary>
    public bool Offline { get; }
    public bool WrongPin { get; }
    public bool Unsupported { get; }
}
