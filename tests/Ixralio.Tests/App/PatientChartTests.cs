/*
 * Exercises the chart's helpers without the page. History writes and reads the structured disease
 * and medication text. PatientTrends.Build turns visits, lab reports and typed values into series,
 * shares and summary bars. PatientAlerts builds, orders, filters and merges the alert chips. Tests
 * that need stored visits open their own Clinic with using, while the rest build a Patient in
 * memory. Visit dates count back from the store's Today, which is also the day passed to Build, so
 * every reading falls on or before it.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Sync;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>What the patient chart shows, worked out without the page: history, trends and alerts.</summary>
public sealed class PatientChartTests
{
    /// <summary>
    /// Fixed day given to PatientAlerts.Local. The store-backed trend tests use the clinic's own
    /// Today instead.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 6, 10);

    /// <summary>
    /// Gender can be varied because the reproductive status chip depends on it.
    /// </summary>
    private static Patient Person(string gender = "Female") => new() { LocalId = "p1", FirstName = "Ann", LastName = "Silva", Gender = gender };

    /// <summary>
    /// Starts from the parse of empty text, so every other examination field keeps its default. It
    /// replaces the four vitals and writes the result back with Clinical.Examination, the text a
    /// visit stores.
    /// </summary>
    private static string Exam(string weight = "", string height = "", string pressure = "", string pulse = "") =>
        Clinical.Examination(Clinical.ParseExamination("") with { WeightKg = weight, HeightCm = height, BloodPressure = pressure, PulseBpm = pulse });

    /// <summary>The clinic's day so many days back: visits can't be dated after the clinic's today.</summary>
    private static string Day(Clinic clinic, int back) => clinic.Store.Today.AddDays(-back).ToString("yyyy-MM-dd");

    /// <summary>
    /// Adds one new patient per call and saves each tuple as a visit Back days before the clinic's
    /// today, with that examination text and diagnosis.
    /// </summary>
    private static List<Visit> Visits(Clinic clinic, params (int Back, string Exam, string Diagnosis)[] visits)
    {
        var ann = clinic.AddPatient();
        return [.. visits.Select(visit => clinic.Store.CreateVisit(ann.LocalId,
            new NewVisit(Day(clinic, visit.Back), "Review", visit.Exam, "", visit.Diagnosis, "", "", 0, [], true)))];
    }

    [Fact]
    public void TheHistoryCardsReadWhatTheEditorWrote()
    {
        var patient = Person() with
        {
            PastDiseases = History.WriteEntries("diseases", History.DiseaseFields, [["Diabetes", "Type 2", "5 years"], ["Asthma", "", ""]]),
            Medications = History.WriteEntries("medications", History.MedicationFields, [["Metformin", "500 mg", "bd"]]),
            BloodGroup = "O-",
        };
        // Non-empty fields join with " · " behind their labels. A blank duration becomes "Duration
        // not recorded", so the Asthma row with two empty fields reads that way.
        Assert.Equal([new("Diabetes", "Stage: Type 2 · Duration: 5 years"), new("Asthma", "Duration not recorded")], History.Diseases(patient));
        Assert.Equal(new History.Entry("Metformin", "Dose: 500 mg · bd"), History.Medications(patient).Single());
        // The ASCII hyphen in the stored group comes back as a true minus sign.
        Assert.Equal("O−", History.BloodGroupLabel(patient.BloodGroup));
        // Text written before the history had entries reads as one entry; an unknown group shows nothing.
        Assert.Equal(new History.Entry("Asthma since childhood", "Duration not recorded"), History.Diseases(patient with { PastDiseases = " Asthma since childhood " }).Single());
        Assert.Equal("", History.BloodGroupLabel("X+"));
    }

    [Fact]
    public void TrendsComeFromTheVisitsTheReportsAndTheValuesTypedIn()
    {
        using var clinic = new Clinic();
        // Shadows the static helper so the dates below use this test's clinic.
        string Day(int back) => PatientChartTests.Day(clinic, back);
        // The second pressure has spaces around the slash and still reads as 130 over 85. Its
        // diagnosis differs from the first only in case.
        var visits = Visits(clinic, (20, Exam("70", "175", "140/90", "88"), "Hypertension"), (10, Exam("72", "", "130 / 85"), "hypertension"));
        var report = new PatientReport(1, "FBC", "ABNORMAL", [], [new LabResult("haemoglobin", "11.2", "", "LOW", "12-16")], "", Day(5), "fbc.pdf", 10, "Dr A");
        // The custom key names the blood pressure series. The date part of the timestamp places
        // the typed value on that series.
        var typed = new LabValue(2, "custom:Blood pressure", "120/80", "", Day(1) + "T08:00:00Z", "Nurse");

        var trends = PatientTrends.Build(visits, clinic.Store.Today, [report], [typed]);

        // Visit readings and the typed value land in one series, oldest first.
        Assert.Equal([(Day(20), 140, 90), (Day(10), 130, 85), (Day(1), 120, 80)], trends.BloodPressure);
        // Only the first visit has a height: 70 / 1.75² = 22.86, shown as "22.9" and dated at that
        // visit.
        Assert.Equal(("22.9", Day(20)), trends.Bmi);
        Assert.Equal(["70 kg", "72 kg"], trends.Weight.Select(point => point.Label));
        // Only the first visit recorded a pulse, so the series has one point, labelled with its
        // unit.
        Assert.Equal("88 bpm", trends.Pulse.Single().Label);
        var haemoglobin = trends.Labs.Single();
        // The result key haemoglobin gets a display label, the group "Full blood count" and the
        // unit g/dL. The report's range and LOW flag are kept.
        Assert.Equal(("Haemoglobin", "Full blood count", "12-16", "11.2 g/dL", "LOW"),
            (haemoglobin.Label, haemoglobin.Group, haemoglobin.Range, haemoglobin.Points.Single().Label, haemoglobin.Points.Single().Flag));
        // The months are twelve buckets whatever the visit count. The two visits are spread across
        // them.
        Assert.Equal(12, trends.VisitsByMonth.Count);
        Assert.Equal(2, trends.VisitsByMonth.Sum(month => month.Count));
        // Diagnoses count case-blind under the first spelling.
        Assert.Equal(new Share("Hypertension", 2), trends.Diagnoses.Single());
    }

    [Fact]
    public void NothingIsChartedFromWhatCannotBeRead()
    {
        using var clinic = new Clinic();
        // Free prose in the examination gives no vitals, and the empty diagnosis is counted as
        // "Not recorded".
        var visits = Visits(clinic, (3, "chest clear", ""));
        var undated = new LabValue(1, "haemoglobin", "12", "", "", "Nurse");
        // One value has no date and the other is words, not a number, so neither makes a lab
        // series.
        var worded = new LabValue(2, "haemoglobin", "not done", "", Day(clinic, 1), "Nurse");

        var trends = PatientTrends.Build(visits, clinic.Store.Today, null, [undated, worded]);

        Assert.Empty(trends.BloodPressure);
        Assert.Empty(trends.Labs);
        Assert.Null(trends.Bmi);
        // Any stays false even though Diagnoses holds a share, so the diagnosis pie alone does not
        // count as something to chart.
        Assert.False(trends.Any);
        Assert.Equal(new Share("Not recorded", 1, "none"), trends.Diagnoses.Single());
    }

    [Fact]
    public void TheSummaryBarsPutFlaggedAndRepeatedReadingsFirstAndSayHowTheyMoved()
    {
        using var clinic = new Clinic();
        // Weight is read 30 and 2 days back, but the pulse only once, 30 days back.
        var visits = Visits(clinic, (30, Exam("70", "", "", "80"), ""), (2, Exam("68.5"), ""));
        var high = new PatientReport(1, "Sugar", "ABNORMAL", [], [new LabResult("fbs", "180", "", "HIGH", "")], "", Day(clinic, 1), "", 0, "Dr A");

        var measures = PatientTrends.Build(visits, clinic.Store.Today, [high]).SummaryMeasures(2);

        // Weight has two readings and the sugar is flagged; the single pulse reading is left out.
        Assert.Equal(["lab:fasting blood sugar (fbs)", "weight"], measures.Select(measure => measure.Key));
        // The short result key fbs is given its full label and mg/dL. The bar's key is the
        // lowercased label with the code in brackets.
        Assert.Equal(("Fasting blood sugar", "180", "mg/dL", "HIGH"), (measures[0].Label, measures[0].Value, measures[0].Unit, measures[0].Flag));
        // A single reading has nothing to compare with, so there is no change.
        Assert.Null(measures[0].Change);
        // 68.5 − 70 = −1.5, measured against the reading 30 days back.
        Assert.Equal((-1.5, Day(clinic, 30)), measures[1].Change!.Value);
        Assert.Equal(["70 kg", "68.5 kg"], measures[1].Lines!.Single().Values.Select(point => point.Label));
    }

    [Fact]
    public void SevenDiagnosesShowTheTopFiveAndTheRestTogether()
    {
        using var clinic = new Clinic();
        // Eight visits, 1 to 8 days back: A appears twice and B to G once each, giving seven
        // distinct diagnoses.
        var visits = Visits(clinic, [.. "ABCDEFGA".Select((letter, at) => (at + 1, "", "Condition " + letter))]);

        var diagnoses = PatientTrends.Build(visits, clinic.Store.Today).Diagnoses;

        Assert.Equal(["Condition A", "Condition B", "Condition C", "Condition D", "Condition E", "Other"], diagnoses.Select(share => share.Label));
        // A leads with two visits. F and G fold into Other, which also counts 2.
        Assert.Equal((2, 2), (diagnoses[0].Count, diagnoses[^1].Count));
    }

    [Fact]
    public void TheAlertsPutWhatCanHarmFirstAndTheHeaderKeepsToTheImportant()
    {
        using var clinic = new Clinic();
        // One stored allergy and four notes marked important on a stored patient. The in-memory
        // Person below supplies the history flags.
        var ann = clinic.AddPatient();
        clinic.Store.AddAllergy(ann.LocalId, "Penicillin");
        foreach (var title in new[] { "One", "Two", "Three", "Four" })
            clinic.Store.AddNote(ann.LocalId, title, "Seen by the cardiologist.", important: true);
        var patient = Person() with
        {
            AllergicToUnknownDrugs = true, ReportedAllergies = "sulfa", ReproductiveStatus = "BREASTFEEDING",
            PastDiseases = History.WriteEntries("diseases", History.DiseaseFields, [["Asthma", "", ""]]),
            OtherAllergies = History.WriteOtherAllergies([["Peanuts", "swelling"], ["Latex", ""]]),
        };
        var allergies = clinic.Store.GetAllergies(ann.LocalId);
        var notes = clinic.Store.GetNotes(ann.LocalId);

        // The same inputs are built twice: the full list for the alerts panel, and the header's
        // shorter list.
        var details = PatientAlerts.Local(patient, allergies, notes, Today);
        var header = PatientAlerts.Local(patient, allergies, notes, Today, forHeader: true);

        // Harm comes first: the stored allergy list, then the unknown-drugs flag, then the
        // reported allergies.
        Assert.Equal(["allergies", "allergy-unknown", "allergy-reported"], details.Take(3).Select(alert => alert.Id));
        Assert.Equal("Allergic to Penicillin", details[0].Text);
        Assert.Equal(4, details.Count(alert => alert.Id.StartsWith("note-")));
        // Names join with ", ". The detail opens with "Not medicines." and gives each name with
        // its reaction after a colon, joined by " · ". Latex has no reaction, so it shows alone.
        Assert.Contains(details, alert => alert is { Id: "other-allergies", Text: "Allergic to Peanuts, Latex", Detail: "Not medicines. Peanuts: swelling · Latex" });
        Assert.Equal("low", details[^1].Level);
        // The panel lists all four important notes while the header keeps three.
        Assert.Equal(3, header.Count(alert => alert.Id.StartsWith("note-")));
        // The header still carries the breastfeeding status at medium but leaves out the
        // conditions chip.
        Assert.Contains(header, alert => alert is { Id: "reproductive", Level: "medium", Text: "Breastfeeding" });
        Assert.DoesNotContain(header, alert => alert.Id == "conditions");
    }

    [Fact]
    public void ABareAllergyNoteGoesOnlyWhenTheAllergyIsListed()
    {
        var note = new RecordAlert("note-1", "medium", "Important note: drug allergy", null!, "notes");
        var fuller = new RecordAlert("note-2", "medium", "Important note: allergy to the new antibiotic", null!, "notes");
        var allergy = new RecordAlert("allergies", "high", "Allergic to Penicillin", null!, "history");

        // The bare "drug allergy" note is dropped because an allergies alert is present. The note
        // naming a specific allergy stays.
        Assert.Equal([allergy, fuller], PatientAlerts.WithoutRepeats([allergy, note, fuller]));
        // With no allergies alert, the bare note is kept.
        Assert.Equal([note, fuller], PatientAlerts.WithoutRepeats([note, fuller]));
    }

    [Fact]
    public void TheStatusChipFollowsThePatientAndPairedChipsMerge()
    {
        var stale = new RecordAlert("reproductive-stale", "medium", "Breastfeeding", null!, "history");
        var conditions = new RecordAlert("conditions", "low", "Asthma", null!, "history");
        var medicines = new RecordAlert("regular-medicines", "low", "Takes Salbutamol", "Salbutamol", "history");

        // The stale chip is replaced by one built from the patient's current status, with id
        // "reproductive". For a male patient no status chip is kept at all.
        Assert.Equal(["reproductive", "conditions"], PatientAlerts.WithStatus([stale, conditions], Person() with { ReproductiveStatus = "PREGNANT_T2" }).Select(alert => alert.Id));
        Assert.Equal(["conditions"], PatientAlerts.WithStatus([stale, conditions], Person("Male") with { ReproductiveStatus = "PREGNANT_T2" }).Select(alert => alert.Id));
        Assert.Equal("Pregnant — trimester not recorded", PatientAlerts.ReproductiveLabel("PREGNANT"));
        var merged = PatientAlerts.MergedChips([conditions, medicines]).Single();
        // The medicines chip's text joins the conditions text after " · " with a lowercase first
        // letter, and the merged chip takes the medicines detail.
        Assert.Equal(("Asthma · takes Salbutamol", "Salbutamol"), (merged.Text, merged.Detail));
        // A slash-separated date is rejected with FormatException.
        Assert.Throws<FormatException>(() => PatientAlerts.ShortDate("10/06/2026"));
    }
}
