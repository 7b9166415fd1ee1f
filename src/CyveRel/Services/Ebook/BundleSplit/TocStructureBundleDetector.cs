/*
 * Splits a book at chapters whose trimmed titles begin with a volume-style heading: a 第-numbered
 * heading ending in 册, 部, 卷 or 篇, or Book, Volume or Part followed by a Roman or Arabic numeral.
 * Books with fewer than ten chapters, or with fewer than two such headings, are reported as not
 * bundled. Each heading starts a sub-book that ends where the next heading's chapter begins.
 */
using System.Text.RegularExpressions;

namespace CyveRel.Services.Ebook.BundleSplit;

public sealed partial class TocStructureBundleDetector : IBundleDetector
{
    private const int MinChaptersRequired = 10;
    private const int MinSubBooksRequired = 2;

    /// <summary>
    /// Anchored with ^, so a heading word later in a title does not count; \s+ is required, so a
    /// title starting with Partial does not match.
    /// </summary>
    [GeneratedRegex(
        @"^(第[一二三四五六七八九十百千\d]+[册部卷篇]|Book\s+[IVXLCDM\d]+|Volume\s+[IVXLCDM\d]+|Part\s+[IVXLCDM\d]+)",
        RegexOptions.IgnoreCase)]
    private static partial Regex BoundaryPattern();

    public string Name => "TocStructure";

    public Task<BundleDetectionResult> DetectAsync(
        CyveRel.Ebook.Core.ParsedEpubBook parsedBook,
        string epubFilePath,
        CancellationToken cancellationToken = default)
    {
        var titles = parsedBook.Chapters;
        if (titles.Count < MinChaptersRequired)
            return Task.FromResult(new BundleDetectionResult(false));

        var boundaryIndices = new List<int>();
        for (var i = 0; i < titles.Count; i++)
        {
            var title = titles[i].Title;
            if (string.IsNullOrWhiteSpace(title)) continue;

            if (BoundaryPattern().IsMatch(title.Trim()))
                boundaryIndices.Add(i);
        }

        // Unlike the NCX detector, no minimum range length is checked here, so two adjacent
        // headings give a one-chapter sub-book.
        if (boundaryIndices.Count < MinSubBooksRequired)
            return Task.FromResult(new BundleDetectionResult(false));

        // Chapters before the first heading belong to no sub-book. For example, headings at 2 and
        // 9 with 20 chapters give [2,9) and [9,20) in the chapter list; the ranges handed on are
        // the chapters' spine indices (BookChapter.Index), which the splitter slices the spine by.
        var detected = new List<DetectedSubBook>();
        for (var i = 0; i < boundaryIndices.Count; i++)
        {
            var start = boundaryIndices[i];
            var end = (i + 1 < boundaryIndices.Count) ? titles[boundaryIndices[i + 1]].Index : titles[^1].Index + 1;
            var bookTitle = titles[start].Title.Trim();

            detected.Add(new DetectedSubBook(
                Title: bookTitle,
                Author: parsedBook.Author,
                Language: parsedBook.Language,
                CoverHref: i == 0 ? parsedBook.CoverHref : null,
                StartChapterIndex: titles[start].Index,
                EndChapterIndex: end));
        }

        return Task.FromResult(new BundleDetectionResult(
            IsBundled: true,
            Reason: $"Found {detected.Count} sub-books by TOC structure analysis",
            SubBooks: detected));
    }
}
