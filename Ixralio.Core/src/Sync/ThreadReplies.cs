namespace Ixralio.Core.Sync;

/// <summary>One PDF a patient filled into a reply.</summary>
public sealed record ThreadFile(int Id, string Title);

/// <summary>
/// One patient reply, as plain data: the patient's name, the answers and files, and the
/// flag and doctor's note written against it.
/// </summary>
public sealed record ThreadReply(
    int Id,
    string? Name,
    string SentAt,
    string? AnsweredAt,
    IReadOnlyList<ReplyAnswer> Answers,
    IReadOnlyList<ThreadFile> Files,
    bool Concerning,
    bool Reviewed,
    string? Flag,
    string? DoctorNote)
{
    /// <summary>Flagged, or concerning and not yet reviewed.</summary>
    public bool NeedsLook => Flag != null || (Concerning && !Reviewed);
}
