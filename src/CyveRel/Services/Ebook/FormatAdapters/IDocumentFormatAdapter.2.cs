using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// Per-format adapter that hides "what's actually inside the container".
/// Each adapter handles metadata extraction, content-unit enumeration,
/// rendering, and cover-image extraction for one specific <see cref="DocumentFormat"/>.
public interface IDocumentFormatAdapter
{
    /// Format this adapter handles.
    DocumentFormat Format { get; }

    /// Filesystem extensions the adapter accepts (incl. the leading dot).
    IReadOnlyList<string> SupportedExtensions { get; }

    /// True when this format supports multi-volume bundles (CBZ series).
    bool SupportsBundleDetection { get; }

    /// True when files of this format are included in library scans.
    /// HtmlFormatAdapter sets this to false.
    bool IncludeInLibraryScan => true;

    /// Read just the metadata block, leaving content untouched.
    Task<DocumentMetadata> ParseMetadataAsync(string filePath, System.Threading.CancellationToken ct = default);

    /// Extract the cover image to <paramref name="outputDirectory"/> and return
    /// the absolute path of the written file, or <c>null</c> when the format
    /// has no cover (e.g. plain TXT).
    Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, System.Threading.CancellationToken ct = default);

    /// Enumerate content units (chapters for EPUB, pages for PDF, etc.).
    Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, System.Threading.CancellationToken ct = default);

    /// Render one content unit for display.
    Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, System.Threading.CancellationToken ct = default);

    /// Read a single resource (image, style sheet, etc.) out of the container.
    /// Returns <c>null</c> when it is unavailable. The return is a <c>byte[]</c> +
    /// <c>contentType</c> pair.
    Task<(byte[] Body, string ContentType)?> ReadResourceAsync(string filePath, string resourcePath, System.Threading.CancellationToken ct = default);
}
