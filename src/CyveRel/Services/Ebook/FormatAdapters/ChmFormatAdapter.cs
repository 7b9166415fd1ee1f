using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// CHM (Compiled HTML Help) format adapter. Provides a basic provider
/// that recognizes .chm files and returns a placeholder.
/// Full ITSS + LZX decompression is not yet supported.
/// </summary>
public sealed class ChmFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Chm;

    public IReadOnlyList<string> SupportedExtensions => [".chm"];

    public bool SupportsBundleDetection => false;

    /// <summary>
    /// Only the file name is read. The title is the name without its extension, and every other
    /// field is empty or null.
    /// </summary>
    public Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        string title = Path.GetFileNameWithoutExtension(filePath);

        DocumentMetadata metadata = new(
            Title: title,
            Authors: Array.Empty<string>(),
            Languages: Array.Empty<string>(),
            Identifier: null,
            Subjects: Array.Empty<string>(),
            Description: null,
            PublishDate: null,
            Publishers: Array.Empty<string>(),
            Extra: null);

        return Task.FromResult(metadata);
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        // CHM parsing requires specialized decompression. No support yet.
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// One chapter unit at index 0 stands for the whole file, so the reader always has one entry to
    /// open.
    /// </summary>
    public Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        // CHM requires ITSS/LZX decompression. Return a placeholder.
        IReadOnlyList<ContentUnit> result =
        [
            new ContentUnit(0, "full-content", "Full Content", ContentUnitKind.Chapter)
        ];

        return Task.FromResult(result);
    }

    /// <summary>
    /// The unit argument is ignored, so every request returns the same notice. It is returned as
    /// Html with a text/html type, so it displays like a normal chapter.
    /// </summary>
    public Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        // CHM decompression not implemented. Return a placeholder.
        return Task.FromResult(new RenderedContent(
            "<div style=\"text-align:center; padding:40px; color:#666;\">\n" +
            "    <p>CHM format support is in development.</p>\n" +
            "    <p>CHM (Compiled HTML Help) requires specialized ITSS/LZX decompression.</p>\n" +
            "</div>",
            ContentRenderType.Html,
            "text/html"));
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        // CHM decompression not implemented.
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }
}
