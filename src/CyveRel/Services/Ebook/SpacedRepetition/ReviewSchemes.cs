namespace CyveRel.Services.Ebook.SpacedRepetition;

/// <summary>
/// Review intervals, upgrade/downgrade shifts for each SR scheme.
/// Index 0 = unused (new word), 1–15 = difficulty levels (15 = Delete).
/// </summary>
public static class ReviewSchemes
{
    // [schemeId][level] = seconds until next review
    private static readonly int[][] ReviewIntervals =
    [
        // Scheme 1 — normal
        // Lv0: 0(new), Lv1: 5min, Lv2: 15min, Lv3: 45min, Lv4: 11hr, Lv5: 13hr,
        // Lv6: 1d, Lv7: 4d, Lv8: 4d, Lv9: 5d, Lv10: 15d, Lv11: 30d, Lv12: 90d, Lv13: 180d, Lv14-15: 180d
        [0, 300, 900, 2700, 39600, 46800, 86400, 345600, 345600, 432000, 1296000, 2592000, 7776000, 15552000, 15552000],

        // Scheme 2 — fast
        // Lv1: 1hr, Lv2-4: 1d, Lv5: 3d, Lv6: 4d, Lv7-8: 5d, Lv9: 10d, Lv10: 15d, Lv11: 30d, Lv12: 90d, Lv13-15: 180d
        [0, 3600, 86400, 86400, 86400, 259200, 345600, 432000, 432000, 864000, 1296000, 2592000, 7776000, 15552000, 15552000],
    ];

    // [schemeId][level] = how many levels to upgrade on pass
    private static readonly int[][] UpgradeShifts =
    [
        // Scheme 1: always +1 per pass
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1],

        // Scheme 2: always +1 per pass
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1],
    ];

    // [schemeId][level] = how many levels to downgrade on fail
    private static readonly int[][] DowngradeShifts =
    [
        // Scheme 1: progressively harsher as level increases
        [0, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 5, 6, 6],

        // Scheme 2: mild at low levels, harsh at high levels
        [0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 3, 4, 5, 6, 6],
    ];

    /// <summary>Review interval in seconds for a given scheme+level.</summary>
    public static int GetReviewInterval(int schemeId, int level)
    {
        var idx = Math.Clamp(schemeId - 1, 0, ReviewIntervals.Length - 1);
        var levelIdx = Math.Clamp(level, 0, ReviewIntervals[idx].Length - 1);
        return ReviewIntervals[idx][levelIdx];
    }

    /// <summary>How many levels to upgrade on pass.</summary>
    public static int GetUpgradeShift(int schemeId, int level)
    {
        var idx = Math.Clamp(schemeId - 1, 0, UpgradeShifts.Length - 1);
        var levelIdx = Math.Clamp(level, 0, UpgradeShifts[idx].Length - 1);
        return UpgradeShifts[idx][levelIdx];
    }

    /// <summary>How many levels to downgrade on fail.</summary>
    public static int GetDowngradeShift(int schemeId, int level)
    {
        var idx = Math.Clamp(schemeId - 1, 0, DowngradeShifts.Length - 1);
        var levelIdx = Math.Clamp(level, 0, DowngradeShifts[idx].Length - 1);
        return DowngradeShifts[idx][levelIdx];
    }
}
