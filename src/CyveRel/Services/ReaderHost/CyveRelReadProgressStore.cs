/*
 * Implements the reader's progress store by forwarding every call unchanged to the SQLite library
 * index store, so all storage rules live in that store.
 */
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReadProgressStore : IReadProgressStore
{
    private readonly SqliteLibraryIndexStore _store;

    public CyveRelReadProgressStore(SqliteLibraryIndexStore store)
    {
        _store = store;
    }

    /// <summary>
    /// CFI fragments are kept as one JSON string per book id; saving passes a nullable JSON through
    /// as it is.
    /// </summary>
    public Task<string?> GetCfiFragmentsJsonAsync(string bookId, CancellationToken ct = default)
    {
        return _store.GetCfiFragmentsJsonAsync(bookId, ct);
    }

    public Task SaveCfiFragmentsJsonAsync(string bookId, string? json, CancellationToken ct = default)
    {
        return _store.SaveCfiFragmentsJsonAsync(bookId, json, ct);
    }

    /// <summary>
    /// Pagination caches are keyed by book id plus a signature hash. The latest-cache read takes
    /// only the book id, and saving stores the signature JSON alongside the cache JSON.
    /// </summary>
    public Task<string?> GetPaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default)
    {
        return _store.GetPaginationCacheBySignatureAsync(bookId, signatureHash, ct);
    }

    public Task<string?> GetLatestPaginationCacheBySignatureAsync(string bookId, CancellationToken ct = default)
    {
        return _store.GetLatestPaginationCacheBySignatureAsync(bookId, ct);
    }

    public Task SavePaginationCacheBySignatureAsync(string bookId, string signatureHash, string signatureJson, string? json, CancellationToken ct = default)
    {
        return _store.SavePaginationCacheBySignatureAsync(bookId, signatureHash, signatureJson, json, ct);
    }

    public Task DeletePaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default)
    {
        return _store.DeletePaginationCacheBySignatureAsync(bookId, signatureHash, ct);
    }
}
