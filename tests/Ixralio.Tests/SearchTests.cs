/*
 * Checks ClinicSearch's instant search across patients, diagnoses, prescriptions, notes and stock
 * medicines. It also checks SmartSearch, which reads a typed query into a filter of readings, days
 * and leftover words and runs that filter over visits. Exam builds the JSON of a structured
 * physical examination, so blood pressure can be read from it.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class SearchTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    /// <summary>
    /// The three dollar signs keep the JSON's own braces literal while {{{bp}}} inserts the
    /// reading.
    /// </summary>
    private static string Exam(string bp) =>
        $$$"""{"type":"physical-examination","version":2,"cvs":{"bloodPressure":"{{{bp}}}","pulseBpm":"80"}}""";

    [Fact]
    public void InstantSearchFindsEachKindOfRecordAndRanksTheExactNameFirst()
    {
        var ann = clinic.AddPatient("Ann", "Silva");
        clinic.AddPatient("Annabel", "Silva");
        clinic.Store.CreateVisit(ann.LocalId, new NewVisit(clinic.Today, "Cough", "", "", "Acute bronchitis", "Confirmed", "", 0,
            [new("Amoxicillin", "500 mg", "BY_MOUTH", "tds", "5 days", "")], true));
        clinic.Store.AddNote(ann.LocalId, "Asthma plan", "Inhaler twice daily");
        var search = new ClinicSearch(clinic.Db, clinic.Store);

        // The exact name ranks above a longer name that also matches both words.
        Assert.Equal(["Ann Silva", "Annabel Silva"], search.Find("ann silva").Where(h => h.Kind == "patient").Select(h => h.Title));
        Assert.Equal("Acute bronchitis", Assert.Single(search.Find("bronch")).Title);
        Assert.Equal("prescription", Assert.Single(search.Find("amoxi")).Kind);
        Assert.Equal("note", Assert.Single(search.Find("inhaler")).Kind);
        // A query of one letter, once trimmed, is expected to find nothing.
        Assert.Empty(search.Find(" a "));

        // Stock items are searched only once the stockpile is turned on. The stock hit then
        // follows the prescription.
        clinic.Store.SetStockpileEnabled(true);
        clinic.Store.AddStockItem(new StockDetails("Amoxicillin", "500 mg", "BY_MOUTH", "TABLET", 1, 0), 0);
        Assert.Equal(["prescription", "medicine"], search.Find("amoxi").Select(h => h.Kind));
    }

    [Fact]
    public void SmartSearchReadsHighBloodPressureFromTheExamination()
    {
        var ann = clinic.AddPatient("Ann", "Silva");
        var bob = clinic.AddPatient("Bob", "Perera", "Male");
        var high = clinic.AddVisit(ann.LocalId, "Headache", 0, Exam("150/95"));
        clinic.AddVisit(bob.LocalId, "Headache", 0, Exam("120/80"));
        // This free-text 160/100 is not expected to match. Only the structured examination reading
        // above 140/90 is found.
        clinic.AddVisit(bob.LocalId, "Check-up", 0, "BP 160/100 noted");

        var filter = SmartSearch.Read("high bp", clinic.Store.Today);
        Assert.NotNull(filter);
        var result = SmartSearch.Find(clinic.Db, clinic.Store, filter, ai: false);

        var hit = Assert.Single(result.Hits);
        Assert.Equal(high.LocalId, hit.ItemLocalId);
        // The hit's subtitle quotes the reading that matched.
        Assert.Contains("BP 150/95", hit.Subtitle);
        Assert.Equal(1, result.Total);

        // A named side reads as that side: diastolic above 85 finds 95 and leaves 80.
        var diastolic = SmartSearch.Find(clinic.Db, clinic.Store, SmartSearch.Read("diastolic blood pressure higher than 85", clinic.Store.Today)!, ai: false);
        // Only the 95 passes the limit of 85; the 80 does not.
        Assert.Equal(high.LocalId, Assert.Single(diastolic.Hits).ItemLocalId);
    }

    [Fact]
    public void SmartSearchNarrowsByTheDaysAndTheWordsLeftOver()
    {
        var ann = clinic.AddPatient();
        var lastWeek = clinic.Store.Today.AddDays(-7).ToString("yyyy-MM-dd");
        foreach (var (day, reason) in new[] { (lastWeek, "Cough"), (clinic.Today, "Cough"), (lastWeek, "Fever") })
            clinic.Store.CreateVisit(ann.LocalId, new NewVisit(day, reason, "", "", "", "", "", 0, [], true));

        // "last week" becomes a day range that holds the visits seven days ago but not today's.
        // "cough" is left over to match the reason, so one of three visits is found.
        var result = SmartSearch.Find(clinic.Db, clinic.Store, SmartSearch.Read("cough last week", clinic.Store.Today)!, ai: false);

        Assert.Equal(("Cough", 1), (Assert.Single(result.Hits).Title, result.Total));
        // A query with nothing that reads as a filter gives null.
        Assert.Null(SmartSearch.Read("cough", clinic.Store.Today));
    }
}
