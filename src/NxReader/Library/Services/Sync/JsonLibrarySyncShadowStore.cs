/*
 * Saves the library sync shadow state as one JSON file in the user's app data folder and reads it
 * back. Loads and saves on the same instance share one semaphore, so a load never overlaps a save
 * made through this store. A load returns the empty state when the file is missing or can't be
 * read, and replaces any list the JSON left null with an empty array, so callers never receive
 * null lists.
 */
using System.Text.Json;
using CyveRel.Services;

namespace NxReader.Library.Services.Sync;

public sealed class JsonLibrarySyncShadowStore : ILibrarySyncShadowStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match them without regard to case on read;
    /// output stays on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly SemaphoreSlim _gate = new(1, 1);

    private string FilePath => AppDataPaths.CombineUser("library-sync-shadow.json");

    public async Task<LibrarySyncShadowState> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws here, before the try block, so the finally block never
        // releases a gate that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath))
            {
                return LibrarySyncShadowState.Empty;
            }

            await using var stream = File.OpenRead(FilePath);
            var state = await JsonSerializer.DeserializeAsync<LibrarySyncShadowState>(
                    stream,
                    JsonOptions,
                    cancellationToken)
                .ConfigureAwait(false);
            return Normalize(state);
        }
        catch
        {
            // Any failure, such as malformed JSON, an IO error or cancellation during the read,
            // returns the empty state instead of throwing.
            return LibrarySyncShadowState.Empty;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(LibrarySyncShadowState state, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // File.Create truncates an existing file, so the previous state is overwritten rather
            // than appended to.
            await using var stream = File.Create(FilePath);
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deserialization leaves a list null when the JSON omits it or stores null. Each such list
    /// becomes an empty array, and a null document becomes Empty.
    /// </summary>
    private static LibrarySyncShadowState Normalize(LibrarySyncShadowState? state)
    {
        if (state is null)
        {
            return LibrarySyncShadowState.Empty;
        }

        return state with
        {
            ContentItems = state.ContentItems ?? Array.Empty<LibraryContentItemEntity>(),
            ContentSignatures = state.ContentSignatures ?? Array.Empty<LibraryContentSignatureEntity>(),
            LibraryEntries = state.LibraryEntries ?? Array.Empty<LibraryEntryEntity>(),
            ReadingProgress = state.ReadingProgress ?? Array.Empty<ReadingProgressSyncEntity>(),
            ReadingBookmarks = state.ReadingBookmarks ?? Array.Empty<ReadingBookmarkSyncEntity>(),
            Favorites = state.Favorites ?? Array.Empty<FavoriteSyncEntity>(),
            Collections = state.Collections ?? Array.Empty<LibraryCollectionSyncEntity>(),
            CollectionItems = state.CollectionItems ?? Array.Empty<LibraryCollectionItemSyncEntity>(),
            ContentBindings = state.ContentBindings ?? Array.Empty<ContentBindingSyncEntity>(),
            LibrarySources = state.LibrarySources ?? Array.Empty<LibrarySourceSyncEntity>(),
        };
    }
}
