using System;
using System.Collections.Generic;
using System.Globalization;
using Ixralio.Core.Data;

namespace Ixralio.Core.Sync
{
    /// <summary>
    /// One test request asked at the end of a report. <c>State</c> is its status as shown: waiting,
    /// closed, back with a result, or seen.
    /// </summary>
    public sealed record TestRequestRow(
        int Id, string Label, string Status,
        string? RequestedAt, string? ResultAt, string? ResultText,
        bool Abnormal, int? ReportId, string? AskedAt, bool AskFailed,
        string? ClosedBy)
    {
        /// <summary>
        /// Arm order matters: an OPEN request whose ask failed shows the failure even when AskedAt
        /// is set. AskedAt is parsed with the invariant culture; a null, empty or unparseable value
        /// falls back to plain "Waiting" without throwing. Only a ClosedBy of exactly "Automatic"
        /// reads as timed out. Any status other than OPEN, CLOSED or BACK, unknown ones included,
        /// shows as "Seen".
        /// </summary>
        public string State => Status switch
        {
            "OPEN" when AskFailed => "Waiting · asking the patient failed",
            "OPEN" => AskedAt is { Length: > 0 } t && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var asked)
                ? $"Waiting · patient asked {asked.ToLocalTime():d MMM}"
                : "Waiting",
            "CLOSED" => ClosedBy == "Automatic" ? "Closed (ran out of time)" : "Closed",
            "BACK" => "Result in, not seen",
            _ => "Seen"
        };
    }

    /// <summary>One visit's test requests, as the visit view lists them.</summary>
    public sealed record VisitTestRequests(
        int VisitId, string? RequestedAt, IReadOnlyList<TestRequestRow> Tests);

    /// <summary>This patient's test requests across visits, plus why more could not be shown.</summary>
    public sealed record PatientTests(
        IReadOnlyList<VisitTestRequests> Visits, string? CannotMessage);

    /// <summary>
    /// Whether a report is a lab report and, if so, what it said.
    /// </summary>
    public sealed record ReportExtraction(
        bool IsLabReport,
        string? Title,
        string? ReportDate,
        string? PatientName,
        IReadOnlyList<LabResult> Results,
        IReadOnlyList<string> Conditions,
        IReadOnlyList<string> CheckThese);

    /// <summary>
    /// A scanned report as extracted by the service, with a note and the credits left.
    /// </summary>
    public sealed record ReportScan(
        ReportExtraction Extraction,
        string AiNote,
        CreditsLeft Credits);
}
