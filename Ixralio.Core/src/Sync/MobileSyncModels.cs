using System.Collections.Generic;

namespace Ixralio.Core.Sync;

// Plain carriers synced from the server; small frozen records that differ
// only in shape.

/// <summary>
/// One alert on a record. Id is the server's rule id ("A1"); Level is "red"
/// or "amber". Detail is optional disclosure text; Section names the part of
/// the record the alert belongs to.
/// </summary>
public sealed record RecordAlert(string Id, string Level, string Text,
    string Detail, string Section);

/// <summary>One lab line; Abnormal drives the app mark.</summary>
public sealed record LabLine(string Text, bool Abnormal);

/// <summary>
/// A report as the office sent it, for the patient's app. Status is the
/// server's state ('available', or 'being-reviewed'). Flag is empty unless a
/// response is on record: 'urgent' | 'concern' | 'watch'.
/// </summary>
public sealed record SentReport(int Id, string Title, string ReportDate,
    string SentAt, string Status, string Flag, bool Seen, bool HasFile,
    IReadOnlyList<string> Conditions, IReadOnlyList<LabLine> Results,
    string ReviewNote, string RequestName);

/// <summary>One answered diagnostic question.</summary>
public sealed record ReplyAnswer(string Label, string Value, bool Concerning);

/// <summary>
/// A diagnostic reply the patient sent. Flag is clinic-set only:
/// 'urgent' | 'concern' | 'watch' (empty, none).
/// </summary>
public sealed record SentReply(int Id, string Name, string AnsweredAt,
    IReadOnlyList<ReplyAnswer> Answers, bool Concerning, bool Reviewed,
    string Flag, string DoctorNote);
