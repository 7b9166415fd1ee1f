/*
 * Records that describe whether a book holds several bundled sub-books, each spanning a range of
 * chapter indices, and that report progress and outcome while splitting it into separate books.
 */
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

public sealed record DetectedSubBook(
    string Title,
    string? Author,
    string? Language,
    string? CoverHref,
    int StartChapterIndex,
    int EndChapterIndex);

public sealed record BundleDetectionResult(
    bool IsBundled,
    string? Reason = null,
    IReadOnlyList<DetectedSubBook>? SubBooks = null)
{
    /// <summary>
    /// Redeclaring the positional SubBooks turns a null argument into an empty list, so a result
    /// built without sub-books exposes an empty list rather than null.
    /// </summary>
    public IReadOnlyList<DetectedSubBook> SubBooks { get; init; } = SubBooks ?? [];
}

public sealed record BundleSplitProgress(
    int Current,
    int Total,
    string? CurrentTitle);

public sealed record BundleSplitResult(
    bool Success,
    string Message,
    IReadOnlyList<BookRecord> SplitBooks);
