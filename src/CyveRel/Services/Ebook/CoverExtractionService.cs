/*
 * Finds an EPUB's cover image, copies it into a cache directory and returns the path of the copy.
 * The cached file is named by a SHA-256 hash of the book path and cover href, so FindCachedCover
 * can look a cover up again before any extraction. When the archive yields no cover, a generated
 * cover is saved instead, but only if both a title and a book id are given. The cover's location
 * is the parser's href if present; otherwise it is traced from container.xml through the OPF
 * package file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CyveRel.Services.Ebook;

public static class CoverExtractionService
{
    public static async Task<string?> ExtractCoverAsync(
        string epubPath, string? coverHref, string cacheDir, string hash,
        string? title = null, string? bookId = null)
    {
        var extracted = await ExtractCoverFromEpubAsync(epubPath, coverHref, cacheDir, hash);
        if (extracted is not null)
            return extracted;

        // Both values must be non-blank before a cover is generated; otherwise the result is null.
        if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(bookId))
            return await FallbackCoverGenerator.GenerateAndSaveAsync(title, bookId, cacheDir);

        return null;
    }

    public static string ComputeCoverHash(string filePath, string? coverHref)
    {
        // A null href adds nothing after the separator, so "a.epub" with no href hashes the text
        // "a.epub|"; the result is 64 lowercase hex characters.
        var input = filePath + "|" + coverHref;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string? FindCachedCover(string cacheDir, string hash)
    {
        // Matches the hash with any extension, and the first file found is returned; the directory
        // must already exist, or GetFiles throws.
        var files = Directory.GetFiles(cacheDir, $"{hash}.*");
        return files.Length > 0 ? files[0] : null;
    }

    private static async Task<string?> ExtractCoverFromEpubAsync(
        string epubPath, string? coverHref, string cacheDir, string hash)
    {
        await using var stream = File.OpenRead(epubPath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        var coverEntryPath = ResolveCoverPath(archive, coverHref);
        if (string.IsNullOrWhiteSpace(coverEntryPath))
            return null;

        // The resolved path is compared with full archive entry names, ignoring case, so a parser
        // href must already be relative to the archive root.
        var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, coverEntryPath, StringComparison.OrdinalIgnoreCase));
        if (entry is null || entry.Length <= 0)
            return null;

        var ext = Path.GetExtension(entry.FullName);
        if (string.IsNullOrWhiteSpace(ext))
            ext = ".jpg";

        var outputPath = Path.Combine(cacheDir, hash + ext.ToLowerInvariant());
        await using var entryStream = entry.Open();
        // File.Create overwrites any earlier file with the same name.
        await using var output = File.Create(outputPath);
        await entryStream.CopyToAsync(output);
        return outputPath;
    }

    internal static string? ResolveCoverPath(ZipArchive archive, string? parserCoverHref)
    {
        // Prefer parser-provided relative href from nav/opf.
        if (!string.IsNullOrWhiteSpace(parserCoverHref))
            return parserCoverHref;

        // container.xml names the OPF package file through the full-path attribute of its first
        // rootfile element.
        var containerEntry = archive.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName, "META-INF/container.xml", StringComparison.OrdinalIgnoreCase));
        if (containerEntry is null)
            return null;

        string opfPath;
        using (var containerStream = containerEntry.Open())
        {
            var doc = XDocument.Load(containerStream);
            // The namespace comes from the root element, so lookups work whether or not the
            // document declares a default namespace.
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
            opfPath = doc.Descendants(ns + "rootfile").FirstOrDefault()?.Attribute("full-path")?.Value ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(opfPath))
            return null;

        var opfEntry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, opfPath, StringComparison.OrdinalIgnoreCase));
        if (opfEntry is null)
            return null;

        // The OPF directory is needed because manifest hrefs are relative to it; backslashes are
        // turned into slashes so the result matches zip entry names.
        var opfDir = Path.GetDirectoryName(opfPath)?.Replace('\\', '/') ?? string.Empty;

        using var stream = opfEntry.Open();
        var opf = XDocument.Load(stream);
        var opNs = opf.Root?.Name.Namespace ?? XNamespace.None;

        // The meta named "cover" (case-sensitive) holds a manifest item id, and the item with that
        // id (compared ignoring case) gives the image href.
        var coverMetaContent = opf.Descendants(opNs + "meta")
            .FirstOrDefault(m => m.Attribute("name")?.Value == "cover")?
            .Attribute("content")?.Value;

        if (string.IsNullOrWhiteSpace(coverMetaContent))
            return null;

        var href = opf.Descendants(opNs + "item")
            .FirstOrDefault(i => string.Equals(i.Attribute("id")?.Value, coverMetaContent, StringComparison.OrdinalIgnoreCase))?
            .Attribute("href")?.Value;

        if (string.IsNullOrWhiteSpace(href))
            return null;

        // For example, opfPath "OEBPS/content.opf" and href "images/cover.jpg" give
        // "OEBPS/images/cover.jpg"; an OPF at the archive root returns the href unchanged.
        return string.IsNullOrWhiteSpace(opfDir) ? href : $"{opfDir}/{href}";
    }
}
