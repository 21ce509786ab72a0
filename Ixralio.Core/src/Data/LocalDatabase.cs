/*
 * Keeps the app's local data in one SQLite file opened with a key, and runs all SQL through a
 * single connection guarded by one lock. The constructor opens the file and creates whatever
 * tables and indexes are missing. Query, Execute and Scalar each build a parameterised command,
 * attach the open transaction if there is one, and run it while holding the lock. InTransaction
 * holds that lock for the whole unit of work and keeps the transaction in a field, so every
 * command issued inside it joins it. Timestamps are written as fixed-width UTC text through
 * Instant, and Row reads result columns by name, with SQL NULL turned into null.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Ixralio.Core.Data;

/// <summary>
/// The encrypted SQLite file on this computer. One connection serves every caller: direct calls
/// from any thread and work handed to <see cref="RunAsync(Action{LocalDatabase})"/> take the same
/// re-entrant lock, so a call made from inside such work goes straight through.
/// Placeholders are positional: <c>$1</c> is the first argument.
/// </summary>
public sealed class LocalDatabase : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and used for every statement until Dispose; after
    /// construction every use of it happens while gate is held.
    /// </summary>
    private readonly SqliteConnection connection;
    /// <summary>
    /// A lock statement lets the thread that already holds this monitor enter again. That is why
    /// the work passed to InTransaction or RunAsync can call Query or Execute without blocking on
    /// itself.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Non-null only while the outermost InTransaction call is running its work. Command copies it
    /// onto each command, and the finally block clears it so the next call starts a fresh
    /// transaction.
    /// </summary>
    private SqliteTransaction? transaction;

    /// <summary>
    /// Creates the folder if needed, opens the file with the key as its password, then runs the
    /// schema script, which only adds what is missing.
    /// </summary>
    public LocalDatabase(string path, string key)
    {
        // GetFullPath comes first so that a bare file name still yields a directory, the current
        // one. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The builder quotes the path and key when it renders the connection string, so a ';' in
        // either cannot split it into extra settings.
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = key,
        }.ToString());
        // The connection must be open before Execute(Schema), because Command uses it directly and
        // never opens it.
        connection.Open();
        // Every statement in Schema is CREATE … IF NOT EXISTS, so running it on each start leaves
        // existing tables and their rows untouched. A column added to a CREATE TABLE line is
        // therefore not added to a table that already exists in the file.
        Execute(Schema);
    }

    /// <summary>
    /// Runs a SELECT and maps each row with read, returning all rows at once. The reader and the
    /// command are disposed before the lock is released, so no open reader outlives the call.
    /// </summary>
    public List<T> Query<T>(string sql, Func<Row, T> read, params object?[] args)
    {
        lock (gate)
        {
            using var command = Command(sql, args);
            using var reader = command.ExecuteReader();
            // A single Row wraps the reader for the whole loop and always shows the current row.
            // The read callback must take what it needs during its own call and must not keep the
            // Row.
            var row = new Row(reader);
            var rows = new List<T>();
            // With no matching rows the loop never runs and an empty list comes back.
            while (reader.Read())
                rows.Add(read(row));
            return rows;
        }
    }

    /// <summary>
    /// Runs SQL that returns no rows and gives the provider's count of changed rows. When sql holds
    /// several statements, as Schema and LinkSql do, all of them run.
    /// </summary>
    public int Execute(string sql, params object?[] args)
    {
        lock (gate)
        {
            using var command = Command(sql, args);
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>The first column of the first row, or the type's default when there is no row or it is NULL.</summary>
    public T Scalar<T>(string sql, params object?[] args)
    {
        lock (gate)
        {
            using var command = Command(sql, args);
            var value = command.ExecuteScalar();
            if (value is null or DBNull)
                return default!;
            // For int? the conversion targets int, because Convert.ChangeType cannot produce a
            // Nullable. A non-nullable T converts to itself.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // SQLite returns integers as long, so Scalar<int> over a COUNT(*) turns 3L into 3
            // here. InvariantCulture keeps text such as "1.5" from being read with a local decimal
            // comma.
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Runs <paramref name="work"/> as one transaction: committed when it returns, rolled back
    /// when it throws. Called inside another transaction, it joins that one.</summary>
    public void InTransaction(Action work)
    {
        lock (gate)
        {
            // An open transaction means this call came from inside another InTransaction on the
            // same thread, since the lock is already held. The work then runs as part of that
            // transaction, and a throw reaches the outer call, which rolls everything back.
            if (transaction is not null)
            {
                work();
                return;
            }
            // Stored in the field before work runs, so every command that Command builds during
            // work is attached to it.
            transaction = connection.BeginTransaction();
            try
            {
                work();
                transaction.Commit();
            }
            catch
            {
                // The exception is rethrown with its original stack once the rollback is done.
                transaction.Rollback();
                throw;
            }
            finally
            {
                // Runs on both the commit and the rollback path. Clearing the field lets the next
                // call begin its own transaction instead of joining a finished one.
                transaction.Dispose();
                transaction = null;
            }
        }
    }

    /// <summary>
    /// Moves the work to a thread-pool thread and holds the lock for all of it, so no other
    /// caller's statements run in between. The caller awaits instead of blocking.
    /// </summary>
    public Task<T> RunAsync<T>(Func<LocalDatabase, T> work) =>
        Task.Run(() =>
        {
            lock (gate)
                return work(this);
        });

    /// <summary>
    /// The form without a result, adapted to the generic form with a null result so that both share
    /// the same locking.
    /// </summary>
    public Task RunAsync(Action<LocalDatabase> work) => RunAsync<object?>(database =>
    {
        work(database);
        return null;
    });

    /// <summary>
    /// Null when the key has no row or its value is NULL; a text value passes through Scalar's
    /// conversion unchanged.
    /// </summary>
    public string? GetMeta(string key) => Scalar<string?>("SELECT value FROM meta WHERE key = $1", key);

    /// <summary>Stores a value; null clears the key.</summary>
    public void SetMeta(string key, string? value)
    {
        // Deleting rather than storing NULL gives GetMeta the same null answer and leaves no empty
        // rows. The upsert below depends on key being the PRIMARY KEY of meta, which is what
        // raises the conflict.
        if (value is null)
            Execute("DELETE FROM meta WHERE key = $1", key);
        else
            Execute("INSERT INTO meta (key, value) VALUES ($1, $2) ON CONFLICT(key) DO UPDATE SET value = excluded.value", key, value);
    }

    /// <summary>
    /// Joins children to their parents both ways: a pulled child carries only its parent's server
    /// id and gets the local id, and a child written here gets the parent's server id once known.
    /// </summary>
    public void LinkParents() => Execute(LinkSql);

    /// <summary>
    /// Converts to UTC first, then writes a fixed-width form with milliseconds and a trailing Z. A
    /// time at +02:00 is therefore stored two hours earlier, stored values sort as text in time
    /// order, and sub-millisecond digits are dropped.
    /// </summary>
    public static string Instant(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>A server timestamp in the stored form, or null when it is missing or unreadable.</summary>
    public static string? Instant(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? Instant(parsed)
            : null;

    /// <summary>
    /// Takes the lock so that disposal waits for a running query or transaction instead of closing
    /// the connection underneath it.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
            connection.Dispose();
    }

    /// <summary>
    /// Builds a command on the shared connection; the caller already holds gate and disposes the
    /// command. Argument i is bound to parameter $(i+1), so Execute("… WHERE key = $1", key) binds
    /// key to $1.
    /// </summary>
    private SqliteCommand Command(string sql, object?[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // While a transaction is pending on the connection, Microsoft.Data.Sqlite runs a command
        // only if it carries that transaction. Outside InTransaction this is null.
        command.Transaction = transaction;
        // Values are normalised before binding. Null becomes DBNull, which the provider needs for
        // SQL NULL. A bool becomes 1 or 0, which is how Row.Bool reads it back. A DateTimeOffset
        // becomes Instant text, so stored times compare the same way. Anything else is bound as it
        // is.
        for (var i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue("$" + (i + 1), args[i] switch
            {
                null => DBNull.Value,
                bool flag => flag ? 1 : 0,
                DateTimeOffset instant => Instant(instant),
                var other => other,
            });
        return command;
    }

    /// <summary>The current row of a query, read by column name or alias.</summary>
    public sealed class Row(SqliteDataReader reader)
    {
        /// <summary>
        /// Any stored type comes back as text: an INTEGER 42 gives "42", and NULL gives null.
        /// </summary>
        public string? Text(string column) => Value(column) is { } value ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// The fallback is used only when the column is NULL; an empty string is returned as it is.
        /// </summary>
        public string TextOr(string column, string fallback) => Text(column) ?? fallback;

        /// <summary>
        /// Integers arrive as long and are narrowed here; a value beyond int's range makes Convert
        /// throw OverflowException.
        /// </summary>
        public int? Int(string column) => Value(column) is { } value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : null;

        public long? Long(string column) => Value(column) is { } value ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// NULL and 0 read as false, and any other integer as true, matching the 1 or 0 that
        /// Command writes for a bool.
        /// </summary>
        public bool Bool(string column) => Long(column) is { } value && value != 0;

        private object? Value(string column)
        {
            // The column is looked up by name, or by AS alias, on every read, so the query must
            // produce the exact names the read callback asks for.
            var ordinal = reader.GetOrdinal(column);
            // Checking IsDBNull first lets each reader above map SQL NULL to null instead of
            // handling DBNull.
            return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
        }
    }

    /// <summary>
    /// The first six statements fill a child's missing local link from its server link: an allergy
    /// pulled with patient_server_id 7 gets the local_id of the patient whose server_id is 7. The
    /// last six go the other way and copy the parent's server_id onto children that lack one. While
    /// the parent has no server_id yet, the subquery yields NULL and the child stays as it was, so
    /// the script can simply be run again later.
    /// </summary>
    private const string LinkSql = """
        UPDATE allergies SET patient_local_id = (SELECT local_id FROM patients p WHERE p.server_id = allergies.patient_server_id)
          WHERE patient_local_id IS NULL AND patient_server_id IS NOT NULL;
        UPDATE notes SET patient_local_id = (SELECT local_id FROM patients p WHERE p.server_id = notes.patient_server_id)
          WHERE patient_local_id IS NULL AND patient_server_id IS NOT NULL;
        UPDATE appointments SET patient_local_id = (SELECT local_id FROM patients p WHERE p.server_id = appointments.patient_server_id)
          WHERE patient_local_id IS NULL AND patient_server_id IS NOT NULL;
        UPDATE visits SET patient_local_id = (SELECT local_id FROM patients p WHERE p.server_id = visits.patient_server_id)
          WHERE patient_local_id IS NULL AND patient_server_id IS NOT NULL;
        UPDATE prescriptions SET visit_local_id = (SELECT local_id FROM visits v WHERE v.server_id = prescriptions.visit_server_id)
          WHERE visit_local_id IS NULL AND visit_server_id IS NOT NULL;
        UPDATE stock_movements SET stock_local_id = (SELECT local_id FROM stock_items s WHERE s.server_id = stock_movements.stock_server_id)
          WHERE stock_local_id IS NULL AND stock_server_id IS NOT NULL;
        UPDATE allergies SET patient_server_id = (SELECT server_id FROM patients p WHERE p.local_id = allergies.patient_local_id)
          WHERE patient_server_id IS NULL;
        UPDATE notes SET patient_server_id = (SELECT server_id FROM patients p WHERE p.local_id = notes.patient_local_id)
          WHERE patient_server_id IS NULL;
        UPDATE appointments SET patient_server_id = (SELECT server_id FROM patients p WHERE p.local_id = appointments.patient_local_id)
          WHERE patient_server_id IS NULL;
        UPDATE visits SET patient_server_id = (SELECT server_id FROM patients p WHERE p.local_id = visits.patient_local_id)
          WHERE patient_server_id IS NULL;
        UPDATE prescriptions SET visit_server_id = (SELECT server_id FROM visits v WHERE v.local_id = prescriptions.visit_local_id)
          WHERE visit_server_id IS NULL;
        UPDATE stock_movements SET stock_server_id = (SELECT server_id FROM stock_items s WHERE s.local_id = stock_movements.stock_local_id)
          WHERE stock_server_id IS NULL;
        """;

    /// <summary>
    /// Each *_local_id / *_server_id pair on a child table is what LinkSql fills in. The outbox's
    /// AUTOINCREMENT seq gives its rows an order of creation, and its id is UNIQUE. The indexes
    /// cover the child-to-parent local links, outbox.record_local_id and patients.server_id.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS patients (
          local_id TEXT PRIMARY KEY, server_id INTEGER, patient_number TEXT, first_name TEXT, last_name TEXT, date_of_birth TEXT,
          gender TEXT, reproductive_status TEXT, reproductive_status_updated_at TEXT, phone TEXT, email TEXT, address TEXT,
          created_at TEXT, updated_at TEXT, past_diseases TEXT, medications TEXT, past_surgeries TEXT, social_history TEXT,
          family_history TEXT, vaccinations TEXT, other_allergies TEXT, blood_group TEXT, allergic_to_unknown INTEGER,
          reported_allergies TEXT, sync_version INTEGER, problem TEXT);
        CREATE TABLE IF NOT EXISTS allergies (
          local_id TEXT PRIMARY KEY, server_id INTEGER, patient_local_id TEXT, patient_server_id INTEGER, medication TEXT,
          created_at TEXT, sync_version INTEGER);
        CREATE TABLE IF NOT EXISTS notes (
          local_id TEXT PRIMARY KEY, server_id INTEGER, patient_local_id TEXT, patient_server_id INTEGER, title TEXT, content TEXT,
          important INTEGER, created_at TEXT, updated_at TEXT, sync_version INTEGER);
        CREATE TABLE IF NOT EXISTS appointments (
          local_id TEXT PRIMARY KEY, server_id INTEGER, patient_local_id TEXT, patient_server_id INTEGER, starts_at TEXT,
          has_time INTEGER, reason TEXT, notes TEXT, status TEXT, created_at TEXT, updated_at TEXT, sync_version INTEGER,
          prepaid_cents INTEGER, prepaid_at TEXT, prepaid_by TEXT);
        CREATE TABLE IF NOT EXISTS visits (
          local_id TEXT PRIMARY KEY, server_id INTEGER, patient_local_id TEXT, patient_server_id INTEGER, appointment_server_id INTEGER,
          visited_at TEXT, reason TEXT, investigation TEXT, investigation_findings TEXT, diagnosis TEXT, diagnosis_status TEXT,
          notes TEXT, charge_cents INTEGER, medicine_charge_cents INTEGER, created_at TEXT, updated_at TEXT, sync_version INTEGER,
          tests_requested TEXT, counter_at TEXT, counter_by TEXT, counter_paid_cents INTEGER, safety_pending INTEGER DEFAULT 0,
          safety_review TEXT);
        CREATE TABLE IF NOT EXISTS prescriptions (
          local_id TEXT PRIMARY KEY, server_id INTEGER, visit_local_id TEXT, visit_server_id INTEGER, medication TEXT, dosage TEXT,
          route TEXT, frequency TEXT, duration TEXT, instructions TEXT, quantity INTEGER, created_at TEXT, sync_version INTEGER,
          stock_item_server_id INTEGER, unit_price_cents INTEGER, medicine_fee_cents INTEGER, handed_over INTEGER, from_stock INTEGER);
        CREATE TABLE IF NOT EXISTS stock_items (
          local_id TEXT PRIMARY KEY, server_id INTEGER, medication TEXT, dosage TEXT, route TEXT, unit_type TEXT,
          unit_price_cents INTEGER, low_stock_threshold INTEGER, active INTEGER, created_at TEXT, updated_at TEXT, sync_version INTEGER);
        CREATE TABLE IF NOT EXISTS stock_movements (
          local_id TEXT PRIMARY KEY, server_id INTEGER, stock_local_id TEXT, stock_server_id INTEGER, visit_local_id TEXT,
          prescription_server_id INTEGER, quantity_change INTEGER, recorded_at TEXT, note TEXT, source TEXT, created_at TEXT,
          sync_version INTEGER);
        CREATE TABLE IF NOT EXISTS outbox (
          seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT UNIQUE, type TEXT, record_table TEXT, record_local_id TEXT, payload TEXT,
          base_version INTEGER, created_at TEXT, attempts INTEGER NOT NULL DEFAULT 0, last_error TEXT);
        CREATE TABLE IF NOT EXISTS problems (
          id TEXT PRIMARY KEY, created_at TEXT, kind TEXT, message TEXT, detail TEXT, record_table TEXT, record_local_id TEXT);
        CREATE TABLE IF NOT EXISTS settings (
          id INTEGER PRIMARY KEY, server_id INTEGER, clinic_name TEXT, clinic_phone TEXT, clinic_email TEXT, clinic_address TEXT,
          practitioner_name TEXT, practitioner_role TEXT, currency_code TEXT, stockpile_enabled INTEGER, sync_version INTEGER,
          usual_medicines_json TEXT);
        CREATE TABLE IF NOT EXISTS prescription_template (
          id INTEGER PRIMARY KEY, server_id INTEGER, header_html TEXT, source_file_name TEXT, paper TEXT, margin_top INTEGER,
          margin_right INTEGER, margin_bottom INTEGER, margin_left INTEGER, sync_version INTEGER);
        CREATE TABLE IF NOT EXISTS safety_data (id INTEGER PRIMARY KEY, version TEXT, json TEXT, saved_at TEXT);
        CREATE INDEX IF NOT EXISTS patients_server ON patients (server_id);
        CREATE INDEX IF NOT EXISTS allergies_patient ON allergies (patient_local_id);
        CREATE INDEX IF NOT EXISTS notes_patient ON notes (patient_local_id);
        CREATE INDEX IF NOT EXISTS appointments_patient ON appointments (patient_local_id);
        CREATE INDEX IF NOT EXISTS visits_patient ON visits (patient_local_id);
        CREATE INDEX IF NOT EXISTS prescriptions_visit ON prescriptions (visit_local_id);
        CREATE INDEX IF NOT EXISTS stock_movements_item ON stock_movements (stock_local_id);
        CREATE INDEX IF NOT EXISTS outbox_record ON outbox (record_local_id);
        """;
}
