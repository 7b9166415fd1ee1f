using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

/// <summary>
/// Composite detector that runs multiple sub-detectors in order.
/// A structure-aware hit (one with actual sub-book structure) wins immediately.
/// Otherwise the first hint is kept and returned if no structure-aware detector finds anything.
/// </summary>
public sealed class CompositeBundleDetector
{
    private readonly IReadOnlyList<IBundleDetector> _detectors;

    public CompositeBundleDetector(IEnumerable<IBundleDetector> detectors)
    {
        // Copied once, so registration order is fixed; that order decides which detector wins when
        // several match.
        _detectors = detectors.ToList();
    }

    public async Task<BundleDetectionResult> DetectAsync(
        ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        BundleDetectionResult? hint = null;

        foreach (var detector in _detectors)
        {
            // Detectors run one after another; an exception from any of them is not caught here
            // and ends the whole detection.
            var result = await detector.DetectAsync(parsedBook, epubFilePath, cancellationToken);
            if (!result.IsBundled)
                continue;

            // Structure-aware detectors (SubBooks.Count >= 2 found boundaries) return immediately
            if (result.SubBooks.Count >= 2)
                return result;

            // Keep the first hint as fallback
            hint ??= result;
        }

        // No structure-aware detector succeeded — return the hint if one was found
        return hint ?? new BundleDetectionResult(false, null, []);
    }
}
