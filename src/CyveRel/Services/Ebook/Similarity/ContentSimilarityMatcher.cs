/*
 * Compares the source's SimHash with each candidate's by counting differing bits, and keeps the
 * candidates' order in the result; a null title on a match becomes an empty string.
 */
namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Tier 3: Find books with similar content using SimHash Hamming distance.
/// Threshold: distance ≤ 5 → 85% confidence, distance 6-10 → 65% confidence.
/// Beyond distance 10 → no match (too different).
/// </summary>
public sealed class ContentSimilarityMatcher : ISimilarityMatcher
{
    public string Name => "ContentSimHash";
    public int Priority => 3;

    public IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates)
    {
        // Null means no content evidence, not a zero hash, so this tier yields nothing.
        if (!source.SimHash.HasValue)
        {
            return [];
        }

        var matches = new List<SimilarBookMatch>();

        foreach (var candidate in candidates)
        {
            // A candidate that has no fingerprint can't be judged by content and is skipped.
            if (!candidate.SimHash.HasValue)
            {
                continue;
            }

            // Example: if the XOR of the two values has 7 set bits, distance 7 fails the first
            // test and gets 0.65; with 11 set bits the candidate is skipped.
            var distance = SimHash.HammingDistance(source.SimHash.Value, candidate.SimHash.Value);

            double confidence;
            if (distance <= 5)
            {
                confidence = 0.85;
            }
            else if (distance <= 10)
            {
                confidence = 0.65;
            }
            else
            {
                continue; // Too different
            }

            matches.Add(new SimilarBookMatch(
                BookId: candidate.BookId,
                LocalBookId: candidate.LocalBookId,
                Title: candidate.Title ?? "",
                Author: candidate.Author,
                Format: candidate.Format,
                FileSize: candidate.FileSize,
                CoverImagePath: candidate.CoverImagePath,
                Source: candidate.Source,
                Reason: SimilarityMatchReason.ContentSimilar,
                Label: EditionLabel.ContentSimilar,
                Confidence: confidence));
        }

        return matches;
    }
}
