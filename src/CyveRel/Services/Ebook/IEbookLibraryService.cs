using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook;

/// <summary>
/// The personal ebook library: import, books, chapters, reading positions, bookmarks, browse
/// groups and per-book easy-read settings.
/// </summary>
public interface IEbookLibraryService
{
    void InvalidateSnapshotCache();
    Task<IReadOnlyList<BookRecord>> ListBooksAsync(CancellationToken cancellationToken = default);
    Task<BookImportResult> ImportBookAsync(CancellationToken cancellationToken = default);
    Task<BookImportResult> ImportBookFromPathAsync(string filePath, CancellationToken cancellationToken = default);
    Task<BatchImportResult> ImportBooksFromDirectoryAsync(string directoryPath, bool recursive, CancellationToken cancellationToken = default);
    Task<BookRecord?> GetBookAsync(string bookId, CancellationToken cancellationToken = default);
    Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex, CancellationToken cancellationToken = default);
    Task<string?> GetChapterCssAsync(string bookId, int chapterIndex, CancellationToken cancellationToken = default);
    Task<ReadingPosition?> GetReadingPositionAsync(string bookId, CancellationToken cancellationToken = default);
    Task SetReadingPositionAsync(string bookId, int chapterIndex, string? cfi, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BookmarkEntry>> ListBookmarksAsync(string bookId, CancellationToken cancellationToken = default);
    Task AddBookmarkAsync(string bookId, int chapterIndex, string? cfi, string? note, CancellationToken cancellationToken = default);
    Task UpdateBookmarkAsync(string bookmarkId, int chapterIndex, string? cfi, string? note, CancellationToken cancellationToken = default);
    Task DeleteBookmarkAsync(string bookmarkId, CancellationToken cancellationToken = default);
    Task<BookRecord?> UpdateBookAsync(string bookId, string? title, string? author, string? language, string? coverHref, CancellationToken ct = default);
    Task<IReadOnlyList<BrowseGroup>> ListGroupsAsync(BrowseDimension dimension, string? search, int limit, int offset, CancellationToken cancellationToken = default);
    Task<int> CountGroupsAsync(BrowseDimension dimension, string? search, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BookRecord>> ListBooksByGroupAsync(BrowseDimension dimension, string value, string? search, int limit, int offset, CancellationToken cancellationToken = default);
    Task<int> CountBooksByGroupAsync(BrowseDimension dimension, string value, string? search = null, CancellationToken cancellationToken = default);
    Task<bool> GetBookEasyReadEnabledAsync(string bookId, CancellationToken cancellationToken = default);
    Task SetBookEasyReadEnabledAsync(string bookId, bool enabled, CancellationToken cancellationToken = default);
    Task<int> GetBookEasyReadModeAsync(string bookId, CancellationToken cancellationToken = default);
    Task SetBookEasyReadModeAsync(string bookId, int mode, CancellationToken cancellationToken = default);
}
