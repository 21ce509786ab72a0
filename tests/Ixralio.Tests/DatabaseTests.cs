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
        using (var database = new LocalDatabase(path, "k1"))
            new ClinicStore(database).AddNote(new ClinicStore(database).CreatePatient(new PatientDetails("Ann", "Silva", "1990-01-01", "Female", "", "", "")).LocalId, "t", "c");
        SqliteConnection.ClearAllPools();
        Assert.Throws<SqliteException>(() => new LocalDatabase(path, "k2"));
        using var again = new LocalDatabase(path, "k1");
        Assert.Equal(1, new ClinicStore(again).PatientCount());
    }
}
