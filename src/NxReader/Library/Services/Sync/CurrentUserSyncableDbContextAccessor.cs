using System.Collections.Concurrent;
using CyveRel.Services;
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Hands out the syncable database of the current sync user, so Library rows are written to that
/// user's space. Replaces NextUI's default accessor.
/// </summary>
public sealed class CurrentUserSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    private readonly ICurrentUserProvider _currentUser;
    private readonly ConcurrentDictionary<string, SyncableDbContext> _contexts = new(StringComparer.Ordinal);

    public CurrentUserSyncableDbContextAccessor(ICurrentUserProvider currentUser)
    {
        _currentUser = currentUser;
    }

    public Task<SyncableDbContext?> GetCurrentAsync(CancellationToken ct = default)
    {
        // The sync user, else the signed-in user, else the local user whose library is on disk.
        var syncUserId = (_currentUser as ISyncUserIdProvider)?.SyncUserId ?? _currentUser.UserId;
        if (string.IsNullOrWhiteSpace(syncUserId))
        {
            syncUserId = AppDataPaths.CurrentUserId;
        }

        var fileName = string.Concat(syncUserId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".db";
        var path = AppDataPaths.CombineUser("sync", fileName);
        return Task.FromResult<SyncableDbContext?>(_contexts.GetOrAdd(path, p =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            return new SyncableDbContext(p);
        }));
    }
}
