/*
 * Reads an EPUB zip archive into book metadata and an ordered chapter list, and returns the raw
 * HTML of one chapter on request. ParseAsync follows container.xml to the package document and
 * pulls metadata and the manifest from it. It then resolves the cover and navigation titles
 * against the manifest and walks the spine to build chapters. Each href is resolved against the
 * package document's folder into an archive-rooted path with forward slashes, and
 * ReadChapterHtmlAsync expects such a path back. Each call opens and closes the archive itself, so
 * no state is kept between calls.
 */
using System.IO.Compression;
using System.Xml.Linq;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

public sealed class EpubArchiveParser : IEpubParser
{
    /// <summary>
    /// The work runs synchronously and the result comes back as an already completed task. Broken
    /// archive structure throws InvalidOperationException, while missing optional metadata only
    /// yields null or empty values.
    /// </summary>
    public Task<ParsedEpubBook> ParseAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(filePath);

        var containerEntry = archive.GetEntry("META-INF/container.xml")
            ?? throw new InvalidOperationException("Invalid EPUB: missing META-INF/container.xml.");

        var containerXml = LoadXml(containerEntry);
        // The first rootfile element in any namespace names the package document; any further
        // rootfiles are ignored.
        var rootfile = containerXml.Descendants().FirstOrDefault(x => x.Name.LocalName == "rootfile");
        var opfPath = rootfile?.Attribute("full-path")?.Value;
        if (string.IsNullOrWhiteSpace(opfPath))
            throw new InvalidOperationException("Invalid EPUB: missing package rootfile.");

        var opfEntry = archive.GetEntry(NormalizePath(opfPath))
            ?? throw new InvalidOperationException($"Invalid EPUB: missing package file '{opfPath}'.");

        var opfDoc = LoadXml(opfEntry);
        // Hrefs inside the package document are relative to this folder. For example,
        // "OEBPS/content.opf" gives "OEBPS", and a package at the archive root gives an empty
        // string.
        var packageDir = GetDirectoryName(opfPath);

        // Matching by local name ignores namespace prefixes such as dc:, so prefixed and
        // unprefixed metadata elements are both found. For single values the first match wins.
        var metadata = opfDoc.Descendants().Where(x => x.Name.LocalName == "metadata");
        var title = metadata.Descendants().FirstOrDefault(x => x.Name.LocalName == "title")?.Value?.Trim();
        var identifier = metadata.Descendants().FirstOrDefault(x => x.Name.LocalName == "identifier")?.Value?.Trim();
        var authors = metadata.Descendants()
            .Where(x => x.Name.LocalName == "creator")
            .Select(x => x.Value?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        var languages = metadata.Descendants()
            .Where(x => x.Name.LocalName == "language")
            .Select(x => x.Value?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        var publishers = metadata.Descendants()
            .Where(x => x.Name.LocalName == "publisher")
            .Select(x => x.Value?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        var subjects = metadata.Descendants()
            .Where(x => x.Name.LocalName == "subject")
            .Select(x => x.Value?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // Items lacking an id or href are dropped. Any duplicate ids left after that, compared
        // case-insensitively, make ToDictionary throw.
        var manifestItems = opfDoc.Descendants()
            .Where(x => x.Name.LocalName == "item")
            .Select(x => new ManifestItem(
                x.Attribute("id")?.Value ?? string.Empty,
                x.Attribute("href")?.Value ?? string.Empty,
                x.Attribute("media-type")?.Value ?? string.Empty,
                x.Attribute("properties")?.Value ?? string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.Href))
            .ToDictionary(x => x.Id, x => x, StringComparer.OrdinalIgnoreCase);

        // The cover meta's content names a manifest id, not a path. It is resolved through the
        // manifest below, and if that id is absent CoverHref stays null.
        var coverMetaContent = metadata.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "meta" && x.Attribute("name")?.Value == "cover")
            ?.Attribute("content")?.Value;

        string? coverPath = null;
        if (!string.IsNullOrWhiteSpace(coverMetaContent) && manifestItems.TryGetValue(coverMetaContent, out var coverItem))
        {
            coverPath = CombinePath(packageDir, coverItem.Href);
        }

        // Built before the spine is walked so that each chapter can be looked up by its normalized
        // path.
        var navTitleByHref = TryReadNavTitles(archive, manifestItems, packageDir);

        var spineIds = opfDoc.Descendants()
            .Where(x => x.Name.LocalName == "itemref")
            .Select(x => x.Attribute("idref")?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();

        // The index is the item's position among non-empty spine idrefs, taken before unknown or
        // non-HTML items are dropped, so indices can skip. For example, a spine of a, b (an
        // image), c gives chapters 0 and 2.
        var chapters = spineIds
            .Select((id, index) =>
            {
                if (id is null || !manifestItems.TryGetValue(id, out var item))
                    return null;
                if (!IsHtmlMediaType(item.MediaType))
                    return null;

                var chapterPath = CombinePath(packageDir, item.Href);
                var chapterKey = NormalizePath(chapterPath);
                var fromFilename = Path.GetFileNameWithoutExtension(item.Href);
                // A navigation label wins; otherwise the title falls back to the file name, so
                // "Text/ch01.xhtml" becomes "ch01".
                var resolvedTitle = navTitleByHref.TryGetValue(chapterKey, out var fromNav) && !string.IsNullOrWhiteSpace(fromNav)
                    ? fromNav
                    : fromFilename;
                return new BookChapter(index, chapterPath, resolvedTitle);
            })
            .Where(x => x is not null)
            .Cast<BookChapter>()
            .ToList();

        var book = new ParsedEpubBook(
            FilePath: filePath,
            Title: string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(filePath) : title,
            Authors: authors,
            Languages: languages,
            Identifier: identifier,
            CoverHref: coverPath,
            Publishers: publishers,
            Subjects: subjects,
            Chapters: chapters);

        return Task.FromResult(book);
    }

    /// <summary>
    /// chapterHref should be the archive-rooted chapter path produced by ParseAsync, not a raw
    /// manifest href. A missing entry yields a placeholder page instead of an exception.
    /// </summary>
    public Task<string> ReadChapterHtmlAsync(string filePath, string chapterHref, CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(filePath);
        var entry = archive.GetEntry(NormalizePath(chapterHref));
        if (entry is null)
            return Task.FromResult("<html><body><p>Chapter not found.</p></body></html>");

        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        return Task.FromResult(reader.ReadToEnd());
    }

    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        return XDocument.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Builds a map from a normalized chapter path to the label of the first nav anchor pointing at
    /// it. An empty map comes back when no manifest item has the "nav" property or its file is
    /// missing, and chapters then use file names.
    /// </summary>
    private static Dictionary<string, string> TryReadNavTitles(
        ZipArchive archive,
        Dictionary<string, ManifestItem> manifestItems,
        string packageDir)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var navItem = manifestItems.Values.FirstOrDefault(x =>
            x.Properties.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(p => string.Equals(p, "nav", StringComparison.OrdinalIgnoreCase)));
        if (navItem is null)
            return map;

        var navPath = CombinePath(packageDir, navItem.Href);
        var navEntry = archive.GetEntry(NormalizePath(navPath));
        if (navEntry is null)
            return map;

        var navDoc = LoadXml(navEntry);
        var anchors = navDoc.Descendants().Where(x => x.Name.LocalName == "a");
        foreach (var anchor in anchors)
        {
            var href = anchor.Attribute("href")?.Value;
            var title = anchor.Value?.Trim();
            if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(title))
                continue;

            // The fragment is cut off, so an anchor to a section such as "ch1.xhtml#s2" maps to
            // the whole file "ch1.xhtml".
            var hrefWithoutFragment = href.Split('#')[0];
            // Anchor hrefs are resolved against the nav document's own folder, which can differ
            // from the package folder.
            var normalized = CombinePath(GetDirectoryName(navPath), hrefWithoutFragment);
            var key = NormalizePath(normalized);
            // The first anchor for a file keeps its label, so later anchors into the same file,
            // such as nested section links, do not replace it.
            if (!map.ContainsKey(key))
                map[key] = title;
        }

        return map;
    }

    /// <summary>
    /// Any media type containing "html" counts, which covers text/html and application/xhtml+xml;
    /// plain application/xml is accepted too.
    /// </summary>
    private static bool IsHtmlMediaType(string mediaType) =>
        mediaType.Contains("html", StringComparison.OrdinalIgnoreCase)
        || mediaType.Contains("xhtml", StringComparison.OrdinalIgnoreCase)
        || mediaType.Equals("application/xml", StringComparison.OrdinalIgnoreCase);

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/');
    }

    private static string GetDirectoryName(string path)
    {
        var normalized = NormalizePath(path);
        var index = normalized.LastIndexOf('/');
        return index >= 0 ? normalized[..index] : string.Empty;
    }

    /// <summary>
    /// Resolves relative against folder into an archive-rooted path: "." segments are skipped, and
    /// ".." removes one folder but never goes past the root. For example, folder "OEBPS/Text" with
    /// "../Images/c.jpg" gives "OEBPS/Images/c.jpg". A leading "/" makes the path root-relative,
    /// and the folder is then ignored.
    /// </summary>
    private static string CombinePath(string folder, string relative)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return NormalizePath(relative);
        if (relative.StartsWith('/'))
            return NormalizePath(relative[1..]);
        var combinedParts = new List<string>();
        combinedParts.AddRange(folder.Split('/', StringSplitOptions.RemoveEmptyEntries));

        var relParts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in relParts)
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (combinedParts.Count > 0)
                    combinedParts.RemoveAt(combinedParts.Count - 1);
                continue;
            }

            combinedParts.Add(part);
        }

        return string.Join('/', combinedParts);
    }

    /// <summary>
    /// Properties holds the raw space-separated properties attribute, or an empty string when that
    /// attribute is absent.
    /// </summary>
    private sealed record ManifestItem(string Id, string Href, string MediaType, string Properties);
}
