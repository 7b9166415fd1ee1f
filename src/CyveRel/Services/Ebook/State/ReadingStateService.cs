/*
 * Passes reading-position and bookmark calls straight to the ebook library service, adding no
 * caching or validation. Positions and bookmarks are therefore stored and read wherever that
 * service keeps them.
 */
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.State;

public sealed class ReadingStateService : IReadingStateService
{
    private readonly IEbookLibraryService _library;

    public ReadingStateService(IEbookLibraryService library) => _library = library;

    public Task<ReadingPosition?> GetPositionAsync(string bookId, CancellationToken cancellationToken = default)
        => _library.GetReadingPositionAsync(bookId, cancellationToken);

    public Task SetPositionAsync(string bookId, int chapterIndex, string cfi, CancellationToken cancellationToken = default)
        => _library.SetReadingPositionAsync(bookId, chapterIndex, cfi, cancellationToken);

    public Task<IReadOnlyList<BookmarkEntry>> GetBookmarksAsync(string bookId, CancellationToken cancellationToken = default)
        => _library.ListBookmarksAsync(bookId, cancellationToken);

    public Task AddBookmarkAsync(string bookId, int chapterIndex, string cfi, string note, CancellationToken cancellationToken = default)
        => _library.AddBookmarkAsync(bookId, chapterIndex, cfi, note, cancellationToken);

    /// <summary>
    /// Removal takes the bookmark's own id rather than a book id, so callers need the id from a
    /// BookmarkEntry returned by GetBookmarksAsync.
    /// </summary>
    public Task RemoveBookmarkAsync(string bookmarkId, CancellationToken cancellationToken = default)
        => _library.DeleteBookmarkAsync(bookmarkId, cancellationToken);
}
