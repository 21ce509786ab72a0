/*
 * Tests two parts of the chart that work without the page. PatientPage.MatchRecord searches
 * candidate records, each with a kind, a title and fields, for the words SearchText.Words splits
 * from a query. DenguePrinter.FormFor turns a DengueNotice into the printed form's fields.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The chart's own record search and the dengue notification it prints.</summary>
public sealed class PatientRecordTests
{
    /// <summary>
    /// Every candidate points to the same place, so only kind, title and fields vary.
    /// </summary>
    private static PatientPage.Candidate Entry(string kind, string title, params string[] fields) =>
        new(kind, title, "", new PatientPage.Place("p1", "overview"), fields);

    [Fact]
    public void TheRecordSearchGoesKindByKindAndQuotesWhereTheWordWasFound()
    {
        // "Amox" matches amoxicillin as a case-blind prefix, in titles and in fields. The allergy
        // entry has no such word.
        var hits = PatientPage.MatchRecord([
            Entry("note", "Follow-up", "Rash after amoxicillin, settled"),
            Entry("prescription", "Amoxicillin 500 mg", "three times a day"),
            Entry("visit", "Sore throat", "", "Given amoxicillin"),
            Entry("allergy", "Penicillin", "allergy"),
        ], SearchText.Words("Amox"));

        // Kinds come out in a fixed order: visit, then prescription, then note.
        Assert.Equal(["Sore throat", "Amoxicillin 500 mg", "Follow-up"], hits.Select(hit => hit.Candidate.Title));
        // A title match carries no snippet. Otherwise the snippet is the field that matched, even
        // the second field after an empty one.
        Assert.Equal(["Given amoxicillin", null, "Rash after amoxicillin, settled"], hits.Select(hit => hit.Snippet));
    }

    [Fact]
    public void EachKindShowsSixAtMostWithTitleMatchesFirst()
    {
        // Eight notes match only in a field; one more matches in its title.
        List<PatientPage.Candidate> notes = [.. Enumerable.Range(1, 8).Select(at => Entry("note", $"Note {at}", "BP check")), Entry("note", "BP check")];

        // The doubled space and the capitals make no difference to the words.
        var hits = PatientPage.MatchRecord(notes, SearchText.Words("bp  CHECK"));

        // The title match comes first, then the first five field matches, stopping at six.
        Assert.Equal(["BP check", "Note 1", "Note 2", "Note 3", "Note 4", "Note 5"], hits.Select(hit => hit.Candidate.Title));
        // Every word must be found, so "rash" empties the result, and so does an empty word list.
        Assert.Empty(PatientPage.MatchRecord(notes, SearchText.Words("bp rash")));
        Assert.Empty(PatientPage.MatchRecord(notes, []));
    }

    [Fact]
    public void TheDengueNotificationIsFilledFromTheRecord()
    {
        // First seen is two days after onset, which the form counts as day 3 of fever. The lowest
        // platelet count is 85 on day 5, and the latest count is on day 6.
        var notice = new DengueNotice("Hill Clinic", "1 Main St", "011 222", "Dr A Perera", "MBBS", "Ann Silva", "34 years", "Female",
            "5 Lake Rd", "077 123", false, "2026-03-01", "2026-03-03", 3, new FbcPoint("2026-03-05", 5, 85, "85"),
            "2026-03-06", 6, "Platelets 110", "2026-03-06", null!);

        var form = DenguePrinter.FormFor(notice);

        // The institution lines hold the address, then the phone number with a "Telephone "
        // prefix.
        Assert.Equal(["1 Main St", "Telephone 011 222"], form.InstitutionLines);
        Assert.Equal(("1 March 2026", "3 March 2026 (day 3 of fever)", "6 March 2026"), (form.Onset, form.FirstSeen, form.Date));
        // Joins the latest count's day and text with the lowest FbcPoint's value and day.
        Assert.Equal("Full blood count on 6 March 2026 (day 6 of fever): Platelets 110. Lowest platelet count 85 ×10⁹/L on day 5.", form.Lab);
        Assert.Null(form.Guardian);
        // A child's form asks for a guardian; with no count on the record the lab line is left to be written.
        var child = DenguePrinter.FormFor(notice with { Child = true, LatestDay = null!, LatestText = null!, Lowest = null! });
        Assert.Equal(("", ""), (child.Guardian, child.Lab));
    }
}
