/*
 * Takes a VisitPage.Draft, as the wizard's review step holds it, through VisitPage.VisitOf into
 * the store's CreateVisit or UpdateVisit. It then checks the saved visit, the outbox entry, the
 * printed prescription, the safety findings the medicines step shows and the usual sets. Each test
 * gets its own Clinic with one patient, and Dispose releases it. The last VisitOf argument says
 * whether the safety check covered the medicines; false leaves the visit pending for the check on
 * upload.
 */
using Ixralio.Core.Data;
using Ixralio.Core.Safety;
using Ixralio.Windows.Pages;
using Ixralio.Windows.Services;

namespace Ixralio.Tests;

/// <summary>The visit wizard's save, prescription, safety check and usual sets, worked out without the page.</summary>
public sealed class VisitWizardTests : IDisposable
{
    private readonly Clinic clinic = new();
    private readonly Patient ann;

    public VisitWizardTests() => ann = clinic.AddPatient();

    public void Dispose() => clinic.Dispose();

    /// <summary>A draft as the review step captures it.</summary>
    private VisitPage.Draft Draft(string complaint = "Fever for 3 days", double charge = 12.5, params RequestedTest[] requested) =>
        new(4, "complaint", true, clinic.Today, complaint, false, [], Clinical.ParseExamination("") with { WeightKg = "60", Pallor = "Present" },
            "FBS 110 mg/dL", [], "Viral fever", "PROVISIONAL", "Review in 3 days", charge, [], null) { Requested = [.. requested] };

    /// <summary>
    /// The quantity is worked out from frequency and duration: tds for 5 days is 3 × 5 = 15.
    /// </summary>
    private static NewPrescription Paracetamol(string dose = "500 mg") =>
        new("Paracetamol", dose, "BY_MOUTH", "tds", "5 days", "After food", VisitText.Calculate("tds", "5 days")!.Value.Quantity);

    [Fact]
    public void TheReviewedVisitIsSavedWithCreateVisitAndQueuedForUpload()
    {
        var visit = clinic.Store.CreateVisit(ann.LocalId, VisitPage.VisitOf(Draft(requested: new RequestedTest("hba1c", "")), [Paracetamol()], true));

        // A charge of 12.5 is stored as 1250 cents.
        Assert.Equal(("Fever for 3 days", "FBS 110 mg/dL", "Viral fever", "PROVISIONAL", "Review in 3 days", 1250),
            (visit.Reason, visit.InvestigationFindings, visit.Diagnosis, visit.DiagnosisStatus, visit.Notes, visit.ChargeCents));
        Assert.Equal(("60", "Present"), (Clinical.ParseExamination(visit.Investigation!).WeightKg, Clinical.ParseExamination(visit.Investigation!).Pallor));
        Assert.Equal(15, visit.Prescriptions.Single().Quantity);
        Assert.Equal(["hba1c"], visit.TestsRequested.Select(test => test.Key));
        Assert.False(visit.SafetyPending);
        var (type, record, payload) = clinic.Outbox().Last();
        // The newest outbox entry is the visit's create, carrying its local id and safetyChecked
        // true.
        Assert.Equal(("visit.create", visit.LocalId, true), (type, record, payload["safetyChecked"]!.GetValue<bool>()));
    }

    [Fact]
    public void AnEditIsSavedWithUpdateVisitAndAnEmptiedFeeCountsAsNone()
    {
        var saved = clinic.Store.CreateVisit(ann.LocalId, VisitPage.VisitOf(Draft(requested: new RequestedTest("fbs", "")), [Paracetamol()], true));

        // A NaN charge stands for an emptied fee field. This draft requests no tests, so the
        // update replaces the earlier list.
        var edited = clinic.Store.UpdateVisit(saved.LocalId, VisitPage.VisitOf(Draft(charge: double.NaN), [Paracetamol("1 g")], false));

        Assert.Equal((0, "1 g"), (edited.ChargeCents, edited.Prescriptions.Single().Dosage));
        Assert.Empty(edited.TestsRequested);
        // Medicines the check did not cover wait for the Safety Check when the visit uploads.
        Assert.True(edited.SafetyPending);
        // The edit changed the one stored visit rather than adding a second.
        Assert.Single(clinic.Store.GetVisits(ann.LocalId));
    }

    [Fact]
    public void TheStoreRefusesAVisitWithoutAComplaintOrWithAMedicineThePatientIsAllergicTo()
    {
        // A whitespace-only complaint counts as none.
        Assert.Throws<ArgumentException>(() => clinic.Store.CreateVisit(ann.LocalId, VisitPage.VisitOf(Draft(complaint: " "), [], true)));
        clinic.Store.AddAllergy(ann.LocalId, "Paracetamol");
        var refused = Assert.Throws<ArgumentException>(() => clinic.Store.CreateVisit(ann.LocalId, VisitPage.VisitOf(Draft(), [Paracetamol()], true)));
        Assert.Contains("allergic to Paracetamol", refused.Message);
        // Neither refused create left a visit behind.
        Assert.Empty(clinic.Store.GetVisits(ann.LocalId));
    }

    [Fact]
    public void ThePrescriptionPrintsWithDirectionsInTheChosenLanguage()
    {
        var visit = clinic.Store.CreateVisit(ann.LocalId, VisitPage.VisitOf(Draft(), [Paracetamol()], true));
        var (settings, setup) = (clinic.Store.GetSettings(), clinic.Store.GetPrescriptionSetup());

        var plain = PrescriptionPrinter.Build(settings, setup, ann, visit, clinic.Store.Today);
        // The extras add the directions table and the spelled-out frequency in English.
        var withDirections = PrescriptionPrinter.Build(settings, setup, ann, visit, clinic.Store.Today, extras: new PrescriptionPrinter.PrintExtras("en", null, "en"));

        Assert.Contains("Paracetamol", plain);
        // The quantity of 15 prints as units.
        Assert.Contains("15 units", plain);
        Assert.DoesNotContain("class=\"dx-table\"", plain);
        Assert.Contains("class=\"dx-table\"", withDirections);
        Assert.DoesNotContain("three times a day", plain);
        Assert.Contains("three times a day", withDirections);
    }

    [Fact]
    public void TheMedicinesStepShowsAnInteractionWithARecordedMedicineAndAnAllergy()
    {
        // The second history field holds the recorded medicines, so the patient already takes
        // Warfarin.
        clinic.Store.UpdateHistory(ann.LocalId, new PatientHistory("", "Warfarin", "", "", ""));
        clinic.Store.AddAllergy(ann.LocalId, "Amoxil");
        var check = new SafetyCheck(SafetyData.Parse(SafetyTests.Data));
        // As the medicines step sends its rows: the row's key, the settled name, its dose, frequency and route.
        List<SafetyCheck.Medication> rows = [new("rx-1", "Aspirin", "75 mg", "od", "BY_MOUTH"), new("rx-2", "Amoxil", "500 mg", "tds", "BY_MOUTH")];

        // Two findings: an interaction between a new medicine and the Warfarin from history, and
        // the allergy to Amoxil.
        var items = SafetyFindings.Items(check.Run(rows, clinic.Store.GetSafetyPatient(ann.LocalId)));
        Assert.Equal(2, items.Count);
        Assert.Contains(items, item => item.Pair is { } pair && pair.A.Name == "Warfarin" && pair.A.FromHistory);
        Assert.Equal("high", SafetyFindings.Highest(items));

        // The history list's own check leaves the recorded medicines out, so only the allergy stays.
        var history = SafetyFindings.Items(check.Run(rows, clinic.Store.GetSafetyPatient(ann.LocalId), skipRecordedMedications: true));
        Assert.DoesNotContain(history, item => item.Pair is not null);
        Assert.Single(history);
    }

    [Fact]
    public void UsualSetsAreFoundByDiagnosisAndAnEmptyOneIsRefused()
    {
        // The band is worked out from the patient and stored with the set.
        var band = clinic.Store.UsualBandFor(ann.LocalId);
        clinic.Store.SaveUsual("Tonsillitis", band, [new("Amoxicillin", "500 mg", "BY_MOUTH", "tds", "5 days", "")]);

        // The diagnosis is found regardless of case.
        var found = Assert.Single(clinic.Store.FindUsualSets(ann.LocalId, "tonsillitis", null));
        Assert.Equal("Amoxicillin", found.Medicines.Single().Medicine.Medication);
        Assert.Empty(clinic.Store.FindUsualSets(ann.LocalId, "Gastritis", null));
        // A set with no medicines is refused.
        Assert.Throws<ArgumentException>(() => clinic.Store.SaveUsual("Gastritis", band, []));
    }
}
