/*
 * Defines the sync records for library content, content signatures, per-user library entries and
 * reading progress. Each is tagged with a collection name and the LatestUpdatedAtTicksWins
 * strategy, and each field carries its own sync name. Tick fields default to the current UTC time
 * when an instance is created.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

[Syncable("content_items", Strategy = SyncStrategy.LatestUpdatedAtTicksWins)]
public sealed class LibraryContentItemEntity : SyncableEntity
{
    [Syncable("kind")]
    public string Kind { get; set; } = string.Empty;

    [Syncable("primaryTitle")]
    public string PrimaryTitle { get; set; } = string.Empty;

    [Syncable("primaryAuthor")]
    public string? PrimaryAuthor { get; set; }

    [Syncable("primaryLanguage")]
    public string? PrimaryLanguage { get; set; }

    [Syncable("format")]
    public string? Format { get; set; }

    [Syncable("source")]
    public string? Source { get; set; }

    [Syncable("metadataJson")]
    public string? MetadataJson { get; set; }

    /// <summary>
    /// Stamped at construction only; an edited instance keeps its old value unless this is set
    /// again.
    /// </summary>
    [Syncable("updatedAtTicks")]
    public long UpdatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}

[Syncable("content_signatures", Strategy = SyncStrategy.LatestUpdatedAtTicksWins)]
public sealed class LibraryContentSignatureEntity : SyncableEntity
{
    [Syncable("contentId")]
    public string ContentId { get; set; } = string.Empty;

    [Syncable("signatureType")]
    public string SignatureType { get; set; } = string.Empty;

    [Syncable("signatureValue")]
    public string SignatureValue { get; set; } = string.Empty;

    [Syncable("weight")]
    public int Weight { get; set; }

    [Syncable("isStrong")]
    public bool IsStrong { get; set; }

    /// <summary>
    /// New signatures start active; clearing this keeps the row but marks it inactive.
    /// </summary>
    [Syncable("isActive")]
    public bool IsActive { get; set; } = true;

    [Syncable("observedAtTicks")]
    public long ObservedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}

[Syncable("library_entries", Strategy = SyncStrategy.LatestUpdatedAtTicksWins)]
public sealed class LibraryEntryEntity : SyncableEntity
{
    /// <summary>
    /// Entries default to being in the library when created.
    /// </summary>
    [Syncable("inMyLibrary")]
    public bool InMyLibrary { get; set; } = true;

    /// <summary>
    /// Null means no open time has been recorded.
    /// </summary>
    [Syncable("lastOpenedAtTicks")]
    public long? LastOpenedAtTicks { get; set; }
}

[Syncable("reading_progress", Strategy = SyncStrategy.LatestUpdatedAtTicksWins)]
public sealed class ReadingProgressSyncEntity : SyncableEntity
{
    [Syncable("locationKind")]
    public string LocationKind { get; set; } = string.Empty;

    /// <summary>
    /// Holds a JSON payload whose shape is given by LocationKind.
    /// </summary>
    [Syncable("locationPayloadJson")]
    public string LocationPayloadJson { get; set; } = string.Empty;

    [Syncable("updatedAtTicks")]
    public long UpdatedAtTicks { get; set; } = DateTime.UtcNow.Ticks;
}
