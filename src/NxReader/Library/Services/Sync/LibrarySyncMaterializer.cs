/*
 * Defines two records: public counts of imported, updated and removed books and other synced
 * categories, and an internal state that pairs the final books with the links from remote content
 * ids to book ids and the unresolved ids.
 */
using CyveRel.Ebook.Core;

namespace NxReader.Library.Services.Sync;

public sealed record LibrarySyncMaterializationResult(
    int ImportedBooks,
    int UpdatedBooks,
    int RemovedBooks,
    int ReadingProgress,
    int ReadingBookmarks,
    int Favorites,
    int Collections,
    int UnmappedEntries);

internal sealed record RemoteEbookMappingState(
    IReadOnlyDictionary<string, BookRecord> FinalBooks,
    IReadOnlyDictionary<string, string> RemoteContentToBookId,
    IReadOnlySet<string> UnresolvedContentIds,
    int ImportedBooks,
    int UpdatedBooks,
    int RemovedBooks,
    int UnmappedEntries);
