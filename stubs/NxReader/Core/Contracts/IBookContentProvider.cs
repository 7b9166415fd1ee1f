// Stand-in for NxReader.Core.Contracts.IBookContentProvider, IReadingPositionStore, IBookmarkStore
// and IReadProgressStore (the maker's reader engine): where the reader gets books and keeps its
// place, bookmarks and layout caches.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts;

public interface IBookContentProvider
{
    Task<BookInfo?> GetBookAsync(string bookId, CancellationToken ct = default);

    Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex, CancellationToken ct = default);
}

public interface IReadingPositionStore
{
    Task<ReadingPosition?> GetAsync(string bookId, CancellationToken ct = default);

    Task SetAsync(string bookId, ReadingPosition position, CancellationToken ct = default);
}

public interface IBookmarkStore
{
    Task<IReadOnlyList<BookmarkEntry>> ListAsync(string bookId, CancellationToken ct = default);

    Task AddAsync(string bookId, BookmarkEntry entry, CancellationToken ct = default);

    Task UpdateAsync(string bookId, BookmarkEntry entry, CancellationToken ct = default);

    Task DeleteAsync(string bookId, string bookmarkId, CancellationToken ct = default);
}

public interface IReadProgressStore
{
    Task<string?> GetCfiFragmentsJsonAsync(string bookId, CancellationToken ct = default);

    Task SaveCfiFragmentsJsonAsync(string bookId, string? json, CancellationToken ct = default);

    Task<string?> GetPaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default);

    Task<string?> GetLatestPaginationCacheBySignatureAsync(string bookId, CancellationToken ct = default);

    Task SavePaginationCacheBySignatureAsync(string bookId, string signatureHash, string signatureJson, string? json, CancellationToken ct = default);

    Task DeletePaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default);
}
