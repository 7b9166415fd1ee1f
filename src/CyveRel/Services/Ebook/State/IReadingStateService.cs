/*
 * Declares per-book storage of a reading position and a list of bookmarks, each located by a
 * chapter index plus a CFI string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.State;

public interface IReadingStateService
{
    /// <summary>
    /// The result is nullable, so a book may have no saved position.
    /// </summary>
    Task<ReadingPosition?> GetPositionAsync(string bookId, CancellationToken cancellationToken = default);
    Task SetPositionAsync(string bookId, int chapterIndex, string cfi, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BookmarkEntry>> GetBookmarksAsync(string bookId, CancellationToken cancellationToken = default);
    Task AddBookmarkAsync(string bookId, int chapterIndex, string cfi, string note, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removal is keyed only by the bookmark id, with no book id, so a bookmark id alone has to
    /// pick out one bookmark.
    /// </summary>
    Task RemoveBookmarkAsync(string bookmarkId, CancellationToken cancellationToken = default);
}
