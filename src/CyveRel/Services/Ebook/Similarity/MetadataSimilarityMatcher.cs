namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Tier 2: Find books with similar title+author metadata using word-overlap coefficient.
/// Applies stop-word filtering, title/author normalization (parenthetical/bracket stripping).
/// Thresholds: title overlap ≥ 0.8, author overlap ≥ 0.85, combined weighted (0.6*title + 0.4*author) ≥ 0.7.
/// </summary>
public sealed class MetadataSimilarityMatcher : ISimilarityMatcher
{
    private const double TitleOverlapThreshold = 0.8;
    private const double AuthorOverlapThreshold = 0.85;
    private const double MinCombinedConfidence = 0.7;

    public string Name => "Metadata";
    public int Priority => 2;

    public IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates)
    {
        var matches = new List<SimilarBookMatch>();

        // Titles that normalize to nothing (null, whitespace, or only stop words such as "The
        // Book") cannot match by metadata.
        var normalizedTitle = TextNormalizer.NormalizeTitle(source.Title);
        if (string.IsNullOrEmpty(normalizedTitle))
        {
            return matches;
        }

        var normalizedAuthor = TextNormalizer.NormalizeAuthor(source.Author);
        var hasSourceAuthor = !string.IsNullOrEmpty(normalizedAuthor);

        foreach (var candidate in candidates)
        {
            var candidateTitle = TextNormalizer.NormalizeTitle(candidate.Title);
            if (string.IsNullOrEmpty(candidateTitle))
            {
                continue;
            }

            // Overlap divides by the smaller word set, so a short title wholly inside a longer one
            // scores 1.0: "hobbit" vs "hobbit there back again".
            var titleOverlap = TextNormalizer.WordOverlapCoefficient(normalizedTitle, candidateTitle);

            // Title must meet minimum threshold
            if (titleOverlap < TitleOverlapThreshold)
            {
                continue;
            }

            var candidateAuthor = TextNormalizer.NormalizeAuthor(candidate.Author);
            var hasCandidateAuthor = !string.IsNullOrEmpty(candidateAuthor);

            // Authors are compared only when both sides have one; otherwise the title alone scores.
            double authorOverlap = 0.0;
            if (hasSourceAuthor && hasCandidateAuthor)
            {
                authorOverlap = TextNormalizer.WordOverlapCoefficient(normalizedAuthor, candidateAuthor);

                // Both books have authors — author overlap must meet threshold
                if (authorOverlap < AuthorOverlapThreshold)
                {
                    continue;
                }
            }

            // Compute combined confidence: weighted 60% title + 40% author, or the title overlap
            // when an author is missing
            var combinedConfidence = hasSourceAuthor && hasCandidateAuthor
                ? titleOverlap * 0.6 + authorOverlap * 0.4
                : titleOverlap;

            // At the exact gates, title 0.8 and author 0.85 give 0.48 + 0.34 = 0.82.
            if (combinedConfidence < MinCombinedConfidence)
            {
                continue;
            }

            // Format is compared as text ignoring case, and two null formats count as the same
            // format.
            var label = string.Equals(source.Format, candidate.Format, StringComparison.OrdinalIgnoreCase)
                ? EditionLabel.DifferentEdition
                : EditionLabel.DifferentFormat;

            // Confidence is the weighted score itself, which PrimaryVersionSelector later adds to
            // its ranking.
            matches.Add(new SimilarBookMatch(
                BookId: candidate.BookId,
                LocalBookId: candidate.LocalBookId,
                Title: candidate.Title ?? string.Empty,
                Author: candidate.Author,
                Format: candidate.Format,
                FileSize: candidate.FileSize,
                CoverImagePath: candidate.CoverImagePath,
                Source: candidate.Source,
                Reason: SimilarityMatchReason.MetadataSimilar,
                Label: label,
                Confidence: combinedConfidence));
        }

        return matches;
    }
}
