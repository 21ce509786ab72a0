using System.Globalization;
using System.Text;

namespace Ixralio.Core.Data;

/// <summary>
/// Medical letters in plain text — stored the same way as a handwritten one, and
/// printed the same way too, by whatever viewer or letterhead the clinic uses.
/// </summary>
public static class ClinicLetters
{
    public const string SickLeave = "sick-leave";
    public const string Fitness = "fitness";
    public const string Referral = "referral";

    public const int MaxLength = 20000;

    public static readonly (string Kind, string Label)[] Kinds =
    [
        (SickLeave, "Medical certificate (unfit, sick leave)"),
        (Fitness, "Fitness certificate (fit to resume)"),
        (Referral, "Referral letter"),
    ];

    // What a patient is asked to return to.
    public static readonly string[] Activities = ["work", "school", "duty", "studies", "sports", "travel"];
    /// <summary>
    /// Month names always come out in British English, whatever culture the machine runs under.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-GB");

    public static string LongDate(DateOnly date) => date.ToString("d MMMM yyyy", English);

    /// <summary>
    /// Any kind that isn't SickLeave or Fitness gets the referral heading.
    /// </summary>
    public static string Heading(string kind) => kind switch
    {
        SickLeave => "Medical certificate",
        Fitness => "Fitness certificate",
        _ => "Referral letter",
    };

    /// <summary>The note's title and the letter's name — one place, so they match.</summary>
    public static string NoteTitle(string kind, DateOnly date) =>
        $"{Heading(kind)}, {date.ToString("d MMM yyyy", English)}";

    // "Jane Doe, aged 34 years," / "Jane Doe, aged 1 year," / "Jane Doe". The comma is
    // what makes it read when the next verb joins on without one.
    private static string Named(string name, int? age) => age is { } years
        ? $"{name}, aged {years} {(years == 1 ? "year" : "years")},"
        : name;

    public static string SickLeaveText(
        string name, int? age,
        DateOnly examinedOn, string reason, DateOnly from, int days, string activity, string remarks
    )
    {
        // Zero or negative days is rejected before any date is worked out.
        if (days < 1) throw new ArgumentException("Choose at least one day.");
        // The end day counts as a day off. For days = 3 starting on the 10th, to is the 12th. days
        // = 1 makes to equal from.
        var to = from.AddDays(days - 1);
        var period = days == 1
            ? $"for 1 day, on {LongDate(from)}"
            : $"for {days} days, from {LongDate(from)} to {LongDate(to)} inclusive";
        // A blank or whitespace-only reason gives a generic phrase. Trailing full stops are
        // dropped because the sentence supplies its own.
        var why = reason.Trim() is "" ? "on medical grounds" : $"because of {reason.Trim().TrimEnd('.')}";
        var text = new StringBuilder();
        text.Append($"I certify that I examined {Named(name, age)} on {LongDate(examinedOn)}.");
        text.Append("\n\n");
        text.Append($"In my opinion {name} is unfit for {activity.Trim()} {period}, {why}.");
        AppendRemarks(text, remarks);
        return text.ToString();
    }

    public static string FitnessText(
        string name, int? age, DateOnly examinedOn, DateOnly fitFrom, string activity, string remarks
    )
    {
        var text = new StringBuilder();
        text.Append($"I certify that I examined {Named(name, age)} on {LongDate(examinedOn)}.");
        text.Append("\n\n");
        text.Append($"In my opinion {name} is fit to resume {activity.Trim()} from {LongDate(fitFrom)}.");
        AppendRemarks(text, remarks);
        return text.ToString();
    }

    // The facts the referral is written from. Everything about the patient is
    // already in the practice's own record — this only picks it out.
    //
    // `To` is a complete recipient. It doesn't have to be a person: a
    // facility, a lab, a radiology suite, a pathologist, a dermatologist.
    public sealed record ReferralFacts
    {
        public required string Name { get; init; }
        public int? Age { get; init; }
        public string Gender { get; init; } = "";
        public string PatientNumber { get; init; } = "";
        public string To { get; init; } = "";
        public string Reason { get; init; } = "";
        public IReadOnlyList<string> Allergies { get; init; } = [];
        public bool AllergicToUnknown { get; init; }
        public IReadOnlyList<string> RegularMedicines { get; init; } = [];
        public IReadOnlyList<string> PastIllnesses { get; init; } = [];
        public DateOnly? LastVisit { get; init; }
        public string? LastDiagnosis { get; init; }
        public string? LastFindings { get; init; }
        public IReadOnlyList<string> LastPrescription { get; init; } = [];
    }

    // A letter, addressed to the next clinician — so what they're going to
    // have to deal with comes first, and the background afterwards. What
    // was found at the last visit is here too, because the most common
    // thing to write a referral for is something you can't manage yourself
    // and the other person needs to know what you did.
    public static string ReferralText(ReferralFacts facts)
    {
        var text = new StringBuilder();

        // Addressed to a facility or a department, the salutation is the
        // person the letter is headed to — the address line names both, so
        // it not being there wouldn't be a mistake, but it is what opens a
        // letter on paper. Only when the line holds more than one name: a
        // line with no comma is just the addressee on its own and is already
        // a salutation.
        var addressee = facts.To.Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only a recipient with two or more parts gets an address block, one part per line. For
        // example, "Dr A, Radiology" prints "Dr A" and "Radiology", then "Dear Dr A,".
        if (addressee.Length > 1) text.Append(string.Join('\n', addressee)).Append("\n\n");
        // An empty or all-blank To falls back to "Dear Colleague".
        text.Append($"Dear {(addressee.Length == 0 ? "Colleague" : addressee[0])},");
        text.Append("\n\n");

        var who = new List<string> { facts.Name };
        if (facts.Age is { } years) who.Add($"{years} {(years == 1 ? "year" : "years")}");
        // A blank gender, or exactly "Prefer not to say", is left out of the Re: line.
        if (facts.Gender.Trim() is not "" && facts.Gender is not "Prefer not to say") who.Add(facts.Gender.Trim().ToLowerInvariant());
        if (facts.PatientNumber.Trim() is not "") who.Add($"patient number {facts.PatientNumber.Trim()}");
        text.Append($"Re: {string.Join(", ", who)}");
        text.Append("\n\n");

        text.Append("Thank you for seeing this patient. ");
        text.Append(facts.Reason.Trim() is "" ? "[Reason for referral]" : facts.Reason.Trim());
        text.Append("\n\n");

        var allergies = facts.Allergies.Where(item => item.Trim() is not "").ToList();
        // This means an allergy to an unnamed medicine is never reported as no allergies.
        if (facts.AllergicToUnknown) allergies.Add("a medicine the patient can't name");
        text.Append("Allergies: ").Append(allergies.Count == 0 ? "no drug allergies recorded." : string.Join("; ", allergies) + ".");
        text.Append('\n');
        text.Append("Regular medicines: ").Append(List(facts.RegularMedicines, "none recorded."));
        text.Append('\n');
        text.Append("Past illnesses: ").Append(List(facts.PastIllnesses, "none recorded."));

        // Diagnosis, findings and prescription are written only when LastVisit is set. Without it
        // they are ignored even if present.
        if (facts.LastVisit is { } visit)
        {
            text.Append('\n');
            // Trailing full stops are trimmed so the appended "." doesn't double up.
            var diagnosis = facts.LastDiagnosis?.Trim() is { Length: > 0 } d ? d.TrimEnd('.') : "no diagnosis recorded";
            text.Append($"Last seen on {LongDate(visit)}: {diagnosis}.");
            if (facts.LastFindings?.Trim() is { Length: > 0 } findings) text.Append($" Findings: {findings.TrimEnd('.')}.");
            if (facts.LastPrescription.Count > 0)
            {
                // The empty fallback applies only when every entry is blank, since Count is
                // already above zero here.
                text.Append('\n').Append("Prescribed then: ").Append(List(facts.LastPrescription, ""));
            }
        }

        text.Append("\n\n");
        text.Append("Thank you for your opinion and management.");
        text.Append("\n\n");
        text.Append("Yours sincerely,");
        return text.ToString();
    }

    private static string List(IReadOnlyList<string> items, string none)
    {
        // Entries are trimmed, and blank ones are dropped before counting. This means a list of
        // blanks reads as none.
        var present = items.Select(item => item.Trim()).Where(item => item is not "").ToList();
        return present.Count == 0 ? none : string.Join("; ", present) + ".";
    }

    private static void AppendRemarks(StringBuilder text, string? remarks)
    {
        // Null or blank remarks add nothing, so the letter doesn't end in empty lines.
        if (remarks?.Trim() is { Length: > 0 } more) { text.Append("\n\n"); text.Append(more); }
    }
}
