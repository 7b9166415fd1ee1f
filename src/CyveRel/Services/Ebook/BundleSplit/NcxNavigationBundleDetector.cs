/*
 * Finds sub-book boundaries by reading the top-level navPoints of the first .ncx entry in the EPUB
 * zip and mapping each entry's file to a parsed chapter's spine Index. DetectAsync first tries
 * entries that have child navPoints. If fewer than two of those survive the title filter, it falls
 * back to a flat pass over all top-level entries. If fewer than two hierarchical ranges are long
 * enough, it retries with entries that have at least three children. Each sub-book runs from its
 * entry's chapter up to the next kept entry's chapter, or to one past the last chapter. All passes
 * share BuildHrefToIndexMap and NormalizePath, so NCX and chapter paths compare ignoring case and
 * slash direction.
 */
namespace CyveRel.Services.Ebook.BundleSplit;

public sealed class NcxNavigationBundleDetector : IBundleDetector
{
    private const int MinSubBooks = 2;
    private const int MinChaptersPerSection = 2;
    /// <summary>
    /// A top-level entry needs at least this many direct child navPoints to be used by
    /// TryMonolithicPacking.
    /// </summary>
    private const int MinChildCountForMonolithic = 3;
    /// <summary>
    /// Titles are matched after Trim and case-insensitively; entries with these titles are dropped
    /// before the hierarchical and flat passes, and so never reach the monolithic pass either.
    /// </summary>
    private static readonly HashSet<string> SkippedNavTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "总目录", "目录", "Table of Contents", "Contents",
        "Cover", "封面", "封面页", "版权信息", "版权页", "扉页", "作者简介"
    };

    public string Name => "NcxNavigation";

    public Task<BundleDetectionResult> DetectAsync(
        CyveRel.Ebook.Core.ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        var chapters = parsedBook.Chapters;
        // Four is what two sub-books of MinChaptersPerSection chapters each would need; smaller
        // books are rejected before the archive is opened.
        if (chapters.Count < 4)
            return Task.FromResult(new BundleDetectionResult(false));

        List<NcxTopLevelEntry> topLevelEntries;
        try
        {
            topLevelEntries = ReadTopLevelNcxEntries(epubFilePath);
        }
        catch
        {
            return Task.FromResult(new BundleDetectionResult(false));
        }

        if (topLevelEntries.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false));

        // Keeps NCX document order, which the range loop below relies on: each entry's range ends
        // at the following kept entry.
        var subBookEntries = topLevelEntries
            .Where(e => e.ChildCount > 0 && !SkippedNavTitles.Contains(e.Title.Trim()))
            .ToList();

        if (subBookEntries.Count < MinSubBooks)
            return TryFlatNcxDetection(topLevelEntries, chapters, parsedBook);

        // Built once and shared with the monolithic retry below.
        var chapterHrefToIndex = BuildHrefToIndexMap(chapters);
        var detected = new List<DetectedSubBook>();

        for (var i = 0; i < subBookEntries.Count; i++)
        {
            var entry = subBookEntries[i];
            // The fragment after '#' is dropped, so entries pointing at anchors inside one file
            // all map to that file's chapter; an entry whose file is not a chapter is skipped but
            // still serves as the end boundary for the entry before it.
            var entryHrefNormalized = NormalizePath(entry.Href.Split('#')[0]);
            if (!chapterHrefToIndex.TryGetValue(entryHrefNormalized, out var startIdx))
                continue;

            int endIdx;
            if (i + 1 < subBookEntries.Count)
            {
                var nextHref = NormalizePath(subBookEntries[i + 1].Href.Split('#')[0]);
                // When the next entry's file is not a chapter, the range runs to the end of the
                // book; for example, a last chapter Index of 39 gives an exclusive end of 40.
                endIdx = chapterHrefToIndex.TryGetValue(nextHref, out var nextIdx) ? nextIdx : chapters[^1].Index + 1;
            }
            else
            {
                endIdx = chapters[^1].Index + 1;
            }

            // Measured in Index values, with the end exclusive: start 5 and end 12 give 7; two
            // entries in the same file give 0 and are dropped.
            var chapterCount = endIdx - startIdx;
            if (chapterCount < MinChaptersPerSection)
                continue;

            detected.Add(new DetectedSubBook(
                Title: entry.Title.Trim(),
                Author: parsedBook.Author,
                Language: parsedBook.Language,
                CoverHref: i == 0 ? parsedBook.CoverHref : null,
                StartChapterIndex: startIdx,
                EndChapterIndex: endIdx));
        }

        if (detected.Count < MinSubBooks)
        {
            var monolithic = TryMonolithicPacking(subBookEntries, chapterHrefToIndex, chapters, parsedBook);
            // The monolithic result replaces the hierarchical one only when it reaches two
            // sub-books; otherwise the shorter list falls through to the rejection below.
            if (monolithic.Count >= MinSubBooks)
                detected = monolithic;
        }

        if (detected.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false));

        // Hierarchical ranges are at least two long, so a range of exactly one Index can only come
        // from the monolithic pass.
        var structureType = detected.Any(s => s.EndChapterIndex - s.StartChapterIndex == 1)
            ? "monolithic packing"
            : "hierarchical";

        return Task.FromResult(new BundleDetectionResult(
            IsBundled: true,
            Reason: $"Found {detected.Count} sub-books by NCX {structureType} navigation structure",
            SubBooks: detected));
    }

    /// <summary>
    /// Used when fewer than two entries have children: every top-level entry not in
    /// SkippedNavTitles is a candidate, regardless of child count.
    /// </summary>
    private Task<BundleDetectionResult> TryFlatNcxDetection(
        List<NcxTopLevelEntry> entries,
        IReadOnlyList<CyveRel.Ebook.Core.BookChapter> chapters,
        CyveRel.Ebook.Core.ParsedEpubBook parsedBook)
    {
        var flatEntries = entries
            .Where(e => !SkippedNavTitles.Contains(e.Title.Trim()))
            .ToList();

        if (flatEntries.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false));

        var ratio = (double)flatEntries.Count / chapters.Count;
        // Entries must be sparse relative to chapters: 5 entries over 40 chapters gives 0.125 and
        // passes, while 15 over 40 gives 0.375 and is rejected, as is an NCX with about one entry
        // per chapter.
        if (ratio > 0.30)
            return Task.FromResult(new BundleDetectionResult(false));

        var chapterHrefToIndex = BuildHrefToIndexMap(chapters);
        // Flat ranges need at least three Index values, one more than the hierarchical pass
        // requires.
        const int MinChaptersForFlat = 3;
        var detected = new List<DetectedSubBook>();

        for (var i = 0; i < flatEntries.Count; i++)
        {
            var entry = flatEntries[i];
            var entryHrefNormalized = NormalizePath(entry.Href.Split('#')[0]);
            if (!chapterHrefToIndex.TryGetValue(entryHrefNormalized, out var startIdx))
                continue;

            int endIdx;
            if (i + 1 < flatEntries.Count)
            {
                var nextHref = NormalizePath(flatEntries[i + 1].Href.Split('#')[0]);
                endIdx = chapterHrefToIndex.TryGetValue(nextHref, out var nextIdx) ? nextIdx : chapters[^1].Index + 1;
            }
            else
            {
                endIdx = chapters[^1].Index + 1;
            }

            if (endIdx - startIdx < MinChaptersForFlat)
                continue;

            detected.Add(new DetectedSubBook(
                Title: entry.Title.Trim(),
                Author: parsedBook.Author,
                Language: parsedBook.Language,
                CoverHref: i == 0 ? parsedBook.CoverHref : null,
                StartChapterIndex: startIdx,
                EndChapterIndex: endIdx));
        }

        if (detected.Count < MinSubBooks)
            return Task.FromResult(new BundleDetectionResult(false));

        return Task.FromResult(new BundleDetectionResult(
            IsBundled: true,
            Reason: $"Found {detected.Count} sub-books by NCX navigation structure (sparse ratio)",
            SubBooks: detected));
    }

    /// <summary>
    /// Detects monolithic spine packing where each sub-book is stored as a single XHTML file.
    /// Uses top-level NCX entries with enough child entries to map to distinct chapters.
    /// </summary>
    private static List<DetectedSubBook> TryMonolithicPacking(
        List<NcxTopLevelEntry> subBookEntries,
        Dictionary<string, int> chapterHrefToIndex,
        IReadOnlyList<CyveRel.Ebook.Core.BookChapter> chapters,
        CyveRel.Ebook.Core.ParsedEpubBook parsedBook)
    {
        // The entries here have already passed the child-count and title filters in DetectAsync;
        // this pass only raises the child minimum.
        var candidates = subBookEntries
            .Where(e => e.ChildCount >= MinChildCountForMonolithic)
            .ToList();

        // An empty list tells DetectAsync to keep its own result.
        if (candidates.Count < MinSubBooks)
            return [];

        var detected = new List<DetectedSubBook>();

        for (var i = 0; i < candidates.Count; i++)
        {
            var entry = candidates[i];
            var entryHrefNormalized = NormalizePath(entry.Href.Split('#')[0]);
            if (!chapterHrefToIndex.TryGetValue(entryHrefNormalized, out var startIdx))
                continue;

            int endIdx;
            if (i + 1 < candidates.Count)
            {
                var nextHref = NormalizePath(candidates[i + 1].Href.Split('#')[0]);
                endIdx = chapterHrefToIndex.TryGetValue(nextHref, out var nextIdx) ? nextIdx : chapters[^1].Index + 1;
            }
            else
            {
                endIdx = chapters[^1].Index + 1;
            }

            // No length check is applied here, so a sub-book may be a single spine item, which is
            // what the monolithic label in DetectAsync looks for.
            detected.Add(new DetectedSubBook(
                Title: entry.Title.Trim(),
                Author: parsedBook.Author,
                Language: parsedBook.Language,
                CoverHref: i == 0 ? parsedBook.CoverHref : null,
                StartChapterIndex: startIdx,
                EndChapterIndex: endIdx));
        }

        return detected;
    }

    /// <summary>
    /// Keys are chapter file paths without fragments and with backslashes turned to slashes,
    /// compared case-insensitively; values are BookChapter.Index, not list positions.
    /// </summary>
    private static Dictionary<string, int> BuildHrefToIndexMap(
        IReadOnlyList<CyveRel.Ebook.Core.BookChapter> chapters)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var chapter in chapters)
        {
            var hrefPath = chapter.Href.Split('#')[0];
            // TryAdd keeps the first chapter for a file, so an entry pointing into a file that
            // holds several chapters starts at the earliest of them.
            map.TryAdd(NormalizePath(hrefPath), chapter.Index);
        }
        return map;
    }

    /// <summary>
    /// ChildCount counts only direct child navPoints; Href is the src attribute resolved against
    /// the NCX file's folder, with any fragment still attached.
    /// </summary>
    private sealed record NcxTopLevelEntry(string Title, string Href, int ChildCount);

    /// <summary>
    /// Returns an empty list when the archive has no .ncx entry or the NCX has no navMap; the
    /// caller treats either case like too few entries.
    /// </summary>
    private static List<NcxTopLevelEntry> ReadTopLevelNcxEntries(string epubFilePath)
    {
        using var zipArchive = System.IO.Compression.ZipFile.OpenRead(epubFilePath);
        // Only the first matching entry in archive order is read.
        var ncxEntry = zipArchive.Entries
            .FirstOrDefault(e => e.FullName.EndsWith(".ncx", StringComparison.OrdinalIgnoreCase));
        if (ncxEntry is null)
            return [];

        using var stream = ncxEntry.Open();
        using var reader = new StreamReader(stream);
        var xml = reader.ReadToEnd();
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        var ncxDir = GetDirectoryName(ncxEntry.FullName);

        // Elements are matched by LocalName, so the NCX namespace, if any, does not matter.
        var navMap = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "navMap");
        if (navMap is null)
            return [];

        // Only direct children of navMap are listed; nested navPoints contribute only to
        // ChildCount.
        return navMap.Elements()
            .Where(x => x.Name.LocalName == "navPoint")
            .Select(np =>
            {
                var titleEl = np.Elements().FirstOrDefault(x => x.Name.LocalName == "navLabel")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "text");
                var rawTitle = titleEl?.Value?.Trim() ?? "";

                var contentEl = np.Elements().FirstOrDefault(x => x.Name.LocalName == "content");
                var src = contentEl?.Attribute("src")?.Value ?? "";
                // For example, an NCX at OEBPS/toc.ncx with src Text/ch1.xhtml gives
                // OEBPS/Text/ch1.xhtml; an NCX at the archive root keeps src unchanged.
                var href = string.IsNullOrWhiteSpace(ncxDir) ? src : CombinePath(ncxDir, src);

                var childCount = np.Elements()
                    .Count(x => x.Name.LocalName == "navPoint");

                return new NcxTopLevelEntry(rawTitle, href, childCount);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Title) && !string.IsNullOrWhiteSpace(x.Href))
            .ToList();
    }

    /// <summary>
    /// Only slash direction changes; case is handled by the dictionary comparer, and
    /// percent-escapes are left as they are.
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/');

    private static string GetDirectoryName(string path)
    {
        var normalized = NormalizePath(path);
        var lastSlash = normalized.LastIndexOf('/');
        // A root-level name such as toc.ncx gives an empty string.
        return lastSlash >= 0 ? normalized[..lastSlash] : string.Empty;
    }

    /// <summary>
    /// A leading '/' is taken as the archive root. Each ".." removes one folder and stops at the
    /// root. For example, OEBPS/Text with ../Images/a.jpg gives OEBPS/Images/a.jpg.
    /// </summary>
    private static string CombinePath(string folder, string relative)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return NormalizePath(relative);
        if (relative.StartsWith('/'))
            return NormalizePath(relative[1..]);

        var baseParts = folder.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        var relParts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in relParts)
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (baseParts.Count > 0)
                    baseParts.RemoveAt(baseParts.Count - 1);
                continue;
            }
            baseParts.Add(part);
        }
        return string.Join('/', baseParts);
    }
}
