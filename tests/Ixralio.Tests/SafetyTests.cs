/*
 * Runs SafetyCheck over a small SafetyData set written inline. The set maps four medicine names to
 * one ingredient each and holds one major warfarin–aspirin interaction and one peptic-ulcer
 * contraindication for ibuprofen. The patient's history and allergies come from
 * ClinicStore.GetSafetyPatient. The result is read as JSON holding warnings, safety flags, the
 * medicines checked, unresolved names and the data version.
 */
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Ixralio.Core.Safety;

namespace Ixralio.Tests;

public sealed class SafetyTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    /// <summary>
    /// The version field is returned as safetyDataVersion in the result.
    /// </summary>
    internal const string Data = """
        {
          "version": "test-1",
          "names": [
            { "key": "warfarin", "matched": true, "ingredients": [{ "rxcui": "11289", "name": "warfarin" }] },
            { "key": "aspirin", "matched": true, "ingredients": [{ "rxcui": "1191", "name": "aspirin" }] },
            { "key": "amoxil", "matched": true, "ingredients": [{ "rxcui": "723", "name": "amoxicillin" }] },
            { "key": "ibuprofen", "matched": true, "ingredients": [{ "rxcui": "5640", "name": "ibuprofen" }] }
          ],
          "pairs": [
            { "ingredientRxcui": "11289", "interactsWithRxcui": "1191", "severity": "major", "mechanism": "Bleeding",
              "source": "Test pairs", "sourceVersionDate": "2025-01-01" }
          ],
          "rules": [
            { "ruleType": "CONTRAINDICATION", "condition": "Peptic ulcer", "severity": "SEVERE", "ingredientRxcui": "5640",
              "source": "Test rules", "sourceVersionDate": "2025-01-01" }
          ]
        }
        """;

    [Fact]
    public void TheCheckFindsInteractionsWithRecordedMedicinesAllergiesAndConditions()
    {
        var ann = clinic.AddPatient();
        // The history records peptic ulcer as a condition and warfarin as a current medicine, as
        // the checks below rely on.
        clinic.Store.UpdateHistory(ann.LocalId, new PatientHistory("Peptic ulcer", "Warfarin", "", "", ""));
        clinic.Store.AddAllergy(ann.LocalId, "Penicillin");

        var result = new SafetyCheck(SafetyData.Parse(Data)).Run(
            [new("1", "Aspirin"), new("2", "Amoxil"), new("3", "Ibuprofen"), new("4", "Unknownol")],
            clinic.Store.GetSafetyPatient(ann.LocalId));

        // Aspirin meets the recorded warfarin, so the single warning names warfarin as drugA with
        // fromHistory true.
        var warning = Assert.Single(result["warnings"]!.AsArray())!;
        Assert.Equal(("major", "Warfarin", true), (Text(warning["severity"]), Text(warning["drugA"]!["name"]), warning["drugA"]!["fromHistory"]!.GetValue<bool>()));
        Assert.Equal(["Warfarin"], result["currentMedicationsChecked"]!.AsArray().Select(Text));

        var flags = result["safetyFlags"]!.AsArray();
        // Amoxil is expected to be flagged against the recorded penicillin allergy, and ibuprofen
        // against the peptic ulcer. Both flags are SEVERE and come in that order.
        Assert.Equal(["ALLERGY:Amoxil:SEVERE", "CONTRAINDICATION:Ibuprofen:SEVERE"],
            flags.Select(f => $"{Text(f!["flagType"])}:{Text(f["drug"]!["name"])}:{Text(f["severity"])}"));

        var unresolved = Assert.Single(result["unresolved"]!.AsArray())!;
        // A name missing from the names list is reported as unresolved with reason NOT_ON_THIS_PC.
        Assert.Equal(("Unknownol", "NOT_ON_THIS_PC"), (Text(unresolved["name"]), Text(unresolved["reason"])));
        Assert.Equal("test-1", Text(result["safetyDataVersion"]));
    }

    [Fact]
    public void AnAccentedAllergyStillNamesItsClass()
    {
        var ann = clinic.AddPatient();
        // The accented spelling is still expected to match the penicillin class.
        clinic.Store.AddAllergy(ann.LocalId, "Pénicillin");

        var result = new SafetyCheck(SafetyData.Parse(Data)).Run([new("1", "Amoxil")], clinic.Store.GetSafetyPatient(ann.LocalId));

        Assert.Equal("ALLERGY", Text(Assert.Single(result["safetyFlags"]!.AsArray())!["flagType"]));
    }

    [Fact]
    public void WithoutAPatientOnlyTheMedicinesThemselvesAreChecked()
    {
        // With no patient, ibuprofen and aspirin give no result. The only pair in the data needs
        // warfarin, and the only rule needs a recorded condition.
        var result = new SafetyCheck(SafetyData.Parse(Data)).Run([new("1", "Ibuprofen"), new("2", "Aspirin")], null);
        Assert.Empty(result["warnings"]!.AsArray());
        Assert.Empty(result["safetyFlags"]!.AsArray());
    }

    private static string Text(JsonNode? node) => node!.GetValue<string>();
}
