/*
 * Reads a Markdown file and exposes each top-level "# " heading as its own chapter, then renders
 * the chosen section to HTML with Markdig. GetContentUnitsAsync and RenderContentAsync each reread
 * the file and rerun SplitByHeadings, so a unit's Index matches a section only while the file is
 * unchanged between the two calls. The title comes from the first such heading or else the file
 * name, and no other metadata and no cover are read. Resource reads use the same
 * directory-contained resolution as the HTML adapter but recognise only image types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Markdig;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// Markdown / .md / .markdown adapter. Splits on H1 headings so a flat
/// document still gets chapter-level navigation.
public sealed class MarkdownFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Markdown;

    public IReadOnlyList<string> SupportedExtensions => [".md", ".markdown"];

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, System.Threading.CancellationToken ct = default)
    {
        var text = await File.ReadAllTextAsync(filePath, ct);
        var title = ExtractFirstHeading(text) ?? Path.GetFileNameWithoutExtension(filePath);
        return new DocumentMetadata(
            Title: title,
            Authors: Array.Empty<string>(),
            Languages: Array.Empty<string>(),
            Identifier: null,
            Publishers: Array.Empty<string>(),
            Description: null,
            PublishDate: null,
            Subjects: Array.Empty<string>(),
            Extra: null);
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, System.Threading.CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, System.Threading.CancellationToken ct = default)
    {
        var text = await File.ReadAllTextAsync(filePath, ct);
        var sections = SplitByHeadings(text);
        var units = new List<ContentUnit>(sections.Count);
        for (var i = 0; i < sections.Count; i++)
        {
            // The "section-{i}" reference is never read back, because rendering looks sections up
            // by Index alone.
            units.Add(new ContentUnit(i, $"section-{i}", sections[i].Title, ContentUnitKind.Chapter));
        }
        return units;
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, System.Threading.CancellationToken ct = default)
    {
        var text = await File.ReadAllTextAsync(filePath, ct);
        var sections = SplitByHeadings(text);
        // An index outside the section list renders as an empty body instead of failing.
        var body = unit.Index >= 0 && unit.Index < sections.Count ? sections[unit.Index].Body : string.Empty;
        // The pipeline is rebuilt on every call, and the advanced extensions enable tables and
        // other syntax beyond core Markdown.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var html = Markdown.ToHtml(body, pipeline);
        return new RenderedContent(html, ContentRenderType.Html, "text/html");
    }

    public async Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath,
        System.Threading.CancellationToken ct = default)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (directory is null) return null;
        var resolved = Path.GetFullPath(Path.Combine(directory, resourcePath));
        var root = Path.EndsInDirectorySeparator(directory) ? directory : directory + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(root, StringComparison.Ordinal)) return null;
        if (!File.Exists(resolved)) return null;
        var bytes = await File.ReadAllBytesAsync(resolved, ct);
        var contentType = GuessMediaType(resolved);
        return (bytes, contentType);
    }

    /// <summary>
    /// StringReader splits on \r\n as well as \n. A heading needs a single # followed by a space
    /// after any indentation, so "#Title" and "## Sub" are skipped.
    /// </summary>
    private static string? ExtractFirstHeading(string text)
    {
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("# "))
                return trimmed[2..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Text before the first heading becomes an "Untitled" section, and each heading line stays in
    /// its own section's body so the rendered HTML shows it. For example, "intro\n# A\nx" gives
    /// ("Untitled", "intro") and ("A", "# A\nx"). A file that starts with "# A" gets no empty
    /// leading section, because body and title are both empty at that point. Splitting on '\n'
    /// alone leaves '\r' on CRLF lines: titles are trimmed, but bodies are not.
    /// </summary>
    private static List<(string Title, string Body)> SplitByHeadings(string text)
    {
        var sections = new List<(string Title, string Body)>();
        var lines = text.Split('\n');
        string? currentTitle = null;
        var body = new List<string>();

        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("# "))
            {
                if (body.Count > 0 || currentTitle is not null)
                {
                    sections.Add((currentTitle ?? "Untitled", string.Join('\n', body)));
                    body.Clear();
                }
                currentTitle = trimmed[2..].Trim();
                body.Add(line);
                continue;
            }
            body.Add(line);
        }

        if (body.Count > 0 || currentTitle is not null)
        {
            sections.Add((currentTitle ?? "Untitled", string.Join('\n', body)));
        }

        if (sections.Count == 0)
            sections.Add(("Untitled", text));

        return sections;
    }

    private static string GuessMediaType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream",
        };
    }
}
