using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

/// <summary>
/// Detects whether a book bundles several books, splits it into one EPUB per volume, and lists the
/// volumes split from a parent.
/// </summary>
public interface IBundleSplitService
{
    Task<BundleDetectionResult> DetectBundleAsync(int localBookId, CancellationToken ct = default);
    Task<BundleDetectionResult> DetectBundleAsync(string filePath, CancellationToken ct = default);

    Task<BundleSplitResult> SplitBundleAsync(
        int localBookId,
        IReadOnlyList<DetectedSubBook> subBooks,
        IProgress<BundleSplitProgress>? progress = null,
        CancellationToken ct = default);

    Task<BundleSplitResult> SplitBundleAsync(
        string parentBookId,
        string filePath,
        IReadOnlyList<DetectedSubBook> subBooks,
        IProgress<BundleSplitProgress>? progress = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<BookRecord>> GetSplitChildrenAsync(string parentBookId, CancellationToken ct = default);
}
