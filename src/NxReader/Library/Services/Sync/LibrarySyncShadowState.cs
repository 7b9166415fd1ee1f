/*
 * A snapshot of the ten synced library entity lists that the shadow store keeps. Because it is a
 * record, the store can rebuild it as a `with` copy with some lists replaced.
 */
namespace NxReader.Library.Services.Sync;

public sealed record LibrarySyncShadowState(
    IReadOnlyList<LibraryContentItemEntity> ContentItems,
    IReadOnlyList<LibraryContentSignatureEntity> ContentSignatures,
    IReadOnlyList<LibraryEntryEntity> LibraryEntries,
    IReadOnlyList<ReadingProgressSyncEntity> ReadingProgress,
    IReadOnlyList<ReadingBookmarkSyncEntity> ReadingBookmarks,
    IReadOnlyList<FavoriteSyncEntity> Favorites,
    IReadOnlyList<LibraryCollectionSyncEntity> Collections,
    IReadOnlyList<LibraryCollectionItemSyncEntity> CollectionItems,
    IReadOnlyList<ContentBindingSyncEntity> ContentBindings,
    IReadOnlyList<LibrarySourceSyncEntity> LibrarySources)
{
    /// <summary>
    /// One shared instance whose lists are all empty arrays. The store returns it for a missing,
    /// unreadable or null file.
    /// </summary>
    public static LibrarySyncShadowState Empty { get; } = new(
        Array.Empty<LibraryContentItemEntity>(),
        Array.Empty<LibraryContentSignatureEntity>(),
        Array.Empty<LibraryEntryEntity>(),
        Array.Empty<ReadingProgressSyncEntity>(),
        Array.Empty<ReadingBookmarkSyncEntity>(),
        Array.Empty<FavoriteSyncEntity>(),
        Array.Empty<LibraryCollectionSyncEntity>(),
        Array.Empty<LibraryCollectionItemSyncEntity>(),
        Array.Empty<ContentBindingSyncEntity>(),
        Array.Empty<LibrarySourceSyncEntity>());
}
