/*
 * Wraps the inner sync status service so that a manual sync runs as a projection step, one or two
 * inner sync rounds, and a materialization step, then reports the combined outcome. While a manual
 * sync runs, the suppress flag hides the inner service's successful results and its Idle state, so
 * listeners see Syncing until materialization ends. Failures outside the inner round are kept as a
 * preflight result, and LastResult and DisplayState merge that result with the published and inner
 * results by timestamp.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Services;
using ISyncStatusService = NextUI.Core.Sync.ISyncStatusService;

namespace NxReader.Library.Services.Sync;

public sealed class LibrarySyncStatusService : ISyncStatusService
{
    private readonly global::NextUI.Sync.Services.SyncStatusService _inner;
    private readonly ILibrarySyncStateInspector _stateInspector;
    private readonly ILibrarySyncProjectionService _projectionService;
    private readonly ILibrarySyncMaterializationService _materializationService;
    /// <summary>
    /// Holds a failure published by this wrapper itself, from projection, materialization or any
    /// other exception outside the inner round.
    /// </summary>
    private SyncResult? _lastPreflightResult;
    /// <summary>
    /// The result shown to listeners: either the recorded inner result or the wrapper's own
    /// successful copy.
    /// </summary>
    private SyncResult? _lastPublishedResult;
    /// <summary>
    /// True from the start of a manual sync until its final outcome. It hides inner successes so
    /// that intermediate rounds don't look finished.
    /// </summary>
    private bool _suppressInnerSuccessfulResults;

    public LibrarySyncStatusService(
        global::NextUI.Sync.Services.SyncStatusService inner,
        ILibrarySyncStateInspector stateInspector,
        ILibrarySyncProjectionService projectionService,
        ILibrarySyncMaterializationService materializationService)
    {
        _inner = inner;
        _stateInspector = stateInspector;
        _projectionService = projectionService;
        _materializationService = materializationService;
        _lastPublishedResult = _inner.LastResult;
        _inner.StateChanged += HandleInnerStateChanged;
    }

    public event Action? StateChanged;

    public SyncDisplayState DisplayState
    {
        get
        {
            var innerState = _inner.DisplayState;
            // An active inner state always wins. Otherwise a running manual sync shows Syncing,
            // and a failed last result shows Error.
            if (innerState != SyncDisplayState.Idle)
            {
                return innerState;
            }

            if (_suppressInnerSuccessfulResults)
            {
                return SyncDisplayState.Syncing;
            }

            var lastResult = LastResult;
            return lastResult is not null && !lastResult.Success
                ? SyncDisplayState.Error
                : innerState;
        }
    }

    public SyncProgress CurrentProgress => _inner.CurrentProgress;

    public DateTimeOffset? LastSyncAt => _inner.LastSyncAt;

    public SyncResult? LastResult
    {
        get
        {
            var innerResult = GetVisibleInnerResult();
            if (_lastPreflightResult is null)
            {
                return NewerOf(_lastPublishedResult, innerResult);
            }

            // A preflight failure older than the visible inner result is dropped. For example, a
            // failure stamped at t=5 loses to an inner result at t=8.
            if (innerResult is not null && _lastPreflightResult.Timestamp < innerResult.Timestamp)
            {
                return NewerOf(innerResult, _lastPublishedResult);
            }

            return NewerOf(_lastPreflightResult, _lastPublishedResult);
        }
    }

    public string? DisabledReason => _inner.DisabledReason;

    public IReadOnlyList<SyncLogEntry> RecentLogs => _inner.RecentLogs;

    public SyncPrecheck CheckPreconditions() => _inner.CheckPreconditions();

    public IReadOnlyList<SyncEntityStatus> GetEntityStatuses() => _inner.GetEntityStatuses();

    public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null) =>
        _inner.GetFullLog(filter);

    public async Task<SyncResult> ManualSyncAsync()
    {
        _lastPreflightResult = null;
        // Set before the first round so that its success can't appear as a finished sync before
        // projection and materialization.
        _suppressInnerSuccessfulResults = true;
        StateChanged?.Invoke();
        try
        {
            // With no projected rows yet, a first round runs without materializing. A projection
            // that keeps the rows just pulled follows, then a second round that materializes.
            if (!await _stateInspector.HasProjectedSyncStateAsync().ConfigureAwait(false))
            {
                var initialResult = await RunSyncRoundAsync(materializeOnSuccess: false)
                    .ConfigureAwait(false);
                // On failure, RunSyncRoundAsync has already cleared the flag, and the inner result
                // is returned unchanged.
                if (!initialResult.Success)
                {
                    return initialResult;
                }

                await _projectionService.ProjectAsync(
                    new LibrarySyncProjectionOptions(PreserveExistingState: true)).ConfigureAwait(false);
                return await RunSyncRoundAsync(materializeOnSuccess: true).ConfigureAwait(false);
            }

            await _projectionService.ProjectAsync().ConfigureAwait(false);
            return await RunSyncRoundAsync(materializeOnSuccess: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from the inspector, the projection or a round becomes a published
            // failure, which also clears the suppress flag.
            return PublishPreflightFailure(ex.Message);
        }
    }

    private async Task<SyncResult> RunSyncRoundAsync(bool materializeOnSuccess)
    {
        var result = await _inner.ManualSyncAsync().ConfigureAwait(false);
        // An inner failure ends suppression, so the failure becomes visible through
        // HandleInnerStateChanged and DisplayState.
        if (!result.Success)
        {
            _suppressInnerSuccessfulResults = false;
            return result;
        }

        // The flag stays set, so the success of this non-materializing round stays hidden until
        // the next round finishes.
        if (!materializeOnSuccess)
        {
            return result;
        }

        try
        {
            await _materializationService.MaterializeAsync().ConfigureAwait(false);
            // The inner success is published as the wrapper's own result only after
            // materialization succeeds.
            return PublishSuccessfulResult(result);
        }
        catch (Exception ex)
        {
            return PublishPreflightFailure(ex.Message);
        }
    }

    private SyncResult PublishPreflightFailure(string message)
    {
        _suppressInnerSuccessfulResults = false;
        _lastPreflightResult = new SyncResult
        {
            Success = false,
            ErrorMessage = string.IsNullOrWhiteSpace(message)
                ? "Library sync failed."
                : message,
            Timestamp = DateTimeOffset.UtcNow,
        };
        // Clearing the published result keeps an earlier success from outranking this failure in
        // LastResult.
        _lastPublishedResult = null;
        StateChanged?.Invoke();
        return _lastPreflightResult;
    }

    private SyncResult PublishSuccessfulResult(SyncResult result)
    {
        _suppressInnerSuccessfulResults = false;
        _lastPreflightResult = null;
        // A copy stamped with the time materialization finished, not the inner round's time.
        _lastPublishedResult = new SyncResult
        {
            Success = true,
            PushedCount = result.PushedCount,
            PulledCount = result.PulledCount,
            ErrorMessage = result.ErrorMessage,
            Timestamp = DateTimeOffset.UtcNow,
        };
        StateChanged?.Invoke();
        return _lastPublishedResult;
    }

    private void HandleInnerStateChanged()
    {
        var innerResult = _inner.LastResult;
        // While the inner service is busy, listeners are only notified. Results are recorded only
        // once it becomes idle.
        if (_inner.DisplayState != SyncDisplayState.Idle)
        {
            StateChanged?.Invoke();
            return;
        }

        // An idle inner result is recorded unless it is a success hidden by a running manual sync.
        // If it is at least as new as a preflight failure, that failure is cleared.
        if (innerResult is not null && (!_suppressInnerSuccessfulResults || !innerResult.Success))
        {
            _lastPublishedResult = innerResult;
            if (_lastPreflightResult is null || innerResult.Timestamp >= _lastPreflightResult.Timestamp)
            {
                _lastPreflightResult = null;
            }
        }

        // Suppressed successes raise no event, so listeners never see an intermediate Idle before
        // the manual sync finishes.
        if (_suppressInnerSuccessfulResults && innerResult?.Success == true)
        {
            return;
        }

        StateChanged?.Invoke();
    }

    private SyncResult? GetVisibleInnerResult()
    {
        var innerResult = _inner.LastResult;
        return _suppressInnerSuccessfulResults && innerResult?.Success == true
            ? null
            : innerResult;
    }

    private static SyncResult? NewerOf(SyncResult? first, SyncResult? second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        // When the timestamps are equal, the first argument wins.
        return first.Timestamp >= second.Timestamp ? first : second;
    }
}
