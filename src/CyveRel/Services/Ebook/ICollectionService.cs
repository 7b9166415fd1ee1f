using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook;

/// <summary>
/// User collections and the smart collections built by the registered rules.
/// </summary>
public interface ICollectionService
{
    /// <summary>
    /// Raised after a user collection is created or deleted.
    /// </summary>
    event Action? CollectionsChanged;

    Task<IReadOnlyList<BookCollection>> ListCollectionsAsync(CancellationToken ct = default);
    Task<BookCollection?> GetCollectionAsync(string collectionId, CancellationToken ct = default);
    Task<BookCollection> CreateCollectionAsync(string name, string color, string? source, CancellationToken ct = default);
    Task<bool> DeleteCollectionAsync(string collectionId, CancellationToken ct = default);
    Task AddBookToCollectionAsync(string collectionId, string bookId, CancellationToken ct = default);
    Task RemoveBookFromCollectionAsync(string collectionId, string bookId, CancellationToken ct = default);
    Task<IReadOnlyList<BookRecord>> GetCollectionBooksAsync(string collectionId, CancellationToken ct = default);
    Task UpdateCollectionColorAsync(string collectionId, string color, CancellationToken ct = default);
    Task<IReadOnlyList<LocalIndexedBook>> GetSmartCollectionLocalBooksAsync(string collectionId, CancellationToken ct = default);
}
