/*
 * Serves a standalone HTML file as a single readable unit. Metadata comes from regex scans of the
 * raw markup: the first title element, named meta tags and the lang attribute of the html element,
 * with the file name used when no title is found. Each call rereads the file from disk, so nothing
 * is cached between reading metadata, listing units and rendering. Resources such as images or
 * stylesheets are read only when they resolve inside the document's own directory, and no cover is
 * ever produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// Generic HTML adapter — passthrough for raw HTML documents that don't fit
/// the EPUB / MOBI containers. Serves the file as-is; resources
/// resolve relative to the document directory.
public sealed partial class HtmlFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Html;

    public IReadOnlyList<string> SupportedExtensions => [".html", ".htm", ".xhtml"];

    public bool SupportsBundleDetection => false;

    public bool IncludeInLibraryScan => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, System.Threading.CancellationToken ct = default)
    {
        var html = await File.ReadAllTextAsync(filePath, ct);
        var title = ExtractTitle(html) ?? Path.GetFileNameWithoutExtension(filePath);
        var author = ExtractMeta(html, "author");
        var description = ExtractMeta(html, "description");
        // A meta tag named language wins over the html lang attribute, and if both are missing,
        // Languages is left empty.
        var language = ExtractMeta(html, "language") ?? ExtractHtmlLang(html);
        return new DocumentMetadata(
            Title: title,
            Authors: author is not null ? [author] : Array.Empty<string>(),
            Languages: language is not null ? [language] : Array.Empty<string>(),
            Identifier: null,
            Publishers: Array.Empty<string>(),
            Description: description,
            PublishDate: null,
            Subjects: Array.Empty<string>(),
            Extra: null);
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, System.Threading.CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, System.Threading.CancellationToken ct = default)
    {
        var html = await File.ReadAllTextAsync(filePath, ct);
        var title = ExtractTitle(html) ?? Path.GetFileNameWithoutExtension(filePath);

        // The whole document is a single unit.
        return
        [
            new ContentUnit(0, "page", title, ContentUnitKind.Chapter),
        ];
    }

    /// <summary>
    /// The unit argument is ignored: whatever unit is asked for, the full file text is returned
    /// unchanged, which matches the single unit that GetContentUnitsAsync lists.
    /// </summary>
    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, System.Threading.CancellationToken ct = default)
    {
        var html = await File.ReadAllTextAsync(filePath, ct);
        return new RenderedContent(html, ContentRenderType.Html, "text/html");
    }

    public async Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath,
        System.Threading.CancellationToken ct = default)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (directory is null) return null;
        // Path.Combine returns resourcePath itself when it is absolute, and GetFullPath collapses
        // ".." segments, so "../x.png" resolves into the parent directory and is rejected below.
        var resolved = Path.GetFullPath(Path.Combine(directory, resourcePath));
        // The trailing separator makes the prefix test exact: for a document in /books, the path
        // /books2/a.png would pass a bare "/books" prefix but fails "/books/". The comparison is
        // ordinal, so case matters.
        var root = Path.EndsInDirectorySeparator(directory) ? directory : directory + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(root, StringComparison.Ordinal)) return null;
        if (!File.Exists(resolved)) return null;
        var bytes = await File.ReadAllBytesAsync(resolved, ct);
        var contentType = GuessMediaType(resolved);
        return (bytes, contentType);
    }

    private static string? ExtractTitle(string html)
    {
        var match = TitleRegex().Match(html);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// A new Regex is built on each call because the name is spliced into the pattern unescaped, so
    /// callers pass plain words. Two patterns cover name-before-content and content-before-name
    /// attribute order. The content value cannot contain either quote character, and only the first
    /// match is used.
    /// </summary>
    private static string? ExtractMeta(string html, string name)
    {
        var attrRegex = new Regex(
            $@"<meta\s+[^>]*name\s*=\s*[""']{name}[""'][^>]*content\s*=\s*[""']([^""']*)[""']",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var match = attrRegex.Match(html);
        if (match.Success) return match.Groups[1].Value.Trim();
        var contentFirstRegex = new Regex(
            $@"<meta\s+[^>]*content\s*=\s*[""']([^""']*)[""'][^>]*name\s*=\s*[""']{name}[""']",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        match = contentFirstRegex.Match(html);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string? ExtractHtmlLang(string html)
    {
        var match = HtmlLangRegex().Match(html);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Any extension not listed falls back to application/octet-stream.
    /// </summary>
    private static string GuessMediaType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".css" => "text/css",
            ".js" => "application/javascript",
            ".json" => "application/json",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            ".otf" => "font/otf",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// The lazy match under Singleline takes only the first title element, even when its text spans
    /// lines. The text is trimmed, but entities are left encoded.
    /// </summary>
    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();

    /// <summary>
    /// Whitespace must come directly before lang, so an attribute such as xml:lang does not match.
    /// </summary>
    [GeneratedRegex(@"<html[^>]*\slang\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlLangRegex();
}
