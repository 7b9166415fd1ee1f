/*
 * A reading bookmark in the "reading_bookmarks" table: the content it belongs to, a location kind
 * with its payload held as a JSON string, and an optional note.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("reading_bookmarks", Strategy = SyncStrategy.KeyValue)]
public sealed class ReadingBookmarkSyncEntity : SyncableEntity
{
    [Syncable("contentId")]
    public string ContentId { get; set; } = string.Empty;

    [Syncable("locationKind")]
    public string LocationKind { get; set; } = string.Empty;

    [Syncable("locationPayloadJson")]
    public string LocationPayloadJson { get; set; } = string.Empty;

    [Syncable("note")]
    public string? Note { get; set; }

    /// <summary>
    /// The created and updated times each read the clock at construction, so on a fresh bookmark
    /// the two values may differ slightly.
    /// </summary>
    [Syncable("createdAtTicks")]
    public long CreatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;

    [Syncable("updatedAtTicks")]
    public long UpdatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
