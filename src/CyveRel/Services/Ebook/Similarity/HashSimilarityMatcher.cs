/*
 * Finds byte-identical copies by comparing each candidate's ContentHash with the source's,
 * ignoring case, so "AB12" and "ab12" match. File size is not compared, and the source is not
 * excluded, so it matches itself when it is among the candidates.
 */
namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Tier 0: Find books that are exact byte-for-byte copies by comparing ContentHash.
/// Confidence is always 1.0 (100%).
/// </summary>
public sealed class HashSimilarityMatcher : ISimilarityMatcher
{
    public string Name => "Hash";
    public int Priority => 0;

    public IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates)
    {
        var matches = new List<SimilarBookMatch>();

        // A book with no hash is never an exact copy of anything, not even of another book with no
        // hash, which is why both sides are checked.
        if (string.IsNullOrEmpty(source.ContentHash))
        {
            return matches;
        }

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate.ContentHash))
            {
                continue;
            }

            if (string.Equals(source.ContentHash, candidate.ContentHash, StringComparison.OrdinalIgnoreCase))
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
                    Reason: SimilarityMatchReason.ExactHash,
                    Label: EditionLabel.ExactCopy,
                    Confidence: 1.0));
            }
        }

        return matches;
    }
}
