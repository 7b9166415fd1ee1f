// Stand-in for NextUI.Sync.Storage: the syncable entity base, the per-user syncable database (one
// SQLite file) and its tables, the default database accessor, and the sync log store. Each row keeps
// its synced fields (named by [Syncable]) as JSON, a version, a tombstone time and a change flag
// that the engine pushes and clears; the engine's cursor per server is kept beside the rows.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using NextUI.Core.Sync;

namespace NextUI.Sync.Storage;

public abstract class SyncableEntity
{
    public string Id { get; set; } = string.Empty;

    public long SyncVersion { get; set; }

    /// <summary>
    /// Set when the row is deleted (a tombstone that syncs); null for a live row.
    /// </summary>
    public DateTimeOffset? SyncDeletedAt { get; set; }

    public bool IsDeleted => SyncDeletedAt != null;
}

/// <summary>
/// One row as the engine sends and receives it: table, id, version, tombstone and synced fields.
/// </summary>
public sealed record SyncRowChange(string Table, string Id, long Version, DateTimeOffset? DeletedAt, JsonObject Fields);

public sealed class SyncableDbContext
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncableDbContext(string databasePath)
    {
        DatabasePath = databasePath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS sync_rows (
                tbl TEXT NOT NULL, id TEXT NOT NULL, version INTEGER NOT NULL, deleted_at TEXT NULL,
                data TEXT NOT NULL, dirty INTEGER NOT NULL, PRIMARY KEY (tbl, id));
            CREATE TABLE IF NOT EXISTS sync_state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """;
        command.ExecuteNonQuery();
    }

    public string DatabasePath { get; }

    public SyncableStore<T> GetStore<T>() where T : SyncableEntity, new() => new(this);

    internal SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    internal async Task<T> LockedAsync<T>(Func<SqliteConnection, T> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = Open();
            return work(connection);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static (long Version, string? DeletedAt, string Data, bool Dirty)? ReadRow(SqliteConnection connection, string table, string id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT version, deleted_at, data, dirty FROM sync_rows WHERE tbl = $tbl AND id = $id";
        command.Parameters.AddWithValue("$tbl", table);
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return (reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2), reader.GetInt64(3) != 0);
    }

    internal static void WriteRow(SqliteConnection connection, string table, string id, long version, DateTimeOffset? deletedAt, string data, bool dirty)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO sync_rows (tbl, id, version, deleted_at, data, dirty) VALUES ($tbl, $id, $version, $deleted, $data, $dirty)
            ON CONFLICT (tbl, id) DO UPDATE SET version = $version, deleted_at = $deleted, data = $data, dirty = $dirty
            """;
        command.Parameters.AddWithValue("$tbl", table);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$deleted", deletedAt is null ? DBNull.Value : deletedAt.Value.ToString("O"));
        command.Parameters.AddWithValue("$data", data);
        command.Parameters.AddWithValue("$dirty", dirty ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows changed here since they were last pushed.
    /// </summary>
    public Task<IReadOnlyList<SyncRowChange>> GetPendingChangesAsync() =>
        LockedAsync<IReadOnlyList<SyncRowChange>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT tbl, id, version, deleted_at, data FROM sync_rows WHERE dirty = 1 ORDER BY tbl, id";
            using var reader = command.ExecuteReader();
            var changes = new List<SyncRowChange>();
            while (reader.Read())
            {
                changes.Add(new SyncRowChange(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt64(2),
                    reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3)),
                    JsonNode.Parse(reader.GetString(4))!.AsObject()));
            }
            return changes;
        });

    /// <summary>
    /// Clears the change flag of pushed rows that were not changed again meanwhile.
    /// </summary>
    public Task MarkPushedAsync(IEnumerable<SyncRowChange> pushed) =>
        LockedAsync(connection =>
        {
            foreach (var change in pushed)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "UPDATE sync_rows SET dirty = 0 WHERE tbl = $tbl AND id = $id AND version = $version";
                command.Parameters.AddWithValue("$tbl", change.Table);
                command.Parameters.AddWithValue("$id", change.Id);
                command.Parameters.AddWithValue("$version", change.Version);
                command.ExecuteNonQuery();
            }
            return 0;
        });

    /// <summary>
    /// Writes a row pulled from the server; returns whether it changed anything here.
    /// </summary>
    public Task<bool> ApplyRemoteAsync(SyncRowChange change) =>
        LockedAsync(connection =>
        {
            var data = change.Fields.ToJsonString();
            var existing = ReadRow(connection, change.Table, change.Id);
            var deleted = change.DeletedAt?.ToString("O");
            if (existing is { } row && row.Data == data && row.DeletedAt == deleted)
            {
                return false;
            }

            WriteRow(connection, change.Table, change.Id, change.Version, change.DeletedAt, data, dirty: false);
            return true;
        });

    public Task<string?> GetStateAsync(string key) =>
        LockedAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM sync_state WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            return command.ExecuteScalar() as string;
        });

    public Task SetStateAsync(string key, string value) =>
        LockedAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO sync_state (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = $value";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            return command.ExecuteNonQuery();
        });
}

public sealed class SyncableStore<T> where T : SyncableEntity, new()
{
    private static readonly string TableName =
        typeof(T).GetCustomAttribute<SyncableAttribute>()?.Name ?? typeof(T).Name;

    private static readonly (PropertyInfo Property, string Field)[] Fields = typeof(T)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Select(p => (Property: p, Attribute: p.GetCustomAttribute<SyncableAttribute>()))
        .Where(p => p.Attribute != null && p.Property.CanWrite)
        .Select(p => (p.Property, p.Attribute!.Name))
        .ToArray();

    private readonly SyncableDbContext _db;

    internal SyncableStore(SyncableDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Rows matching the filter (all rows when null), deleted rows included.
    /// </summary>
    public Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>>? filter = null) =>
        _db.LockedAsync<IReadOnlyList<T>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id, version, deleted_at, data FROM sync_rows WHERE tbl = $tbl ORDER BY id";
            command.Parameters.AddWithValue("$tbl", TableName);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(FromRow(
                    reader.GetString(0),
                    reader.GetInt64(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetString(3)));
            }

            return filter is null ? rows : rows.Where(filter.Compile()).ToList();
        });

    /// <summary>
    /// Upserts the row with a new version and marks it changed; a row with no tombstone is live.
    /// </summary>
    public Task SaveAsync(T entity) =>
        _db.LockedAsync(connection =>
        {
            var existing = SyncableDbContext.ReadRow(connection, TableName, entity.Id);
            var version = Math.Max(existing?.Version ?? 0, entity.SyncVersion) + 1;
            SyncableDbContext.WriteRow(connection, TableName, entity.Id, version, entity.SyncDeletedAt, ToData(entity), dirty: true);
            entity.SyncVersion = version;
            return 0;
        });

    /// <summary>
    /// Turns a live row into a tombstone that syncs.
    /// </summary>
    public Task DeleteAsync(string id) =>
        _db.LockedAsync(connection =>
        {
            var existing = SyncableDbContext.ReadRow(connection, TableName, id);
            if (existing is not { } row || row.DeletedAt != null)
            {
                return 0;
            }

            SyncableDbContext.WriteRow(connection, TableName, id, row.Version + 1, DateTimeOffset.UtcNow, row.Data, dirty: true);
            return 0;
        });

    private static string ToData(T entity)
    {
        var data = new JsonObject();
        foreach (var (property, field) in Fields)
        {
            data[field] = JsonSerializer.SerializeToNode(property.GetValue(entity), property.PropertyType);
        }
        return data.ToJsonString();
    }

    private static T FromRow(string id, long version, string? deletedAt, string json)
    {
        var entity = new T
        {
            Id = id,
            SyncVersion = version,
            SyncDeletedAt = deletedAt is null ? null : DateTimeOffset.Parse(deletedAt),
        };
        var data = JsonNode.Parse(json)!.AsObject();
        foreach (var (property, field) in Fields)
        {
            if (data.TryGetPropertyValue(field, out var value) && value is not null)
            {
                property.SetValue(entity, value.Deserialize(property.PropertyType));
            }
        }
        return entity;
    }
}

public interface ISyncableDbContextAccessor
{
    /// <summary>
    /// The database of the current sync user, or null when there is none.
    /// </summary>
    Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default);
}

/// <summary>
/// Without a per-user accessor there is no user, so there is no database.
/// </summary>
public sealed class DefaultSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    public Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default) =>
        Task.FromResult<SyncableDbContext?>(null);
}

public sealed class SyncLogStore
{
}
