namespace Ixralio.Core.Sync;

/// <summary>A patient summary the server wrote and the chart keeps for a while: the
/// headline ("What is this about?"), what follows it ("How is she doing?"), the active
/// medicines, what happened lately, and what still needs the doctor — each of those a
/// reason to open the chart, worth the words they cost on every entry.</summary>
public sealed record PatientSummary(string Headline,
                                    string Overview,
                                    List<SummaryProblem> ActiveProblems,
                                    List<SummaryMedicine> Medications,
                                    List<SummaryCourse> RecentCourse,
                                    List<AttentionItem> NeedsAttention);
/// <summary>One active problem: its name and the short note accompanying it.</summary>
public sealed record SummaryProblem(string Problem, string Detail);
/// <summary>One medicine currently taken: its name and the short note with it.</summary>
public sealed record SummaryMedicine(string Name, string Detail);
/// <summary>One step in the recent course of the illness: its date and what happened then.</summary>
public sealed record SummaryCourse(string Date, string Summary);

/// <summary>An item asking for the doctor's attention ("What still needs attention?"):
/// what it is ("Kind" — a label we choose ourselves, like <i>Message</i> or <i>Test</i>),
/// its title, and the short note accompanying it.</summary>
public sealed record AttentionItem(string Kind, string Title, string Detail);

/// <summary>A patient summary together with everything the chart needs to show around it:
/// when it was written, whether it still covers the current state of the record, whether
/// the text the server sent earlier was simply shown back once more (a
/// <see cref="Credit.Reused"/> answer), and what that left over this beta's own quota.</summary>
public sealed record SummaryResult(PatientSummary Summary,
                                   DateTimeOffset GeneratedAt,
                                   bool UpToDate,
                                   bool Reused,
                                   CreditsLeft Credits);
