/*
 * Reports whether the current syncable database already holds projected library sync data, meaning
 * at least one live row in any of the ten synced entity stores. The status service uses this
 * answer to choose between the first-time sync path and the regular one.
 */
using System.Linq;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

public sealed class LibrarySyncStateInspector : ILibrarySyncStateInspector
{
    private readonly ISyncableDbContextAccessor _dbContexts;

    public LibrarySyncStateInspector(ISyncableDbContextAccessor dbContexts)
    {
        _dbContexts = dbContexts;
    }

    public async Task<bool> HasProjectedSyncStateAsync(CancellationToken cancellationToken = default)
    {
        var dbContext = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (dbContext is null)
        {
            return false;
        }

        // The chain of || stops at the first store that has a live row, so later stores are not
        // queried.
        return await HasRowsAsync<LibraryContentItemEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<LibraryContentSignatureEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<LibraryEntryEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<ReadingProgressSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<ReadingBookmarkSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<FavoriteSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<LibraryCollectionSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<LibraryCollectionItemSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<ContentBindingSyncEntity>(dbContext).ConfigureAwait(false)
               || await HasRowsAsync<LibrarySourceSyncEntity>(dbContext).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every row of the store and checks them in memory. Rows marked deleted are ignored, so
    /// a store that holds only deleted rows counts as empty.
    /// </summary>
    private static async Task<bool> HasRowsAsync<T>(SyncableDbContext dbContext)
        where T : SyncableEntity, new()
    {
        var rows = await dbContext.GetStore<T>().QueryAsync().ConfigureAwait(false);
        return rows.Any(static row => !row.IsDeleted);
    }
}
