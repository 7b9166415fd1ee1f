using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

/// <summary>
/// One bundle detection strategy. A hit with two or more SubBooks carries the volume structure; a
/// hit without SubBooks is only a hint.
/// </summary>
public interface IBundleDetector
{
    string Name { get; }

    Task<BundleDetectionResult> DetectAsync(
        ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default);
}
