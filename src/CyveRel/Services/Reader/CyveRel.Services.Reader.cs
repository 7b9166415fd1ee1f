/*
 * Splits reader content between two loaders by the ordinal "web-" id prefix: ids with it go to the
 * web article loader and all others to the ebook loader. The ebook loader fetches the book, clamps
 * the chapter, and loads that chapter's HTML and CSS. It points PDF file links at a program URL,
 * and for EPUBs it extracts the book into a per-user cache to get a base URL for relative SVG
 * image links. The web loader strips the prefix, fetches the article and marks it read. Both
 * reduce the language to a primary subtag, falling back to "en".
 */
using System.Diagnostics.CodeAnalysis;
using CyveRel.Ebook.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using JalvaTia.Core.Services;
using CyveRel.Services.Ebook;
using CyveRel.Services.WebReader;
using BookChapter = CyveRel.Ebook.Core.BookChapter;

namespace CyveRel.Services.Reader;

/// <summary>
/// Content loader for ebook library content.
/// </summary>
public sealed class EbookContentLoader : IContentLoader
{
    private readonly IEbookLibraryService _libraryService;
    private const string CacheUrlPrefix = "/_easyread-cache";
    private const string BookFileUrlPrefix = "/_book-files";

    public EbookContentLoader(IEbookLibraryService libraryService) => _libraryService = libraryService;

    /// <summary>
    /// Case-sensitive, so "Web-1" is handled here rather than by the web loader.
    /// </summary>
    public bool CanLoad(string contentId) => !contentId.StartsWith("web-", StringComparison.Ordinal);

    public async Task<ReaderContent?> LoadAsync(string contentId, int? chapterIndex, CancellationToken ct = default)
    {
        var book = await _libraryService.GetBookAsync(contentId, ct);
        if (book == null) return null;

        var chapter = chapterIndex ?? 0;
        // A missing or out-of-range index becomes the first chapter: with 5 chapters, both 7 and
        // -1 give 0.
        if (chapter < 0 || chapter >= book.Chapters.Count) chapter = 0;

        var html = await _libraryService.GetChapterHtmlAsync(contentId, chapter, ct);
        if (html == null) return null;

        // A PDF's viewer loads the book's file from the program (BookFileEndpoints), not from the
        // server's disk.
        if (book.Format == Ebook.FormatAdapters.DocumentFormat.Pdf)
            html = html.Replace(new Uri(book.FilePath).AbsoluteUri, $"{BookFileUrlPrefix}/{Uri.EscapeDataString(book.Id)}");

        // When Normalize yields null, "en" is used before the primary subtag is taken.
        var lang = LanguageDisplayHelper.Normalize(book.Language) ?? "en";
        var sourceLang = LanguageDisplayHelper.GetPrimarySubtag(lang);

        var css = await _libraryService.GetChapterCssAsync(contentId, chapter, ct);

        string? baseUrl = null;
        if (book.Format == Ebook.FormatAdapters.DocumentFormat.Epub)
        {
            // Extraction runs on a thread-pool thread; the token only stops the work from being
            // queued, not after it starts.
            baseUrl = await Task.Run(async () => await EnsureExtractedAndGetBaseUrlAsync(book, book.Chapters[chapter]), ct);
        }

        // Resolve relative xlink:href in embedded SVG <image> elements
        if (baseUrl != null)
        {
            // This runs only for an EPUB whose file exists and whose extraction succeeded.
            html = await Task.Run(() => SvgXlinkHrefResolver.Resolve(html, baseUrl), ct);
        }

        return new ReaderContent(book.Title, html, baseUrl, book.Chapters.Count, chapter,
            SourceLanguage: sourceLang) { Css = css };
    }

    private static async Task<string?> EnsureExtractedAndGetBaseUrlAsync(BookRecord book, BookChapter chapter)
    {
        // A null result means no base URL, so SVG link resolution is skipped and the content
        // carries no base URL.
        if (string.IsNullOrWhiteSpace(book.FilePath) || !File.Exists(book.FilePath))
            return null;

        var cacheRoot = AppDataPaths.CombineUser("easyread-cache");
        var extractDir = await JalvaTia.Core.Services.EpubExtractionHelper.EnsureExtractedAsync(book.FilePath, cacheRoot);
        if (extractDir == null) return null;

        // The URL is built from the cache prefix, the book's file path and the chapter's href, so
        // links resolve relative to that chapter's folder.
        return JalvaTia.Core.Services.EpubExtractionHelper.ComputeBaseUrl(
            CacheUrlPrefix,
            book.FilePath,
            chapter.Href);
    }
}

/// <summary>
/// Content loader for web articles (contentId prefix "web-").
/// </summary>
public sealed class WebArticleContentLoader : IContentLoader
{
    private const string Prefix = "web-";
    private readonly IWebReaderService _webReaderService;

    public WebArticleContentLoader(IWebReaderService webReaderService) => _webReaderService = webReaderService;

    public bool CanLoad(string contentId) => contentId.StartsWith(Prefix, StringComparison.Ordinal);

    public async Task<ReaderContent?> LoadAsync(string contentId, int? chapterIndex, CancellationToken ct = default)
    {
        // This relies on CanLoad having matched, so "web-42" yields the article id "42".
        var articleId = contentId[Prefix.Length..];
        await _webReaderService.InitializeAsync(ct);

        var article = await _webReaderService.GetArticleAsync(articleId, ct);
        if (article == null) return null;

        // Loading has the side effect of marking the article read, even if the caller never shows
        // it.
        await _webReaderService.MarkAsReadAsync(articleId, ct);

        // WebArticle has Language; normalize to a primary subtag.
        var lang = LanguageDisplayHelper.Normalize(article.Language) ?? "en";
        var sourceLang = LanguageDisplayHelper.GetPrimarySubtag(lang);
        // The article's own URL serves as the base URL, and each article is treated as one page.
        return new ReaderContent(article.Title, article.ContentHtml, article.Url,
            TotalPages: 1, CurrentPageIndex: 0,
            SourceLanguage: sourceLang);
    }
}
