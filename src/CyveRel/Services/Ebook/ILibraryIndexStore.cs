namespace CyveRel.Services.Ebook;

/// <summary>
/// The per-user library index: books, reading positions, bookmarks and collections.
/// </summary>
public interface ILibraryIndexStore
{
    /// <summary>
    /// Reads the whole index; an index that was never saved is empty.
    /// </summary>
    Task<LibraryIndexSnapshot> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the whole index with the snapshot.
    /// </summary>
    Task SaveAsync(LibraryIndexSnapshot snapshot, CancellationToken cancellationToken = default);

    Task AddCollectionBookAsync(string collectionId, string bookId, CancellationToken cancellationToken = default);

    Task RemoveCollectionBookAsync(string collectionId, string bookId, CancellationToken cancellationToken = default);
}
