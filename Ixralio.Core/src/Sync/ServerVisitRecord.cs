/*
 * Turns the server's latest-visit JSON into a ServerVisitRecord, reading sent reports, replies and
 * waiting requests from the "sent" object and labs, reports, alerts, the upcoming appointment,
 * flags and calls from the top level. Fields are decoded through small tolerant helpers that turn
 * a missing or wrongly typed node into an empty string, null, zero, false or an empty list, so odd
 * shapes yield defaults rather than errors.
 */
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

/// <summary>
/// The server's whole latest-visit picture, decoded into plain values.
/// </summary>
public sealed record ServerVisitRecord(
    string Since,
    IReadOnlyList<SentReport> SentReports,
    IReadOnlyList<SentReply> Replies,
    IReadOnlyList<WaitingRequest> Waiting,
    IReadOnlyList<LatestLab> Labs,
    IReadOnlyList<RecordReport> Reports,
    IReadOnlyList<RecordAlert> Alerts,
    // (date, reason) of the upcoming appointment, or null when there is none.
    (string Date, string Reason)? Upcoming,
    // Null when the server sends no "flags" array.
    IReadOnlyList<RecordAlert>? Flags = null,
    IReadOnlyList<PhoneCall>? Calls = null)
{
    /// <summary>
    /// Each list comes from filtering an array to its object elements and mapping them. Calls is
    /// always a list here, possibly empty. Flags stays null unless "flags" is an actual JSON array,
    /// so a caller can tell "no flags sent" from "an empty flags list".
    /// </summary>
    public static ServerVisitRecord Read(JsonObject record)
    {
        // A missing or non-object "sent" becomes an empty object, giving a null Since and three
        // empty sent lists.
        var sent = record["sent"] as JsonObject ?? new JsonObject();
        return new ServerVisitRecord(
            NullableStr(sent["since"]),
            Objects(sent["reports"]).Select(row => new SentReport(
                Int(row["id"]), Str(row["title"]), Str(row["reportDate"]),
                Str(row["sentAt"]), Str(row["status"]), NullableStr(row["flag"]),
                Bool(row["seen"]), Bool(row["hasFile"]), Strings(row["conditions"]),
                Objects(row["results"]).Select(result =>
                    new LabLine(Str(result["text"]), Bool(result["abnormal"]))).ToList(),
                NullableStr(row["reviewNote"]), NullableStr(row["requestName"]))).ToList(),
            Objects(sent["replies"]).Select(row => new SentReply(
                Int(row["id"]), Str(row["name"]), NullableStr(row["answeredAt"]),
                Objects(row["answers"]).Select(answer =>
                    new ReplyAnswer(Str(answer["label"]), Str(answer["value"]),
                        Bool(answer["concerning"]))).ToList(),
                Bool(row["concerning"]), Bool(row["reviewed"]), NullableStr(row["flag"]),
                NullableStr(row["doctorNote"]))).ToList(),
            Objects(sent["waiting"]).Select(row => new WaitingRequest(
                Int(row["id"]), Str(row["name"]), Str(row["sentAt"]),
                NullableStr(row["dueAt"]), Bool(row["overdue"]))).ToList(),
            Objects(record["labs"]).Select(row => new LatestLab(
                Str(row["label"]), Str(row["value"]), Str(row["unit"]), Str(row["date"]),
                Str(row["flag"]), Str(row["source"]))).ToList(),
            Objects(record["reports"]).Select(row => new RecordReport(
                Int(row["id"]), Str(row["title"]), Str(row["date"]), Str(row["status"]),
                NullableStr(row["flag"]), Strings(row["conditions"]),
                Bool(row["fromPatient"]), Bool(row["hasFile"]))).ToList(),
            Objects(record["alerts"]).Select(ReadAlert).ToList(),
            record["upcoming"] is JsonObject upcoming
                ? (Str(upcoming["date"]), Str(upcoming["reason"]))
                : null,
            record["flags"] is JsonArray
                ? Objects(record["flags"]).Select(ReadAlert).ToList()
                : null,
            Objects(record["calls"]).Select(PhoneCall.Read).ToList()
        );
    }

    /// <summary>
    /// The level is normalized: anything but exactly "high" or "medium" becomes "low". For example,
    /// "critical", "High" or a missing level all read as "low".
    /// </summary>
    private static RecordAlert ReadAlert(JsonObject row)
    {
        var id = Str(row["id"]);
        var level = Str(row["level"]);
        return new RecordAlert(id, level is "high" or "medium" ? Str(row["level"]) : "low",
            Str(row["text"]), NullableStr(row["detail"]), Str(row["section"]));
    }

    /// <summary>
    /// Non-object elements such as numbers or nulls are skipped silently, and a missing or
    /// non-array node gives no rows.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        (node as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    /// <summary>
    /// Non-string elements and empty strings are dropped, so ["a", 3, ""] gives ["a"].
    /// </summary>
    private static List<string> Strings(JsonNode? node) =>
        (node as JsonArray ?? new JsonArray()).Select(Str).Where(text => text != "").ToList();

    /// <summary>
    /// Only a JSON string yields text; a number such as 5, a bool or null gives "".
    /// </summary>
    private static string Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>Like <see cref="Str"/> but an absent or empty string is null.</summary>
    private static string? NullableStr(JsonNode? node) => Str(node) is { Length: > 0 } text ? text : null;

    /// <summary>
    /// A missing id, or one sent as a string like "7", reads as 0.
    /// </summary>
    private static int Int(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    /// <summary>
    /// Only a JSON true gives true; the string "true", null or a missing key all give false.
    /// </summary>
    private static bool Bool(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
