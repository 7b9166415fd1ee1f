// Stand-in for NextUI.Core.Sync: the sync status contract and its result types, the syncable
// table/field attribute, the access token provider and the current-user contracts the sync runtime
// reads. The status service and the engine that use them are in stubs/NextUI/Sync.
namespace NextUI.Core.Sync;

public interface ISyncStatusService
{
    event Action? StateChanged;

    SyncDisplayState DisplayState { get; }

    SyncProgress CurrentProgress { get; }

    DateTimeOffset? LastSyncAt { get; }

    SyncResult? LastResult { get; }

    string? DisabledReason { get; }

    IReadOnlyList<SyncLogEntry> RecentLogs { get; }

    SyncPrecheck CheckPreconditions();

    IReadOnlyList<SyncEntityStatus> GetEntityStatuses();

    IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null);

    Task<SyncResult> ManualSyncAsync();
}

public enum SyncDisplayState
{
    Idle,
    Syncing,
    Error,
}

public sealed class SyncResult
{
    public bool Success { get; init; }

    public int PushedCount { get; init; }

    public int PulledCount { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}

public sealed class SyncProgress
{
}

public sealed class SyncLogEntry
{
}

public sealed class SyncLogFilter
{
}

public sealed class SyncPrecheck
{
}

public sealed class SyncEntityStatus
{
}

public enum SyncStrategy
{
    LatestUpdatedAtTicksWins,
    KeyValue,
}

/// <summary>
/// On a class: the synced table name. On a property: the synced field name.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class SyncableAttribute : Attribute
{
    public SyncableAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public SyncStrategy Strategy { get; set; }
}

public interface ISyncAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

public interface ICurrentUserProvider
{
    string? UserId { get; }

    bool IsAuthenticated { get; }

    bool HasServerConfigured { get; }

    bool IsLocalMode { get; }
}

public interface ISyncUserIdProvider
{
    string? SyncUserId { get; }
}

public interface ICurrentUserStateNotifier
{
    event Action? UserStateChanged;
}
