/*
 * Describes one content binding in the "content_bindings" table, synced with the key-value
 * strategy: the provider holding a content item, where it sits there, its hash and whether it is
 * available.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("content_bindings", Strategy = SyncStrategy.KeyValue)]
public sealed class ContentBindingSyncEntity : SyncableEntity
{
    [Syncable("contentId")]
    public string ContentId { get; set; } = string.Empty;

    [Syncable("provider")]
    public string Provider { get; set; } = string.Empty;

    [Syncable("providerItemId")]
    public string? ProviderItemId { get; set; }

    [Syncable("relativePath")]
    public string? RelativePath { get; set; }

    [Syncable("exactHash")]
    public string? ExactHash { get; set; }

    [Syncable("isAvailable")]
    public bool IsAvailable { get; set; }

    /// <summary>
    /// Defaults to the current UTC tick count at construction, so a new binding counts as seen now
    /// unless this is assigned.
    /// </summary>
    [Syncable("lastSeenAtTicks")]
    public long LastSeenAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
