/*
 * A named library collection in the "collections" table, with an optional color and source and
 * timestamps in UTC ticks.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("collections", Strategy = SyncStrategy.KeyValue)]
public sealed class LibraryCollectionSyncEntity : SyncableEntity
{
    [Syncable("name")]
    public string Name { get; set; } = string.Empty;

    [Syncable("color")]
    public string? Color { get; set; }

    [Syncable("source")]
    public string? Source { get; set; }

    /// <summary>
    /// Each timestamp reads the clock separately, so on a new instance the two values may differ by
    /// a few ticks.
    /// </summary>
    [Syncable("createdAtTicks")]
    public long CreatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;

    [Syncable("updatedAtTicks")]
    public long UpdatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
