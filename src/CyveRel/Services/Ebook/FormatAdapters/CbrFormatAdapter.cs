using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// CBR (Comic Book Archive / RAR) format adapter. Provides a basic provider
/// that recognizes .cbr files and returns a placeholder.
/// Full RAR decompression is not yet supported without a native library.
/// </summary>
public sealed class CbrFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Cbr;

    public IReadOnlyList<string> SupportedExtensions => [".cbr"];

    public bool SupportsBundleDetection => false;

    /// <summary>
    /// The archive is never opened. The title is the file name without its extension, and every
    /// other field is empty or null.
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
        // CBR requires RAR decompression. No built-in .NET support.
        // Return null to indicate no cover extracted.
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// There is always exactly one image unit at index 0, so the comic reader has a page to open
    /// even though no entries are listed.
    /// </summary>
    public Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        // CBR requires RAR decompression. Return a single placeholder page.
        IReadOnlyList<ContentUnit> result =
        [
            new ContentUnit(0, "page-1", "Page 1", ContentUnitKind.Image)
        ];

        return Task.FromResult(result);
    }

    /// <summary>
    /// The unit argument is ignored, so every page renders the same notice. It is typed as Html
    /// rather than Image, so it shows as text.
    /// </summary>
    public Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        // RAR decompression not implemented. Return a placeholder.
        return Task.FromResult(new RenderedContent(
            "<div style=\"text-align:center; padding:40px; color:#666;\">\n" +
            "    <p>CBR (RAR) format requires a RAR decompression library.</p>\n" +
            "    <p>Comic book reading for this format is not yet available.</p>\n" +
            "</div>",
            ContentRenderType.Html,
            "text/html"));
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        // RAR decompression not implemented.
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }
}
