/*
 * Adapts EPUB files to the document-format adapter interface. Metadata, chapter lists and chapter
 * HTML come from the injected parser, while cover images and other resources are read straight out
 * of the ZIP archive. No state is kept between calls apart from the parser, so each call parses or
 * opens the file again. Cover files are named by CoverOutputPath, and the FB2 adapter reuses that
 * helper.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.FormatAdapters;

public sealed class EpubFormatAdapter : IDocumentFormatAdapter
{
    private readonly IEpubParser _epubParser;

    public EpubFormatAdapter(IEpubParser parser)
    {
        _epubParser = parser;
        // The array is built once here, so every access returns the same instance.
        SupportedExtensions = new[] { ".epub" };
    }

    public DocumentFormat Format => DocumentFormat.Epub;
    public IReadOnlyList<string> SupportedExtensions { get; }
    public bool SupportsBundleDetection => true;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        var book = await _epubParser.ParseAsync(filePath, ct);
        // Description, PublishDate and Extra are always null for EPUB. The other fields are passed
        // through from the parsed book unchanged.
        return new DocumentMetadata(
            Title: book.Title,
            Authors: book.Authors,
            Languages: book.Languages,
            Identifier: book.Identifier,
            Publishers: book.Publishers,
            Description: null,
            PublishDate: null,
            Subjects: book.Subjects,
            Extra: null);
    }

    public async Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        var book = await _epubParser.ParseAsync(filePath, ct);
        // A book with no cover href returns null before the archive is opened.
        if (string.IsNullOrWhiteSpace(book.CoverHref)) return null;

        using var archive = ZipFile.OpenRead(filePath);
        // ZIP entry names use forward slashes, so backslashes in the href are converted before the
        // lookup. A name with no matching entry gives null, not an exception.
        var normalized = book.CoverHref.Replace('\\', '/');
        var entry = archive.GetEntry(normalized);
        if (entry is null) return null;

        var ext = Path.GetExtension(normalized);
        // A cover entry with no extension is saved as ".jpg".
        if (string.IsNullOrEmpty(ext)) ext = ".jpg";
        var outputPath = CoverOutputPath(outputDirectory, filePath, ext);
        // The output directory is created here if needed. File.Create then overwrites any earlier
        // cover that has the same name.
        Directory.CreateDirectory(outputDirectory);

        await using var entryStream = entry.Open();
        await using var fileStream = File.Create(outputPath);
        await entryStream.CopyToAsync(fileStream, ct);

        return outputPath;
    }

    /// <summary>
    /// Builds the name from the first 16 lowercase hex characters (8 bytes) of the SHA-256 of the
    /// UTF-8 path string, plus "_cover" and the extension. For example, ext ".png" gives a name of
    /// the form "&lt;16 hex&gt;_cover.png". The same file reached through a differently written
    /// path gets a different name.
    /// </summary>
    internal static string CoverOutputPath(string outputDirectory, string filePath, string ext)
    {
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(filePath))
        ).ToLowerInvariant()[..16];
        return Path.Combine(outputDirectory, $"{hash}_cover{ext}");
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        var book = await _epubParser.ParseAsync(filePath, ct);
        // Each parsed chapter becomes a unit of kind Chapter. RenderContentAsync later hands its
        // Reference back to the parser.
        return FormatConversions.ToContentUnits(book.Chapters, ContentUnitKind.Chapter);
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        var html = await _epubParser.ReadChapterHtmlAsync(filePath, unit.Reference, ct);
        return new RenderedContent(html, ContentRenderType.Html, "text/html");
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(
        string filePath,
        string resourcePath,
        CancellationToken ct = default)
    {
        // The work runs synchronously, and the task is already complete when it is returned. The
        // whole entry is buffered in memory before being returned.
        using var archive = ZipFile.OpenRead(filePath);
        var normalized = resourcePath.Replace('\\', '/');
        var entry = archive.GetEntry(normalized);
        if (entry is null) return Task.FromResult<(byte[] Data, string MediaType)?>(null);

        using var entryStream = entry.Open();
        using var ms = new MemoryStream();
        entryStream.CopyTo(ms);
        var data = ms.ToArray();

        // The media type is chosen from the file extension alone.
        var mediaType = GuessMediaType(normalized);
        return Task.FromResult<(byte[] Data, string MediaType)?>((data, mediaType));
    }

    /// <summary>
    /// The extension is lowercased, so ".JPG" maps to image/jpeg. An unknown or missing extension
    /// falls back to application/octet-stream.
    /// </summary>
    private static string GuessMediaType(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            ".css" => "text/css",
            ".js" => "application/javascript",
            ".htm" or ".html" or ".xhtml" => "text/html",
            ".xml" => "application/xml",
            ".ttf" => "font/ttf",
            ".otf" => "font/otf",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".mp3" => "audio/mpeg",
            ".mp4" => "video/mp4",
            ".ncx" => "application/x-dtbncx+xml",
            ".smil" => "application/smil+xml",
            _ => "application/octet-stream"
        };
    }
}
