using System.Threading;
using System.Threading.Tasks;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Computes a SimHash fingerprint from rendered book content for similarity detection.
/// 计算书籍文本内容的 SimHash 指纹。
/// 从 EPUB/TXT/MD 文件提取文本并计算 64 位 SimHash 值。
/// 用于相似本检测中的内容模糊匹配。
/// </summary>
public interface IContentFingerprintService
{
    /// <summary>
    /// Compute a SimHash (64-bit) fingerprint for a book file.
    /// Renders chapter content, strips markup, samples first 50KB, and computes SimHash.
    /// Returns null if the format is unsupported (scanned PDF, CBZ/CBR, DJVU) or rendering fails.
    /// Null means no fingerprint could be computed. Treat it as "no content evidence", never as a
    /// hash value, because 0 is itself a valid 64-bit hash.
    /// </summary>
    Task<long?> ComputeSimHashAsync(string filePath, LocalBookFormat format, CancellationToken ct = default);
}
