/*
 * Maps the reader's bookmark store onto the library service's bookmark calls, converting library
 * records into reader BookmarkEntry values when listing.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using BookmarkEntry = NxReader.Core.Models.BookmarkEntry;

namespace CyveRel.Services.ReaderHost;

public sealed class NxReaderLibraryBookmarkStore : IBookmarkStore
{
    private readonly IEbookLibraryService _library;

    public NxReaderLibraryBookmarkStore(IEbookLibraryService library)
    {
        _library = library;
    }

    public async Task<IReadOnlyList<BookmarkEntry>> ListAsync(string bookId, CancellationToken ct = default)
    {
        var records = await _library.ListBookmarksAsync(bookId, ct);
        return records
            .Select(entry => new BookmarkEntry(
                entry.Id,
                entry.BookId,
                entry.ChapterIndex,
                entry.Cfi,
                entry.Note,
                entry.CreatedAt))
            .ToList();
    }

    /// <summary>
    /// Only chapter index, CFI and note are sent when adding; the entry's Id and CreatedAt are not
    /// passed.
    /// </summary>
    public Task AddAsync(string bookId, BookmarkEntry entry, CancellationToken ct = default)
    {
        return _library.AddBookmarkAsync(bookId, entry.ChapterIndex, entry.Cfi, entry.Note, ct);
    }

    /// <summary>
    /// Update and delete address a bookmark by its own id; the bookId argument is not passed to the
    /// library.
    /// </summary>
    public Task UpdateAsync(string bookId, BookmarkEntry entry, CancellationToken ct = default)
    {
        return _library.UpdateBookmarkAsync(entry.Id, entry.ChapterIndex, entry.Cfi, entry.Note, ct);
    }

    public Task DeleteAsync(string bookId, string bookmarkId, CancellationToken ct = default)
    {
        return _library.DeleteBookmarkAsync(bookmarkId, ct);
    }
}
