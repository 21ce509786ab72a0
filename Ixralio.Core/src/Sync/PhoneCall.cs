using System.Globalization;
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

/// <summary>
/// One call made to or from your doctor or clinic about your care: what was said, and what to do
/// about it.
///
/// IN is a call the doctor or the clinic made to you: the symptoms you reported and the advice you
/// were given. OUT is a call you made: who you spoke with and what was agreed.
///
/// SpokeWith is who actually advised you. Text is capped.
/// </summary>
public sealed record PhoneCall(
    int Id,
    string CalledAt,
    string Direction,
    string? SpokeWith,
    string? Reported,
    string Advice,
    string LoggedByName,
    string LoggedFrom)
{
    public const int SpokeWithMax = 60;
    public const int TextMax = 2_000;

    /// <summary>How far back, in days, a call is read.</summary>
    public const int BackDays = 14;

    /// <summary>A short heading for the row — who spoke with whom, in whichever direction was usual.</summary>
    public string Heading => Direction == "OUT"
        ? SpokeWith is { Length: > 0 } spokeWith ? "You called · spoke with " + spokeWith : "You called"
        : SpokeWith is { Length: > 0 } caller ? caller + " called" : "They called";

    /// <summary>"Tue 14 Jul, 9:32 am" — the time the call was made, not when it was logged.</summary>
    public string When => At is { } at ? Time(at.ToLocalTime()) : CalledAt;

    public string Day => At is { } at ? at.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture) : CalledAt;

    /// <summary>Where the call was logged, said plainly.</summary>
    public string From => LoggedFrom switch
    {
        "pocket" => "pocket mode",
        "web" => "the website",
        "windows" => "Ixralio for Windows",
        _ => LoggedFrom
    };

    /// <summary>
    /// A time with no offset is taken as UTC, so When and Day shift it to local time. A value that
    /// will not parse gives null, and both then show CalledAt as it came.
    /// </summary>
    private DateTimeOffset? At =>
        DateTimeOffset.TryParse(CalledAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at
            : null;

    /// <summary>
    /// The format's h is a 12-hour clock and am/pm is added from Hour, so 13:05 reads "1:05 pm" and
    /// 0:05 reads "12:05 am".
    /// </summary>
    public static string Time(DateTimeOffset at) =>
        at.ToString("ddd d MMM, h:mm ", CultureInfo.InvariantCulture) + (at.Hour < 12 ? "am" : "pm");

    /// <summary>
    /// Any direction but "OUT", including a missing one, reads as "IN". Missing strings read as ""
    /// and a missing id as 0.
    /// </summary>
    public static PhoneCall Read(JsonObject row) => new(
        Int(row["id"]),
        Str(row["calledAt"]),
        Str(row["direction"]) == "OUT" ? "OUT" : "IN",
        Text(row["spokeWith"]),
        Text(row["reported"]),
        Str(row["advice"]),
        Str(row["loggedByName"]),
        Str(row["loggedFrom"]));

    /// <summary>The field's string value, empty where it is missing or not a string.</summary>
    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static string? Text(JsonNode? node)
    {
        // Whitespace-only text becomes null, so Heading falls back to "You called" or "They
        // called".
        var s = Str(node).Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// An id that is missing, not a number or not a whole int reads as 0.
    /// </summary>
    private static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
}
