/*
 * Builds a fresh encrypted database and a ClinicStore over it for one test, under a temporary
 * folder unique to the instance. Helpers add a patient or a visit with fixed defaults and read the
 * outbox queue in order. Dispose closes the database, clears the SQLite connection pools so
 * nothing holds the file, and then deletes the whole folder.
 */
using System.Text.Json.Nodes;
using Ixralio.Core.Data;
using Microsoft.Data.Sqlite;

namespace Ixralio.Tests;

/// <summary>A real encrypted database in a temporary folder and the store over it, as the app opens them.</summary>
public sealed class Clinic : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests from sharing a database file.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ixralio-" + Guid.NewGuid().ToString("N"));

    public Clinic()
    {
        Db = new LocalDatabase(Path.Combine(folder, "data", "ixralio.db"), "0123456789ABCDEF");
        Store = new ClinicStore(Db);
    }

    public LocalDatabase Db { get; }
    public ClinicStore Store { get; }

    /// <summary>
    /// Today's date in the yyyy-MM-dd text form that visit dates take.
    /// </summary>
    public string Today => Store.Today.ToString("yyyy-MM-dd");

    public Patient AddPatient(string first = "Ann", string last = "Silva", string gender = "Female") =>
        Store.CreatePatient(new PatientDetails(first, last, "1990-01-01", gender, null!, "0771234567", "", ""));

    public Visit AddVisit(string patientId, string reason, decimal charge = 0, string? investigation = null, params NewPrescription[] medicines) =>
        Store.CreateVisit(patientId, new NewVisit(Today, reason, investigation ?? "", "", "", "", "", charge, medicines, true));

    /// <summary>The queued changes, oldest first.</summary>
    public List<(string Type, string? Record, JsonObject Payload)> Outbox() =>
        Db.Query("SELECT type, record_local_id, payload FROM outbox ORDER BY seq",
            row => (row.TextOr("type", ""), row.Text("record_local_id"), JsonNode.Parse(row.TextOr("payload", "{}"))!.AsObject()));

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections can keep the file open, which would make the folder delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }
}
