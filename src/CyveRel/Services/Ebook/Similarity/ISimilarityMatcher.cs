namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Abstraction for a similarity matching strategy.
/// Implementations should be stateless and thread-safe.
/// </summary>
public interface ISimilarityMatcher
{
    /// <summary>
    /// Display name for this matcher (e.g. "Hash", "Identifier", "Metadata").
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Execution priority — lower numbers run first (0 = highest priority).
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Find books in <paramref name="candidates"/> that are similar to <paramref name="source"/>.
    /// </summary>
    IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates);
}
