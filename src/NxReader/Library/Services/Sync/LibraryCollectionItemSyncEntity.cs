/*
 * Links a collection to a content item in the "collection_items" table, with an added time in UTC
 * ticks that defaults to when the object is constructed.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("collection_items", Strategy = SyncStrategy.KeyValue)]
public sealed class LibraryCollectionItemSyncEntity : SyncableEntity
{
    [Syncable("collectionId")]
    public string CollectionId { get; set; } = string.Empty;

    [Syncable("contentId")]
    public string ContentId { get; set; } = string.Empty;

    [Syncable("addedAtTicks")]
    public long AddedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
