/*
 * Reads DjVu files only as far as a library listing needs. Metadata comes from the 16-byte header
 * plus a scan of the next 64 KiB for an ANTa annotation chunk. The page list comes from counting
 * FORM chunks of type DJVU in the first megabyte. Covers and resources are never produced, and
 * rendering returns a fixed HTML placeholder. Each file read opens its own read-only stream, and
 * any exception thrown there is swallowed and replaced by filename-based metadata or a single
 * page.
 */
using System.Buffers.Binary;
using System.Text;

namespace CyveRel.Services.Ebook.FormatAdapters;

public sealed class DjvuFormatAdapter : IDocumentFormatAdapter
{
    /// <summary>
    /// A valid file starts with these eight bytes; bytes 8–11 are skipped and bytes 12–15 hold the
    /// form type.
    /// </summary>
    private static ReadOnlySpan<byte> DjvuMagic => "AT&TFORM"u8;
    private static ReadOnlySpan<byte> FormTag => "FORM"u8;
    private static ReadOnlySpan<byte> DjvuTag => "DJVU"u8;
    private static ReadOnlySpan<byte> DjvmTag => "DJVM"u8;
    private static ReadOnlySpan<byte> InfoTag => "INFO"u8;
    private static ReadOnlySpan<byte> AntaTag => "ANTa"u8;

    public DocumentFormat Format => DocumentFormat.Djvu;

    public IReadOnlyList<string> SupportedExtensions => [".djvu"];

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            // The bare catch also catches cancellation, so a cancelled call returns fallback
            // metadata instead of throwing.
            return await ReadDjvuMetadataAsync(filePath, ct);
        }
        catch
        {
            return FallbackMetadata(filePath);
        }
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        return Task.FromResult<string?>(null);
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            var pageCount = await CountPagesAsync(filePath, ct);
            // A file with no DJVU form found still gets one page, so callers always receive at
            // least one unit.
            if (pageCount <= 0) pageCount = 1;

            var units = new List<ContentUnit>(pageCount);
            for (var i = 0; i < pageCount; i++)
                units.Add(new ContentUnit(i, $"page-{i + 1}", $"Page {i + 1}", ContentUnitKind.Page));

            return units;
        }
        catch
        {
            return [new ContentUnit(0, "page-1", "Page 1", ContentUnitKind.Page)];
        }
    }

    public Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        // The unit title is inserted into the HTML as-is, without escaping.
        var html = $"""
        <div style="text-align:center; padding:40px; color:#666;">
            <h2>{unit.Title}</h2>
            <p>DJVU rendering is not yet available.</p>
        </div>
        """;
        return Task.FromResult<RenderedContent>(
            new RenderedContent(html, ContentRenderType.DjvuPage, "text/html"));
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(
        string filePath, string resourcePath, CancellationToken ct = default)
    {
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }

    private static async Task<DocumentMetadata> ReadDjvuMetadataAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var header = new byte[16];
        // A single read returning fewer than 16 bytes is treated as not DjVu.
        if (await stream.ReadAsync(header.AsMemory(0, 16), ct) < 16)
            return FallbackMetadata(filePath);

        if (!header.AsSpan(0, 8).SequenceEqual(DjvuMagic))
            return FallbackMetadata(filePath);

        // Typically DJVU or DJVM; it is kept only as the ContainerType entry in Extra.
        var formType = Encoding.ASCII.GetString(header, 12, 4);

        var title = Path.GetFileNameWithoutExtension(filePath);
        string? author = null;
        // Only up to 64 KiB after the header is searched, so annotations stored later are not
        // found and the file name stays the title.
        var bytesToRead = (int)Math.Min(65536, stream.Length - 16);
        var data = new byte[bytesToRead];
        stream.Seek(16, SeekOrigin.Begin);
        var bytesRead = await stream.ReadAsync(data.AsMemory(0, bytesToRead), ct);

        var annotations = FindAnnotationText(data.AsSpan(0, bytesRead));
        if (annotations is not null)
        {
            var parsedTitle = ExtractAnnotationValue(annotations, "title");
            var parsedAuthor = ExtractAnnotationValue(annotations, "author");
            if (parsedTitle is not null) title = parsedTitle;
            if (parsedAuthor is not null) author = parsedAuthor;
        }

        var extra = new Dictionary<string, string>();
        extra["ContainerType"] = formType;

        return new DocumentMetadata(
            Title: title,
            Authors: author is not null ? [author] : [],
            Languages: [],
            Identifier: null,
            Publishers: [],
            Description: null,
            PublishDate: null,
            Subjects: [],
            Extra: extra);
    }

    private static async Task<int> CountPagesAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // At most 1 MiB is read, so FORM chunks beyond that point are not counted.
        var data = new byte[Math.Min(stream.Length, 1024 * 1024)];
        var bytesRead = await stream.ReadAsync(data.AsMemory(), ct);

        var count = 0;
        var span = data.AsSpan(0, bytesRead);

        // A match needs "FORM" at i and "DJVU" at i + 8, skipping the four size bytes between
        // them; each such nested form counts as one page, while a DJVM outer form does not.
        for (var i = 0; i < span.Length - 8; i++)
        {
            if (span[i] == FormTag[0] && span.Slice(i, 4).SequenceEqual(FormTag))
            {
                if (i + 12 <= span.Length && span.Slice(i + 8, 4).SequenceEqual(DjvuTag))
                    count++;
            }
        }

        if (count == 0 && bytesRead >= 16 && Encoding.ASCII.GetString(data, 12, 4) == "DJVU")
            count = 1;

        return count;
    }

    private static string? FindAnnotationText(ReadOnlySpan<byte> data)
    {
        // Only the first ANTa chunk is used; its big-endian size follows the tag, e.g. 00 00 00 1A
        // means a 26-byte UTF-8 body. A non-positive or overrunning size returns null instead of
        // searching further.
        for (var i = 0; i < data.Length - 8; i++)
        {
            if (data[i] == AntaTag[0] && i + 4 <= data.Length && data.Slice(i, 4).SequenceEqual(AntaTag))
            {
                if (i + 8 > data.Length) return null;
                var size = BinaryPrimitives.ReadInt32BigEndian(data.Slice(i + 4, 4));
                if (size <= 0 || i + 8 + size > data.Length) return null;
                return Encoding.UTF8.GetString(data.Slice(i + 8, size));
            }
        }

        return null;
    }

    private static string? ExtractAnnotationValue(string annotation, string key)
    {
        // Finds the first "(key" case-insensitively and takes the text between the next two double
        // quotes, trimmed: (title "My Book") gives My Book. A longer key such as "(titles" also
        // matches, and an empty value returns null so the caller keeps its default.
        var lookup = "(" + key;
        var idx = annotation.IndexOf(lookup, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var valueStart = idx + lookup.Length;
        var quoteStart = annotation.IndexOf('"', valueStart);
        if (quoteStart < 0) return null;

        var quoteEnd = annotation.IndexOf('"', quoteStart + 1);
        if (quoteEnd < 0) return null;

        var value = annotation[(quoteStart + 1)..quoteEnd].Trim();
        return value.Length > 0 ? value : null;
    }

    private static DocumentMetadata FallbackMetadata(string filePath)
    {
        // Title falls back to the file name without extension; every other field is empty or null
        // and Extra is omitted.
        return new DocumentMetadata(
            Path.GetFileNameWithoutExtension(filePath), [], [],
            null, [], null, null, [], null);
    }
}
