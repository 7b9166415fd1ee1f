namespace CyveRel.Services.Ebook.Similarity;

// ==================== Shared Data Types ====================

/// <summary>
/// Complete metadata descriptor for a book loaded from any source.
/// Used as the common representation for cross-source similarity matching.
/// </summary>
public sealed record BookDescriptor(
    string BookId,
    int? LocalBookId,
    string? Title,
    string? Author,
    string? Format,
    long? FileSize,
    string? CoverImagePath,
    string Source,
    DateTime? DateAdded,
    string? Identifier,
    string? ContentHash,
    long? SimHash,
    ContentIndexStatus ContentIndexStatus);

/// <summary>
/// Represents a book that was matched by similarity analysis.
/// Contains the book data plus confidence/reason metadata.
/// </summary>
public sealed record SimilarBookMatch(
    string BookId,
    int? LocalBookId,
    string Title,
    string? Author,
    string? Format,
    long? FileSize,
    string? CoverImagePath,
    string Source,
    SimilarityMatchReason Reason,
    EditionLabel Label,
    double Confidence);

/// <summary>
/// Per-book fingerprint result from the content fingerprinting pipeline.
/// </summary>
public sealed record ContentFingerprintResult
{
    public required string BookId { get; init; }

    public long? Hash { get; init; }

    /// <summary>
    /// Null when no fingerprint exists, and ContentSimilarityMatcher skips books without one.
    /// </summary>
    public long? SimHash { get; init; }

    /// <summary>
    /// Defaults to NotIndexed, the first enum member, when not set.
    /// </summary>
    public ContentIndexStatus Status { get; init; }

    public DateTime? IndexedAt { get; init; }
}
