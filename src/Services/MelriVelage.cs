/*
 * Maps entity classes onto SQLite tables and runs store calls against them. Every public store
 * call opens its own connection with the policy's timeout and disposes it before returning, so
 * nothing outlives the call; the batch methods share one transaction per call. CreateTable builds
 * a table's schema from GetFieldProperties and SqlType. It remembers each table it made per
 * connection string, so later calls skip the DDL. ToDb and FromDb are the one place where enums,
 * bools and DateTimes are turned into stored values and back.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace MelriVel.Services;

/// <summary>
/// The entity store on SQLite: one table per entity class, one column per public read/write property
/// (column = property name), <c>Id</c> the integer primary key.
/// </summary>
public static class MelriVelage
{
    /// <summary>How a store call opens its connection.</summary>
    public sealed class StorePolicy
    {
        /// <summary>Seconds a command waits on a locked database before it fails.</summary>
        public int BusyTimeoutSeconds { get; init; } = 30;
    }

    /// <summary>
    /// Shared by every call that passes no policy, so it must stay unchanged; its busy timeout is
    /// 30 seconds.
    /// </summary>
    private static readonly StorePolicy defaultPolicy = new();
    /// <summary>
    /// Reflection runs once per entity type and the array is reused afterwards; a concurrent first
    /// request may build it twice, with the same result.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> fieldProperties = new();
    // Tables already created through this store, per connection string; ResetCache forgets them.
    private static readonly ConcurrentDictionary<string, bool> knownTables = new();

    public static ILogger? Logger { get; set; }

    public static StorePolicy GetDefaultPolicy() => defaultPolicy;

    /// <summary>
    /// After clearing, the next CreateTable for each table reruns CREATE TABLE IF NOT EXISTS, which
    /// leaves existing tables as they are.
    /// </summary>
    public static void ResetCache() => knownTables.Clear();

    internal static SqliteConnection Open(string connectionString, StorePolicy? policy = null)
    {
        // The caller owns the opened connection and must dispose it.
        var conn = new SqliteConnection(connectionString) { DefaultTimeout = (policy ?? defaultPolicy).BusyTimeoutSeconds };
        conn.Open();
        return conn;
    }

    /// <summary>
    /// The connection is disposed when this returns, so the callback must finish all its reads
    /// before returning and must not keep the collection.
    /// </summary>
    public static T EnityStoreCallBackResult<T>(string tableName, string connectionString, StorePolicy policy, Func<SqliteCollection<T>, T> call) where T : new()
    {
        using var conn = Open(connectionString, policy);
        return call(new SqliteCollection<T>(conn, tableName));
    }

    public static List<T> EnityStoreCallBackListResult<T>(string tableName, string connectionString, StorePolicy policy, Func<SqliteCollection<T>, List<T>> call) where T : new()
    {
        using var conn = Open(connectionString, policy);
        return call(new SqliteCollection<T>(conn, tableName));
    }

    public static bool EnitySave<T>(T item, string tableName, string connectionString, StorePolicy policy) where T : new()
    {
        using var conn = Open(connectionString, policy);
        return new SqliteCollection<T>(conn, tableName).Save(item);
    }

    public static bool EnitySaveAll<T>(List<T> items, string tableName, string connectionString, StorePolicy policy) where T : new()
    {
        using var conn = Open(connectionString, policy);
        using var tx = conn.BeginTransaction();
        var col = new SqliteCollection<T>(conn, tableName, tx);
        // Save is called before the && so that every item is saved even after one fails. Saves
        // that answer true, false, true give false, and all three rows are still committed.
        bool all = items.Aggregate(true, (ok, item) => col.Save(item) && ok);
        // Commit happens even when some saves answered false; only an exception skips it, and
        // disposing the uncommitted transaction then rolls back every row.
        tx.Commit();
        return all;
    }

    /// <summary>Inserts one row and returns its Id. With <paramref name="override"/> the store assigns
    /// a new Id; without it a non-zero Id of the item is kept.</summary>
    public static long EnityInsert<T>(T item, string tableName, string connectionString, StorePolicy policy, bool @override) where T : new()
    {
        using var conn = Open(connectionString, policy);
        // keepId is the inverse of override: override true makes the store assign a new Id,
        // override false keeps a non-zero Id.
        return new SqliteCollection<T>(conn, tableName).Insert(item, keepId: !@override);
    }

    public static bool EnityInsertBulk<T>(List<T> items, string tableName, string connectionString, StorePolicy policy, bool preserveIds) where T : new()
    {
        using var conn = Open(connectionString, policy);
        using var tx = conn.BeginTransaction();
        var col = new SqliteCollection<T>(conn, tableName, tx);
        foreach (var item in items)
        {
            // Kept Ids restore a copy: a row with the same Id is written over, as Save does.
            if (preserveIds) col.Save(item); else col.Insert(item, keepId: false);
        }
        tx.Commit();
        // The answer is always true; failures surface only as exceptions, which roll back the
        // whole batch.
        return true;
    }

    /// <summary>Adds a column to an existing table; does nothing while the table does not exist yet
    /// (its creation then brings every column of the entity).</summary>
    public static void EnsureColumnExists(string table, string column, string sqlType, string defaultSql, string connectionString)
    {
        using var conn = Open(connectionString);
        var columns = TableColumns(conn, table, null);
        if (columns.Count == 0 || columns.Contains(column))
        {
            return;
        }
        // sqlType and defaultSql go into the SQL verbatim, e.g. "INTEGER" and "0" give ADD COLUMN
        // "C" INTEGER DEFAULT 0.
        Execute(conn, null, $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {sqlType} DEFAULT {defaultSql}");
    }

    public static void CreateTable<T>(SqliteConnection conn, string tableName) => CreateTable<T>(conn, tableName, null);

    internal static void CreateTable<T>(SqliteConnection conn, string tableName, SqliteTransaction? tx)
    {
        // The key joins connection string and table, e.g. "Data Source=a.db|Bots", so the same
        // table name in another database is created separately.
        var key = conn.ConnectionString + "|" + tableName;
        if (knownTables.ContainsKey(key))
        {
            return;
        }
        // Id is left out because it is declared separately as the primary key. An entity with
        // string Name and int Count gives (Id INTEGER PRIMARY KEY AUTOINCREMENT, "Name" TEXT,
        // "Count" INTEGER).
        var columns = GetFieldProperties<T>()
            .Where(p => p.Name != "Id")
            .Select(p => $"\"{p.Name}\" {SqlType(p.PropertyType)}");
        Execute(conn, tx, $"CREATE TABLE IF NOT EXISTS \"{tableName}\" (Id INTEGER PRIMARY KEY AUTOINCREMENT{string.Concat(columns.Select(c => ", " + c))})");
        // A table made inside a transaction is only known once that commits, so it is not cached.
        if (tx == null)
        {
            knownTables[key] = true;
        }
    }

    /// <summary>The public read/write properties of scalar type that make the entity's columns.</summary>
    public static PropertyInfo[] GetFieldProperties<T>() => fieldProperties.GetOrAdd(typeof(T), type => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && SqlType(p.PropertyType) != null)
        .ToArray());

    /// <summary>
    /// Recognises SQLite's message wording. The first phrase is raised when a query names an
    /// unknown column, the second when an insert does.
    /// </summary>
    public static bool IsMissingColumn(SqliteException ex) =>
        ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("has no column named", StringComparison.OrdinalIgnoreCase);

    internal static bool IsMissingTable(SqliteException ex) =>
        ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs <paramref name="body"/> in one transaction: committed when it returns, rolled back
    /// when it throws.</summary>
    public static void RunInTransaction(string connectionString, Action<MelriVelageTransaction> body)
    {
        using var conn = Open(connectionString);
        using var tx = conn.BeginTransaction();
        // When body throws, Commit is skipped and disposing the transaction rolls back everything
        // body wrote.
        body(new MelriVelageTransaction(conn, tx));
        tx.Commit();
    }

    public sealed class MelriVelageTransaction
    {
        private readonly SqliteConnection conn;
        private readonly SqliteTransaction tx;

        internal MelriVelageTransaction(SqliteConnection conn, SqliteTransaction tx)
        {
            this.conn = conn;
            this.tx = tx;
        }

        /// <summary>
        /// Every operation builds a fresh collection on the same connection and transaction, so all
        /// of them commit or roll back together.
        /// </summary>
        private SqliteCollection<T> Collection<T>(string table) where T : new() => new(conn, table, tx);

        public List<T> Query<T>(string table, string whereSql, Dictionary<string, object>? p = null) where T : new() =>
            Collection<T>(table).Query(whereSql, p);

        public T? GetById<T>(long id, string table) where T : new() => Collection<T>(table).FindById(id);

        public bool Upsert<T>(T item, string table) where T : new() => Collection<T>(table).Save(item);

        /// <summary>Inserts the item (keeping a non-zero Id) and returns its Id; a constraint violation
        /// sets <paramref name="duplicateOrFailed"/> and answers 0 unless <paramref name="throwOnError"/>.</summary>
        public long TryInsert<T>(T item, string table, out bool duplicateOrFailed, bool throwOnError = false) where T : new()
        {
            duplicateOrFailed = false;
            try
            {
                return Collection<T>(table).Insert(item, keepId: true);
            }
            catch (SqliteException ex) when (!throwOnError && ex.SqliteErrorCode == 19)
            {
                // 19 is SQLite's primary code for a constraint violation (unique, primary key, not
                // null and others). With throwOnError the filter fails and the exception
                // propagates.
                duplicateOrFailed = true;
                return 0;
            }
        }

        /// <summary>
        /// whereSql is appended verbatim after the table name, so it must start with WHERE; an
        /// empty string deletes every row. Returns the number of rows removed.
        /// </summary>
        public int Delete(string table, string whereSql, Dictionary<string, object> p) =>
            Execute(conn, tx, $"DELETE FROM \"{table}\" {whereSql}", p);
    }

    internal static int Execute(SqliteConnection conn, SqliteTransaction? tx, string sql, Dictionary<string, object>? p = null)
    {
        using var cmd = Command(conn, tx, sql, p);
        return cmd.ExecuteNonQuery();
    }

    internal static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql, Dictionary<string, object>? p)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (key, value) in p ?? new Dictionary<string, object>())
        {
            // "id" and "@id" both bind @id, and every value passes through ToDb, so enums and
            // DateTimes are stored as they are in saves.
            cmd.Parameters.AddWithValue(key.StartsWith('@') ? key : "@" + key, ToDb(value));
        }
        return cmd;
    }

    internal static HashSet<string> TableColumns(SqliteConnection conn, string table, SqliteTransaction? tx)
    {
        // The table name is bound as a parameter rather than spliced into the SQL.
        using var cmd = Command(conn, tx, "SELECT name FROM pragma_table_info(@table)", new() { ["table"] = table });
        using var reader = cmd.ExecuteReader();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }
        return names;
    }

    /// <summary>
    /// Enums and bools become integers (true → 1), and DateTime becomes ISO 8601 round-trip text,
    /// which FromDb parses back.
    /// </summary>
    internal static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        // Round-trip text keeps the kind (UTC stays UTC).
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        _ => value,
    };

    internal static object? FromDb(object value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum)
        {
            // Enums are rebuilt from the stored integer, matching ToDb.
            return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
        if (target == typeof(DateTime))
        {
            // Text is parsed with RoundtripKind so the stored kind returns. Any non-text value is
            // read as a tick count.
            return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
        if (target == typeof(string))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        // Covers widening and narrowing, e.g. a long read from an INTEGER column becomes an int,
        // or 1 becomes true for a bool property.
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    private static string? SqlType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t.IsEnum || t == typeof(long) || t == typeof(int) || t == typeof(short) || t == typeof(bool))
        {
            return "INTEGER";
        }
        if (t == typeof(decimal))
        {
            return "DECIMAL";
        }
        if (t == typeof(double) || t == typeof(float))
        {
            return "REAL";
        }
        // Null marks an unsupported type; GetFieldProperties drops such properties, so they get no
        // column.
        return t == typeof(string) || t == typeof(DateTime) ? "TEXT" : null;
    }
}
