/*
 * Defines the records for a patient's message thread, and a Read method that builds them from a
 * loosely shaped JSON object. Replies, waiting requests and other messages are each read from
 * their own array. Any field that is missing or has the wrong JSON type becomes an empty string,
 * 0, false or null instead of throwing.
 */
using System.Text.Json.Nodes;

namespace Ixralio.Core.Sync;

/// <summary>A tracked request someone is waiting on, with where it stands.</summary>
public sealed record ThreadWaiting(int Id, string Name, string SentAt, string? DueAt, bool Overdue, string State);

/// <summary>A single message in the thread.</summary>
public sealed record ThreadMessage(
    int Id, string Kind, string Body, string Status, string SentAt,
    string? RequestName, string? Outcome);

/// <summary>A patient's thread: answered replies, requests still waiting, and other messages.</summary>
public sealed record PatientThread(
    int Attention,
    IReadOnlyList<ThreadReply> Replies,
    IReadOnlyList<ThreadWaiting> Waiting,
    IReadOnlyList<ThreadMessage> Others)
{
    /// <summary>Everything in the thread.</summary>
    public int Count => Replies.Count + Waiting.Count + Others.Count;

    /// <summary>Reads the thread body, tolerating any shape the server sends.</summary>
    public static PatientThread Read(JsonObject body)
    {
        // Each reply's nested answers and files arrays go through the same helpers, so a broken
        // nested element is dropped and does not reject the whole reply.
        var replies = Objects(body["replies"])
            .Select(row =>
            {
                var id = Int(row["id"]);
                var name = Str(row["name"]);
                var sentAt = Str(row["sentAt"]);
                var answeredAt = Str(row["answeredAt"]);
                var answers = Objects(row["answers"])
                    .Select(answer => new ReplyAnswer(
                        Str(answer["label"]),
                        Str(answer["value"]),
                        Bool(answer["concerning"])))
                    .ToList();
                var files = Objects(row["files"])
                    .Select(file => new ThreadFile(Int(file["id"]), Str(file["title"])))
                    .ToList();
                var concerning = Bool(row["concerning"]);
                var reviewed = Bool(row["reviewed"]);
                var flag = Str(row["flag"]);
                // The flag is kept only when it exactly equals "URGENT" or "FOLLOW_UP". Any other
                // value, such as "urgent", becomes null.
                var knownFlag = flag == "URGENT" || flag == "FOLLOW_UP";
                return new ThreadReply(
                    id, name, sentAt, answeredAt, answers, files, concerning, reviewed,
                    knownFlag ? Str(row["flag"]) : null,
                    NullableStr(row["doctorNote"]));
            })
            .ToList();

        var waiting = Objects(body["waiting"]).Select(row => new ThreadWaiting(
            Int(row["id"]), Str(row["name"]), Str(row["sentAt"]), NullableStr(row["dueAt"]),
            Bool(row["overdue"]), Str(row["state"]))).ToList();

        var others = Objects(body["others"]).Select(row => new ThreadMessage(
            Int(row["id"]), Str(row["kind"]), Str(row["body"]), Str(row["status"]),
            Str(row["sentAt"]), NullableStr(row["requestName"]), NullableStr(row["outcome"]))).ToList();

        return new PatientThread(Int(body["attention"]), replies, waiting, others);
    }

    /// <summary>
    /// A missing or non-array node gives an empty sequence. Array items that are not objects, such
    /// as numbers or null, are skipped, so the result can be shorter than the array.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        (node as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    /// <summary>
    /// Only JSON string values are accepted; a number such as 5 gives "" rather than "5".
    /// </summary>
    private static string Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// A missing value and an empty string both give null.
    /// </summary>
    private static string? NullableStr(JsonNode? node) =>
        Str(node) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// A JSON string such as "3" gives 0, not 3.
    /// </summary>
    private static int Int(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    /// <summary>
    /// Only a JSON true gives true; the string "true" gives false.
    /// </summary>
    private static bool Bool(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
