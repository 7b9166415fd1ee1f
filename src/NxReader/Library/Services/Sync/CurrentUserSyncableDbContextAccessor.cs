using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Hands out the syncable database of the current sync user, so Library rows are written to that
/// user's space. Replaces NextUI's default accessor.
/// </summary>
public sealed class CurrentUserSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    public Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}
