/*
 * Provides book metadata and chapter HTML to the reader from two sources: ids prefixed "web-" are
 * saved web articles, and all other ids are library books. Each BookInfo carries a content
 * version, a lowercase hex SHA-256 of data describing the content, so the version changes when
 * that data changes.
 */
using System.Security.Cryptography;
using System.Text;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.WebReader;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using BookChapter = NxReader.Core.Models.BookChapter;

namespace CyveRel.Services.ReaderHost;

public sealed class NxReaderLibraryBookContentProvider : IBookContentProvider
{
    private readonly IEbookLibraryService _library;
    private readonly IWebReaderService  _webReaderService;

    public NxReaderLibraryBookContentProvider(IEbookLibraryService library, IWebReaderService webReaderService)
    {
        _library           = library;
        _webReaderService  = webReaderService;
    }

    public async Task<BookInfo?> GetBookAsync(string bookId, CancellationToken ct = default)
    {
        // The prefix check is ordinal and case-sensitive, so "Web-1" goes to the library. Fetching
        // a web article's book info also marks the article as read.
        if (bookId.StartsWith("web-", StringComparison.Ordinal))
        {
            var articleId = bookId["web-".Length..];
            var article = await _webReaderService.GetArticleAsync(articleId, ct);
            if (article is null) return null;
            await _webReaderService.MarkAsReadAsync(articleId, ct);
            // A web article becomes a one-chapter book: index 0, an empty href, the article title
            // as chapter title, and no cover.
            return new BookInfo(
                bookId, article.Title, article.Author,
                article.Language, null,
                [new BookChapter(0, string.Empty, article.Title)],
                BuildWebArticleContentVersion(article));
        }

        var book = await _library.GetBookAsync(bookId, ct);
        if (book == null) return null;
        var chapters = book.Chapters
            .Select(c => new BookChapter(c.Index, c.Href, c.Title))
            .ToList();
        return new BookInfo(book.Id, book.Title, book.Author, book.Language, book.CoverImagePath, chapters, BuildContentVersion(book));
    }

    public async Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex, CancellationToken ct = default)
    {
        if (bookId.StartsWith("web-", StringComparison.Ordinal))
        {
            var articleId = bookId["web-".Length..];
            var article = await _webReaderService.GetArticleAsync(articleId, ct);
            // Web articles ignore chapterIndex and return the whole article HTML, and this path
            // does not mark the article as read.
            return article?.ContentHtml;
        }
        return await _library.GetChapterHtmlAsync(bookId, chapterIndex, ct);
    }

    /// <summary>
    /// The hashed text is the file path, then the file length and last-write ticks if the file
    /// exists or the import ticks if it does not, then index, href and title for each chapter, all
    /// joined by '|'. Example: book.epub of 1000 bytes gives
    /// "book.epub|1000|&lt;ticks&gt;|0|ch1.xhtml|Intro". Rewriting the file or retitling a chapter
    /// changes the hash.
    /// </summary>
    private static string BuildContentVersion(BookRecord book)
    {
        var raw = new StringBuilder();
        raw.Append(book.FilePath ?? string.Empty).Append('|');
        if (!string.IsNullOrWhiteSpace(book.FilePath) && File.Exists(book.FilePath))
        {
            var fileInfo = new FileInfo(book.FilePath);
            raw.Append(fileInfo.Length).Append('|').Append(fileInfo.LastWriteTimeUtc.Ticks);
        }
        else
        {
            raw.Append(book.ImportedAt.UtcTicks);
        }

        foreach (var chapter in book.Chapters)
        {
            raw.Append('|')
                .Append(chapter.Index)
                .Append('|')
                .Append(chapter.Href)
                .Append('|')
                .Append(chapter.Title);
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString())));
    }

    /// <summary>
    /// The URL, save time, title and full HTML are hashed, so any change to the stored HTML gives a
    /// new version.
    /// </summary>
    private static string BuildWebArticleContentVersion(WebArticle article)
    {
        var raw = string.Join(
            '|',
            article.Url ?? string.Empty,
            article.SavedAt.UtcTicks,
            article.Title ?? string.Empty,
            article.ContentHtml ?? string.Empty);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
