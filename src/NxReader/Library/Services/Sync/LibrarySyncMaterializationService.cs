/*
 * Rebuilds this device's local library from the rows synced for the current user, then writes the
 * result back into the ebook index, the favorites list, the web article store and the local
 * library roots. MaterializeAsync drives everything in a fixed order. It loads the non-deleted
 * sync rows and reconciles local roots with the synced sources. It then gives local books and web
 * articles content ids, matches remote entries to them, and falls back to an optional reader
 * resolver for anything still unmatched. Last it builds positions, bookmarks and collections,
 * saves the snapshot and favorites, and writes every row tied to a still-unresolved content id
 * into the shadow store. The one piece of state shared between helpers is the resolvedBooks
 * dictionary: EnsureMappedBookAsync and ReplaceResolvedBookContentId change it in place while
 * MapRemoteEbookEntriesAsync iterates over it.
 */
#nullable enable
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using NextUI.Sync.Storage;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Every field is readonly and set only in the constructor. Each MaterializeAsync call builds its
/// own working dictionaries, lists and counters, so no per-run data is kept on the instance between
/// calls.
/// </summary>
public sealed class LibrarySyncMaterializationService : ILibrarySyncMaterializationService
{
    /// <summary>
    /// Used when the constructor receives no timeout. It caps how long each started root scan is
    /// polled before materialization moves on.
    /// </summary>
    private static readonly TimeSpan DefaultRootScanSettleTimeout = TimeSpan.FromSeconds(15);
    private readonly ISyncableDbContextAccessor _dbContexts;
    private readonly ILibraryContentIdentityService _identityService;
    private readonly ILibraryIndexStore _libraryIndexStore;
    private readonly IEbookLibraryService _ebookLibraryService;
    private readonly ILocalLibraryService _localLibraryService;
    private readonly IFavoriteStore _favoriteStore;
    private readonly IWebArticleStore _webArticleStore;
    private readonly ILibrarySyncShadowStore _shadowStore;
    private readonly ILibrarySourceLocationResolver _sourceLocationResolver;
    /// <summary>
    /// A per-scan ceiling, not a total for the run. With the 15 second default and the 250 ms poll
    /// delay, each scanned root gets roughly 60 status checks before the wait gives up.
    /// </summary>
    private readonly TimeSpan _rootScanSettleTimeout;
    /// <summary>
    /// Optional. When it is null, ResolveExternalReaderBookIdAsync returns null for every id, so
    /// every reader-side fallback fails and those content ids stay unresolved and counted as
    /// unmapped.
    /// </summary>
    private readonly IReaderSyncContentResolver? _readerContentResolver;

    public LibrarySyncMaterializationService(
        ISyncableDbContextAccessor dbContexts,
        ILibraryContentIdentityService identityService,
        ILibraryIndexStore libraryIndexStore,
        IEbookLibraryService ebookLibraryService,
        ILocalLibraryService localLibraryService,
        IFavoriteStore favoriteStore,
        IWebArticleStore webArticleStore,
        ILibrarySyncShadowStore shadowStore,
        ILibrarySourceLocationResolver sourceLocationResolver,
        TimeSpan? rootScanSettleTimeout = null,
        IReaderSyncContentResolver? readerContentResolver = null)
    {
        _dbContexts = dbContexts;
        _identityService = identityService;
        _libraryIndexStore = libraryIndexStore;
        _ebookLibraryService = ebookLibraryService;
        _localLibraryService = localLibraryService;
        _favoriteStore = favoriteStore;
        _webArticleStore = webArticleStore;
        _shadowStore = shadowStore;
        _sourceLocationResolver = sourceLocationResolver;
        // A null argument picks the 15 second default. TimeSpan.Zero or a negative value makes
        // WaitForRootScanToSettleAsync return without polling at all.
        _rootScanSettleTimeout = rootScanSettleTimeout ?? DefaultRootScanSettleTimeout;
        _readerContentResolver = readerContentResolver;
    }

    /// <summary>
    /// Runs one full read-side pass and returns its counts. It throws InvalidOperationException
    /// when no syncable db context exists for the current user. Cancellation is checked inside
    /// every loop that awaits per item, so a cancelled run can stop after some local writes, such
    /// as root changes or web article saves, have already been made.
    /// </summary>
    public async Task<LibrarySyncMaterializationResult> MaterializeAsync(CancellationToken cancellationToken = default)
    {
        SyncableDbContext? dbContext = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Syncable db context is not available for the current user.");

        var contentItemStore = dbContext.GetStore<LibraryContentItemEntity>();
        var signatureStore = dbContext.GetStore<LibraryContentSignatureEntity>();
        var entryStore = dbContext.GetStore<LibraryEntryEntity>();
        var progressStore = dbContext.GetStore<ReadingProgressSyncEntity>();
        var bookmarkStore = dbContext.GetStore<ReadingBookmarkSyncEntity>();
        var favoriteStore = dbContext.GetStore<FavoriteSyncEntity>();
        var collectionStore = dbContext.GetStore<LibraryCollectionSyncEntity>();
        var collectionItemStore = dbContext.GetStore<LibraryCollectionItemSyncEntity>();
        var bindingStore = dbContext.GetStore<ContentBindingSyncEntity>();
        var sourceStore = dbContext.GetStore<LibrarySourceSyncEntity>();

        // The web article store is initialized before any of its reads or writes later in this
        // method.
        await _webArticleStore.InitializeAsync(cancellationToken).ConfigureAwait(false);

        // Soft-deleted rows are filtered out of every table here. They therefore never map, never
        // count and never reach the shadow state. Content items are keyed by Id with ordinal
        // comparison, and ToDictionary throws if two non-deleted rows share an Id.
        var contentItems = (await contentItemStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToDictionary(x => x.Id, StringComparer.Ordinal);
        var signatures = (await signatureStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var entries = (await entryStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var progressEntities = (await progressStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var bookmarkEntities = (await bookmarkStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var favoriteEntities = (await favoriteStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var collectionEntities = (await collectionStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var collectionItemEntities = (await collectionItemStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var bindingEntities = (await bindingStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();
        var sourceEntities = (await sourceStore.QueryAsync().ConfigureAwait(false))
            .Where(x => !x.IsDeleted)
            .ToList();

        // The first pass creates missing roots and aligns their enabled, shared and metadata
        // state. Because scans are not forced, only roots created or re-enabled in this pass are
        // scanned.
        await EnsureLocalRootsFromSourcesAsync(sourceEntities, forceScanExistingEnabledRoots: false, cancellationToken).ConfigureAwait(false);

        // The snapshot is loaded once. The retry below resolves books again against this same
        // snapshot instead of reloading it.
        var snapshot = await _libraryIndexStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var existingFavorites = await _favoriteStore.GetFavoritesAsync(cancellationToken).ConfigureAwait(false);
        var resolvedBooks = await ResolveLocalBooksAsync(snapshot, cancellationToken).ConfigureAwait(false);
        var resolvedWebArticles = await ResolveLocalWebArticlesAsync(cancellationToken).ConfigureAwait(false);

        // Only entries flagged InMyLibrary take part. The entry Id serves as the content id: it is
        // looked up in contentItems and is later compared with resolved content ids.
        var remoteLibraryEntries = entries
            .Where(x => x.InMyLibrary)
            .ToDictionary(x => x.Id, StringComparer.Ordinal);
        // An entry is a web entry only when its content item exists and has Kind "web_article". An
        // entry with no matching content item falls into the ebook set.
        var remoteWebEntries = remoteLibraryEntries
            .Where(x => contentItems.TryGetValue(x.Key, out var item) &&
                        string.Equals(item.Kind, "web_article", StringComparison.Ordinal))
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        var remoteEbookEntries = remoteLibraryEntries
            .Where(x => !remoteWebEntries.ContainsKey(x.Key))
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        // The favorite row Id is treated as a content id and is resolved to a book id further
        // down.
        var remoteFavoriteContentIds = new HashSet<string>(favoriteEntities.Select(x => x.Id), StringComparer.Ordinal);
        // Bindings are grouped per content id so the matching and reader-resolution helpers can
        // fetch them with one lookup.
        var bindingsByContentId = bindingEntities
            .GroupBy(x => x.ContentId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<ContentBindingSyncEntity>)group.ToList(), StringComparer.Ordinal);

        var remoteWebContentToArticleId = new Dictionary<string, string>(StringComparer.Ordinal);
        var remoteEbookMapping = await MapRemoteEbookEntriesAsync(
            remoteEbookEntries,
            remoteLibraryEntries,
            bindingsByContentId,
            resolvedBooks,
            cancellationToken).ConfigureAwait(false);

        // The retry runs at most once, and only when ebook entries stayed unmapped while some
        // synced source is enabled. It forces scans of the enabled roots, rebuilds resolvedBooks
        // from scratch and maps every ebook entry again. The first mapping and its counts are then
        // discarded in favour of the second.
        if (ShouldRetryRemoteEbookReplay(remoteEbookMapping, sourceEntities))
        {
            await EnsureLocalRootsFromSourcesAsync(sourceEntities, forceScanExistingEnabledRoots: true, cancellationToken).ConfigureAwait(false);
            resolvedBooks = await ResolveLocalBooksAsync(snapshot, cancellationToken).ConfigureAwait(false);
            remoteEbookMapping = await MapRemoteEbookEntriesAsync(
                remoteEbookEntries,
                remoteLibraryEntries,
                bindingsByContentId,
                resolvedBooks,
                cancellationToken).ConfigureAwait(false);
        }

        // Copied into fresh dictionaries so the reader fallback and the web steps below can add to
        // them without touching the mapping result.
        var finalBooks = new Dictionary<string, BookRecord>(remoteEbookMapping.FinalBooks, StringComparer.Ordinal);
        var remoteContentToBookId = new Dictionary<string, string>(remoteEbookMapping.RemoteContentToBookId, StringComparer.Ordinal);
        var remoteContentToReaderBookId = new Dictionary<string, string>(StringComparer.Ordinal);
        var importedBooks = remoteEbookMapping.ImportedBooks;
        var updatedBooks = remoteEbookMapping.UpdatedBooks;
        var removedBooks = remoteEbookMapping.RemovedBooks;
        var unmappedEntries = remoteEbookMapping.UnmappedEntries;
        // A separate set is made so ids the reader resolver recovers can be removed while the loop
        // below still walks the mapping's original list.
        var unresolvedContentIds = new HashSet<string>(remoteEbookMapping.UnresolvedContentIds, StringComparer.Ordinal);

        // Entries with neither a resolvable local source nor a reader-backed content location remain unresolved.
        foreach (var remoteContentId in remoteEbookMapping.UnresolvedContentIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var readerBookId = await ResolveExternalReaderBookIdAsync(
                remoteContentId,
                bindingsByContentId,
                contentItems,
                cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(readerBookId))
            {
                continue;
            }

            remoteContentToReaderBookId[remoteContentId] = readerBookId;
            // The count drops only when the id really left the set, and the guard keeps it from
            // going negative. For example, 3 unmapped ebook entries with one recovered by the
            // reader resolver leave unmappedEntries at 2.
            if (unresolvedContentIds.Remove(remoteContentId) && unmappedEntries > 0)
            {
                unmappedEntries--;
            }
        }

        // Every remote web entry is matched to, or created as, a local article. An entry that
        // yields no article joins the unresolved set, which carries it into the shadow state.
        foreach (var (remoteContentId, entry) in remoteWebEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resolvedWeb = await EnsureMappedWebArticleAsync(
                remoteContentId,
                entry,
                contentItems,
                resolvedWebArticles,
                cancellationToken).ConfigureAwait(false);
            if (resolvedWeb?.Article == null)
            {
                unresolvedContentIds.Add(remoteContentId);
                unmappedEntries++;
                continue;
            }

            remoteWebContentToArticleId[remoteContentId] = resolvedWeb.Article.Id;
        }

        // Local articles whose content id is absent from the remote web entries are deleted.
        // Articles without a content id are left alone. Articles created in the loop above were
        // added to resolvedWebArticles under the remote content id, so they survive this cleanup.
        foreach (var article in resolvedWebArticles.Values)
        {
            if (article.ContentId == null)
            {
                continue;
            }

            if (!remoteWebEntries.ContainsKey(article.ContentId))
            {
                await _webArticleStore.DeleteArticleAsync(article.Article.Id, cancellationToken).ConfigureAwait(false);
            }
        }

        // Collects content ids that only appear in progress or bookmark rows. Ids that are ebook
        // entries are excluded, mapped or not, because the earlier loop already gave unmapped
        // ebook ids to the reader resolver. Skipping them keeps unmappedEntries from counting them
        // twice.
        var remoteTrackedContentIds = progressEntities
            .Select(x => x.Id)
            .Concat(bookmarkEntities.Select(x => x.ContentId))
            .Where(x => !string.IsNullOrWhiteSpace(x) &&
                        !remoteEbookEntries.ContainsKey(x) &&
                        !remoteContentToBookId.ContainsKey(x) &&
                        !remoteWebContentToArticleId.ContainsKey(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Each tracked id that the reader resolver cannot place is added to the unresolved set and
        // counted once, since the Distinct above removed duplicates between progress and bookmark
        // rows.
        foreach (var trackedContentId in remoteTrackedContentIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var externalReaderBookId = await ResolveExternalReaderBookIdAsync(
                trackedContentId,
                bindingsByContentId,
                contentItems,
                cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(externalReaderBookId))
            {
                unresolvedContentIds.Add(trackedContentId);
                unmappedEntries++;
                continue;
            }

            remoteContentToReaderBookId[trackedContentId] = externalReaderBookId;
        }

        // Smart collections are kept from the local snapshot as they are, because sync carries
        // only user collections. Those are rebuilt from the synced rows below. A null Collections
        // list is treated as empty.
        var finalCollections = (snapshot.Collections ?? Array.Empty<BookCollection>())
            .Where(x => x.Kind == BookCollectionKind.Smart)
            .ToList();
        var finalPositions = new List<ReadingPosition>();
        // The progress row Id is the content id. A row is skipped when that id maps to no book id,
        // or when its location kind or payload cannot be read. UpdatedAtTicks is read as UTC
        // ticks.
        foreach (var progress in progressEntities)
        {
            if (!TryResolveSyncedBookId(progress.Id, remoteContentToBookId, remoteContentToReaderBookId, out var bookId) ||
                !TryParseReaderLocation(progress.LocationKind, progress.LocationPayloadJson, out var chapterIndex, out var cfi))
            {
                continue;
            }

            finalPositions.Add(new ReadingPosition(
                bookId,
                chapterIndex,
                cfi,
                new DateTimeOffset(progress.UpdatedAtTicks, TimeSpan.Zero)));
        }

        // Bookmarks follow the same rules as progress, except that the content id comes from
        // ContentId and the row Id becomes the local bookmark id.
        var finalBookmarks = new List<BookmarkEntry>();
        foreach (var bookmark in bookmarkEntities)
        {
            if (!TryResolveSyncedBookId(bookmark.ContentId, remoteContentToBookId, remoteContentToReaderBookId, out var bookId) ||
                !TryParseReaderLocation(bookmark.LocationKind, bookmark.LocationPayloadJson, out var chapterIndex, out var cfi))
            {
                continue;
            }

            // The id keeps everything after its first colon when that colon is not at position 0.
            // For example, "ebook:abc" becomes "abc" and "web:x:y" becomes "x:y". Both "abc" and
            // ":abc" come through unchanged.
            finalBookmarks.Add(new BookmarkEntry(
                StripBookmarkDomain(GetBookmarkDomain(bookmark.Id), bookmark.Id),
                bookId,
                chapterIndex,
                cfi,
                bookmark.Note,
                new DateTimeOffset(bookmark.CreatedAtTicks, TimeSpan.Zero)));
        }

        // Every collection whose Source is not "web" in any casing, a null Source included,
        // becomes a local user collection. Its id loses an "ebook:" prefix. Items that resolve to
        // no book id are dropped and repeated book ids are kept once.
        foreach (var collection in collectionEntities.Where(x => !string.Equals(x.Source, "web", StringComparison.OrdinalIgnoreCase)))
        {
            var localCollectionId = StripCollectionDomain("ebook", collection.Id);
            var bookIds = collectionItemEntities
                .Where(x => string.Equals(x.CollectionId, collection.Id, StringComparison.Ordinal))
                .Select(x => TryResolveSyncedBookId(x.ContentId, remoteContentToBookId, remoteContentToReaderBookId, out var bookId) ? bookId : null)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .ToList();
            finalCollections.Add(new BookCollection(
                localCollectionId,
                collection.Name,
                collection.Color,
                BookCollectionKind.User,
                null,
                new DateTimeOffset(collection.CreatedAtTicks, TimeSpan.Zero),
                bookIds,
                NormalizeCollectionSource(collection.Source)));
        }

        // Web collections go to the web article store instead of the snapshot, with their items
        // mapped through the web content-to-article map built above.
        await ApplyWebCollectionsAsync(
            collectionEntities.Where(x => string.Equals(x.Source, "web", StringComparison.OrdinalIgnoreCase)).ToList(),
            collectionItemEntities,
            remoteWebContentToArticleId,
            cancellationToken).ConfigureAwait(false);

        // Books are ordered from most recently opened. A null LastOpenedAt sorts as
        // DateTimeOffset.MinValue, so never-opened books come last.
        var finalSnapshot = new LibraryIndexSnapshot(
            finalBooks.Values.OrderByDescending(x => x.LastOpenedAt ?? DateTimeOffset.MinValue).ToList(),
            finalPositions,
            finalBookmarks,
            finalCollections);

        await _libraryIndexStore.SaveAsync(finalSnapshot, cancellationToken).ConfigureAwait(false);
        // The snapshot cache is invalidated only after the save has completed.
        _ebookLibraryService.InvalidateSnapshotCache();

        // Remote favorites become book ids through the library mapping first and the reader
        // mapping second. Ids that resolve to neither are dropped.
        var finalFavoriteBookIds = new HashSet<string>(
            remoteFavoriteContentIds
                .Select(x => TryResolveSyncedBookId(x, remoteContentToBookId, remoteContentToReaderBookId, out var bookId) ? bookId : null)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>(),
            StringComparer.Ordinal);

        // A local favorite is kept only when its book is known and has no content id. Such a book
        // cannot appear in the remote favorite set, so without this step replacing the list would
        // always drop it.
        foreach (var existingFavorite in existingFavorites)
        {
            if (resolvedBooks.TryGetValue(existingFavorite, out var localState) &&
                string.IsNullOrWhiteSpace(localState.ContentId))
            {
                finalFavoriteBookIds.Add(existingFavorite);
            }
        }

        // The favorites list is replaced as a whole, so any local favorite that was not re-added
        // above is removed.
        await _favoriteStore.ReplaceFavoritesAsync(finalFavoriteBookIds, cancellationToken).ConfigureAwait(false);

        // The shadow state keeps every row tied to an unresolved content id. It also keeps each
        // collection with at least one unresolved item, the bindings of unresolved ids, and the
        // sources whose provider appears on those bindings. Blank providers and "local_fs" are
        // excluded from that provider set.
        var unresolvedCollectionIds = collectionItemEntities
            .Where(x => unresolvedContentIds.Contains(x.ContentId))
            .Select(x => x.CollectionId)
            .ToHashSet(StringComparer.Ordinal);
        var unresolvedBindings = bindingEntities.Where(x => unresolvedContentIds.Contains(x.ContentId)).ToList();
        var unresolvedSourceProviders = unresolvedBindings
            .Select(x => x.Provider)
            .Where(x => !string.IsNullOrWhiteSpace(x) && !string.Equals(x, "local_fs", StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
        var unresolvedSources = sourceEntities
            .Where(x => unresolvedSourceProviders.Contains(x.Provider))
            .ToList();
        await _shadowStore.SaveAsync(
            new LibrarySyncShadowState(
                contentItems.Values.Where(x => unresolvedContentIds.Contains(x.Id)).ToList(),
                signatures.Where(x => unresolvedContentIds.Contains(x.ContentId)).ToList(),
                entries.Where(x => unresolvedContentIds.Contains(x.Id)).ToList(),
                progressEntities.Where(x => unresolvedContentIds.Contains(x.Id)).ToList(),
                bookmarkEntities.Where(x => unresolvedContentIds.Contains(x.ContentId)).ToList(),
                favoriteEntities.Where(x => unresolvedContentIds.Contains(x.Id)).ToList(),
                collectionEntities.Where(x => unresolvedCollectionIds.Contains(x.Id)).ToList(),
                collectionItemEntities.Where(x => unresolvedContentIds.Contains(x.ContentId)).ToList(),
                unresolvedBindings,
                unresolvedSources),
            cancellationToken).ConfigureAwait(false);

        // The collection count covers every non-deleted collection row, ebook and web alike,
        // whether or not its items resolved.
        return new LibrarySyncMaterializationResult(
            importedBooks,
            updatedBooks,
            removedBooks,
            finalPositions.Count,
            finalBookmarks.Count,
            finalFavoriteBookIds.Count,
            collectionEntities.Count,
            unmappedEntries);
    }

    /// <summary>
    /// Gives the reader resolver the bindings for the id, or an empty list when there are none, and
    /// the content item, or null when it is absent.
    /// </summary>
    private async Task<string?> ResolveExternalReaderBookIdAsync(
        string contentId,
        IReadOnlyDictionary<string, IReadOnlyList<ContentBindingSyncEntity>> bindingsByContentId,
        IReadOnlyDictionary<string, LibraryContentItemEntity> contentItemsById,
        CancellationToken cancellationToken)
    {
        if (_readerContentResolver == null)
        {
            return null;
        }

        var bindings = bindingsByContentId.TryGetValue(contentId, out var matchedBindings)
            ? matchedBindings
            : Array.Empty<ContentBindingSyncEntity>();
        contentItemsById.TryGetValue(contentId, out var contentItem);
        return await _readerContentResolver.ResolveReaderBookIdAsync(bindings, contentItem, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keyed by local article Id, with the content id taken from the identity service. Later
    /// lookups by content id scan the Values linearly.
    /// </summary>
    private async Task<Dictionary<string, ResolvedWebArticleState>> ResolveLocalWebArticlesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<WebArticle> articles = await _webArticleStore.ListArticlesAsync(cancellationToken).ConfigureAwait(false);
        var resolved = new Dictionary<string, ResolvedWebArticleState>(StringComparer.Ordinal);
        foreach (WebArticle article in articles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var identity = await _identityService.ResolveWebArticleAsync(article, cancellationToken).ConfigureAwait(false);
            resolved[article.Id] = new ResolvedWebArticleState(article.Id, identity.ContentId, article);
        }

        return resolved;
    }

    /// <summary>
    /// Has three outcomes. An article already holding this content id is reused, and only its
    /// last-read time is updated, when the entry carries one. Otherwise the content item's metadata
    /// must supply a URL: an article found under that URL is merged and saved, or a new article is
    /// created whose Id is the content id. Any result is also written into resolvedArticles, so the
    /// later cleanup keeps it.
    /// </summary>
    private async Task<ResolvedWebArticleState?> EnsureMappedWebArticleAsync(
        string contentId,
        LibraryEntryEntity entry,
        IReadOnlyDictionary<string, LibraryContentItemEntity> contentItemsById,
        Dictionary<string, ResolvedWebArticleState> resolvedArticles,
        CancellationToken cancellationToken)
    {
        var existing = resolvedArticles.Values.FirstOrDefault(x => string.Equals(x.ContentId, contentId, StringComparison.Ordinal));
        if (existing != null)
        {
            if (entry.LastOpenedAtTicks is long lastOpenedAtTicks)
            {
                await _webArticleStore.UpdateLastReadAtAsync(existing.Article.Id, new DateTimeOffset(lastOpenedAtTicks, TimeSpan.Zero), cancellationToken).ConfigureAwait(false);
            }

            return existing;
        }

        // A missing content item or unusable metadata returns null, and the caller then counts the
        // entry as unmapped.
        if (!contentItemsById.TryGetValue(contentId, out var item))
        {
            return null;
        }

        if (!TryParseWebArticleMetadata(item, out var metadata) || string.IsNullOrWhiteSpace(metadata.Url))
        {
            return null;
        }

        WebArticle? existingArticle = await _webArticleStore.GetArticleByUrlAsync(metadata.Url!, cancellationToken).ConfigureAwait(false);
        WebArticle article;
        if (existingArticle != null)
        {
            // Only the title requires a non-blank value to override. The other fields override
            // whenever they are non-null. Metadata values already fall back to the content item's
            // own title, author, source and language, so the existing article's value wins only
            // when both of those are missing.
            article = existingArticle with
            {
                Title = string.IsNullOrWhiteSpace(metadata.Title) ? existingArticle.Title : metadata.Title!,
                Author = metadata.Author ?? existingArticle.Author,
                SiteName = metadata.SiteName ?? existingArticle.SiteName,
                Language = metadata.Language ?? existingArticle.Language,
                PublishedTime = metadata.PublishedTime ?? existingArticle.PublishedTime,
                LastReadAt = entry.LastOpenedAtTicks is long existingLastOpenedAtTicks
                    ? new DateTimeOffset(existingLastOpenedAtTicks, TimeSpan.Zero)
                    : existingArticle.LastReadAt
            };
        }
        else
        {
            // A new article takes the content id as its Id. Its added time is the entry's
            // last-opened time, or the current UTC time when there is none, and its HTML is empty
            // when the metadata has none.
            article = new WebArticle(
                contentId,
                metadata.Url!,
                metadata.Title ?? item.PrimaryTitle,
                metadata.Author ?? item.PrimaryAuthor,
                metadata.SiteName ?? item.Source,
                metadata.Excerpt,
                metadata.Language ?? item.PrimaryLanguage,
                metadata.PublishedTime,
                entry.LastOpenedAtTicks is long addedAtTicks
                    ? new DateTimeOffset(addedAtTicks, TimeSpan.Zero)
                    : DateTimeOffset.UtcNow,
                metadata.ContentHtml ?? string.Empty,
                entry.LastOpenedAtTicks is long lastReadTicks
                    ? new DateTimeOffset(lastReadTicks, TimeSpan.Zero)
                    : null);
        }

        await _webArticleStore.SaveArticleAsync(article, cancellationToken).ConfigureAwait(false);
        var resolved = new ResolvedWebArticleState(article.Id, contentId, article);
        resolvedArticles[article.Id] = resolved;
        return resolved;
    }

    /// <summary>
    /// The existing collections are listed before any save, so the final loop considers only
    /// collections that were present at the start. Each synced web collection is saved under its id
    /// without the "web:" prefix. Its membership is then diffed: articles not wanted are removed
    /// and wanted ones are added. Items whose content id mapped to no article are ignored.
    /// </summary>
    private async Task ApplyWebCollectionsAsync(
        IReadOnlyList<LibraryCollectionSyncEntity> webCollections,
        IReadOnlyList<LibraryCollectionItemSyncEntity> collectionItems,
        IReadOnlyDictionary<string, string> remoteWebContentToArticleId,
        CancellationToken cancellationToken)
    {
        var existingCollections = await _webArticleStore.ListCollectionsAsync(cancellationToken).ConfigureAwait(false);
        var desiredCollectionIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (LibraryCollectionSyncEntity collection in webCollections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localCollectionId = StripCollectionDomain("web", collection.Id);
            desiredCollectionIds.Add(localCollectionId);
            await _webArticleStore.SaveCollectionAsync(
                new WebCollection(
                    localCollectionId,
                    collection.Name,
                    collection.Color,
                    new DateTimeOffset(collection.CreatedAtTicks, TimeSpan.Zero)),
                cancellationToken).ConfigureAwait(false);

            var desiredArticleIds = collectionItems
                .Where(x => string.Equals(x.CollectionId, collection.Id, StringComparison.Ordinal))
                .Select(x => remoteWebContentToArticleId.TryGetValue(x.ContentId, out var articleId) ? articleId : null)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .ToHashSet(StringComparer.Ordinal);
            var currentArticles = await _webArticleStore.GetCollectionArticlesAsync(localCollectionId, cancellationToken).ConfigureAwait(false);
            var currentArticleIds = currentArticles.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);

            foreach (var articleId in currentArticleIds.Except(desiredArticleIds).ToList())
            {
                await _webArticleStore.RemoveFromCollectionAsync(localCollectionId, articleId, cancellationToken).ConfigureAwait(false);
            }

            foreach (var articleId in desiredArticleIds.Except(currentArticleIds))
            {
                await _webArticleStore.AddToCollectionAsync(localCollectionId, articleId, cancellationToken).ConfigureAwait(false);
            }
        }

        // Any local web collection that no synced web collection maps to is deleted, including all
        // of them when no web collections were synced.
        foreach (WebCollection collection in existingCollections)
        {
            if (!desiredCollectionIds.Contains(collection.Id))
            {
                await _webArticleStore.DeleteCollectionAsync(collection.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Produces two kinds of state. Snapshot books are keyed by book Id. Indexed local books that
    /// no snapshot book claimed are keyed "local:{localId}" and carry no BookId or CurrentBook.
    /// EnsureMappedBookAsync can later import those local-only states into the ebook library.
    /// </summary>
    private async Task<Dictionary<string, ResolvedLocalBookState>> ResolveLocalBooksAsync(
        LibraryIndexSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var resolved = new Dictionary<string, ResolvedLocalBookState>(StringComparer.Ordinal);
        var indexedByLocalId = await LoadIndexedBooksAsync(cancellationToken).ConfigureAwait(false);
        var roots = await _localLibraryService.GetRootsAsync(cancellationToken).ConfigureAwait(false) ?? Array.Empty<LocalLibraryRoot>();
        var rootsById = roots.ToDictionary(x => x.Id);

        foreach (var book in snapshot.Books)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localInfo = await _localLibraryService.GetBookInfoByFilePathAsync(book.FilePath, cancellationToken).ConfigureAwait(false);
            // Resolved as the projection resolves it, so a book with no local-library record (an
            // imported file) maps to the content id it was projected under.
            var contentId = (await _identityService.ResolveBookAsync(book, localInfo, cancellationToken).ConfigureAwait(false)).ContentId;

            resolved[book.Id] = new ResolvedLocalBookState(
                book.Id,
                contentId,
                book,
                localInfo,
                localInfo == null ? Array.Empty<ResolvedContentBindingLocation>() : ResolveBindings(localInfo, rootsById, _sourceLocationResolver),
                ImportedDuringMaterialization: false);
            // A local record is claimed only when the book also resolved to a content id. A
            // snapshot book with a null content id therefore leaves its local record to appear
            // again as a "local:" entry.
            if (contentId != null && localInfo != null)
            {
                indexedByLocalId.Remove(localInfo.Book.Id);
            }
        }

        foreach (var localInfo in indexedByLocalId.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The identity service takes a BookRecord, so one is built from the local record. It
            // is used only for this call and is never stored.
            var identity = await _identityService.ResolveBookAsync(
                CreateProbeBookRecord(localInfo),
                localInfo,
                cancellationToken).ConfigureAwait(false);
            resolved[$"local:{localInfo.Book.Id}"] = new ResolvedLocalBookState(
                null,
                identity.ContentId,
                null,
                localInfo,
                ResolveBindings(localInfo, rootsById, _sourceLocationResolver),
                ImportedDuringMaterialization: false);
        }

        return resolved;
    }

    /// <summary>
    /// Finds the state for a content id, first by content id and then by binding match, which also
    /// rebinds the state to this id. A state that already has a book is returned unchanged. A state
    /// with local info is imported into the ebook library. A missing state returns null. A state
    /// with no book that cannot be imported comes back unchanged, and the caller counts it as
    /// unmapped.
    /// </summary>
    private async Task<ResolvedLocalBookState?> EnsureMappedBookAsync(
        string contentId,
        IReadOnlyDictionary<string, IReadOnlyList<ContentBindingSyncEntity>> bindingsByContentId,
        Dictionary<string, ResolvedLocalBookState> resolvedBooks,
        CancellationToken cancellationToken)
    {
        var existing = resolvedBooks.Values.FirstOrDefault(x => string.Equals(x.ContentId, contentId, StringComparison.Ordinal));
        if (existing == null)
        {
            existing = FindBindingMatchedBookState(contentId, bindingsByContentId, resolvedBooks);
            if (existing != null)
            {
                existing = ReplaceResolvedBookContentId(resolvedBooks, existing, contentId);
            }
        }

        if (existing == null)
        {
            return null;
        }

        if (existing.CurrentBook != null)
        {
            return existing;
        }

        if (existing.LocalBookInfo == null)
        {
            return existing;
        }

        // Asks the local library service for a book id, then loads that id from the ebook library
        // service. A blank id or a missing book stops the import.
        var localBookId = await _localLibraryService.EnsureReadableBookIdAsync(existing.LocalBookInfo.Book.Id, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(localBookId))
        {
            return existing;
        }

        var imported = await _ebookLibraryService.GetBookAsync(localBookId, cancellationToken).ConfigureAwait(false);
        if (imported == null)
        {
            return existing;
        }

        // The state is stored under the imported book id with the import flag set. The key it was
        // found under keeps its earlier value.
        var updated = existing with
        {
            BookId = imported.Id,
            CurrentBook = imported,
            ImportedDuringMaterialization = true
        };
        resolvedBooks[imported.Id] = updated;
        return updated;
    }

    /// <summary>
    /// Fetches the whole local index in one page by passing the total count as the limit. Records
    /// whose detail lookup returns null are dropped. A count of zero or less returns an empty map
    /// without listing anything.
    /// </summary>
    private async Task<Dictionary<int, LocalBookInfo>> LoadIndexedBooksAsync(CancellationToken cancellationToken)
    {
        var totalBooks = await _localLibraryService.CountBooksAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (totalBooks <= 0)
        {
            return new Dictionary<int, LocalBookInfo>();
        }

        var indexedBooks = await _localLibraryService.ListBooksAsync(query: null, limit: totalBooks, offset: 0, cancellationToken: cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<int, LocalBookInfo>();
        foreach (var book in indexedBooks)
        {
            var info = await _localLibraryService.GetBookInfoAsync(book.Id, cancellationToken).ConfigureAwait(false);
            if (info != null)
            {
                result[book.Id] = info;
            }
        }

        return result;
    }

    /// <summary>
    /// Looks only at the ebook mapping's unmapped count. Web entries and reader-resolved ids are
    /// handled after this decision, so they never trigger the retry.
    /// </summary>
    private bool ShouldRetryRemoteEbookReplay(
        RemoteEbookMappingState ebookMapping,
        IReadOnlyList<LibrarySourceSyncEntity> sourceEntities)
    {
        if (ebookMapping.UnmappedEntries <= 0)
        {
            return false;
        }

        // Existing sources replay automatically when the local library scans. After adding a source,
        // Sync can briefly observe the enabled source before the scan has indexed books, so read-side
        // materialization performs a bounded settle + replay for that persisted user action.
        return sourceEntities.Any(x => x.IsEnabled);
    }

    /// <summary>
    /// Works in two passes over shared state. The first pass maps each remote ebook entry to a
    /// local book, overlays the remote last-opened time and counts imports and updates. The second
    /// pass walks every local state that has a book: books without a content id are kept, books
    /// whose content id is not among the InMyLibrary entries are counted as removed and left out,
    /// and the rest are added only if the first pass did not already place a merged copy.
    /// </summary>
    private async Task<RemoteEbookMappingState> MapRemoteEbookEntriesAsync(
        IReadOnlyDictionary<string, LibraryEntryEntity> remoteEbookEntries,
        IReadOnlyDictionary<string, LibraryEntryEntity> remoteLibraryEntries,
        IReadOnlyDictionary<string, IReadOnlyList<ContentBindingSyncEntity>> bindingsByContentId,
        Dictionary<string, ResolvedLocalBookState> resolvedBooks,
        CancellationToken cancellationToken)
    {
        var finalBooks = new Dictionary<string, BookRecord>(StringComparer.Ordinal);
        var remoteContentToBookId = new Dictionary<string, string>(StringComparer.Ordinal);
        var unresolvedContentIds = new HashSet<string>(StringComparer.Ordinal);
        var importedBooks = 0;
        var updatedBooks = 0;
        var removedBooks = 0;
        var unmappedEntries = 0;

        foreach (var (contentId, entry) in remoteEbookEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resolved = await EnsureMappedBookAsync(contentId, bindingsByContentId, resolvedBooks, cancellationToken).ConfigureAwait(false);
            if (resolved?.CurrentBook == null)
            {
                unresolvedContentIds.Add(contentId);
                unmappedEntries++;
                continue;
            }

            // The `with` makes a copy, so the CurrentBook held in resolvedBooks stays untouched;
            // the second pass below can then still see the unmerged record.
            var mergedBook = resolved.CurrentBook with
            {
                LastOpenedAt = entry.LastOpenedAtTicks is long lastOpenedAtTicks
                    ? new DateTimeOffset(lastOpenedAtTicks, TimeSpan.Zero)
                    : resolved.CurrentBook.LastOpenedAt
            };

            finalBooks[mergedBook.Id] = mergedBook;
            remoteContentToBookId[contentId] = mergedBook.Id;
            if (resolved.ImportedDuringMaterialization)
            {
                importedBooks++;
            }
            else
            {
                updatedBooks++;
            }
        }

        foreach (var localState in resolvedBooks.Values.Where(x => x.CurrentBook != null))
        {
            if (localState.ContentId == null)
            {
                finalBooks[localState.CurrentBook!.Id] = localState.CurrentBook;
                continue;
            }

            // The check uses every InMyLibrary entry, web ones included. A book is therefore
            // dropped only when its content id is absent from the whole synced library, not merely
            // from the ebook entries.
            if (!remoteLibraryEntries.ContainsKey(localState.ContentId))
            {
                removedBooks++;
                continue;
            }

            // TryAdd keeps the merged copy from the first pass when one exists. For example, a
            // book mapped with a remote last-opened time keeps that time instead of the local one.
            finalBooks.TryAdd(localState.CurrentBook!.Id, localState.CurrentBook);
        }

        return new RemoteEbookMappingState(
            finalBooks,
            remoteContentToBookId,
            unresolvedContentIds,
            importedBooks,
            updatedBooks,
            removedBooks,
            unmappedEntries);
    }

    /// <summary>
    /// For each synced source, finds the matching local root by source identity and then by path,
    /// and creates it when the folder exists. It then aligns the root's enabled flag, shared flag
    /// and provider metadata, and scans the root when it was created enabled, when it was turned
    /// on, or when a forced scan is requested. A root is scanned at most once per call.
    /// </summary>
    private async Task EnsureLocalRootsFromSourcesAsync(
        IReadOnlyList<LibrarySourceSyncEntity> sourceEntities,
        bool forceScanExistingEnabledRoots,
        CancellationToken cancellationToken)
    {
        var roots = await _localLibraryService.GetRootsAsync(cancellationToken).ConfigureAwait(false) ?? Array.Empty<LocalLibraryRoot>();
        var rootsByPath = BuildRootsByPath(roots);
        var rootsBySourceIdentity = BuildRootsBySourceIdentity(roots);
        var scannedRootIds = new HashSet<int>();
        var requiresSharedLocalReplayScan = false;

        foreach (var source in sourceEntities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sources with no resolvable registration are skipped entirely.
            if (!_sourceLocationResolver.TryResolveExistingRootRegistration(source, out var registration))
            {
                continue;
            }

            var normalizedPath = NormalizePath(registration.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                continue;
            }

            var createdThisPass = false;
            // A blank identity key disables identity matching, so the root is then found by
            // normalized path alone.
            var sourceIdentityKey = LocalLibraryRootProviderMetadataResolver.BuildIdentityKey(registration);
            var hasSourceIdentity = !string.IsNullOrWhiteSpace(sourceIdentityKey);
            var localRoot = hasSourceIdentity && rootsBySourceIdentity.TryGetValue(sourceIdentityKey, out var identityRoot)
                ? identityRoot
                : null;
            // Path lookup ignores case because BuildRootsByPath uses an OrdinalIgnoreCase
            // comparer. Once the lookup fails, registration is replaced by the creation
            // registration, which the metadata comparison below then uses. The lookup after
            // creation still uses the earlier normalizedPath and identity key.
            if (localRoot == null && !rootsByPath.TryGetValue(normalizedPath, out localRoot))
            {
                if (forceScanExistingEnabledRoots &&
                    string.Equals(source.Provider, "local_fs", StringComparison.Ordinal))
                {
                    // Set before the creation attempt, so a local_fs source whose folder is
                    // missing still triggers the shared-root replay after the loop.
                    requiresSharedLocalReplayScan = true;
                }

                if (!_sourceLocationResolver.TryCreateRootRegistration(source, out registration) ||
                    !Directory.Exists(registration.Path))
                {
                    continue;
                }

                await _localLibraryService.AddRootAsync(registration, cancellationToken).ConfigureAwait(false);
                // Both maps are rebuilt from a fresh root list so the new root can be found, and
                // so sources later in this pass see it.
                roots = await _localLibraryService.GetRootsAsync(cancellationToken).ConfigureAwait(false) ?? Array.Empty<LocalLibraryRoot>();
                rootsByPath = BuildRootsByPath(roots);
                rootsBySourceIdentity = BuildRootsBySourceIdentity(roots);
                if (hasSourceIdentity && rootsBySourceIdentity.TryGetValue(sourceIdentityKey, out identityRoot))
                {
                    localRoot = identityRoot;
                }
                else
                {
                    rootsByPath.TryGetValue(normalizedPath, out localRoot);
                }
                createdThisPass = localRoot != null;
            }

            if (localRoot == null)
            {
                continue;
            }

            // A root that was found rather than created is not scanned here. It is scanned only if
            // it gets re-enabled below or a forced scan applies.
            var shouldScan = createdThisPass && source.IsEnabled;
            if (localRoot.Enabled != source.IsEnabled)
            {
                await _localLibraryService.SetRootEnabledAsync(localRoot.Id, source.IsEnabled, cancellationToken).ConfigureAwait(false);
                localRoot = localRoot with { Enabled = source.IsEnabled };
                // The path map is updated so later sources in this pass see the new flag. The
                // identity map is rebuilt from these values only when metadata changes.
                rootsByPath[NormalizePath(localRoot.Path)] = localRoot;
                shouldScan |= source.IsEnabled;
            }

            if (forceScanExistingEnabledRoots && source.IsEnabled && localRoot.Enabled)
            {
                shouldScan = true;
            }

            // The shared flag changes only when the source's LocationJson holds an explicit
            // boolean. A missing or unreadable value leaves the root as it is.
            if (TryParseSourceShared(source, out var shared) && localRoot.Shared != shared)
            {
                await _localLibraryService.SetRootSharedAsync(localRoot.Id, shared, cancellationToken).ConfigureAwait(false);
                localRoot = localRoot with { Shared = shared };
                rootsByPath[NormalizePath(localRoot.Path)] = localRoot;
            }

            if (NeedsRootRegistrationMetadataUpdate(localRoot, registration))
            {
                await _localLibraryService.SetRootRegistrationMetadataAsync(localRoot.Id, registration, cancellationToken).ConfigureAwait(false);
                localRoot = ApplyRegistrationMetadata(localRoot, registration);
                rootsByPath[NormalizePath(localRoot.Path)] = localRoot;
                rootsBySourceIdentity = BuildRootsBySourceIdentity(rootsByPath.Values);
            }

            if (shouldScan)
            {
                // Scans run one at a time. Each waits to settle before the next source is
                // processed.
                await StartAndWaitForRootScanAsync(localRoot.Id, scannedRootIds, cancellationToken).ConfigureAwait(false);
            }
        }

        // Runs only on the forced pass. Every root that is both enabled and shared is scanned,
        // except those this call already scanned.
        if (forceScanExistingEnabledRoots && requiresSharedLocalReplayScan)
        {
            roots = await _localLibraryService.GetRootsAsync(cancellationToken).ConfigureAwait(false) ?? Array.Empty<LocalLibraryRoot>();
            foreach (var root in roots.Where(root => root.Enabled && root.Shared))
            {
                await StartAndWaitForRootScanAsync(root.Id, scannedRootIds, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Add returns false for a root id already in the set, which keeps each root to a single scan
    /// and wait within one EnsureLocalRootsFromSourcesAsync call.
    /// </summary>
    private async Task StartAndWaitForRootScanAsync(int rootId, ISet<int> scannedRootIds, CancellationToken cancellationToken)
    {
        if (!scannedRootIds.Add(rootId))
        {
            return;
        }

        await _localLibraryService.StartScanForRootAsync(rootId, cancellationToken).ConfigureAwait(false);
        await WaitForRootScanToSettleAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls every 250 ms until the status is null or reaches Idle, Completed, Cancelled or Failed,
    /// or until the timeout passes. A timeout returns normally, without an exception. The status
    /// read here carries no root id.
    /// </summary>
    private async Task WaitForRootScanToSettleAsync(CancellationToken cancellationToken)
    {
        var timeoutAt = DateTimeOffset.UtcNow.Add(_rootScanSettleTimeout);
        while (DateTimeOffset.UtcNow < timeoutAt)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = await _localLibraryService.GetScanStatusAsync(cancellationToken).ConfigureAwait(false);
            if (status == null ||
                status.State is ScanRunState.Idle or ScanRunState.Completed or ScanRunState.Cancelled or ScanRunState.Failed)
            {
                return;
            }

            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Picks one local state for a content id using its bindings. States are first reduced to one
    /// per local book id. A single hash match wins. Several hash matches are narrowed by location
    /// and win if exactly one remains. Otherwise a single location match wins. For example, two
    /// hash matches where only one matches the path return that one, and no unique answer returns
    /// null.
    /// </summary>
    private ResolvedLocalBookState? FindBindingMatchedBookState(
        string contentId,
        IReadOnlyDictionary<string, IReadOnlyList<ContentBindingSyncEntity>> bindingsByContentId,
        Dictionary<string, ResolvedLocalBookState> resolvedBooks)
    {
        if (!bindingsByContentId.TryGetValue(contentId, out var bindings) || bindings.Count == 0)
        {
            return null;
        }

        var localStatesWithInfo = resolvedBooks.Values
            .Where(x => x.LocalBookInfo != null)
            .GroupBy(x => x.LocalBookInfo!.Book.Id)
            .Select(group => group.First())
            .ToList();
        if (localStatesWithInfo.Count == 0)
        {
            return null;
        }

        var exactHashMatches = localStatesWithInfo
            .Where(candidate => MatchesBindingHash(candidate.LocalBookInfo!, bindings))
            .ToList();
        var providerLocationMatches = localStatesWithInfo
            .Where(candidate => MatchesBindingLocation(candidate, bindings))
            .ToList();
        if (exactHashMatches.Count == 1)
        {
            return exactHashMatches[0];
        }

        if (exactHashMatches.Count > 1)
        {
            var exactMatchesWithSamePath = exactHashMatches
                .Where(candidate => MatchesBindingLocation(candidate, bindings))
                .ToList();
            if (exactMatchesWithSamePath.Count == 1)
            {
                return exactMatchesWithSamePath[0];
            }
        }

        if (providerLocationMatches.Count == 1)
        {
            return providerLocationMatches[0];
        }

        return null;
    }

    /// <summary>
    /// Writes the new content id into every entry that shares the state's local book id or its
    /// non-blank BookId. Later content-id lookups then find the same book whichever key it sits
    /// under.
    /// </summary>
    private ResolvedLocalBookState ReplaceResolvedBookContentId(
        Dictionary<string, ResolvedLocalBookState> resolvedBooks,
        ResolvedLocalBookState existing,
        string contentId)
    {
        if (string.Equals(existing.ContentId, contentId, StringComparison.Ordinal))
        {
            return existing;
        }

        var updated = existing with { ContentId = contentId };
        var localBookId = existing.LocalBookInfo?.Book.Id;
        foreach (var stateKey in resolvedBooks
            .Where(entry => (entry.Value.LocalBookInfo?.Book.Id == localBookId && localBookId.HasValue) ||
                            (!string.IsNullOrWhiteSpace(existing.BookId) &&
                             string.Equals(entry.Value.BookId, existing.BookId, StringComparison.Ordinal)))
            .Select(entry => entry.Key)
            .ToList())
        {
            resolvedBooks[stateKey] = updated;
        }

        return updated;
    }

    /// <summary>
    /// Prefers the hash on the info and falls back to the book's hash, trimming both sides and
    /// ignoring case. A blank local hash never matches, even against blank binding hashes.
    /// </summary>
    private bool MatchesBindingHash(LocalBookInfo localInfo, IReadOnlyList<ContentBindingSyncEntity> bindings)
    {
        var localHash = NormalizeSimple(localInfo.ContentHash ?? localInfo.Book.ContentHash);
        if (string.IsNullOrWhiteSpace(localHash))
        {
            return false;
        }

        return bindings.Any(binding =>
            string.Equals(NormalizeSimple(binding.ExactHash), localHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the canonical binding plus one binding per copy. A root id missing from rootsById
    /// passes a null root to the resolver. Bindings that produce the same provider, item id and
    /// path key collapse to one, the later one replacing the earlier.
    /// </summary>
    private static IReadOnlyList<ResolvedContentBindingLocation> ResolveBindings(
        LocalBookInfo localInfo,
        IReadOnlyDictionary<int, LocalLibraryRoot> rootsById,
        ILibrarySourceLocationResolver sourceLocationResolver)
    {
        var bindings = new Dictionary<string, ResolvedContentBindingLocation>(StringComparer.Ordinal);

        var canonicalRoot = localInfo.Book.RootId.HasValue && rootsById.TryGetValue(localInfo.Book.RootId.Value, out var localRootForCanonical)
            ? localRootForCanonical
            : null;
        var canonicalBinding = sourceLocationResolver.ResolveBinding(canonicalRoot, localInfo);
        bindings[BuildBindingKey(canonicalBinding)] = canonicalBinding;

        foreach (var copy in localInfo.Copies)
        {
            var copyRoot = copy.RootId.HasValue && rootsById.TryGetValue(copy.RootId.Value, out var localRootForCopy)
                ? localRootForCopy
                : null;
            var resolved = sourceLocationResolver.ResolveBinding(copyRoot, CreateBindingProbeInfo(copy));
            bindings[BuildBindingKey(resolved)] = resolved;
        }

        return bindings.Values.ToList();
    }

    /// <summary>
    /// Providers must match exactly. When both sides carry a provider item id, the ids decide the
    /// match, ignoring case, and paths are not compared. Otherwise the normalized relative paths
    /// decide, ignoring case, and blank paths on both sides normalize to empty and compare equal.
    /// </summary>
    private static bool MatchesBindingLocation(ResolvedLocalBookState localState, IReadOnlyList<ContentBindingSyncEntity> bindings)
    {
        if (localState.Bindings.Count == 0)
        {
            return false;
        }

        return bindings.Any(binding =>
            localState.Bindings.Any(localBinding =>
            {
                if (!string.Equals(binding.Provider, localBinding.Provider, StringComparison.Ordinal))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(binding.ProviderItemId) &&
                    !string.IsNullOrWhiteSpace(localBinding.ProviderItemId))
                {
                    return string.Equals(
                        binding.ProviderItemId,
                        localBinding.ProviderItemId,
                        StringComparison.OrdinalIgnoreCase);
                }

                return string.Equals(
                    NormalizePath(binding.RelativePath ?? string.Empty),
                    NormalizePath(localBinding.RelativePath),
                    StringComparison.OrdinalIgnoreCase);
            }));
    }

    /// <summary>
    /// Joins provider, item id and normalized path with "|". For example, provider "local_fs", no
    /// item id and path "a\b/" give "local_fs||a/b".
    /// </summary>
    private static string BuildBindingKey(ResolvedContentBindingLocation binding)
    {
        string[] parts = new[]
        {
            binding.Provider ?? string.Empty,
            binding.ProviderItemId ?? string.Empty,
            NormalizePath(binding.RelativePath ?? string.Empty)
        };
        return string.Join("|", parts);
    }

    /// <summary>
    /// Wraps a copy in a LocalBookInfo so the source location resolver can take it. Only the copy's
    /// id, root, paths, identifier, hash and provider item id are carried over. Text metadata is
    /// empty, ParseStatus is "probe", sizes and times are zero or MinValue, and there are no
    /// copies.
    /// </summary>
    private static LocalBookInfo CreateBindingProbeInfo(LocalBookCopy copy)
    {
        return new LocalBookInfo(
            new LocalIndexedBook(
                copy.Id,
                copy.RootId,
                copy.RootPath,
                copy.RelativePath,
                copy.FilePath,
                LocalBookFormat.Unknown,
                Title: string.Empty,
                Author: string.Empty,
                Language: string.Empty,
                Identifier: copy.Identifier,
                CoverHref: string.Empty,
                CoverImagePath: string.Empty,
                ParseStatus: "probe",
                FileSize: 0,
                LastModifiedAt: DateTimeOffset.MinValue,
                LastScannedAt: DateTimeOffset.MinValue,
                ContentHash: copy.ContentHash,
                Authors: null,
                Languages: null,
                Publishers: null,
                Subjects: null,
                ProviderItemId: copy.ProviderItemId),
            MetadataJson: null,
            ChaptersJson: null,
            ContentHash: copy.ContentHash,
            Copies: Array.Empty<LocalBookCopy>());
    }

    /// <summary>
    /// Returns true only when the root JSON object has a boolean "shared" or "Shared". Blank JSON,
    /// other value kinds and parse errors all return false with shared set to false.
    /// </summary>
    private static bool TryParseSourceShared(LibrarySourceSyncEntity source, out bool shared)
    {
        shared = false;
        if (string.IsNullOrWhiteSpace(source.LocationJson))
        {
            return false;
        }

        try
        {
            using var json = JsonDocument.Parse(source.LocationJson!);
            if (TryGetBoolean(json.RootElement, out shared, "shared", "Shared"))
            {
                return true;
            }
        }
        catch
        {
            // Best effort: sync remains read-only and old rows may not carry shared metadata.
        }

        return false;
    }

    /// <summary>
    /// Keys are normalized paths compared without regard to case, and roots with a blank path are
    /// skipped. ToDictionary throws if two roots normalize to the same key.
    /// </summary>
    private static Dictionary<string, LocalLibraryRoot> BuildRootsByPath(IEnumerable<LocalLibraryRoot> roots)
    {
        return roots
            .Where(root => !string.IsNullOrWhiteSpace(root.Path))
            .ToDictionary(root => NormalizePath(root.Path), root => root, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A key seen twice is removed and remembered, so an ambiguous identity never matches any root.
    /// For example, roots A, B and C sharing key K: A is added, B removes it and marks K, and C is
    /// skipped.
    /// </summary>
    private static Dictionary<string, LocalLibraryRoot> BuildRootsBySourceIdentity(IEnumerable<LocalLibraryRoot> roots)
    {
        var result = new Dictionary<string, LocalLibraryRoot>(StringComparer.Ordinal);
        var ambiguousKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in roots)
        {
            var metadata = LocalLibraryRootProviderMetadataResolver.Resolve(root);
            var key = LocalLibraryRootProviderMetadataResolver.BuildIdentityKey(metadata.Provider, metadata.StableSourceKey);
            if (ambiguousKeys.Contains(key))
            {
                continue;
            }

            if (result.ContainsKey(key))
            {
                result.Remove(key);
                ambiguousKeys.Add(key);
                continue;
            }

            result[key] = root;
        }

        return result;
    }

    /// <summary>
    /// Compares provider, stable source key, container and account after trimming, and compares the
    /// provider root path after slash normalization. Any difference means the stored metadata must
    /// be rewritten.
    /// </summary>
    private static bool NeedsRootRegistrationMetadataUpdate(LocalLibraryRoot root, LocalLibraryRootRegistration registration)
    {
        var current = LocalLibraryRootProviderMetadataResolver.Resolve(root);
        var desired = LocalLibraryRootProviderMetadataResolver.Resolve(registration);
        return !string.Equals(NormalizeSimple(current.Provider), NormalizeSimple(desired.Provider), StringComparison.Ordinal) ||
               !string.Equals(NormalizeSimple(current.StableSourceKey), NormalizeSimple(desired.StableSourceKey), StringComparison.Ordinal) ||
               !string.Equals(NormalizeSimple(current.Container), NormalizeSimple(desired.Container), StringComparison.Ordinal) ||
               !string.Equals(NormalizeSimple(current.Account), NormalizeSimple(desired.Account), StringComparison.Ordinal) ||
               !string.Equals(NormalizePath(current.ProviderRootRelativePath ?? string.Empty), NormalizePath(desired.ProviderRootRelativePath ?? string.Empty), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns a copy of the root carrying the registration's resolved provider metadata. The
    /// caller uses it to keep its in-memory maps in step with the metadata just written.
    /// </summary>
    private static LocalLibraryRoot ApplyRegistrationMetadata(LocalLibraryRoot root, LocalLibraryRootRegistration registration)
    {
        var metadata = LocalLibraryRootProviderMetadataResolver.Resolve(registration);
        return root with
        {
            Provider = metadata.Provider,
            ProviderStableSourceKey = metadata.StableSourceKey,
            ProviderContainer = metadata.Container,
            ProviderAccount = metadata.Account,
            ProviderRootRelativePath = metadata.ProviderRootRelativePath
        };
    }

    /// <summary>
    /// The library mapping is checked before the reader mapping, so a content id present in both
    /// resolves to the library book. On failure bookId is an empty string.
    /// </summary>
    private static bool TryResolveSyncedBookId(
        string contentId,
        IReadOnlyDictionary<string, string> remoteContentToBookId,
        IReadOnlyDictionary<string, string> remoteContentToReaderBookId,
        out string bookId)
    {
        if (remoteContentToBookId.TryGetValue(contentId, out bookId!))
        {
            return true;
        }

        if (remoteContentToReaderBookId.TryGetValue(contentId, out bookId!))
        {
            return true;
        }

        bookId = string.Empty;
        return false;
    }

    /// <summary>
    /// Accepts only the "ebook_cfi" and "reader_location" kinds. PascalCase properties are read
    /// before camelCase ones, and a missing chapter index or cfi defaults to 0 or null. A null or
    /// malformed payload, or a chapter index that is not an integer, makes the parse throw, which
    /// returns false.
    /// </summary>
    private static bool TryParseReaderLocation(string? locationKind, string? payloadJson, out int chapterIndex, out string? cfi)
    {
        chapterIndex = 0;
        cfi = null;
        if (!string.Equals(locationKind, "ebook_cfi", StringComparison.Ordinal) &&
            !string.Equals(locationKind, "reader_location", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var json = JsonDocument.Parse(payloadJson!);
            var root = json.RootElement;
            chapterIndex = root.TryGetProperty("ChapterIndex", out var chapterProperty) ? chapterProperty.GetInt32() :
                root.TryGetProperty("chapterIndex", out chapterProperty) ? chapterProperty.GetInt32() : 0;
            cfi = root.TryGetProperty("Cfi", out var cfiProperty) ? cfiProperty.GetString() :
                root.TryGetProperty("cfi", out cfiProperty) ? cfiProperty.GetString() : null;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A colon at position 0 or no colon at all yields "ebook", which leaves ids of that shape
    /// unchanged when stripped.
    /// </summary>
    private static string GetBookmarkDomain(string id)
    {
        var separatorIndex = id.IndexOf(':');
        return separatorIndex > 0 ? id[..separatorIndex] : "ebook";
    }

    /// <summary>
    /// The id "probe:{localId}" keeps this record apart from real book ids. The title falls back to
    /// the file name without its extension, and chapters come from the stored chapter JSON.
    /// </summary>
    private static BookRecord CreateProbeBookRecord(LocalBookInfo info)
    {
        var chapters = ParseChapters(info.ChaptersJson);
        return new BookRecord(
            $"probe:{info.Book.Id}",
            info.Book.FilePath,
            info.Book.Title ?? Path.GetFileNameWithoutExtension(info.Book.FilePath),
            info.Book.Author,
            info.Book.Language,
            info.Book.Identifier,
            info.Book.CoverHref,
            info.Book.LastScannedAt,
            null,
            chapters,
            null,
            FormatConversions.FromLocalBookFormat(info.Book.Format),
            info.Book.CoverImagePath,
            info.Book.Authors,
            info.Book.Languages,
            info.Book.Publishers,
            info.Book.Subjects);
    }

    /// <summary>
    /// Turns backslashes into forward slashes and drops trailing slashes. For example, "C:\Books\"
    /// becomes "C:/Books". A null or whitespace path becomes empty.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').TrimEnd('/');
    }

    /// <summary>
    /// Null becomes empty, so two missing values compare equal to each other and to whitespace.
    /// </summary>
    private static string NormalizeSimple(string? value)
        => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Blank or malformed JSON gives an empty list. A JSON literal null also ends up as an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<BookChapter> ParseChapters(string? chaptersJson)
    {
        if (string.IsNullOrWhiteSpace(chaptersJson))
        {
            return Array.Empty<BookChapter>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<BookChapter>>(chaptersJson) ?? new List<BookChapter>();
        }
        catch
        {
            return Array.Empty<BookChapter>();
        }
    }

    /// <summary>
    /// Starts from the content item's own fields with no URL, so even a false result carries usable
    /// fallbacks. It returns true only when the JSON supplies a non-blank URL. JSON fields override
    /// the item's fields only when they are strings.
    /// </summary>
    private static bool TryParseWebArticleMetadata(LibraryContentItemEntity entity, out WebArticleMetadata metadata)
    {
        metadata = new WebArticleMetadata(null, entity.PrimaryTitle, entity.PrimaryAuthor, entity.Source, null, entity.PrimaryLanguage, null, null);
        if (string.IsNullOrWhiteSpace(entity.MetadataJson))
        {
            return false;
        }

        try
        {
            using var json = JsonDocument.Parse(entity.MetadataJson!);
            var root = json.RootElement;
            metadata = new WebArticleMetadata(
                TryGetString(root, "Url", "url"),
                TryGetString(root, "Title", "title") ?? entity.PrimaryTitle,
                TryGetString(root, "Author", "author") ?? entity.PrimaryAuthor,
                TryGetString(root, "SiteName", "siteName") ?? entity.Source,
                TryGetString(root, "Excerpt", "excerpt"),
                TryGetString(root, "Language", "language") ?? entity.PrimaryLanguage,
                TryGetString(root, "PublishedTime", "publishedTime"),
                TryGetString(root, "ContentHtml", "contentHtml"));
            return !string.IsNullOrWhiteSpace(metadata.Url);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first listed property that holds a JSON string. Other value kinds are skipped,
    /// so {"Url":1,"url":"x"} yields "x". A root that is not an object throws, and the callers
    /// catch that.
    /// </summary>
    private static string? TryGetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Non-boolean values do not stop the search. For example, {"shared":"yes","Shared":true} gives
    /// true.
    /// </summary>
    private static bool TryGetBoolean(JsonElement root, out bool result, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                result = true;
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                result = false;
                return true;
            }
        }

        result = false;
        return false;
    }

    /// <summary>
    /// Removes the prefix only when it matches exactly. With domain "ebook", "ebook:42" becomes
    /// "42" while "web:42" is unchanged.
    /// </summary>
    private static string StripCollectionDomain(string domain, string collectionId)
    {
        var prefix = $"{domain}:";
        return collectionId.StartsWith(prefix, StringComparison.Ordinal)
            ? collectionId[prefix.Length..]
            : collectionId;
    }

    /// <summary>
    /// A blank source, or "ebook" in any casing, becomes "ebook-library". Any other value passes
    /// through as given.
    /// </summary>
    private static string NormalizeCollectionSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return "ebook-library";
        }

        return string.Equals(source, "ebook", StringComparison.OrdinalIgnoreCase)
            ? "ebook-library"
            : source;
    }

    /// <summary>
    /// Removes the given domain prefix when present, matching case exactly. MaterializeAsync always
    /// passes the prefix that GetBookmarkDomain found.
    /// </summary>
    private static string StripBookmarkDomain(string domain, string bookmarkId)
    {
        var prefix = $"{domain}:";
        return bookmarkId.StartsWith(prefix, StringComparison.Ordinal)
            ? bookmarkId[prefix.Length..]
            : bookmarkId;
    }

    /// <summary>
    /// BookId and CurrentBook are null for local-only states until EnsureMappedBookAsync imports
    /// them. ContentId can be null when identity resolution found none. Only EnsureMappedBookAsync
    /// sets ImportedDuringMaterialization to true.
    /// </summary>
    private sealed record ResolvedLocalBookState(
        string? BookId,
        string? ContentId,
        BookRecord? CurrentBook,
        LocalBookInfo? LocalBookInfo,
        IReadOnlyList<ResolvedContentBindingLocation> Bindings,
        bool ImportedDuringMaterialization);

    /// <summary>
    /// Pairs a local article with the content id it resolved to. The id is null for articles
    /// without a synced identity, which the cleanup in MaterializeAsync never deletes.
    /// </summary>
    private sealed record ResolvedWebArticleState(
        string ArticleId,
        string? ContentId,
        WebArticle Article);

    /// <summary>
    /// Holds values read as strings from a content item's metadata JSON. PublishedTime stays a
    /// string and is passed on without parsing.
    /// </summary>
    private sealed record WebArticleMetadata(
        string? Url,
        string? Title,
        string? Author,
        string? SiteName,
        string? Excerpt,
        string? Language,
        string? PublishedTime,
        string? ContentHtml);
}
