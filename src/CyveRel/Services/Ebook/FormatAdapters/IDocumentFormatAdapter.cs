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
    Unknown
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
    IReadOnlyDictionary<string, string?>? Extra)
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

public interface IDocumentFormatAdapter
{
    DocumentFormat Format { get; }
    IReadOnlyList<string> SupportedExtensions { get; }
    bool SupportsBundleDetection { get; }

    Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default);
    Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default);
    Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default);
    Task<RenderedContent?> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default);
    Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default);
}

public interface IDocumentFormatRegistry
{
    IDocumentFormatAdapter? GetAdapter(string filePath);
    IDocumentFormatAdapter? GetAdapter(DocumentFormat format);
    IReadOnlySet<string> SupportedExtensions { get; }
    IReadOnlyList<IDocumentFormatAdapter> Adapters { get; }
    bool IsSupported(string filePath);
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
