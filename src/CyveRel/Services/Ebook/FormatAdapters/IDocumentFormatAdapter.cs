using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

public enum DocumentFormat
{
    Epub,
    Txt,
    Djvu,
    Mobi,
    EpubFiction,
    Docx,
    Pdf,
    Unknown,
    Azw = 8,
    Azw3 = 9,
    Markdown = 10,
    Fb2 = 11,
    Cbz = 12,
    Cbr = 13,
    Rtf = 14,
    Chm = 15,
    Html = 16
}

/// <summary>
/// A content unit's kind: Pdf and Djvu have pages, Cbz and Cbr images, Txt sections, the rest
/// chapters.
/// </summary>
public enum ContentUnitKind
{
    Chapter,
    Section,
    Page,
    Image
}

/// <summary>
/// How RenderedContent.Content is shown: Image is a data: URI, DjvuPage a Djvu page placeholder.
/// </summary>
public enum ContentRenderType
{
    Html,
    PlainText,
    Image,
    DjvuPage
}

/// <summary>
/// Index is zero-based. Reference is an id such as "page-1", and Title is the display label.
/// </summary>
public sealed record ContentUnit(
    int Index,
    string Reference,
    string Title,
    ContentUnitKind Kind);

public sealed record DocumentMetadata(
    string Title,
    IReadOnlyList<string> Authors,
    IReadOnlyList<string> Languages,
    string? Identifier,
    IReadOnlyList<string> Publishers,
    string? Description,
    DateTimeOffset? PublishDate,
    IReadOnlyList<string> Subjects,
    IReadOnlyDictionary<string, string?>? Extra = null)
{
    /// <summary>
    /// These return the first entry, or null when the list is empty.
    /// </summary>
    public string? Author => Authors.Count > 0 ? Authors[0] : null;
    public string? Language => Languages.Count > 0 ? Languages[0] : null;
    public string? Publisher => Publishers.Count > 0 ? Publishers[0] : null;
}

public sealed record RenderedContent(
    string Content,
    ContentRenderType Type,
    string MediaType);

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
    /// <c>mediaType</c> pair.
    Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, System.Threading.CancellationToken ct = default);
}

/// <summary>
/// If two adapters share a format or extension, the later one in the sequence wins the lookup, but
/// both stay in Adapters.
/// </summary>
public sealed class DocumentFormatRegistry : IDocumentFormatRegistry
{
    private readonly Dictionary<string, IDocumentFormatAdapter> _byExtension;
    private readonly Dictionary<DocumentFormat, IDocumentFormatAdapter> _byFormat;
    private readonly List<IDocumentFormatAdapter> _adapters;

    public DocumentFormatRegistry(IEnumerable<IDocumentFormatAdapter> adapters)
    {
        // Matching ignores case, so "BOOK.DJVU" finds ".djvu". Registered extensions must include
        // the leading dot.
        _byExtension = new(StringComparer.OrdinalIgnoreCase);
        _byFormat = [];
        _adapters = [];

        foreach (var adapter in adapters)
        {
            _adapters.Add(adapter);
            _byFormat[adapter.Format] = adapter;
            foreach (var ext in adapter.SupportedExtensions)
                _byExtension[ext] = adapter;
        }
    }

    public IDocumentFormatAdapter? GetAdapter(string filePath)
    {
        // For "a.tar.gz" this is ".gz". A file with no extension gives an empty string, which
        // yields null.
        var ext = Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(ext)) return null;
        return _byExtension.GetValueOrDefault(ext);
    }

    public IDocumentFormatAdapter? GetAdapter(DocumentFormat format)
    {
        return _byFormat.GetValueOrDefault(format);
    }

    /// <summary>
    /// This builds a new set on every access.
    /// </summary>
    public IReadOnlySet<string> SupportedExtensions => _byExtension.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<IDocumentFormatAdapter> Adapters => _adapters;
    public bool IsSupported(string filePath) => GetAdapter(filePath) is not null;
}
