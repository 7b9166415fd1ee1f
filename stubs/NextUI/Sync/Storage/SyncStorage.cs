// Stand-in for NextUI.Sync.Storage: the syncable entity base, the per-user syncable database and
// its tables, the default database accessor, and the sync log store. Surface only; the storage comes with "Library sync:
// projection, the sync engine and materialization".
using System.Linq.Expressions;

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

public sealed class SyncableDbContext
{
    public SyncableStore<T> GetStore<T>() where T : SyncableEntity, new() =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}

public sealed class SyncableStore<T> where T : SyncableEntity, new()
{
    /// <summary>
    /// Rows matching the filter (all rows when null), deleted rows included.
    /// </summary>
    public Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>>? filter = null) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public Task SaveAsync(T entity) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public Task DeleteAsync(string id) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}

public interface ISyncableDbContextAccessor
{
    /// <summary>
    /// The database of the current sync user, or null when there is none.
    /// </summary>
    Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default);
}

public sealed class DefaultSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    public Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}

public sealed class SyncLogStore
{
}
