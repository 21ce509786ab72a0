/*
 * These tests check the app's text helpers: visit complaints, doses and durations, examination
 * records, vaccination due lists and display lines. Each test builds plain inputs, calls static
 * helpers and asserts the exact string or parsed value they return. Several tests compose text and
 * then parse it back, so that stored text yields the same fields that were typed. The tests share
 * no state.
 */
using Ixralio.Core.Data;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The app's own text logic: complaints, doses, durations, examinations, history.</summary>
public sealed class AppTextTests
{
    [Fact]
    public void ComplaintsAreWrittenWithTheirDetails()
    {
        // In the expected text the second item appears only as its name and trimmed note, with its
        // severity left out.
        var text = VisitText.ComposeComplaint([
            new ComplaintItem { Name = "Cough", Severity = "Mild", Onset = "Sudden onset", Duration = VisitText.Duration("3", "day") },
            new ComplaintItem { Name = "Follow-up visit", Severity = "Severe", Note = " BP review " },
        ]);
        Assert.Equal("Mild Cough, Sudden onset, for 3 days; Follow-up visit: BP review", text);
    }

    [Fact]
    public void DosesAndDurationsSplitBackIntoWhatWasTyped()
    {
        Assert.Equal(("2", "tab"), VisitText.SplitDose(VisitText.Dose("2", "tab")));
        Assert.Equal(("1", "week"), VisitText.SplitDuration(VisitText.Duration("1", "week")));
        // A free answer is kept as typed and does not split.
        Assert.Equal("As needed", VisitText.Duration("As needed", "day"));
        Assert.Null(VisitText.SplitDuration("As needed"));
    }

    [Fact]
    public void DosesPerDayCountOnlyWhatTheFrequencySays()
    {
        // Expected counts: "every 6 hours" gives 24 / 6 = 4 doses a day, the added "as needed"
        // gives no count, and "twice weekly" gives 2 doses over 7 days.
        Assert.Equal(2, VisitText.DosesPerDay("bd"));
        Assert.Equal(4, VisitText.DosesPerDay("every 6 hours"));
        Assert.Null(VisitText.DosesPerDay("every 6 hours as needed"));
        Assert.Equal(2.0 / 7, VisitText.DosesPerDay("twice weekly"));
        Assert.Equal(3, VisitText.DosesPerDay("3x daily"));
    }

    [Fact]
    public void AnExaminationRoundTripsAndOldTextIsKept()
    {
        // ParseExamination("") serves as the empty record here, and the padded weight " 70 " comes
        // back trimmed as "70" after the round trip.
        var exam = Clinical.ParseExamination("") with { WeightKg = " 70 ", Pallor = "Present", BloodPressure = "140/90", LungFindings = ["Wheeze"] };
        var stored = Clinical.Examination(exam);
        var back = Clinical.ParseExamination(stored);
        Assert.Equal(("70", "Present", "140/90", "Wheeze"), (back.WeightKg, back.Pallor, back.BloodPressure, back.LungFindings.Single()));
        Assert.Contains("Lungs: Wheeze", Clinical.DescribeExamination(stored));
        Assert.Equal("", Clinical.Examination(Clinical.ParseExamination("")));
        Assert.Equal("chest clear", Clinical.ParseExamination(" chest clear ").Other);
    }

    [Fact]
    public void OnlyTheLatestDoseOfAVaccineFallsDue()
    {
        // On 2024-02-01 the 1st Hepatitis B dose is past due but is replaced by the later 2nd
        // dose, whose date has also passed, while BCG is not due until 2025.
        var due = History.VaccinationsDue([
            new History.Vaccination("Hepatitis B", "1st dose", "2023-01-10", "2023-07-10", ""),
            new History.Vaccination("Hepatitis B", "2nd dose", "2023-07-15", "2024-01-15", ""),
            new History.Vaccination("BCG", "Single dose", "2023-01-10", "2025-01-01", ""),
        ], "2024-02-01");
        Assert.Equal("2nd dose", Assert.Single(due).Dose);
    }

    [Fact]
    public void AppointmentsReadInTheClinicsClockAndPatientLinesDropBlanks()
    {
        // A fixed offset of +5:30 moves 20:00 UTC on 5 March to 01:30 on 6 March.
        var colombo = TimeZoneInfo.CreateCustomTimeZone("clinic", TimeSpan.FromHours(5.5), "clinic", "clinic");
        var appointment = new Appointment
        {
            LocalId = "a", PatientLocalId = "p", Reason = "Review",
            StartsAt = new DateTimeOffset(2026, 3, 5, 20, 0, 0, TimeSpan.Zero),
        };
        Assert.Equal("Fri 6 Mar 2026 · 01:30 AM", Display.When(appointment, colombo));
        Assert.Equal("Any time", Display.When(appointment with { HasScheduledTime = false }, colombo, withDay: false));

        var patient = new Patient { LocalId = "p", FirstName = "Ann", LastName = "Silva", PatientNumber = "P-7", DateOfBirth = "2020-03-06", Phone = " " };
        // The birth date falls exactly six years before the given date, and the phone holds only a
        // space, so it is left out of the line.
        Assert.Equal("P-7 · 6 years", Display.PatientLine(patient, new DateOnly(2026, 3, 6)));
        // The amount is given in minor units: 150050 becomes 1,500.50.
        Assert.Equal("LKR 1,500.50", Display.Money(150050, "LKR"));
        Assert.Equal("Sub Lingual", Display.Route("SUB_LINGUAL"));
    }
}
