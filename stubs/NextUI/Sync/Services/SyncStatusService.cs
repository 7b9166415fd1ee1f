// Stand-in for NextUI.Sync.Services' sync status service: runs one engine round on request and
// keeps the display state, the last result and time, and why sync stays local (no server, or a
// sync server with no signed-in sync session for the current user).
using NextUI.Core.Sync;
using NextUI.Sync.Engine;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Services;

public sealed class SyncStatusService : ISyncStatusService
{
    public const string NotSignedInReason = "Not signed in to the sync server; the library stays on this device.";

    private readonly ISyncEngine _engine;
    private readonly ICurrentUserProvider _currentUser;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncStatusService(
        ISyncEngine engine,
        ICurrentUserProvider currentUser,
        SyncLogStore? logStore = null,
        ISyncableDbContextAccessor? dbContexts = null)
    {
        _engine = engine;
        _currentUser = currentUser;
    }

    public event Action? StateChanged;

    public SyncDisplayState DisplayState { get; private set; } = SyncDisplayState.Idle;

    public SyncProgress CurrentProgress { get; } = new();

    public DateTimeOffset? LastSyncAt { get; private set; }

    public SyncResult? LastResult { get; private set; }

    public string? DisabledReason { get; private set; }

    public IReadOnlyList<SyncLogEntry> RecentLogs => [];

    public SyncPrecheck CheckPreconditions() => new();

    public IReadOnlyList<SyncEntityStatus> GetEntityStatuses() => [];

    public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null) => [];

    public async Task<SyncResult> ManualSyncAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            DisplayState = SyncDisplayState.Syncing;
            StateChanged?.Invoke();
            SyncResult result;
            try
            {
                var round = _currentUser is { IsLocalMode: false, HasServerConfigured: true, IsAuthenticated: false }
                    ? new SyncRoundResult(0, 0, NotSignedInReason)
                    : await _engine.RunRoundAsync().ConfigureAwait(false);
                DisabledReason = round.DisabledReason;
                result = new SyncResult
                {
                    Success = true,
                    PushedCount = round.PushedCount,
                    PulledCount = round.PulledCount,
                    ErrorMessage = round.DisabledReason,
                    Timestamp = DateTimeOffset.UtcNow,
                };
                LastSyncAt = result.Timestamp;
            }
            catch (Exception ex)
            {
                result = new SyncResult { Success = false, ErrorMessage = ex.Message, Timestamp = DateTimeOffset.UtcNow };
            }

            LastResult = result;
            DisplayState = result.Success ? SyncDisplayState.Idle : SyncDisplayState.Error;
            StateChanged?.Invoke();
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }
}
