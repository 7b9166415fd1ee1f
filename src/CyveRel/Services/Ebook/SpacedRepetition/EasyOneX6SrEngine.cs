namespace CyveRel.Services.Ebook.SpacedRepetition;

/// <summary>
/// 1x6 SR engine.
/// A word at level N is scheduled for review after its interval (ReviewSchemes).
/// After that interval passes, each session upgrades or downgrades the level.
/// </summary>
public sealed class EasyOneX6SrEngine : ISpacedRepetitionEngine
{
    private static readonly DateTime FarFuture = new(2038, 1, 19, 11, 14, 07, DateTimeKind.Utc);
    private static readonly Random Rng = new();

    /// <summary>
    /// Passes are ignored whenever failedTimes is above zero: any failure takes the downgrade path.
    /// </summary>
    public int? CalcLevel(
        int? currentLevel, DateTime lastUpdate, DateTime nextReviewTime,
        SrAction action, int passedTimes, int failedTimes, int schemeId = 1)
    {
        // Mark action (temporary highlight) shouldn't affect actual SR level
        if (action == SrAction.Mark)
            return currentLevel;

        var now = DateTime.UtcNow;
        const int qrate = 5;

        // 5-minute grace period
        if (currentLevel.HasValue && currentLevel.Value > 0)
        {
            if ((now - lastUpdate).TotalMinutes < qrate)
                return currentLevel;
        }

        // Skip: advance to level 1 if currently new (0, -1 or null) and has any results
        if (action == SrAction.Skip)
        {
            if ((!currentLevel.HasValue || currentLevel.Value is 0 or -1) && (passedTimes + failedTimes > 0))
                return 1;
            return currentLevel;
        }

        // Downgrade on any failure
        if (failedTimes > 0)
        {
            if (!currentLevel.HasValue || currentLevel.Value <= 0)
                return 1;

            // Downgrades never go below level 1. For example, scheme 1 at level 8 shifts by 3 and
            // gives level 5.
            var shift = ReviewSchemes.GetDowngradeShift(schemeId, currentLevel.Value);
            // At level >= 10, force at least 1-level downgrade
            if (shift == 0 && currentLevel.Value >= 10) shift = 1;
            
            return Math.Max(currentLevel.Value - shift, 1);
        }

        // All passed — check if the word is overdue
        if (!currentLevel.HasValue || currentLevel.Value <= 0)
            return 1;

        // A pass before the word is due leaves the level unchanged; only overdue passes upgrade.
        if (nextReviewTime > now)
            return currentLevel;

        var upShift = ReviewSchemes.GetUpgradeShift(schemeId, currentLevel.Value);
        return Math.Clamp(currentLevel.Value + upShift, 1, 15);
    }

    /// <summary>
    /// Takes the level before and after the action. Levels that are null or outside -1..15 are
    /// never scheduled.
    /// </summary>
    public DateTime CalcNextReviewTime(
        int? oldLevel, int? newLevel,
        SrAction action, DateTime oldNrt, int schemeId = 1)
    {
        var now = DateTime.UtcNow;

        if (!newLevel.HasValue || newLevel.Value is < -1 or > 15)
            return FarFuture;

        if (action == SrAction.Mark)
        {
            if (newLevel.Value == 15) return FarFuture;
            if (newLevel.Value == 0) return now;
            return oldNrt;
        }

        // A skip that reaches level 1 or more is reviewed in roughly 3 hours, between 2.4 and 3.6
        // hours after jitter.
        if (action == SrAction.Skip)
        {
            if (newLevel.Value >= 1)
                return now.AddSeconds(Randomize(3 * 3600));
            return now;
        }

        if (action is SrAction.Clear or SrAction.Delete)
            return now;

        var levelChanged = newLevel != oldLevel;
        var wasNew = !oldLevel.HasValue || oldLevel.Value <= 0;

        // An unchanged level that is not new keeps its pending review time, so a repeat answer
        // does not push the review date.
        if (!levelChanged && !wasNew && oldNrt > now)
            return oldNrt;

        // For example, a move to level 3 in scheme 1 uses 2700 s, giving 2160–3240 s after jitter.
        if (levelChanged && !wasNew)
        {
            var intervalSec = ReviewSchemes.GetReviewInterval(schemeId, newLevel.Value);
            return now.AddSeconds(Randomize(intervalSec));
        }

        // New words, including a first move from new to level 1, use fixed short intervals rather
        // than the scheme table.
        if (newLevel.Value <= 0)
            return now.AddSeconds(10); // Immediate requeueing for new words

        if (newLevel.Value < 7)
            return now.AddSeconds(Randomize(2 * 3600));

        return now.AddSeconds(Randomize(1 * 24 * 3600));
    }

    /// <summary>
    /// Scales the interval by a factor in [0.8, 1.2) so words learned together do not all fall due
    /// at the same moment.
    /// </summary>
    private static double Randomize(int intervalSec)
    {
        if (intervalSec <= 0) return 0;
        var factor = 0.8 + Rng.NextDouble() * 0.4;
        return intervalSec * factor;
    }
}
