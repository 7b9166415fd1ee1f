using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Computes a SimHash fingerprint from rendered book content for similarity detection.
/// </summary>
public interface IContentFingerprintService
{
    /// <summary>
    /// Compute a SimHash (64-bit) fingerprint for a book file.
    /// Renders chapter content, strips markup, samples first 50KB, and computes SimHash.
    /// Returns null if the format is unsupported (scanned PDF, CBZ/CBR, DJVU) or rendering fails.
    /// </summary>
    Task<long?> ComputeSimHashAsync(string filePath, LocalBookFormat format, CancellationToken ct = default);
}
