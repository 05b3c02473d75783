using Microsoft.Data.Sqlite;

namespace MelriVel.Services;

/// <summary>
/// One entity table on an open connection (see <see cref="MelriVelage"/>). Query parameters are
/// named without "@"; the SQL refers to them as <c>@name</c>.
/// </summary>
public sealed class SqliteCollection<T> where T : new()
{
    private readonly SqliteConnection conn;
    private readonly SqliteTransaction? tx;
    private readonly string table;

    internal SqliteCollection(SqliteConnection conn, string table, SqliteTransaction? tx = null)
    {
        this.conn = conn;
        this.table = table;
        this.tx = tx;
    }

    /// <summary>Creates the table from T's properties when it does not exist yet.</summary>
    public void Init() => MelriVelage.CreateTable<T>(conn, table, tx);

    public void EnsureIndex(string sql) => MelriVelage.Execute(conn, tx, sql);

    public List<T> Query(string? whereSql = null, Dictionary<string, object>? p = null, Func<SqliteDataReader, T>? map = null)
    {
        using var cmd = MelriVelage.Command(conn, tx, $"SELECT * FROM \"{table}\" {whereSql}", p);
        using var reader = cmd.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(map != null ? map(reader) : FromDataReader(reader));
        }
        return rows;
    }

    private static readonly Dictionary<string, System.Reflection.PropertyInfo> byName =
        MelriVelage.GetFieldProperties<T>().ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

    public T FromDataReader(SqliteDataReader reader)
    {
        var item = new T();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // A NULL column keeps the entity's own default.
            if (byName.TryGetValue(reader.GetName(i), out var property) && !reader.IsDBNull(i))
            {
                property.SetValue(item, MelriVelage.FromDb(reader.GetValue(i), property.PropertyType));
            }
        }
        return item;
    }

    public IEnumerable<T> FindAll() => Query();

    /// <summary>The row with this Id, or null when there is none or the table does not exist yet.</summary>
    public T? FindById(long id)
    {
        try
        {
            return Query("WHERE Id = @Id", new() { ["Id"] = id }).FirstOrDefault();
        }
        catch (SqliteException ex) when (MelriVelage.IsMissingTable(ex))
        {
            return default;
        }
    }

    public int DeleteAll() => MelriVelage.Execute(conn, tx, $"DELETE FROM \"{table}\"");

    public int DeleteById(long id) => MelriVelage.Execute(conn, tx, $"DELETE FROM \"{table}\" WHERE Id = @Id", new() { ["Id"] = id });

    public int DeleteWhere(string whereSql, params SqliteParameter[] parameters)
    {
        using var cmd = MelriVelage.Command(conn, tx, $"DELETE FROM \"{table}\" {whereSql}", null);
        cmd.Parameters.AddRange(parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Updates the row with the item's Id, or inserts it (a zero Id gets a new one).</summary>
    public bool Save(T item)
    {
        var id = GetId(item);
        if (id > 0)
        {
            Init();
            var properties = MelriVelage.GetFieldProperties<T>().Where(x => x.Name != "Id").ToArray();
            var set = string.Join(", ", properties.Select(x => $"\"{x.Name}\" = @{x.Name}"));
            using var cmd = MelriVelage.Command(conn, tx, $"UPDATE \"{table}\" SET {set} WHERE Id = @Id", Values(item, properties, id));
            if (cmd.ExecuteNonQuery() > 0)
            {
                return true;
            }
        }
        return Insert(item, keepId: true) > 0;
    }

    /// <summary>Inserts the item and sets its Id; <paramref name="keepId"/> keeps a non-zero Id.</summary>
    internal long Insert(T item, bool keepId)
    {
        Init();
        var id = GetId(item);
        var properties = MelriVelage.GetFieldProperties<T>().Where(x => x.Name != "Id" || (keepId && id > 0)).ToArray();
        var columns = string.Join(", ", properties.Select(x => $"\"{x.Name}\""));
        var values = string.Join(", ", properties.Select(x => "@" + x.Name));
        using var cmd = MelriVelage.Command(conn, tx, $"INSERT INTO \"{table}\" ({columns}) VALUES ({values}); SELECT last_insert_rowid();", Values(item, properties, id));
        var newId = (long)cmd.ExecuteScalar()!;
        typeof(T).GetProperty("Id")?.SetValue(item, Convert.ChangeType(newId, typeof(T).GetProperty("Id")!.PropertyType));
        return newId;
    }

    private static long GetId(T item) => Convert.ToInt64(typeof(T).GetProperty("Id")?.GetValue(item) ?? 0L);

    private static Dictionary<string, object> Values(T item, IEnumerable<System.Reflection.PropertyInfo> properties, long id)
    {
        var values = properties.ToDictionary(x => x.Name, x => x.GetValue(item)!);
        values["Id"] = id;
        return values;
    }
}
