/*
 * Builds the full set of sync rows that the current user's library should hold and writes the
 * differences into the syncable database. ProjectAsync first loads every input up front: the ebook
 * index snapshot, favorites, local roots, a shadow copy of remote rows, and the web reader's
 * articles and collections. It then fills one in-memory dictionary per entity type, keyed by row
 * id, resolving each book or reader id to a content id once and caching it. Shadow rows are merged
 * in only where no local row claims the id. Finally ReconcileAsync compares each dictionary with
 * its store, saving only rows that differ and, unless existing state is preserved, deleting rows
 * that are no longer desired.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NextUI.Sync.Storage;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Stateless between calls: every dictionary and cache lives inside a single ProjectAsync run, so
/// each projection starts from the stores and inputs as they are at that moment.
/// </summary>
public sealed class LibrarySyncProjectionService : ILibrarySyncProjectionService
{
    /// <summary>
    /// Supplies the per-user database context; ProjectAsync throws if it yields none.
    /// </summary>
    private readonly ISyncableDbContextAccessor _dbContexts;
    private readonly ILibraryContentIdentityService _identityService;
    private readonly ILibraryIndexStore _libraryIndexStore;
    private readonly ILocalLibraryService _localLibraryService;
    private readonly IFavoriteStore _favoriteStore;
    private readonly IWebReaderService _webReaderService;
    private readonly ILibrarySyncShadowStore _shadowStore;
    private readonly ILibrarySourceLocationResolver _sourceLocationResolver;
    /// <summary>
    /// Optional. When null, any book id outside the ebook library resolves to no content id, so
    /// positions, bookmarks, favorites and collection items for other readers are left out of the
    /// projection.
    /// </summary>
    private readonly IReaderSyncContentResolver? _readerContentResolver;

    public LibrarySyncProjectionService(
        ISyncableDbContextAccessor dbContexts,
        ILibraryContentIdentityService identityService,
        ILibraryIndexStore libraryIndexStore,
        ILocalLibraryService localLibraryService,
        IFavoriteStore favoriteStore,
        IWebReaderService webReaderService,
        ILibrarySyncShadowStore shadowStore,
        ILibrarySourceLocationResolver sourceLocationResolver,
        IReaderSyncContentResolver? readerContentResolver = null)
    {
        _dbContexts = dbContexts;
        _identityService = identityService;
        _libraryIndexStore = libraryIndexStore;
        _localLibraryService = localLibraryService;
        _favoriteStore = favoriteStore;
        _webReaderService = webReaderService;
        _shadowStore = shadowStore;
        _sourceLocationResolver = sourceLocationResolver;
        _readerContentResolver = readerContentResolver;
    }

    public async Task<LibrarySyncProjectionResult> ProjectAsync(
        LibrarySyncProjectionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // With no options given, a default options value is built from false; its
        // PreserveExistingState later decides whether missing rows are deleted.
        options ??= new LibrarySyncProjectionOptions(false);
        // Every store below comes from this one context, so all ten entity types are reconciled
        // against the same user's data.
        var db = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Syncable db context is not available for the current user.");

        var contentItemStore = db.GetStore<LibraryContentItemEntity>();
        var signatureStore = db.GetStore<LibraryContentSignatureEntity>();
        var entryStore = db.GetStore<LibraryEntryEntity>();
        var progressStore = db.GetStore<ReadingProgressSyncEntity>();
        var bookmarkStore = db.GetStore<ReadingBookmarkSyncEntity>();
        var favoriteStore = db.GetStore<FavoriteSyncEntity>();
        var collectionStore = db.GetStore<LibraryCollectionSyncEntity>();
        var collectionItemStore = db.GetStore<LibraryCollectionItemSyncEntity>();
        var bindingStore = db.GetStore<ContentBindingSyncEntity>();
        var sourceStore = db.GetStore<LibrarySourceSyncEntity>();

        // All inputs are read before any store is written, so the desired state is computed from
        // one consistent view of local data.
        var snapshot = await _libraryIndexStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var favorites = await _favoriteStore.GetFavoritesAsync(cancellationToken).ConfigureAwait(false);
        // A null result is treated as no roots, so the source loop and root lookups simply find
        // nothing.
        var roots = await _localLibraryService.GetRootsAsync(cancellationToken).ConfigureAwait(false) ?? Array.Empty<LocalLibraryRoot>();
        // The shadow holds remote rows that local inputs may not produce; it is merged in after
        // all local rows are built.
        var shadow = await _shadowStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Awaited before the article and collection list calls that follow.
        await _webReaderService.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var webArticles = await _webReaderService.ListArticlesAsync(cancellationToken).ConfigureAwait(false);
        var webCollections = await _webReaderService.ListCollectionsAsync(cancellationToken).ConfigureAwait(false);
        // Binding creation looks up roots by id through this map; ToDictionary throws if two roots
        // share an id.
        var rootsById = roots.ToDictionary(x => x.Id);

        var desiredContentItems = new Dictionary<string, LibraryContentItemEntity>(StringComparer.Ordinal);
        var desiredContentSignatures = new Dictionary<string, LibraryContentSignatureEntity>(StringComparer.Ordinal);
        var desiredEntries = new Dictionary<string, LibraryEntryEntity>(StringComparer.Ordinal);
        var desiredProgress = new Dictionary<string, ReadingProgressSyncEntity>(StringComparer.Ordinal);
        var desiredBookmarks = new Dictionary<string, ReadingBookmarkSyncEntity>(StringComparer.Ordinal);
        var desiredFavorites = new Dictionary<string, FavoriteSyncEntity>(StringComparer.Ordinal);
        var desiredCollections = new Dictionary<string, LibraryCollectionSyncEntity>(StringComparer.Ordinal);
        var desiredCollectionItems = new Dictionary<string, LibraryCollectionItemSyncEntity>(StringComparer.Ordinal);
        var desiredBindings = new Dictionary<string, ContentBindingSyncEntity>(StringComparer.Ordinal);
        var desiredSources = new Dictionary<string, LibrarySourceSyncEntity>(StringComparer.Ordinal);
        // Caches content ids for ids resolved through the reader resolver, so identity resolution
        // and its content item, signatures and binding are produced once per external id across
        // all the loops below.
        var externalContentIdsByBookId = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var root in roots)
        {
            // Source ids are deterministic hashes, so the same root yields the same id on every
            // run and can match its existing row.
            var source = CreateSource(root);
            desiredSources[source.Id] = source;
        }

        // Reuse one content identity per book across position, bookmark, favorite, and collection projection.
        var bookToContentId = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var book in snapshot.Books)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Local file info may be null; the binding step below is then skipped for this book.
            var localInfo = await _localLibraryService.GetBookInfoByFilePathAsync(book.FilePath, cancellationToken).ConfigureAwait(false);
            var resolved = await _identityService.ResolveBookAsync(book, localInfo, cancellationToken).ConfigureAwait(false);
            // Filled before any position, bookmark, favorite or collection is projected;
            // IsLibraryBook and ResolveProjectedContentIdAsync depend on it being complete.
            bookToContentId[book.Id] = resolved.ContentId;

            // If two books resolve to the same content id, the later book's content item and entry
            // overwrite the earlier one's.
            desiredContentItems[resolved.ContentId] = CreateBookContentItem(resolved, book);
            foreach (var signature in CreateSignatureEntities(resolved))
                desiredContentSignatures[signature.Id] = signature;

            desiredEntries[resolved.ContentId] = new LibraryEntryEntity
            {
                Id = resolved.ContentId,
                InMyLibrary = true,
                LastOpenedAtTicks = book.LastOpenedAt?.UtcTicks
            };

            // Favorites are marked here for library books; the favorites loop further down sets
            // the same row again and also covers ids that are not library books.
            if (favorites.Contains(book.Id))
            {
                desiredFavorites[resolved.ContentId] = new FavoriteSyncEntity
                {
                    Id = resolved.ContentId
                };
            }

            // Bindings record where copies of the book physically live; without local file info
            // there is nothing to bind.
            if (localInfo != null)
            {
                foreach (var binding in CreateBindings(resolved.ContentId, localInfo, rootsById))
                    desiredBindings[binding.Id] = binding;
            }
        }

        // Positions: library books use ebook_cfi, other readers use reader_location.
        foreach (var position in snapshot.Positions)
        {
            // Returns null when the id is neither a library book nor describable by the reader
            // resolver; such positions are dropped.
            var contentId = await ResolveProjectedContentIdAsync(position.BookId, bookToContentId, externalContentIdsByBookId, desiredContentItems, desiredContentSignatures, desiredBindings, cancellationToken).ConfigureAwait(false);
            if (contentId == null)
                continue;

            // Raises the entry's last-opened time to the later of its current value and this
            // position's time, creating the entry if the content is not yet present.
            UpsertLibraryEntry(desiredEntries, contentId, position.UpdatedAt.UtcTicks);
            // One progress row per content id: a later position that maps to the same content id
            // overwrites an earlier one. The payload JSON carries the chapter index and CFI.
            desiredProgress[contentId] = new ReadingProgressSyncEntity
            {
                Id = contentId,
                LocationKind = IsLibraryBook(position.BookId, bookToContentId) ? "ebook_cfi" : "reader_location",
                LocationPayloadJson = JsonSerializer.Serialize(new { position.ChapterIndex, position.Cfi }),
                UpdatedAtTicks = position.UpdatedAt.UtcTicks
            };
        }

        // Bookmarks: same id space rule as progress.
        foreach (var bookmark in snapshot.Bookmarks)
        {
            // Resolution goes through the same cache, so a bookmark on an external book reuses the
            // content id created for its position.
            var contentId = await ResolveProjectedContentIdAsync(bookmark.BookId, bookToContentId, externalContentIdsByBookId, desiredContentItems, desiredContentSignatures, desiredBindings, cancellationToken).ConfigureAwait(false);
            if (contentId == null)
                continue;

            // A bookmark's creation time counts as activity and can raise the entry's last-opened
            // time.
            UpsertLibraryEntry(desiredEntries, contentId, bookmark.CreatedAt.UtcTicks);
            // The domain prefix keeps ebook and reader bookmark ids apart, so equal raw ids from
            // the two sides do not collide.
            var domain = IsLibraryBook(bookmark.BookId, bookToContentId) ? "ebook" : "reader";
            var locationKind = domain == "ebook" ? "ebook_cfi" : "reader_location";
            // Bookmark id is "<domain>:<raw id>", for example "ebook:17" or "reader:17".
            desiredBookmarks[BuildReadingBookmarkId(domain, bookmark.Id)] = new ReadingBookmarkSyncEntity
            {
                Id = BuildReadingBookmarkId(domain, bookmark.Id),
                ContentId = contentId,
                LocationKind = locationKind,
                LocationPayloadJson = JsonSerializer.Serialize(new { bookmark.ChapterIndex, bookmark.Cfi }),
                Note = bookmark.Note,
                CreatedAtTicks = bookmark.CreatedAt.UtcTicks,
                UpdatedAtTicks = bookmark.CreatedAt.UtcTicks
            };
        }

        // Passing null ticks to UpsertLibraryEntry keeps any existing last-opened time and only
        // ensures an entry exists.
        foreach (var bookId in favorites)
        {
            var contentId = await ResolveProjectedContentIdAsync(bookId, bookToContentId, externalContentIdsByBookId, desiredContentItems, desiredContentSignatures, desiredBindings, cancellationToken).ConfigureAwait(false);
            if (contentId == null)
                continue;

            UpsertLibraryEntry(desiredEntries, contentId, null);
            desiredFavorites[contentId] = new FavoriteSyncEntity { Id = contentId };
        }

        // A null collections list is treated as empty.
        foreach (var collection in snapshot.Collections ?? Enumerable.Empty<BookCollection>())
        {
            // Only user collections are synced. Other kinds are skipped along with their items.
            if (collection.Kind != BookCollectionKind.User)
                continue;

            // Prefixed "ebook:" so ebook collections never share an id with web collections, which
            // use "web:".
            var collectionId = BuildCollectionId("ebook", collection.Id);
            desiredCollections[collectionId] = new LibraryCollectionSyncEntity
            {
                Id = collectionId,
                Name = collection.Name,
                Color = collection.Color,
                Source = NormalizeCollectionSource(collection.Source),
                CreatedAtTicks = collection.CreatedAt.UtcTicks,
                UpdatedAtTicks = collection.CreatedAt.UtcTicks
            };

            // Book ids that cannot be resolved are skipped; the collection row itself is still
            // projected.
            foreach (var bookId in collection.BookIds)
            {
                var contentId = await ResolveProjectedContentIdAsync(bookId, bookToContentId, externalContentIdsByBookId, desiredContentItems, desiredContentSignatures, desiredBindings, cancellationToken).ConfigureAwait(false);
                if (contentId == null)
                    continue;

                UpsertLibraryEntry(desiredEntries, contentId, null);
                // The item id is a hash of collection id and content id, so a book listed twice in
                // one collection, or two book ids resolving to the same content, produce a single
                // item.
                var itemId = BuildCollectionItemId(collectionId, contentId);
                desiredCollectionItems[itemId] = new LibraryCollectionItemSyncEntity
                {
                    Id = itemId,
                    CollectionId = collectionId,
                    ContentId = contentId,
                    AddedAtTicks = collection.CreatedAt.UtcTicks
                };
            }
        }

        // Maps web article ids to content ids so web collection membership below can be resolved
        // without a second identity lookup.
        var webArticleToContentId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var article in webArticles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resolved = await _identityService.ResolveWebArticleAsync(article, cancellationToken).ConfigureAwait(false);
            webArticleToContentId[article.Id] = resolved.ContentId;
            desiredContentItems[resolved.ContentId] = CreateWebContentItem(resolved, article);

            foreach (var signature in CreateSignatureEntities(resolved))
                desiredContentSignatures[signature.Id] = signature;

            // Assigned directly rather than upserted, so this entry replaces any entry an earlier
            // loop built for the same content id.
            desiredEntries[resolved.ContentId] = new LibraryEntryEntity
            {
                Id = resolved.ContentId,
                InMyLibrary = true,
                LastOpenedAtTicks = (article.LastReadAt ?? article.SavedAt).UtcTicks
            };
        }

        foreach (var collection in webCollections)
        {
            // The "web:" prefix separates these ids from ebook collection ids.
            var collectionId = BuildCollectionId("web", collection.Id);
            desiredCollections[collectionId] = new LibraryCollectionSyncEntity
            {
                Id = collectionId,
                Name = collection.Name,
                Color = collection.Color,
                Source = "web",
                CreatedAtTicks = collection.CreatedAt.UtcTicks,
                UpdatedAtTicks = collection.CreatedAt.UtcTicks
            };

            // Fetched per collection, one call for each collection.
            var collectionArticles = await _webReaderService.GetCollectionArticlesAsync(collection.Id, cancellationToken).ConfigureAwait(false);
            foreach (var article in collectionArticles)
            {
                // Articles missing from the earlier article list have no content id and are left
                // out of the collection.
                if (!webArticleToContentId.TryGetValue(article.Id, out var contentId))
                    continue;

                var itemId = BuildCollectionItemId(collectionId, contentId);
                desiredCollectionItems[itemId] = new LibraryCollectionItemSyncEntity
                {
                    Id = itemId,
                    CollectionId = collectionId,
                    ContentId = contentId,
                    AddedAtTicks = article.SavedAt.UtcTicks
                };
            }
        }

        // Preserve remote entities that are not local inputs yet so downloaded content and sources are not
        // deleted locally on projection. Local facts win over remote copies with the same id.
        MergeShadow(desiredContentItems, shadow.ContentItems);
        // Shadow merging uses TryAdd, so local rows always win over shadow rows with the same id;
        // it must run after every local row is built.
        MergeShadow(desiredContentSignatures, shadow.ContentSignatures);
        MergeShadow(desiredEntries, shadow.LibraryEntries);
        MergeShadow(desiredProgress, shadow.ReadingProgress);
        MergeShadow(desiredBookmarks, shadow.ReadingBookmarks);
        MergeShadow(desiredFavorites, shadow.Favorites);
        MergeShadow(desiredCollections, shadow.Collections);
        MergeShadow(desiredCollectionItems, shadow.CollectionItems);
        MergeShadow(desiredBindings, shadow.ContentBindings);
        MergeShadow(desiredSources, shadow.LibrarySources);

        // When existing state is preserved, rows absent from the desired set are left in the
        // stores instead of deleted.
        var deleteMissing = !options.PreserveExistingState;
        // Each store is reconciled independently; a failure partway leaves earlier stores already
        // written.
        await ReconcileAsync(contentItemStore, desiredContentItems, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(signatureStore, desiredContentSignatures, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(entryStore, desiredEntries, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(progressStore, desiredProgress, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(bookmarkStore, desiredBookmarks, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(favoriteStore, desiredFavorites, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(collectionStore, desiredCollections, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(collectionItemStore, desiredCollectionItems, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(bindingStore, desiredBindings, deleteMissing).ConfigureAwait(false);
        await ReconcileAsync(sourceStore, desiredSources, deleteMissing).ConfigureAwait(false);

        // Counts include shadow rows merged into each dictionary, not only rows built from local
        // inputs.
        return new LibrarySyncProjectionResult(
            desiredContentItems.Count,
            desiredContentSignatures.Count,
            desiredEntries.Count,
            desiredProgress.Count,
            desiredBookmarks.Count,
            desiredFavorites.Count,
            desiredCollections.Count,
            desiredCollectionItems.Count,
            desiredBindings.Count,
            desiredSources.Count);
    }

    /// <summary>True when <paramref name="bookId"/> is a book in the local ebook <see cref="BookRecord.Id"/> namespace.</summary>
    private static bool IsLibraryBook(
        string bookId,
        IReadOnlyDictionary<string, string> bookToContentId) =>
        bookToContentId.ContainsKey(bookId);

    /// <summary>
    /// Resolves a book/reader entity id to a sync <see cref="LibraryContentItemEntity.Id"/> for projection.
    /// Library books use <see cref="LibraryIndexSnapshot.Books"/> identity; other readers use
    /// <see cref="IReaderSyncContentResolver"/> (book-info → content id), creating the identity on demand.
    /// </summary>
    private async Task<string?> ResolveProjectedContentIdAsync(
        string bookId,
        IReadOnlyDictionary<string, string> bookToContentId,
        Dictionary<string, string> externalContentIdsByBookId,
        Dictionary<string, LibraryContentItemEntity> desiredContentItems,
        Dictionary<string, LibraryContentSignatureEntity> desiredContentSignatures,
        Dictionary<string, ContentBindingSyncEntity> desiredBindings,
        CancellationToken cancellationToken)
    {
        // Library books come first: a book id present in the snapshot always uses its library
        // identity, even if the reader resolver could describe it.
        if (bookToContentId.TryGetValue(bookId, out var libraryContentId))
            return libraryContentId;
        // A cached id means this external id was already resolved during this run, and its content
        // item, signatures and binding already exist.
        if (externalContentIdsByBookId.TryGetValue(bookId, out var cached))
            return cached;
        if (_readerContentResolver == null)
            return null;

        var descriptor = await _readerContentResolver.DescribeAsync(bookId, cancellationToken).ConfigureAwait(false);
        // A null descriptor is not cached, so the same id is described again each time it appears.
        if (descriptor == null)
            return null;

        var resolved = await _identityService.ResolveAsync(
            new LibraryContentIdentityRequest(
                descriptor.Kind,
                descriptor.Title,
                descriptor.Author,
                descriptor.Language,
                descriptor.Format,
                descriptor.Source,
                descriptor.MetadataJson,
                descriptor.Signatures),
            cancellationToken).ConfigureAwait(false);

        // Overwrites any content item already stored under this content id, including one from a
        // library book that resolved to the same content.
        desiredContentItems[resolved.ContentId] = new LibraryContentItemEntity
        {
            Id = resolved.ContentId,
            Kind = descriptor.Kind,
            PrimaryTitle = descriptor.Title,
            PrimaryAuthor = descriptor.Author,
            PrimaryLanguage = descriptor.Language,
            Format = descriptor.Format,
            Source = descriptor.Source,
            MetadataJson = descriptor.MetadataJson,
            UpdatedAtTicks = DateTime.UtcNow.Ticks
        };

        foreach (var signature in CreateSignatureEntities(resolved))
            desiredContentSignatures[signature.Id] = signature;

        // Each external content gets one binding, taken from the descriptor's own binding data.
        var binding = CreateReaderBinding(resolved.ContentId, descriptor);
        desiredBindings[binding.Id] = binding;
        // Cached last, only after the content item, signatures and binding have been added.
        externalContentIdsByBookId[bookId] = resolved.ContentId;
        return resolved.ContentId;
    }

    /// <summary>
    /// Builds the content row for a library book; the source is always "ebook-library" and the
    /// format is the book format's enum name.
    /// </summary>
    private static LibraryContentItemEntity CreateBookContentItem(ResolvedLibraryContentIdentity resolved, BookRecord book) =>
        new()
        {
            Id = resolved.ContentId,
            Kind = resolved.Kind,
            PrimaryTitle = book.Title,
            PrimaryAuthor = book.Author,
            PrimaryLanguage = book.Language,
            Format = book.Format.ToString(),
            Source = "ebook-library",
            MetadataJson = LibraryContentIdentityService.CreateBookMetadataJson(book),
            UpdatedAtTicks = DateTime.UtcNow.Ticks
        };

    /// <summary>
    /// Web articles always get format "html", and their site name is used as the source.
    /// </summary>
    private static LibraryContentItemEntity CreateWebContentItem(ResolvedLibraryContentIdentity resolved, WebArticle article) =>
        new()
        {
            Id = resolved.ContentId,
            Kind = resolved.Kind,
            PrimaryTitle = article.Title,
            PrimaryAuthor = article.Author,
            PrimaryLanguage = article.Language,
            Format = "html",
            Source = article.SiteName,
            MetadataJson = LibraryContentIdentityService.CreateWebArticleMetadataJson(article),
            UpdatedAtTicks = DateTime.UtcNow.Ticks
        };

    /// <summary>
    /// Maps a blank source, or "ebook" in any letter case, to "ebook-library"; any other value
    /// passes through unchanged. For example, "EBOOK" gives "ebook-library" and "import" stays
    /// "import".
    /// </summary>
    private static string NormalizeCollectionSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return "ebook-library";

        return string.Equals(source, "ebook", StringComparison.OrdinalIgnoreCase)
            ? "ebook-library"
            : source;
    }

    /// <summary>
    /// An iterator: rows are built lazily as the caller enumerates, and every signature from one
    /// call shares the same observed time.
    /// </summary>
    private static IEnumerable<LibraryContentSignatureEntity> CreateSignatureEntities(ResolvedLibraryContentIdentity resolved)
    {
        var observedAtTicks = DateTime.UtcNow.Ticks;
        foreach (var signature in resolved.Signatures)
        {
            yield return new LibraryContentSignatureEntity
            {
                Id = LibraryContentIdentityService.BuildSignatureRowId(resolved.ContentId, signature.Type, signature.Value),
                ContentId = resolved.ContentId,
                SignatureType = signature.Type,
                SignatureValue = signature.Value,
                Weight = signature.Weight,
                IsStrong = signature.IsStrong,
                IsActive = true,
                ObservedAtTicks = observedAtTicks
            };
        }
    }

    /// <summary>
    /// The primary file is added first, then each copy; copies that resolve to the same binding id
    /// replace the earlier entry, so each location appears only once.
    /// </summary>
    private IEnumerable<ContentBindingSyncEntity> CreateBindings(
        string contentId,
        LocalBookInfo info,
        IReadOnlyDictionary<int, LocalLibraryRoot> rootsById)
    {
        var bindings = new Dictionary<string, ContentBindingSyncEntity>(StringComparer.Ordinal);

        var primaryRoot = TryResolveRoot(info.Book.RootId, rootsById);
        // The primary binding prefers the hash on the info and falls back to the indexed book's
        // own hash.
        var primary = CreateBinding(contentId, primaryRoot, info.Book.RootPath, info.Book.RelativePath, info.Book.FilePath, info.ContentHash ?? info.Book.ContentHash, info.Book.ProviderItemId);
        bindings[primary.Id] = primary;

        foreach (var copy in info.Copies)
        {
            var root = TryResolveRoot(copy.RootId, rootsById);
            var binding = CreateBinding(contentId, root, copy.RootPath, copy.RelativePath, copy.FilePath, copy.ContentHash, copy.ProviderItemId);
            bindings[binding.Id] = binding;
        }

        return bindings.Values;
    }

    /// <summary>
    /// The location resolver turns root and path data into provider, provider item id and relative
    /// path, and those values form the binding id.
    /// </summary>
    private ContentBindingSyncEntity CreateBinding(
        string contentId,
        LocalLibraryRoot? root,
        string rootPath,
        string relativePath,
        string filePath,
        string? contentHash,
        string? providerItemId)
    {
        var probe = CreateBindingProbeInfo(rootPath, relativePath, filePath, contentHash, providerItemId);
        var locationProjection = _sourceLocationResolver.ResolveBinding(root, probe);
        var hash = string.IsNullOrWhiteSpace(contentHash) ? probe.Book.ContentHash : contentHash;
        // The id hashes provider, content id, provider item id (or relative path when that is
        // null) and hash (empty when null), so the same file seen again keeps the same id.
        var id = BuildDeterministicId(
            "binding",
            locationProjection.Provider,
            contentId,
            locationProjection.ProviderItemId ?? locationProjection.RelativePath,
            hash ?? string.Empty);
        return new ContentBindingSyncEntity
        {
            Id = id,
            ContentId = contentId,
            Provider = locationProjection.Provider,
            ProviderItemId = locationProjection.ProviderItemId,
            RelativePath = locationProjection.RelativePath,
            ExactHash = hash,
            IsAvailable = true,
            LastSeenAtTicks = DateTime.UtcNow.Ticks
        };
    }

    private ContentBindingSyncEntity CreateReaderBinding(string contentId, ReaderSyncContentDescriptor descriptor)
    {
        // Same id scheme as CreateBinding, so reader bindings and library bindings share one id
        // space per provider, location and hash.
        var id = BuildDeterministicId(
            "binding",
            descriptor.Binding.Provider,
            contentId,
            descriptor.Binding.RelativePath,
            descriptor.NormalizedTextHash ?? string.Empty);
        return new ContentBindingSyncEntity
        {
            Id = id,
            ContentId = contentId,
            Provider = descriptor.Binding.Provider,
            ProviderItemId = descriptor.Binding.ProviderItemId,
            RelativePath = descriptor.Binding.RelativePath,
            ExactHash = descriptor.NormalizedTextHash,
            IsAvailable = true,
            LastSeenAtTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>
    /// Returns null when no root id is given or when the id is not among the current roots; the
    /// resolver then receives no root.
    /// </summary>
    private static LocalLibraryRoot? TryResolveRoot(int? rootId, IReadOnlyDictionary<int, LocalLibraryRoot> rootsById) =>
        rootId.HasValue && rootsById.TryGetValue(rootId.Value, out var root) ? root : null;

    /// <summary>
    /// Wraps bare path data in a LocalBookInfo for the location resolver; only the path, hash and
    /// provider item fields carry data, and the rest are empty or minimum values.
    /// </summary>
    private static LocalBookInfo CreateBindingProbeInfo(string rootPath, string relativePath, string filePath, string? contentHash, string? providerItemId)
    {
        // A blank relative path falls back to the file name, for example "/books/a/b.epub" gives
        // "b.epub".
        var effectiveRelativePath = string.IsNullOrWhiteSpace(relativePath)
            ? Path.GetFileName(filePath)
            : relativePath;

        var indexedBook = new LocalIndexedBook(
            Id: 0,
            RootId: null,
            RootPath: rootPath,
            RelativePath: effectiveRelativePath,
            FilePath: filePath,
            Format: LocalBookFormat.Unknown,
            Title: string.Empty,
            Author: string.Empty,
            Language: string.Empty,
            Identifier: string.Empty,
            CoverHref: string.Empty,
            CoverImagePath: string.Empty,
            ParseStatus: "probe",
            FileSize: 0,
            LastModifiedAt: DateTimeOffset.MinValue,
            LastScannedAt: DateTimeOffset.MinValue,
            ContentHash: contentHash,
            ProviderItemId: providerItemId);
        // The probe has no copies, so nothing in it can produce extra bindings.
        return new LocalBookInfo(indexedBook, null, null, contentHash, Array.Empty<LocalBookCopy>());
    }

    /// <summary>
    /// One source row per local root; its enabled flag follows the root.
    /// </summary>
    private LibrarySourceSyncEntity CreateSource(LocalLibraryRoot root)
    {
        var resolved = _sourceLocationResolver.ResolveSource(root);
        var id = BuildDeterministicId("source", resolved.Provider, resolved.StableSourceKey);
        return new LibrarySourceSyncEntity
        {
            Id = id,
            Provider = resolved.Provider,
            DisplayName = resolved.DisplayName,
            LocationJson = resolved.LocationJson,
            IsEnabled = root.Enabled,
            UpdatedAtTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>
    /// Saves each desired entity unless an equivalent, non-deleted row already exists, then
    /// optionally deletes stored rows whose ids are not desired.
    /// </summary>
    private static async Task ReconcileAsync<T>(
        SyncableStore<T> store,
        IReadOnlyDictionary<string, T> desired,
        bool deleteMissing) where T : SyncableEntity, new()
    {
        // Loads the whole store with no filter; the same list is reused for the delete pass.
        var existing = await store.QueryAsync(null).ConfigureAwait(false);
        // ToDictionary throws if the store returns two rows with one id.
        var existingById = existing.ToDictionary(x => x.Id, StringComparer.Ordinal);

        foreach (var entity in desired.Values)
        {
            if (existingById.TryGetValue(entity.Id, out var prior))
            {
                // Carries the stored version onto the new entity so the save updates the existing
                // row.
                entity.SyncVersion = prior.SyncVersion;
                // Clears the deletion mark, so a row that was deleted earlier is revived when it
                // is desired again.
                entity.SyncDeletedAt = null;
                // Must run before the equivalence check: copying prior timestamps onto unchanged
                // content is what lets the check succeed. For example, an item with the same title
                // but a fresh UpdatedAtTicks takes the prior ticks and is not saved.
                MergeStableFieldsFromPrior(entity, prior);
                // A prior row marked deleted is always saved, even when every field matches, so
                // the revival is written.
                if (EntitiesEquivalent(entity, prior) && prior.SyncDeletedAt == null)
                    continue;
            }

            await store.SaveAsync(entity).ConfigureAwait(false);
        }

        if (!deleteMissing)
            return;

        // Shadow rows are already in the desired set, so remote-only rows survive this pass.
        foreach (var entity in existing)
        {
            if (!desired.ContainsKey(entity.Id))
                await store.DeleteAsync(entity.Id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, domain "ebook" with id "42" gives "ebook:42".
    /// </summary>
    private static string BuildCollectionId(string domain, string id) => $"{domain}:{id}";

    private static string BuildReadingBookmarkId(string domain, string id) => $"{domain}:{id}";

    private static string BuildCollectionItemId(string collectionId, string contentId) =>
        BuildDeterministicId("collection_item", collectionId, contentId);

    /// <summary>
    /// Joins the parts with newlines, turning null parts into empty strings, hashes the UTF-8 bytes
    /// with SHA-256, and returns 64 lowercase hex characters.
    /// </summary>
    private static string BuildDeterministicId(params string[] parts)
    {
        var raw = string.Join('\n', parts.Select(x => x ?? string.Empty));
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Creates an entry in the library when none exists; otherwise it only moves the last-opened
    /// time forward.
    /// </summary>
    private static void UpsertLibraryEntry(
        IDictionary<string, LibraryEntryEntity> desiredEntries,
        string contentId,
        long? lastOpenedAtTicks)
    {
        if (desiredEntries.TryGetValue(contentId, out var existing))
        {
            // For example, an existing 100 with 150 gives 150, and an existing 100 with null stays
            // 100.
            existing.LastOpenedAtTicks = MaxTicks(existing.LastOpenedAtTicks, lastOpenedAtTicks);
            desiredEntries[contentId] = existing;
            return;
        }

        desiredEntries[contentId] = new LibraryEntryEntity
        {
            Id = contentId,
            InMyLibrary = true,
            LastOpenedAtTicks = lastOpenedAtTicks
        };
    }

    /// <summary>
    /// Null counts as missing rather than smallest: (null, 5) gives 5, (7, null) gives 7, and (7,
    /// 5) gives 7.
    /// </summary>
    private static long? MaxTicks(long? left, long? right)
    {
        if (!left.HasValue)
            return right;
        if (!right.HasValue)
            return left;
        return Math.Max(left.Value, right.Value);
    }

    /// <summary>
    /// Keeps timestamps from the matching remote row when the content is otherwise unchanged, so an
    /// unchanged entity is not re-saved.
    /// </summary>
    private static void MergeStableFieldsFromPrior<T>(T entity, T prior) where T : SyncableEntity
    {
        // Entry, progress, bookmark and collection rows have no case here; their timestamps come
        // straight from local inputs and are compared as they are.
        switch (entity)
        {
            // The prior update time is kept only when every descriptive field matches; a changed
            // field leaves the fresh time in place and forces a save.
            case LibraryContentItemEntity ci when prior is LibraryContentItemEntity p
                && ContentItemEquivalent(ci, p):
                    ci.UpdatedAtTicks = p.UpdatedAtTicks;
                break;
            case LibraryContentSignatureEntity cs when prior is LibraryContentSignatureEntity p
                && ContentSignatureEquivalent(cs, p):
                    cs.ObservedAtTicks = p.ObservedAtTicks;
                break;
            // The prior creation time is kept whenever a favorite already exists, so an existing
            // favorite with the same id always compares equal.
            case FavoriteSyncEntity fav when prior is FavoriteSyncEntity p:
                fav.CreatedAtTicks = p.CreatedAtTicks;
                break;
            // The added time is kept when both collection and content ids match the prior row.
            case LibraryCollectionItemSyncEntity ci when prior is LibraryCollectionItemSyncEntity p
                && string.Equals(ci.CollectionId, p.CollectionId, StringComparison.Ordinal)
                && string.Equals(ci.ContentId, p.ContentId, StringComparison.Ordinal):
                    ci.AddedAtTicks = p.AddedAtTicks;
                break;
            // The last-seen time is refreshed only when the binding's location, hash or
            // availability has changed.
            case ContentBindingSyncEntity cb when prior is ContentBindingSyncEntity p && BindingEquivalent(cb, p):
                cb.LastSeenAtTicks = p.LastSeenAtTicks;
                break;
            // The update time changes only when provider, display name, location or enabled flag
            // differ.
            case LibrarySourceSyncEntity src when prior is LibrarySourceSyncEntity p && SourceEquivalent(src, p):
                src.UpdatedAtTicks = p.UpdatedAtTicks;
                break;
        }
    }

    private static bool EntitiesEquivalent<T>(T entity, T prior) where T : SyncableEntity
    {
        // Compares every synced field, including timestamps, and runs after
        // MergeStableFieldsFromPrior; a prior of a different type matches no case and yields
        // false, which forces a save.
        return entity switch
        {
            LibraryContentItemEntity content when prior is LibraryContentItemEntity p =>
                ContentItemEquivalent(content, p) && content.UpdatedAtTicks == p.UpdatedAtTicks,
            LibraryContentSignatureEntity signature when prior is LibraryContentSignatureEntity p =>
                ContentSignatureEquivalent(signature, p) && signature.ObservedAtTicks == p.ObservedAtTicks,
            LibraryEntryEntity entry when prior is LibraryEntryEntity p =>
                entry.InMyLibrary == p.InMyLibrary && entry.LastOpenedAtTicks == p.LastOpenedAtTicks,
            ReadingProgressSyncEntity progress when prior is ReadingProgressSyncEntity p =>
                progress.LocationKind == p.LocationKind
                && progress.LocationPayloadJson == p.LocationPayloadJson
                && progress.UpdatedAtTicks == p.UpdatedAtTicks,
            ReadingBookmarkSyncEntity bookmark when prior is ReadingBookmarkSyncEntity p =>
                bookmark.ContentId == p.ContentId
                && bookmark.LocationKind == p.LocationKind
                && bookmark.LocationPayloadJson == p.LocationPayloadJson
                && bookmark.Note == p.Note
                && bookmark.CreatedAtTicks == p.CreatedAtTicks
                && bookmark.UpdatedAtTicks == p.UpdatedAtTicks,
            FavoriteSyncEntity favorite when prior is FavoriteSyncEntity p =>
                favorite.CreatedAtTicks == p.CreatedAtTicks,
            LibraryCollectionSyncEntity collection when prior is LibraryCollectionSyncEntity p =>
                collection.Name == p.Name
                && collection.Color == p.Color
                && collection.Source == p.Source
                && collection.CreatedAtTicks == p.CreatedAtTicks
                && collection.UpdatedAtTicks == p.UpdatedAtTicks,
            LibraryCollectionItemSyncEntity item when prior is LibraryCollectionItemSyncEntity p =>
                item.CollectionId == p.CollectionId
                && item.ContentId == p.ContentId
                && item.AddedAtTicks == p.AddedAtTicks,
            ContentBindingSyncEntity binding when prior is ContentBindingSyncEntity p =>
                binding.ContentId == p.ContentId
                && binding.Provider == p.Provider
                && binding.ProviderItemId == p.ProviderItemId
                && binding.RelativePath == p.RelativePath
                && binding.ExactHash == p.ExactHash
                && binding.IsAvailable == p.IsAvailable
                && binding.LastSeenAtTicks == p.LastSeenAtTicks,
            LibrarySourceSyncEntity source when prior is LibrarySourceSyncEntity p =>
                source.Provider == p.Provider
                && source.DisplayName == p.DisplayName
                && source.LocationJson == p.LocationJson
                && source.IsEnabled == p.IsEnabled
                && source.UpdatedAtTicks == p.UpdatedAtTicks,
            _ => false
        };
    }

    /// <summary>
    /// Leaves out UpdatedAtTicks, so it tests only whether the content's descriptive fields
    /// changed.
    /// </summary>
    private static bool ContentItemEquivalent(LibraryContentItemEntity left, LibraryContentItemEntity right) =>
        left.Kind == right.Kind
        && left.PrimaryTitle == right.PrimaryTitle
        && left.PrimaryAuthor == right.PrimaryAuthor
        && left.PrimaryLanguage == right.PrimaryLanguage
        && left.Format == right.Format
        && left.Source == right.Source
        && left.MetadataJson == right.MetadataJson;

    /// <summary>
    /// Leaves out ObservedAtTicks, which is refreshed on every run.
    /// </summary>
    private static bool ContentSignatureEquivalent(LibraryContentSignatureEntity left, LibraryContentSignatureEntity right) =>
        left.ContentId == right.ContentId
        && left.SignatureType == right.SignatureType
        && left.SignatureValue == right.SignatureValue
        && left.Weight == right.Weight
        && left.IsStrong == right.IsStrong
        && left.IsActive == right.IsActive;

    /// <summary>
    /// Leaves out LastSeenAtTicks, which is refreshed on every run.
    /// </summary>
    private static bool BindingEquivalent(ContentBindingSyncEntity left, ContentBindingSyncEntity right) =>
        left.ContentId == right.ContentId
        && left.Provider == right.Provider
        && left.ProviderItemId == right.ProviderItemId
        && left.RelativePath == right.RelativePath
        && left.ExactHash == right.ExactHash
        && left.IsAvailable == right.IsAvailable;

    /// <summary>
    /// Leaves out UpdatedAtTicks, which is refreshed on every run.
    /// </summary>
    private static bool SourceEquivalent(LibrarySourceSyncEntity left, LibrarySourceSyncEntity right) =>
        left.Provider == right.Provider
        && left.DisplayName == right.DisplayName
        && left.LocationJson == right.LocationJson
        && left.IsEnabled == right.IsEnabled;

    /// <summary>
    /// Adds shadow rows only under ids not already desired; the shadow entity objects themselves go
    /// into the dictionary and are later changed by ReconcileAsync.
    /// </summary>
    private static void MergeShadow<T>(Dictionary<string, T> desired, IReadOnlyList<T> shadowEntities) where T : SyncableEntity
    {
        foreach (var shadowEntity in shadowEntities)
            desired.TryAdd(shadowEntity.Id, shadowEntity);
    }
}
