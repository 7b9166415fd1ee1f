/*
 * A favorite in the "favorites" table that adds only a creation time to the base entity.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("favorites", Strategy = SyncStrategy.KeyValue)]
public sealed class FavoriteSyncEntity : SyncableEntity
{
    [Syncable("createdAtTicks")]
    public long CreatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
