/*
 * Tests LocalDatabase directly. A file opens only with the key it was made with, and Scalar gives
 * a default when no row matches. Meta values replace and clear, and a failure in a nested
 * transaction rolls back the outer one. RunAsync hands both results and errors back to the
 * awaiting caller.
 */
using Ixralio.Core.Data;
using Microsoft.Data.Sqlite;

namespace Ixralio.Tests;

public sealed class DatabaseTests
{
    [Fact]
    public void TheFileOpensOnlyWithItsKey()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixralio-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "data", "ixralio.db");
        // The first key creates the file and writes one patient and a note before the using block
        // closes it.
        using (var database = new LocalDatabase(path, "k1"))
            new ClinicStore(database).AddNote(new ClinicStore(database).CreatePatient(new PatientDetails("Ann", "Silva", "1990-01-01", "Female", "", "", "")).LocalId, "t", "c");
        SqliteConnection.ClearAllPools();
        // Opening with a different key throws SqliteException. Reopening with the first key still
        // reads the one patient.
        Assert.Throws<SqliteException>(() => new LocalDatabase(path, "k2"));
        using (var again = new LocalDatabase(path, "k1"))
            Assert.Equal(1, new ClinicStore(again).PatientCount());
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ScalarGivesTheDefaultForNoRowAndMetaClearsOnNull()
    {
        using var clinic = new Clinic();
        // No matching row gives the type's default: null for long? here and 0 for long on the next
        // line.
        Assert.Null(clinic.Db.Scalar<long?>("SELECT server_id FROM patients WHERE local_id = $1", "none"));
        Assert.Equal(0, clinic.Db.Scalar<long>("SELECT prepaid_cents FROM appointments"));

        clinic.Db.SetMeta("time_zone", "UTC");
        clinic.Db.SetMeta("time_zone", "Asia/Colombo");
        Assert.Equal("Asia/Colombo", clinic.Db.GetMeta("time_zone"));
        // Setting null removes the key, so GetMeta then gives null.
        clinic.Db.SetMeta("time_zone", null);
        Assert.Null(clinic.Db.GetMeta("time_zone"));
    }

    [Fact]
    public void AnInnerFailureRollsBackTheWholeOuterTransaction()
    {
        using var clinic = new Clinic();
        Assert.Throws<InvalidOperationException>(() => clinic.Db.InTransaction(() =>
        {
            clinic.AddPatient();
            clinic.Db.SetMeta("counter_in_use", "1");
            // The inner throw escapes both calls. Nothing from the outer block survives: not the
            // patient row, not its queued change, and not the meta flag read back through
            // CounterInUse.
            clinic.Db.InTransaction(() => throw new InvalidOperationException("inner"));
        }));

        Assert.Equal(0, clinic.Store.PatientCount());
        Assert.Equal(0, clinic.Store.PendingChanges());
        Assert.False(clinic.Store.CounterInUse);
        // A later write still succeeds, so the failed transaction left the database usable.
        clinic.AddPatient();
        Assert.Equal(1, clinic.Store.PatientCount());
    }

    [Fact]
    public async Task WorkRunOffTheCallerReentersTheDatabaseAndSurfacesItsErrors()
    {
        using var clinic = new Clinic();
        Assert.Equal("Ann Silva", await clinic.Db.RunAsync(_ => clinic.AddPatient().FullName));
        // An error raised inside the delegate reaches the awaiting caller as the same
        // SqliteException.
        await Assert.ThrowsAsync<SqliteException>(() => clinic.Db.RunAsync(db => db.Execute("INSERT INTO no_such_table VALUES (1)")));
    }
}
