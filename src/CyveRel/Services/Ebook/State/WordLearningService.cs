/*
 * Keeps per-word spaced-repetition records in the SQLite store. ApplyActionAsync and MarkAsync
 * each load or create an entry, ask the engine for the new level and next review time, update the
 * entry and save it. The other methods read or write entries without involving the engine.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.SpacedRepetition;

namespace CyveRel.Services.Ebook.State;

public sealed class WordLearningService : IWordLearningService
{
    private readonly SqliteLibraryIndexStore _store;
    private readonly ISpacedRepetitionEngine _engine;

    public WordLearningService(SqliteLibraryIndexStore store, ISpacedRepetitionEngine engine)
    {
        _store = store;
        _engine = engine;
    }

    public Task<WordLearningEntry?> GetAsync(string refId, CancellationToken ct = default)
        => _store.GetWordLearningAsync(refId, ct);

    public Task<IReadOnlyList<WordLearningEntry>> GetBatchAsync(IEnumerable<string> refIds, CancellationToken ct = default)
        => _store.GetWordLearningBatchAsync(refIds, ct);

    public Task SaveAsync(WordLearningEntry entry, CancellationToken ct = default)
        => _store.SaveWordLearningAsync(entry, ct);

    public async Task<WordLearningEntry> ApplyActionAsync(
        string refId, SrAction action,
        int passedTimes = 0, int failedTimes = 0,
        string? bookId = null, int schemeId = 1,
        CancellationToken ct = default)
    {
        var entry = await _store.GetWordLearningAsync(refId, ct);
        // A word with no stored record starts with all three timestamps set to now and a null
        // level.
        entry ??= new WordLearningEntry { RefId = refId, FirstTs = DateTime.UtcNow, Ts = DateTime.UtcNow, Nrt = DateTime.UtcNow };

        var now = DateTime.UtcNow;
        // Checked before the level changes. A null level marks the word as new, so FirstTs is
        // reset to the time of this first action.
        var isNew = !entry.Level.HasValue;
        var newLevel = _engine.CalcLevel(entry.Level, entry.Ts, entry.Nrt, action, passedTimes, failedTimes, schemeId);
        // Receives the old level and old Nrt, so it must run before the entry fields are
        // overwritten.
        var newNrt = _engine.CalcNextReviewTime(entry.Level, newLevel, action, entry.Nrt, schemeId);

        entry.Level = newLevel;
        entry.Nrt = newNrt;
        entry.Ts = now;
        entry.PassTimes += passedTimes;
        // The Inc fields hold only this call's counts, while PassTimes and FailTimes keep running
        // totals. For example, totals of 3 passes plus a call with 2 gives PassTimes 5 and
        // PassTimesInc 2.
        entry.PassTimesInc = passedTimes;
        entry.FailTimes += failedTimes;
        entry.FailTimesInc = failedTimes;
        if (isNew) entry.FirstTs = now;
        if (bookId is not null) entry.Bkid = bookId;

        await _store.SaveWordLearningAsync(entry, ct);
        return entry;
    }

    public async Task<WordLearningEntry> MarkAsync(
        string refId, int? targetLevel,
        string? bookId = null, int schemeId = 1,
        CancellationToken ct = default)
    {
        var entry = await _store.GetWordLearningAsync(refId, ct);
        entry ??= new WordLearningEntry { RefId = refId, FirstTs = DateTime.UtcNow, Ts = DateTime.UtcNow, Nrt = DateTime.UtcNow };

        var oldLevel = entry.Level;
        entry.Level = targetLevel;
        // MarkAsync sets the target level directly and skips CalcLevel. Only the next review time
        // comes from the engine, using the Mark action.
        var newNrt = _engine.CalcNextReviewTime(oldLevel, targetLevel, SrAction.Mark, entry.Nrt, schemeId);
        entry.Nrt = newNrt;
        entry.Ts = DateTime.UtcNow;
        if (bookId is not null) entry.Bkid = bookId;

        await _store.SaveWordLearningAsync(entry, ct);
        return entry;
    }
}
