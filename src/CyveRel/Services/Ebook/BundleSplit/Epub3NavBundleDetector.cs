/*
 * Finds sub-books in an EPUB by reading its navigation document straight from the zip archive and
 * treating each top-level list item with nested children, other than a skipped metadata title, as
 * a candidate. Each candidate's href is resolved against the nav file's folder, stripped of its
 * fragment and looked up in a map from spine chapter href to chapter index. A sub-book runs from
 * its own start index up to the next candidate's start, or to one past the last spine chapter.
 * Read failures, short spines and fewer than two surviving sections all give a non-bundled result.
 */
using System.IO.Compression;
using System.Xml.Linq;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

/// <summary>
/// Detects bundled EPUBs by parsing the EPUB3 nav document (nav.xhtml) hierarchical structure.
///
/// EPUB3 nav.xhtml structure for bundles:
/// <code>
/// &lt;nav epub:type="toc"&gt;
///   &lt;ol&gt;
///     &lt;li&gt;
///       &lt;a href="sub4_cover.xhtml"&gt;4番線の春&lt;/a&gt;
///       &lt;ol&gt;
///         &lt;li&gt;&lt;a href="sub4_private_1.xhtml"&gt;Title 1&lt;/a&gt;&lt;/li&gt;
///         &lt;li&gt;&lt;a href="sub4_private_2.xhtml"&gt;Title 2&lt;/a&gt;&lt;/li&gt;
///       &lt;/ol&gt;
///     &lt;/li&gt;
///     &lt;li&gt;
///       &lt;a href="sub5_cover.xhtml"&gt;銀河鉄道の星&lt;/a&gt;
///       &lt;ol&gt;...&lt;/ol&gt;
///     &lt;/li&gt;
///   &lt;/ol&gt;
/// &lt;/nav&gt;
/// </code>
///
/// Top-level entries with child chapters = sub-books. Top-level entries without children
/// and entries like "总目录" (ToC) are implicit metadata and skipped.
/// </summary>
public sealed class Epub3NavBundleDetector : IBundleDetector
{
    public string Name => "Epub3Nav";

    /// <summary>
    /// Together with MinChaptersPerSection this sets the early cutoff: a spine needs at least 2 × 2
    /// = 4 chapters before the archive is opened.
    /// </summary>
    private const int MinSubBooks = 2;
    private const int MinChaptersPerSection = 2;

    /// <summary>Top-level entry titles that are navigation metadata, not sub-books.</summary>
    private static readonly HashSet<string> SkippedNavTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "总目录", "目录", "Table of Contents", "Contents",
        "Cover", "封面", "封面页",
        "版权信息", "版权页", "扉页", "作者简介"
    };

    public Task<BundleDetectionResult> DetectAsync(
        ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        var spine = parsedBook.Chapters;
        // For example, a 3-chapter book fails here because 3 < 4.
        if (spine.Count < MinSubBooks * MinChaptersPerSection)
            return Task.FromResult(new BundleDetectionResult(false, null, []));

        List<NavTopLevelEntry> navEntries;
        // Errors from opening the archive propagate out of ReadNavEntries and are caught here, so
        // an unreadable file is reported as not bundled.
        try
        {
            navEntries = ReadNavEntries(epubFilePath);
        }
        catch
        {
            return Task.FromResult(new BundleDetectionResult(false, null, []));
        }

        // This count is taken before filtering; the filtered list is checked against the same
        // minimum again below.
        if (navEntries.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false, null, []));

        // Filter out metadata entries (ToC, skipped) and entries with no children
        var subEntries = navEntries
            .Where(e => e.ChildCount > 0 && !SkippedNavTitles.Contains(e.Title.Trim()))
            .ToList();

        if (subEntries.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false, null, []));

        // Build href → chapter index map
        var hrefToIndex = BuildHrefToIndexMap(spine);

        // Compute [StartChapterIndex, EndChapterIndex) for each sub-book
        var detected = new List<DetectedSubBook>();
        for (var i = 0; i < subEntries.Count; i++)
        {
            var entry = subEntries[i];
            // Dropping the fragment lets "sub4.xhtml#p1" match the spine key "sub4.xhtml".
            var href = NormalizePath(entry.Href.Split('#')[0]); // strip fragment

            // A candidate missing from the spine yields no sub-book, but it still serves as the
            // "next" entry that bounds the candidate before it.
            if (!hrefToIndex.TryGetValue(href, out var start))
                continue;

            // End = start of next sub-book, or end of spine for the last one
            int end;
            if (i + 1 < subEntries.Count)
            {
                var nextHref = NormalizePath(subEntries[i + 1].Href.Split('#')[0]);
                // If the next candidate's href is not in the map, this section extends to the end
                // of the spine. For example, with starts 0 and 5 and a last index of 9, the two
                // sections are [0,5) and [5,10).
                end = hrefToIndex.TryGetValue(nextHref, out var ne) ? ne : spine[^1].Index + 1;
            }
            else
            {
                end = spine[^1].Index + 1;
            }

            // Skip extremely short sections
            var count = end - start;
            // The count is zero or negative when the next candidate starts at or before this one
            // in spine order, so such sections are skipped here as well.
            if (count < MinChaptersPerSection)
                continue;

            detected.Add(new DetectedSubBook(
                Title: entry.Title.Trim(),
                Author: parsedBook.Author,
                Language: parsedBook.Language,
                CoverHref: i == 0 ? parsedBook.CoverHref : null, // first sub-book uses the EPUB cover
                StartChapterIndex: start,
                EndChapterIndex: end));
        }

        // Checked after the skips above, so two candidates can still collapse to a single result
        // and be rejected.
        if (detected.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false, null, []));

        return Task.FromResult(new BundleDetectionResult(
            true,
            $"Found {detected.Count} sub-books by EPUB3 nav hierarchical structure",
            detected));
    }

    #region nav.xhtml parsing

    private sealed record NavTopLevelEntry(string Title, string Href, int ChildCount);

    /// <summary>
    /// Returns an empty list when there is no matching nav file, it is not well-formed XML, or it
    /// has no nav or ol element; archive errors are left to the caller.
    /// </summary>
    private static List<NavTopLevelEntry> ReadNavEntries(string epubFilePath)
    {
        using var zip = ZipFile.OpenRead(epubFilePath);

        // Find nav.xhtml (EPUB3 standard location)
        var navEntry = zip.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith("nav.xhtml", StringComparison.OrdinalIgnoreCase) ||
            e.FullName.EndsWith("nav.html", StringComparison.OrdinalIgnoreCase) ||
            e.FullName.EndsWith("toc.xhtml", StringComparison.OrdinalIgnoreCase));
        if (navEntry is null)
            return [];

        using var stream = navEntry.Open();
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();

        XDocument doc;
        try { doc = XDocument.Parse(content); }
        catch { return []; }

        // Find <nav epub:type="toc">
        var navElement = doc.Descendants()
            .Where(x => x.Name.LocalName == "nav")
            .FirstOrDefault(x => x.Attributes().FirstOrDefault(a => a.Name.LocalName == "type")?.Value == "toc")
            ?? doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "nav");
        // The preferred nav is one with any attribute whose local name is "type" and whose value
        // is "toc", whatever its namespace; otherwise the first nav is used.
        if (navElement is null)
            return [];

        // The first ol descendant in document order is the outermost list, whose li children are
        // the top-level entries.
        var topOl = navElement.Descendants().FirstOrDefault(x => x.Name.LocalName == "ol");
        if (topOl is null)
            return [];

        // For example, "OEBPS/nav.xhtml" gives "OEBPS", and a nav at the archive root gives "".
        var navDir = GetDirectoryName(navEntry.FullName);

        return topOl.Elements()
            .Where(x => x.Name.LocalName == "li")
            .Select(li =>
            {
                var aElem = li.Elements().FirstOrDefault(x => x.Name.LocalName == "a");
                var spanElem = li.Elements().FirstOrDefault(x => x.Name.LocalName == "span");

                // .Value concatenates all descendant text, so markup inside the link still
                // produces a full title.
                var title = (aElem?.Value ?? spanElem?.Value ?? "").Trim();
                var href = aElem?.Attribute("href")?.Value ?? "";

                // Make href relative to the epub root
                var relHref = string.IsNullOrWhiteSpace(navDir) || string.IsNullOrWhiteSpace(href)
                    ? href
                    : CombinePath(navDir, href);

                var nested = li.Elements().FirstOrDefault(x => x.Name.LocalName == "ol");
                // Only direct li children of the first nested ol are counted; deeper levels do not
                // add to the count.
                var childCount = nested?.Elements().Count(x => x.Name.LocalName == "li") ?? 0;

                // If the direct <a> has no href (span-only title), check for link in nested <ol>
                if (string.IsNullOrWhiteSpace(relHref) && nested is not null)
                {
                    // For a span-only heading, the first link in document order, usually its first
                    // chapter, becomes the entry's start.
                    var nestedLink = nested.Descendants().FirstOrDefault(x => x.Name.LocalName == "a");
                    var nestedHref = nestedLink?.Attribute("href")?.Value ?? "";
                    relHref = string.IsNullOrWhiteSpace(navDir) || string.IsNullOrWhiteSpace(nestedHref)
                        ? nestedHref
                        : CombinePath(navDir, nestedHref);
                }

                return new NavTopLevelEntry(title, relHref, childCount);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Title) && !string.IsNullOrWhiteSpace(x.Href))
            .ToList();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Keys are compared case-insensitively, and TryAdd keeps the first chapter index when several
    /// chapters share a file.
    /// </summary>
    private static Dictionary<string, int> BuildHrefToIndexMap(IReadOnlyList<BookChapter> chapters)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var ch in chapters)
        {
            var key = NormalizePath(ch.Href.Split('#')[0]);
            map.TryAdd(key, ch.Index);
        }
        return map;
    }

    /// <summary>
    /// Only separators are unified; "." and ".." segments are left as they are.
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/');

    private static string GetDirectoryName(string path)
    {
        var n = NormalizePath(path);
        var idx = n.LastIndexOf('/');
        return idx >= 0 ? n[..idx] : string.Empty;
    }

    /// <summary>
    /// Resolves "." and ".." segments, so ("OEBPS/Text", "../c.xhtml") gives "OEBPS/c.xhtml". A
    /// leading "/" is treated as archive-root-relative, and ".." beyond the root is ignored.
    /// </summary>
    private static string CombinePath(string folder, string relative)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return NormalizePath(relative);

        if (relative.StartsWith('/'))
            return NormalizePath(relative[1..]);

        var folderParts = folder.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var segment in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                if (folderParts.Count > 0)
                    folderParts.RemoveAt(folderParts.Count - 1);
                continue;
            }
            folderParts.Add(segment);
        }
        return string.Join('/', folderParts);
    }

    #endregion
}
