namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Tier 1: Find books that share the same ISBN/ASIN/DOI identifier.
/// Confidence is always 0.95.
/// </summary>
public sealed class IdentifierSimilarityMatcher : ISimilarityMatcher
{
    public string Name => "Identifier";
    public int Priority => 1;

    /// <summary>
    /// Runtime identifier blacklist. Identifiers appearing under 3+ distinct
    /// title+author combinations are auto-blacklisted and excluded from matching.
    /// Inject via SetBlacklist before calling FindMatches.
    /// </summary>
    private volatile HashSet<string> _blacklist = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Update the identifier blacklist. Thread-safe via atomic reference swap.
    /// </summary>
    public void SetBlacklist(HashSet<string> blacklist) => _blacklist = blacklist;

    public IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates)
    {
        var matches = new List<SimilarBookMatch>();
        // The field is read once so a concurrent SetBlacklist cannot swap sets mid-call; every
        // check below sees the same set.
        var blacklist = _blacklist;

        if (string.IsNullOrEmpty(source.Identifier))
        {
            return matches;
        }

        // A blacklisted source returns nothing, since this matcher pairs books only through that
        // identifier.
        if (blacklist.Contains(source.Identifier))
        {
            return matches;
        }

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate.Identifier))
            {
                continue;
            }

            // A blacklisted candidate identifier is skipped even when it equals the source's.
            if (blacklist.Contains(candidate.Identifier))
            {
                continue;
            }

            // Identifiers compare ignoring case, consistent with Build's case-insensitive set of
            // lowercased keys.
            if (string.Equals(source.Identifier, candidate.Identifier, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(new SimilarBookMatch(
                    BookId: candidate.BookId,
                    LocalBookId: candidate.LocalBookId,
                    Title: candidate.Title ?? string.Empty,
                    Author: candidate.Author,
                    Format: candidate.Format,
                    FileSize: candidate.FileSize,
                    CoverImagePath: candidate.CoverImagePath,
                    Source: candidate.Source,
                    Reason: SimilarityMatchReason.IdentifierMatch,
                    Label: EditionLabel.SameIsbn,
                    Confidence: 0.95));
            }
        }

        return matches;
    }
}
