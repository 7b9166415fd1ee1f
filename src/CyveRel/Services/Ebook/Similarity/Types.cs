namespace CyveRel.Services.Ebook.Similarity;

// ==================== Shared Data Types ====================

/// <summary>
/// Complete metadata descriptor for a book loaded from any source.
/// Used as the common representation for cross-source similarity matching.
/// </summary>
public sealed record BookDescriptor(
    string? BookId,
    int? LocalBookId,
    string? Title,
    string? Author,
    string? Format,
    long? FileSize,
    string? CoverImagePath,
    string Source,
    DateTime? DateAdded = null,
    string? Identifier = null,
    string? ContentHash = null,
    long? SimHash = null,
    ContentIndexStatus ContentIndexStatus = ContentIndexStatus.NotIndexed);

/// <summary>
/// Represents a book that was matched by similarity analysis.
/// Contains the book data plus confidence/reason metadata.
/// </summary>
public sealed record SimilarBookMatch(
    string? BookId,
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
/// A related book that is not a duplicate: its normalized title shares at least 0.4 of its words
/// with the source's title (TitleOverlap).
/// </summary>
public sealed record RelatedBookMatch(
    string? BookId,
    int? LocalBookId,
    string Title,
    string? Author,
    string? Format,
    string? CoverImagePath,
    string Source,
    double TitleOverlap);

/// <summary>
/// Library-wide duplicate index: the duplicates to hide (all but the primary of each title and
/// author group), the books that have several versions, and the parents of split bundles.
/// </summary>
public sealed record DeduplicationIndex(
    IReadOnlySet<string> HiddenBookIds,
    IReadOnlySet<int> HiddenLocalBookIds,
    IReadOnlySet<string> MultiVersionBookIds,
    IReadOnlySet<int> MultiVersionLocalBookIds,
    IReadOnlySet<string> BundleParentBookIds)
{
    public static DeduplicationIndex Empty { get; } = new(
        new HashSet<string>(), new HashSet<int>(), new HashSet<string>(), new HashSet<int>(), new HashSet<string>());
}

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
