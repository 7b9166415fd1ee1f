// Stand-in for NextUI.Sync.Services' sync status service. Surface only: it reports that no sync
// has run, and running one comes with "Library sync: projection, the sync engine and
// materialization".
using NextUI.Core.Sync;
using NextUI.Sync.Engine;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Services;

public sealed class SyncStatusService : ISyncStatusService
{
    public SyncStatusService(
        ISyncEngine engine,
        ICurrentUserProvider currentUser,
        SyncLogStore? logStore = null,
        ISyncableDbContextAccessor? dbContexts = null)
    {
    }

    /// <summary>
    /// The state never changes before a sync can run, so no handler is kept.
    /// </summary>
    public event Action? StateChanged
    {
        add { }
        remove { }
    }

    public SyncDisplayState DisplayState => SyncDisplayState.Idle;

    public SyncProgress CurrentProgress { get; } = new();

    public DateTimeOffset? LastSyncAt => null;

    public SyncResult? LastResult => null;

    public string? DisabledReason => null;

    public IReadOnlyList<SyncLogEntry> RecentLogs => [];

    public SyncPrecheck CheckPreconditions() =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public IReadOnlyList<SyncEntityStatus> GetEntityStatuses() =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public Task<SyncResult> ManualSyncAsync() =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}
