/*
 * Builds the local services from the files under Paths and resets them when the PC links or
 * unlinks. Open derives the database key from the key store, reads the device token and gives it
 * to each API client and the sync coordinator. CompleteLink and Unlink both call Close first, so
 * no database connection stays open while files are rewritten or deleted. After a link, Open runs
 * again to rebuild everything against the new server.
 */
namespace Ixralio.Windows.Services;

using System.Security.Cryptography;
using System.Text;
using Ixralio.Core;
using Ixralio.Core.Data;
using Ixralio.Core.Security;
using Ixralio.Core.Sync;
using Microsoft.Data.Sqlite;

// Wires the shared core to this PC. Holds one local database and one sync
// client; page state stays in the pages, never here.
public sealed class AppServices
{
    // The live address comes from the clinic's own record in the database;
    // this is the fallback.
    public const string DefaultServer = "https://clinic-portal.example";

    /// <summary>
    /// One instance per process; pages reach the services through it.
    /// </summary>
    public static AppServices Current { get; } = new();
    public static string? Sandbox => null;

    public AppPaths Paths { get; } = AppPaths.Default;

    readonly IKeyProtector protector = new DpapiKeyProtector();

    public LocalDatabase? Database { get; private set; }
    public ClinicStore? Store { get; private set; }
    public SyncCoordinator? Sync { get; private set; }

    public AiApi? Ai { get; private set; }
    public RecordsApi? Records { get; private set; }
    public StaffApi? Staff { get; private set; }

    // The protected device token lives outside the database so that unlinking
    // has something small and obvious to destroy.
    string TokenFile => Path.Combine(Paths.Root, "token.bin");

    public bool IsLinked => File.Exists(TokenFile) && File.Exists(Paths.KeyFile);
    public string DoctorName => Database?.GetMeta("doctor_name") ?? "";
    public string DoctorEmail => Database?.GetMeta("doctor_email") ?? "";
    /// <summary>
    /// Until Open sets Database, this falls back to DefaultServer.
    /// </summary>
    public Uri ServerUrl => new(Database?.GetMeta("server_url") ?? DefaultServer);
    public bool LocalServer { get; private set; }

    public void Open()
    {
        // Repeated calls do nothing while a database is open, so Close must run before a reopen.
        if (Database is not null) return;
        var key = new KeyStore(Paths.KeyFile, protector).GetOrCreateKey();
        Database = new LocalDatabase(Paths.Database, key);
        Store = new ClinicStore(Database);
        LocalServer = ServerUrl.IsLoopback;
        var token = ReadToken();
        IxralioApi ixralio = new(ServerUrl, token);
        Ai = new(ServerUrl, token);
        Records = new(ServerUrl, token);
        Staff = new(ServerUrl, token);
        // Sync starts offline only when the stored flag is exactly "1"; a missing flag means
        // online.
        Sync = new(new(Database, ixralio), ixralio, Store, Database.GetMeta("work_offline") == "1");
    }

    // Called once linking succeeds; switches the running app out of local mode
    // without a restart.
    public void CompleteLink(Uri server, LinkResult link, string deviceName)
    {
        Close();
        Directory.CreateDirectory(Paths.Root);
        File.WriteAllBytes(TokenFile, protector.Protect(Encoding.UTF8.GetBytes(link.Token)));
        var key = new KeyStore(Paths.KeyFile, protector).GetOrCreateKey();
        // The database is opened only long enough to store the link details, then disposed so Open
        // can open it again.
        using (var database = new LocalDatabase(Paths.Database, key))
        {
            database.SetMeta("server_url", server.ToString().TrimEnd('/'));
            database.SetMeta("doctor_id", link.DoctorId);
            database.SetMeta("doctor_name", link.DoctorName);
            database.SetMeta("doctor_email", link.DoctorEmail);
            database.SetMeta("device_name", deviceName);
        }
        Open();
    }

    public void Unlink()
    {
        Close();
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // delete fail.
        SqliteConnection.ClearAllPools();
        // Each delete is tried on its own, so one locked file does not stop the rest from being
        // removed.
        TryDelete(() => Directory.Delete(Paths.DataFolder, recursive: true));
        TryDelete(() => File.Delete(Paths.KeyFile));
        TryDelete(() => File.Delete(TokenFile));
        TryDelete(() => Directory.Delete(Path.Combine(Paths.Root, "webview"), true));
    }

    void Close()
    {
        // Sync is disposed before the database it was built on.
        Sync?.Dispose();
        Sync = null;
        (Ai, Records, Staff, Store) = (null, null, null, null);
        Database?.Dispose();
        Database = null;
    }

    string ReadToken()
    {
        var bytes = protector.Unprotect(File.ReadAllBytes(TokenFile));
        // The decrypted bytes are wiped once the string is built.
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    static void TryDelete(Action delete)
    {
        try { delete(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
