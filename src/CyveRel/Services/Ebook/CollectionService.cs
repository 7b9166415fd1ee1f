/*
 * Manages book collections stored in the library index: smart collections are built on each
 * listing from the injected rules, and user collections are read from and written back to the
 * stored snapshot. Every read goes through LoadNormalizedAsync, so null lists in the stored index
 * become empty ones. Each write replaces the whole collection list or calls a per-book store
 * method, then invalidates the ebook library's snapshot cache so later snapshots include the
 * change. Only creating and deleting a collection raise CollectionsChanged.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook;

public sealed class CollectionService : ICollectionService
{
    private readonly ILibraryIndexStore _store;
    private readonly IEnumerable<ISmartCollectionRule> _rules;
    private readonly ILocalLibraryService _localLibrary;
    private readonly IEbookLibraryService _library;

    public CollectionService(ILibraryIndexStore store, IEnumerable<ISmartCollectionRule> rules, ILocalLibraryService localLibrary, IEbookLibraryService library)
    {
        _store = store;
        _rules = rules;
        _localLibrary = localLibrary;
        _library = library;
    }

    public event Action? CollectionsChanged;

    public async Task<IReadOnlyList<BookCollection>> ListCollectionsAsync(CancellationToken ct = default)
    {
        var index = await LoadNormalizedAsync(ct);

        // Smart entries are never stored: each rule yields a collection with id "smart:" plus its
        // key, a minimum creation time and no book ids, because its members are computed by the
        // rule.
        var smarts = _rules.Select(r => new BookCollection(
            $"smart:{r.Key}",
            r.DisplayName,
            r.DefaultColor,
            BookCollectionKind.Smart,
            r.Key,
            DateTimeOffset.MinValue,
            Array.Empty<string>(),
            null));

        // Sources are normalized only in the listed copies, so what is stored keeps the original
        // value until another write saves it.
        var users = (index.Collections ?? Array.Empty<BookCollection>())
            .Select(collection => collection with { Source = NormalizeUserCollectionSource(collection.Source) })
            .ToList();

        // Smart collections come first, in rule order, followed by user collections in stored
        // order.
        return smarts.Concat(users).ToList();
    }

    public async Task<BookCollection?> GetCollectionAsync(string collectionId, CancellationToken ct = default)
    {
        // Looks the id up in the full list, so smart ids resolve too; an unknown id gives null.
        var all = await ListCollectionsAsync(ct);
        return all.FirstOrDefault(c => c.Id == collectionId);
    }

    public async Task<BookCollection> CreateCollectionAsync(string name, string color, string? source, CancellationToken ct = default)
    {
        var index = await LoadNormalizedAsync(ct);
        // The "N" format gives 32 hex digits with no hyphens, so a user id can never begin with
        // the "smart:" prefix that the other methods check for.
        var col = new BookCollection(
            Guid.NewGuid().ToString("N"),
            name,
            color,
            BookCollectionKind.User,
            null,
            DateTimeOffset.UtcNow,
            Array.Empty<string>(),
            source);

        var cols = (index.Collections ?? Array.Empty<BookCollection>()).Append(col).ToList();
        await _store.SaveAsync(index with { Collections = cols }, ct);
        _library.InvalidateSnapshotCache();
        CollectionsChanged?.Invoke();
        return col;
    }

    public async Task<bool> DeleteCollectionAsync(string collectionId, CancellationToken ct = default)
    {
        var index = await LoadNormalizedAsync(ct);
        var cols = (index.Collections ?? Array.Empty<BookCollection>()).ToList();
        // Ids of smart collections are never in the stored list, so deleting one removes nothing
        // and returns false without saving.
        var removed = cols.RemoveAll(c => c.Id == collectionId);
        if (removed == 0) return false;

        await _store.SaveAsync(index with { Collections = cols }, ct);
        _library.InvalidateSnapshotCache();
        CollectionsChanged?.Invoke();
        return true;
    }

    public async Task AddBookToCollectionAsync(string collectionId, string bookId, CancellationToken ct = default)
    {
        await _store.AddCollectionBookAsync(collectionId, bookId, ct);
        _library.InvalidateSnapshotCache();
    }

    public async Task RemoveBookFromCollectionAsync(string collectionId, string bookId, CancellationToken ct = default)
    {
        await _store.RemoveCollectionBookAsync(collectionId, bookId, ct);
        _library.InvalidateSnapshotCache();
    }

    public async Task<IReadOnlyList<BookRecord>> GetCollectionBooksAsync(string collectionId, CancellationToken ct = default)
    {
        var index = await LoadNormalizedAsync(ct);
        var allBooks = index.Books ?? Array.Empty<BookRecord>();

        if (collectionId.StartsWith("smart:", StringComparison.Ordinal))
        {
            // For example, "smart:recent" gives the rule key "recent"; an unknown key returns an
            // empty list.
            var ruleKey = collectionId["smart:".Length..];
            var rule = _rules.FirstOrDefault(r => r.Key == ruleKey);
            return rule?.Match(allBooks) ?? Array.Empty<BookRecord>();
        }

        var collection = (index.Collections ?? Array.Empty<BookCollection>())
            .FirstOrDefault(c => c.Id == collectionId);
        if (collection is null) return Array.Empty<BookRecord>();

        // Results follow the order of the index's books, not the collection's id order, and
        // duplicate ids in BookIds count once.
        var idSet = new HashSet<string>(collection.BookIds);
        return allBooks.Where(b => idSet.Contains(b.Id)).ToList();
    }

    public async Task UpdateCollectionColorAsync(string collectionId, string color, CancellationToken ct = default)
    {
        var index = await LoadNormalizedAsync(ct);
        // The index is saved even when no collection has that id, and the list is then unchanged.
        var cols = (index.Collections ?? Array.Empty<BookCollection>())
            .Select(c => c.Id == collectionId ? c with { Color = color } : c)
            .ToList();
        await _store.SaveAsync(index with { Collections = cols }, ct);
        _library.InvalidateSnapshotCache();
    }

    public async Task<IReadOnlyList<LocalIndexedBook>> GetSmartCollectionLocalBooksAsync(string collectionId, CancellationToken ct = default)
    {
        if (!collectionId.StartsWith("smart:", StringComparison.Ordinal))
            return Array.Empty<LocalIndexedBook>();

        var ruleKey = collectionId["smart:".Length..];
        var rule = _rules.FirstOrDefault(r => r.Key == ruleKey);
        if (rule is null)
            return Array.Empty<LocalIndexedBook>();

        // The total count is passed to the listing call, and a zero count returns before any
        // listing is done.
        var totalBooks = await _localLibrary.CountBooksAsync(null, null, ct);
        if (totalBooks == 0)
            return Array.Empty<LocalIndexedBook>();

        var books = await _localLibrary.ListBooksAsync(null, totalBooks, 0, null, ct);
        // Local books are matched on their title alone, unlike GetCollectionBooksAsync, which
        // passes whole records to the rule.
        return books.Where(b => rule.MatchTitle(b.Title)).ToList();
    }

    private async Task<LibraryIndexSnapshot> LoadNormalizedAsync(CancellationToken ct)
    {
        var index = await _store.LoadAsync(ct);
        // A missing index is treated as an empty library, so callers need no null checks.
        if (index is null)
            return LibraryIndexSnapshot.Empty;

        var normalized = index with
        {
            Books = index.Books ?? Array.Empty<BookRecord>(),
            Positions = index.Positions ?? Array.Empty<ReadingPosition>(),
            Bookmarks = index.Bookmarks ?? Array.Empty<BookmarkEntry>(),
            Collections = index.Collections ?? Array.Empty<BookCollection>()
        };

        return normalized;
    }

    /// <summary>
    /// Blank sources and "ebook" in any letter case both become "ebook-library"; for example,
    /// "EBOOK" becomes "ebook-library", while any other value is kept as it is.
    /// </summary>
    private static string? NormalizeUserCollectionSource(string? source)
        => string.IsNullOrWhiteSpace(source)
            ? "ebook-library"
            : string.Equals(source, "ebook", StringComparison.OrdinalIgnoreCase)
                ? "ebook-library"
                : source;
}
