/*
 * Exercises patient records through ClinicStore on a fresh Clinic per test. Creation tidies names
 * and addresses, search matches names and phone digits, and each write queues an outbox change. An
 * update to a patient the server has never had folds into its queued creation. An update to a
 * synced patient carries the replaced values and the sync version. Deleting an unsynced patient
 * leaves nothing queued, while deleting a synced one queues a deletion. Tests mimic a finished
 * sync by setting server_id directly and emptying the outbox.
 */
using Ixralio.Core.Data;

namespace Ixralio.Tests;

public sealed class PatientTests : IDisposable
{
    private readonly Clinic clinic = new();

    public void Dispose() => clinic.Dispose();

    [Fact]
    public void PatientsAreCreatedUpdatedListedAndSearched()
    {
        // Padding is trimmed and each name part is capitalised, including after an apostrophe or
        // hyphen. The address's line break and indent collapse into one space.
        var ann = clinic.Store.CreatePatient(new PatientDetails("  ann ", "o'neil-smith", "1990-01-01", "Female", null!, "0771234567", "", "12 Main St,\n Colombo"));
        clinic.AddPatient("Bob", "Perera", "Male");
        Assert.Equal("Ann O'Neil-Smith", ann.FullName);
        Assert.Equal("12 Main St, Colombo", ann.Address);

        clinic.Store.UpdatePatient(ann.LocalId, new PatientDetails("Anne", "Silva", "1990-01-01", "Female", null!, "0779999999", "a@b.lk"));

        // Patients list in order of full name.
        Assert.Equal(["Anne Silva", "Bob Perera"], clinic.Store.GetPatients().Select(p => p.FullName));
        Assert.Equal("Anne Silva", Assert.Single(clinic.Store.GetPatients("silva")).FullName);
        // Part of a phone number also matches.
        Assert.Equal("Anne Silva", Assert.Single(clinic.Store.GetPatients("0779")).FullName);
        Assert.Empty(clinic.Store.GetPatients("Zed"));
    }

    [Fact]
    public void EveryWriteQueuesItsChangeAndAnUnsentUpdateFoldsIntoTheCreation()
    {
        var ann = clinic.AddPatient();
        Assert.True(ann.Pending);
        // The patient is still unsent, so the update rewrites the queued creation instead of
        // adding a patient.update entry.
        clinic.Store.UpdatePatient(ann.LocalId, new PatientDetails("Anne", "Silva", "1990-01-01", "Female", null!, "", ""));
        // Runs of spaces in the medicine name collapse to one.
        clinic.Store.AddAllergy(ann.LocalId, "Amoxicillin   500");
        clinic.Store.AddNote(ann.LocalId, "Plan", "Review in a week", important: true);

        var outbox = clinic.Outbox();
        Assert.Equal(["patient.create", "allergy.create", "note.create"], outbox.Select(o => o.Type));
        Assert.Equal("Anne", outbox[0].Payload["data"]!["firstName"]!.GetValue<string>());
        Assert.Equal("Amoxicillin 500", outbox[1].Payload["medication"]!.GetValue<string>());
        Assert.Equal(ann.LocalId, outbox[2].Payload["patientLocalId"]!.GetValue<string>());
        // There are three entries for four writes, because the update added none.
        Assert.Equal(3, clinic.Store.PendingChanges());
    }

    [Fact]
    public void AnUpdateToAPatientTheSiteHoldsCarriesWhatItReplacesAndItsVersion()
    {
        var ann = clinic.AddPatient();
        // As a sync that delivered the patient leaves it.
        clinic.Db.Execute("UPDATE patients SET server_id = 41, sync_version = 3 WHERE local_id = $1", ann.LocalId);
        clinic.Db.Execute("DELETE FROM outbox");

        clinic.Store.UpdatePatient(ann.LocalId, new PatientDetails("Anne", "Silva", "1990-01-01", "Female", null!, "", ""));

        // With a server id, the update is queued on its own as patient.update. Its base_version is
        // the sync_version of 3 set above, and its before object holds the first name it replaces.
        var row = clinic.Db.Query("SELECT type, base_version FROM outbox", r => (r.Text("type"), r.Long("base_version"))).Single();
        Assert.Equal(("patient.update", 3L), row);
        Assert.Equal("Ann", clinic.Outbox()[0].Payload["before"]!["firstName"]!.GetValue<string>());
    }

    [Fact]
    public void AllergiesAndNotesAreKeptOncePerPatient()
    {
        var ann = clinic.AddPatient();
        clinic.Store.AddAllergy(ann.LocalId, "Penicillin");
        // Allergies compare without case, so the second add keeps the first spelling and queues
        // nothing.
        clinic.Store.AddAllergy(ann.LocalId, "penicillin");
        clinic.Store.AddNote(ann.LocalId, "Old", "First note");
        clinic.Store.AddNote(ann.LocalId, "Key", "Important note", important: true);
        var old = clinic.Store.GetNotes(ann.LocalId).Single(n => n.Title == "Old");
        clinic.Store.UpdateNote(old.LocalId, "Old", "Edited", false);

        Assert.Equal("Penicillin", Assert.Single(clinic.Store.GetAllergies(ann.LocalId)).Medication);
        // Important notes list first, so Key comes before Old whatever the order they were added.
        Assert.Equal(["Key", "Old"], clinic.Store.GetNotes(ann.LocalId).Select(n => n.Title));
        Assert.Equal("Edited", clinic.Store.GetNotes(ann.LocalId)[1].Content);
        // Four changes are queued: the patient, one allergy and two notes. The edit to the unsent
        // note adds none.
        Assert.Equal(4, clinic.Store.PendingChanges());

        // Removing an allergy that was never sent drops its queued creation rather than queueing a
        // deletion.
        clinic.Store.RemoveAllergy(clinic.Store.GetAllergies(ann.LocalId)[0].LocalId);
        Assert.Empty(clinic.Store.GetAllergies(ann.LocalId));
        Assert.DoesNotContain(clinic.Outbox(), o => o.Type.StartsWith("allergy."));
        // A blank title is refused.
        Assert.Throws<ArgumentException>(() => clinic.Store.AddNote(ann.LocalId, "  ", "text"));
    }

    [Fact]
    public void ARefusedPatientLeavesNoRowAndNoQueuedChange()
    {
        // A birth date in the future is refused, and neither a row nor a queued change is left
        // behind.
        Assert.Throws<ArgumentException>(() => clinic.Store.CreatePatient(new PatientDetails("Ann", "Silva", "2999-01-01", "Female", null!, "", "")));
        Assert.Equal(0, clinic.Store.PatientCount());
        Assert.Equal(0, clinic.Store.PendingChanges());
    }

    [Fact]
    public void DeletingAPatientTheSiteNeverHadLeavesNothingQueued()
    {
        var ann = clinic.AddPatient();
        clinic.Store.AddNote(ann.LocalId, "Plan", "Review");
        clinic.AddVisit(ann.LocalId, "Cough");

        // An empty pin is accepted for a patient the server never had. The patient's visits and
        // notes go with it, and every queued change for them is dropped.
        clinic.Store.DeletePatient(ann.LocalId, "");

        Assert.Null(clinic.Store.GetPatient(ann.LocalId));
        Assert.Empty(clinic.Store.GetVisits(ann.LocalId));
        Assert.Empty(clinic.Store.GetNotes(ann.LocalId));
        Assert.Equal(0, clinic.Store.PendingChanges());
    }

    [Fact]
    public void DeletingAPatientTheSiteHoldsQueuesTheDeletionWithThePinForTheSiteToCheck()
    {
        var ann = clinic.AddPatient();
        // As a sync that delivered the patient leaves it: a server id and nothing queued.
        clinic.Db.Execute("UPDATE patients SET server_id = 41 WHERE local_id = $1", ann.LocalId);
        clinic.Db.Execute("DELETE FROM outbox");
        clinic.Store.AddNote(ann.LocalId, "Plan", "Review");

        // The note added after the sync is unsent, so its queued creation is dropped. Only
        // patient.delete stays, carrying the server id and the pin exactly as given.
        clinic.Store.DeletePatient(ann.LocalId, "wrong-pin");

        var (type, _, payload) = Assert.Single(clinic.Outbox());
        Assert.Equal("patient.delete", type);
        Assert.Equal(41, payload["patient"]!.GetValue<int>());
        Assert.Equal("wrong-pin", payload["deletionPin"]!.GetValue<string>());
        Assert.Equal(0, clinic.Store.PatientCount());
    }
}
