/*
 * A library source in the "library_sources" table: its provider, display name, location kept as a
 * JSON string, and an enabled flag.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("library_sources", Strategy = SyncStrategy.KeyValue)]
public sealed class LibrarySourceSyncEntity : SyncableEntity
{
    [Syncable("provider")]
    public string Provider { get; set; } = string.Empty;

    [Syncable("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [Syncable("locationJson")]
    public string? LocationJson { get; set; }

    /// <summary>
    /// A new source starts enabled unless this is set otherwise.
    /// </summary>
    [Syncable("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    [Syncable("updatedAtTicks")]
    public long UpdatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
