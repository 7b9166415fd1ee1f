/*
 * Handles .azw files by delegating to the same static MOBI helpers on MobiFormatAdapter that the
 * AZW3 adapter uses, so a change there affects both formats. A book appears as a single
 * "full-content" chapter whose rendering is the full text as HTML. No cover file is written and no
 * resources are served; both methods complete with null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// AZW (Amazon Kindle) format adapter. Reads metadata and content from AZW/MOBI files.
/// </summary>
public sealed class AzwFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Azw;

    public IReadOnlyList<string> SupportedExtensions => [".azw"];

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            // Every exception, not just parse errors, is caught here and replaced by fallback
            // metadata derived from the file path, so listing a damaged file still succeeds.
            return await MobiFormatAdapter.ReadMobiMetadataAsync(filePath, ct);
        }
        catch
        {
            return MobiFormatAdapter.FallbackMetadata(filePath);
        }
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    public Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        // Index 0 is the only unit, so a reader's chapter list always has exactly one entry.
        IReadOnlyList<ContentUnit> result =
        [
            new ContentUnit(0, "full-content", "Full Content", ContentUnitKind.Chapter)
        ];
        return Task.FromResult(result);
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        string content;
        try
        {
            // A failure here yields a short centered HTML notice in place of the book text.
            content = await MobiFormatAdapter.ReadMobiContentAsync(filePath, ct);
        }
        catch
        {
            content = "<div style=\"text-align:center; padding:40px; color:#666;\">\n" +
                      "    <p>AZW format reading is in development.</p>\n" +
                      "    <p>Please convert to EPUB for the best experience.</p>\n" +
                      "</div>";
        }
        return new RenderedContent(content, ContentRenderType.Html, "text/html");
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
        => Task.FromResult<(byte[] Data, string MediaType)?>(null);
}
