namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Selects the best "primary" version from a group of similar book matches.
/// Scoring rules: owned books score highest, then format quality, file size, and confidence.
/// </summary>
public static class PrimaryVersionSelector
{
    /// <summary>
    /// Keys compare ignoring case against the Format string, and a lower value is preferred.
    /// Formats not listed fall back to 99.
    /// </summary>
    private static readonly Dictionary<string, int> FormatPriority = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Epub"] = 0,
        ["Azw3"] = 1,
        ["Mobi"] = 2,
        ["Azw"] = 3,
        ["Fb2"] = 4,
        ["Pdf"] = 5,
        ["Txt"] = 6,
        ["Markdown"] = 7,
        ["Docx"] = 8,
        ["Rtf"] = 9,
        ["Chm"] = 10,
        ["Cbz"] = 11,
        ["Cbr"] = 12,
        ["Djvu"] = 13,
    };

    /// <summary>
    /// Returns the index of the best match. Returns -1 for an empty collection.
    /// </summary>
    public static int SelectPrimary(IReadOnlyList<SimilarBookMatch> matches)
    {
        if (matches.Count == 0)
        {
            return -1;
        }

        var bestIndex = 0;
        var bestScore = ComputeScore(matches[0]);

        for (var i = 1; i < matches.Count; i++)
        {
            var score = ComputeScore(matches[i]);
            // Strictly greater, so on equal scores the earliest match in the list stays primary.
            if (score > bestScore)
            {
                bestScore = score;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Compute a deterministic composite score for a single match.
    /// Higher = better choice as "primary" version.
    /// </summary>
    private static double ComputeScore(SimilarBookMatch match)
    {
        double score = 0;

        // 1. Owned books (My Library) always win — +1000
        if (match.Source == "My Library")
        {
            // This is an exact, case-sensitive comparison against the source name.
            score += 1000;
        }

        // 2. Format quality — EPUB (0) beats AZW3 (1) beats MOBI (2), etc.
        //    Priority 0 → +(20-0)*10 = 200, Priority 1 → +190, ..., Priority 13 → +70
        //    Unknown format → priority 99 → +(20-99)*10 = -790
        var priority = FormatPriority.GetValueOrDefault(match.Format ?? "", 99);
        score += (20 - priority) * 10;

        // 3. File size as tiebreaker — larger is better, max +50 (capped at 50 MB)
        if (match.FileSize.HasValue)
        {
            // Bytes are converted to MB, so 3,145,728 bytes add 3.0 and anything at or above 50 MB
            // adds 50.
            score += Math.Min(match.FileSize.Value / (1024.0 * 1024.0), 50);
        }

        // 4. Match confidence — 0.0 to 1.0 → +0 to +100
        score += match.Confidence * 100;

        // An owned EPUB of 3 MB with confidence 0.95 scores 1000 + 200 + 3 + 95 = 1298.
        return score;
    }
}
