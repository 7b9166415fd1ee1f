/*
 * Presents a plain-text file as sections of about 5,000 characters, each ending at a paragraph or
 * line break when one is close. Metadata is just the file name, and there is no cover or resource
 * support. Listing and rendering each reread and re-split the whole file, so a unit index selects
 * the same section only while the file is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.FormatAdapters;

public sealed class TxtFormatAdapter : IDocumentFormatAdapter
{
    private const int ChunkSize = 5000;

    public DocumentFormat Format => DocumentFormat.Txt;

    public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".txt" };

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        return new DocumentMetadata(
            Path.GetFileNameWithoutExtension(filePath),
            Array.Empty<string>(),
            Array.Empty<string>(),
            null,
            Array.Empty<string>(),
            null,
            null,
            Array.Empty<string>(),
            null);
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        return Task.FromResult<string?>(null);
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        var content = await File.ReadAllTextAsync(filePath, ct);
        var sections = SplitIntoSections(content);

        var units = new List<ContentUnit>(sections.Count);
        for (var i = 0; i < sections.Count; i++)
        {
            var title = ExtractSectionTitle(sections[i], i);
            units.Add(new ContentUnit(i, $"section-{i}", title, ContentUnitKind.Section));
        }

        return units;
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        var content = await File.ReadAllTextAsync(filePath, ct);
        var sections = SplitIntoSections(content);
        // An index outside the current split renders an empty block rather than throwing.
        var rawText = unit.Index >= 0 && unit.Index < sections.Count ? sections[unit.Index] : string.Empty;
        var htmlContent = WebUtility.HtmlEncode(rawText);
        var wrappedHtml = $"<div style=\"white-space: pre-wrap; font-family: serif; font-size: 16px; line-height: 1.8; max-width: 48em; margin: 0 auto; padding: 2em;\">{htmlContent}</div>";
        return new RenderedContent(wrappedHtml, ContentRenderType.Html, "text/html");
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }

    /// <summary>
    /// Every section but the last holds 5000 to 5500 characters, and the last holds the rest, at
    /// most 5000. An empty file still yields one empty section. Example: 12000 characters with no
    /// newline are cut at 5000 and 10000.
    /// </summary>
    private static List<string> SplitIntoSections(string text)
    {
        if (string.IsNullOrEmpty(text))
            return [string.Empty];

        var sections = new List<string>();
        var pos = 0;
        while (pos < text.Length)
        {
            if (pos + ChunkSize >= text.Length)
            {
                sections.Add(text[pos..]);
                break;
            }

            var breakPos = FindParagraphBoundary(text, pos + ChunkSize);
            sections.Add(text[pos..breakPos]);
            pos = breakPos;
        }
        return sections.Count > 0 ? sections : [string.Empty];
    }

    /// <summary>
    /// Searches the 500 characters from position for a blank line ("\n\n" or "\n\r\n"), then for
    /// any newline, else cuts at position. The index returned is just past the newline. Example:
    /// position 5000 with "\n\n" at 5120 gives 5121.
    /// </summary>
    private static int FindParagraphBoundary(string text, int position)
    {
        var searchEnd = System.Math.Min(position + 500, text.Length);
        for (var i = position; i < searchEnd - 1; i++)
        {
            if (text[i] == '\n' && (text[i + 1] == '\n' || (i + 2 < text.Length && text[i + 1] == '\r' && text[i + 2] == '\n')))
                return i + 1;
        }
        for (var i = position; i < searchEnd; i++)
        {
            if (text[i] == '\n')
                return i + 1;
        }
        return System.Math.Min(position, text.Length);
    }

    /// <summary>
    /// Uses the first non-blank line. Up to 60 characters are kept whole, and longer ones are cut
    /// to 57 plus "...". A whitespace-only section is named "Section N", counting from 1.
    /// </summary>
    private static string ExtractSectionTitle(string section, int index)
    {
        var span = section.AsSpan().TrimStart();
        var lineEnd = span.IndexOfAny('\r', '\n');
        if (lineEnd > 0)
            span = span[..lineEnd];

        return span.Length switch
        {
            > 0 when span.Length <= 60 => new string(span),
            > 60 => new string(span[..57]) + "...",
            _ => $"Section {index + 1}",
        };
    }
}
