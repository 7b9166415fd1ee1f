/*
 * Splits a parsed EPUB into sub-books using only chapter titles. Each title is classified once as
 * front matter, back matter or content. Runs of front matter become candidate clusters. These are
 * filtered by the content between them and, for a pair, by a shared title. Each surviving cluster
 * starts a sub-book that runs up to the next one, reported as a spine range. Every failed check
 * returns a negative result with no message and no sub-books.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.BundleSplit;

/// <summary>
/// Detects multi-book bundles by structural boilerplate patterns.
/// Each sub-book in a bundle starts with a cluster of front-matter chapters
/// (title page, copyright, preface), then content chapters, then back-matter.
/// </summary>
public sealed class BoilerplateSequenceBundleDetector : IBundleDetector
{
    private const int MinChaptersRequired = 10;
    private const int MinClusters = 2;
    /// <summary>
    /// A lone front-matter chapter forms no cluster, so a single "Preface" between chapters never
    /// starts a sub-book.
    /// </summary>
    private const int MinClusterSize = 2;
    private const int MinContentBetweenClusters = 3;

    /// <summary>
    /// Titles are matched whole after trimming and ignoring case, so " PREFACE " matches but
    /// "Preface to the Second Edition" is content.
    /// </summary>
    private static readonly HashSet<string> FrontMatterKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        // English
        "Title Page", "Copyright", "Copyright Page", "Dedication", "Contents",
        "Table of Contents", "Foreword", "Forward", "Introduction", "Preface",
        "Prologue", "Epigraph", "Cover", "Also By", "Books By",
        "About This Book", "Author's Note", "Map", "Dramatis Personae",
        "List of Characters",
        // Chinese
        "扉页", "书名页", "版权页", "版权信息", "出版说明", "出版者的话",
        "序", "序言", "前言", "引言", "自序", "代序", "再版前言", "修订版序",
        "译序", "译者序", "编者序", "目录", "总目录", "封面", "封面页",
    };

    /// <summary>
    /// Back-matter titles never form clusters. They only keep a chapter from counting as content
    /// between clusters and from serving as a sub-book's title chapter.
    /// </summary>
    private static readonly HashSet<string> BackMatterKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        // English
        "Acknowledgments", "Acknowledgements", "About the Author", "About the Authors",
        "Also Available", "Afterword", "Glossary", "Appendix", "Notes",
        "Bibliography", "Index", "Reading Group Guide", "Discussion Questions",
        "Sneak Peek", "Excerpt", "Preview", "Bonus Content",
        // Chinese
        "后记", "跋", "附录", "参考文献", "参考书目", "译后记", "编后记",
        "出版后记", "作者简介", "作者介绍",
    };

    public string Name => "BoilerplateSequence";

    public Task<BundleDetectionResult> DetectAsync(ParsedEpubBook parsedBook, string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        var chapters = parsedBook.Chapters;
        if (chapters.Count < MinChaptersRequired)
            return Task.FromResult(new BundleDetectionResult(false, null, Array.Empty<DetectedSubBook>()));

        var categories = ClassifyChapters(chapters);
        var frontMatterClusters = FindFrontMatterClusters(categories);

        if (frontMatterClusters.Count < MinClusters)
            return Task.FromResult(new BundleDetectionResult(false, null, Array.Empty<DetectedSubBook>()));

        var validClusters = ValidateClusters(frontMatterClusters, categories, chapters.Count);
        if (validClusters.Count < MinClusters)
            return Task.FromResult(new BundleDetectionResult(false, null, Array.Empty<DetectedSubBook>()));

        // For exactly 2 clusters, require keyword overlap to avoid false positives
        if (validClusters.Count == 2 && !HasKeywordOverlap(validClusters, chapters))
            return Task.FromResult(new BundleDetectionResult(false, null, Array.Empty<DetectedSubBook>()));

        var subBooks = BuildSubBooks(validClusters, chapters, parsedBook);

        return Task.FromResult(new BundleDetectionResult(
            true,
            $"Found {subBooks.Count} sub-books by boilerplate sequence detection",
            subBooks));
    }

    /// <summary>
    /// Returns one category per chapter at the same index. A null title is compared as an empty
    /// string, which matches no keyword and so counts as content.
    /// </summary>
    private static ChapterCategory[] ClassifyChapters(IReadOnlyList<BookChapter> chapters)
    {
        var categories = new ChapterCategory[chapters.Count];
        for (var i = 0; i < chapters.Count; i++)
        {
            var title = chapters[i].Title?.Trim() ?? "";
            if (FrontMatterKeywords.Contains(title))
                categories[i] = ChapterCategory.FrontMatter;
            else if (BackMatterKeywords.Contains(title))
                categories[i] = ChapterCategory.BackMatter;
            else
                categories[i] = ChapterCategory.Content;
        }
        return categories;
    }

    /// <summary>
    /// Returns half-open [Start, End) ranges of maximal front-matter runs in chapter order.
    /// Example: F,F,C,F,C,F,F,F gives (0,2) and (5,8); the lone F at 3 is skipped.
    /// </summary>
    private static List<(int Start, int End)> FindFrontMatterClusters(ChapterCategory[] categories)
    {
        var clusters = new List<(int Start, int End)>();
        var i = 0;
        while (i < categories.Length)
        {
            if (categories[i] != ChapterCategory.FrontMatter)
            {
                i++;
                continue;
            }

            var clusterStart = i;
            while (i < categories.Length && categories[i] == ChapterCategory.FrontMatter)
                i++;

            var clusterSize = i - clusterStart;
            if (clusterSize >= MinClusterSize)
                clusters.Add((clusterStart, i));
        }
        return clusters;
    }

    /// <summary>
    /// Expects a non-empty list. The first cluster is always kept. A later one is kept when at
    /// least three Content chapters lie between its start and the end of the cluster just before it
    /// in the input list, whether or not that neighbour was kept.
    /// </summary>
    private static List<(int Start, int End)> ValidateClusters(
        List<(int Start, int End)> clusters,
        ChapterCategory[] categories,
        int totalChapters)
    {
        var valid = new List<(int Start, int End)> { clusters[0] };

        for (var ci = 1; ci < clusters.Count; ci++)
        {
            var prevEnd = clusters[ci - 1].End;
            var clusterStart = clusters[ci].Start;
            var contentCount = 0;
            for (var k = prevEnd; k < clusterStart; k++)
            {
                if (categories[k] == ChapterCategory.Content)
                    contentCount++;
            }

            if (contentCount >= MinContentBetweenClusters)
                valid.Add(clusters[ci]);
        }

        return valid;
    }

    private static bool HasKeywordOverlap(
        List<(int Start, int End)> clusters,
        IReadOnlyList<BookChapter> chapters)
    {
        var firstTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = clusters[0].Start; i < clusters[0].End; i++)
            firstTitles.Add(chapters[i].Title?.Trim() ?? "");

        for (var i = clusters[1].Start; i < clusters[1].End; i++)
        {
            var title = chapters[i].Title?.Trim() ?? "";
            if (firstTitles.Contains(title))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Positions stay half-open over the chapter list until the end, where they become spine
    /// indices. The end is the spine index of the first chapter left out, or one past the last
    /// chapter's for the final sub-book.
    /// </summary>
    private static IReadOnlyList<DetectedSubBook> BuildSubBooks(
        List<(int Start, int End)> clusters,
        IReadOnlyList<BookChapter> chapters,
        ParsedEpubBook parsedBook)
    {
        var subBooks = new List<DetectedSubBook>();

        for (var ci = 0; ci < clusters.Count; ci++)
        {
            var cluster = clusters[ci];

            // Include the preceding non-boilerplate chapter as the sub-book's title chapter
            var precedingIndex = cluster.Start - 1;
            int subBookStart;
            string title;
            if (precedingIndex >= 0
                && (ci == 0 || precedingIndex >= clusters[ci - 1].End)
                && !FrontMatterKeywords.Contains(chapters[precedingIndex].Title?.Trim() ?? "")
                && !BackMatterKeywords.Contains(chapters[precedingIndex].Title?.Trim() ?? ""))
            {
                subBookStart = precedingIndex;
                title = chapters[precedingIndex].Title?.Trim() ?? $"Sub-book {ci + 1}";
            }
            else
            {
                // Reached when the preceding chapter is back matter or there is none. The previous
                // sub-book's end uses the same test, so such a chapter, e.g. an "Afterword", stays
                // with the book before.
                subBookStart = cluster.Start;
                title = $"Sub-book {ci + 1}";
            }

            // End before the next sub-book's title chapter, if it has one
            var subBookEnd = ci + 1 < clusters.Count
                ? clusters[ci + 1].Start - 1 >= clusters[ci].End
                  && !FrontMatterKeywords.Contains(chapters[clusters[ci + 1].Start - 1].Title?.Trim() ?? "")
                  && !BackMatterKeywords.Contains(chapters[clusters[ci + 1].Start - 1].Title?.Trim() ?? "")
                    ? clusters[ci + 1].Start - 1
                    : clusters[ci + 1].Start
                : chapters.Count;

            // Only the first sub-book inherits the bundle's cover. The range handed on is in spine
            // indices (BookChapter.Index), which the splitter slices the spine by.
            subBooks.Add(new DetectedSubBook(
                title,
                parsedBook.Author,
                parsedBook.Language,
                ci == 0 ? parsedBook.CoverHref : null,
                chapters[subBookStart].Index,
                subBookEnd < chapters.Count ? chapters[subBookEnd].Index : chapters[^1].Index + 1));
        }

        return subBooks;
    }

    private enum ChapterCategory { FrontMatter, BackMatter, Content }
}
