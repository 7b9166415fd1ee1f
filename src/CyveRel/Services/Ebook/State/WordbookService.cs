/*
 * Passes wordbook membership, add, remove and list calls straight to the SQLite store, which holds
 * the word list.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;

namespace CyveRel.Services.Ebook.State;

public sealed class WordbookService : IWordbookService
{
    private readonly SqliteLibraryIndexStore _store;

    public WordbookService(SqliteLibraryIndexStore store) => _store = store;

    public Task<bool> ContainsAsync(string word, CancellationToken ct = default)
        => _store.WordbookContainsAsync(word, ct);

    /// <summary>
    /// The book id is optional and is handed to the store as is, including when it is null.
    /// </summary>
    public Task AddAsync(string word, string? bookId = null, CancellationToken ct = default)
        => _store.AddToWordbookAsync(word, bookId, ct);

    public Task RemoveAsync(string word, CancellationToken ct = default)
        => _store.RemoveFromWordbookAsync(word, ct);

    public Task<IReadOnlyList<WordbookEntry>> GetAllAsync(CancellationToken ct = default)
        => _store.GetAllWordbookAsync(ct);
}
