/*
 * Finds books that resemble a given one across the ebook library and the local library, and builds
 * an index of duplicate editions. Each public call first merges both libraries into one
 * BookDescriptor list, in which a library book and a local file at the same path become a single
 * entry. Similar books come from the injected matchers, run in priority order, and are cached per
 * book key. Related books come from a title-overlap search that leaves out the similar results.
 * The result cache, identifier blacklist and deduplication index are built lazily, kept across
 * calls, and all dropped together by InvalidateCache when the user switches.
 */
using System.Collections.Concurrent;
using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.Similarity;

public sealed class BookSimilarityService : IBookSimilarityService
{
    private readonly IEbookLibraryService _ebookLibrary;
    private readonly ILocalLibraryService _localLibrary;
    private readonly IEnumerable<ISimilarityMatcher> _matchers;
    /// <summary>
    /// Similar-book results keyed by the library book id, or by "local:" plus the local id when
    /// there is no library id. Entries stay until InvalidateCache clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<SimilarBookMatch>> _cache = new();

    /// <summary>
    /// Built from the descriptor list of the first call after a reset and reused by later calls. It
    /// is read and written only under _blacklistLock.
    /// </summary>
    private HashSet<string>? _identifierBlacklist;
    private readonly object _blacklistLock = new();
    /// <summary>
    /// Built once under _dedupSemaphore and returned unchanged until InvalidateCache sets it back
    /// to null.
    /// </summary>
    private DeduplicationIndex? _dedupIndex;
    private readonly SemaphoreSlim _dedupSemaphore = new(1, 1);

    public BookSimilarityService(
        IEbookLibraryService ebookLibrary,
        ILocalLibraryService localLibrary,
        IEnumerable<ISimilarityMatcher> matchers,
        IUserSessionService userSession)
    {
        _ebookLibrary = ebookLibrary;
        _localLibrary = localLibrary;
        _matchers = matchers;
        // Another user's library has other books.
        userSession.UserSwitched += InvalidateCache;
    }

    public async Task<IReadOnlyList<SimilarBookMatch>> FindSimilarBooksAsync(
        string? bookId,
        int? localBookId,
        CancellationToken cancellationToken = default)
    {
        // A library id takes precedence in the key, so a call that passes both ids is cached under
        // the library id.
        var cacheKey = bookId ?? $"local:{localBookId}";
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;

        var allDescriptors = await BuildAllDescriptorsAsync(cancellationToken);
        var source = FindSource(allDescriptors, bookId, localBookId);
        if (source is null)
            return Array.Empty<SimilarBookMatch>();

        // Candidates leave out the source by either id, so a library book linked to a local file
        // is not matched against its own local copy.
        var candidates = allDescriptors.Where(d => !IsSameBook(d, source)).ToList();
        var blacklist = GetOrBuildBlacklist(allDescriptors);

        var sortedMatchers = _matchers.OrderBy(m => m.Priority).ToList();
        foreach (var matcher in sortedMatchers)
        {
            // FindMatches takes no blacklist argument, so the blacklist is handed to any
            // identifier matcher before matching starts.
            if (matcher is IdentifierSimilarityMatcher iim)
                iim.SetBlacklist(blacklist);
        }

        var allResults = new List<SimilarBookMatch>();
        // The first matcher to report a book keeps it, and later reports of the same key are
        // dropped. For example, if the priority-1 matcher reports book X at 0.9 and the priority-2
        // matcher reports X at 0.95, X stays at 0.9.
        var seen = new HashSet<string>();
        foreach (var matcher in sortedMatchers)
        {
            foreach (var match in matcher.FindMatches(source, candidates))
            {
                var key = match.BookId ?? $"local:{match.LocalBookId}";
                if (seen.Add(key))
                    allResults.Add(match);
            }
        }

        // OrderByDescending is a stable sort, so matches with equal confidence keep matcher
        // priority order.
        var result = allResults
            .OrderByDescending(m => m.Confidence)
            .ToList()
            .AsReadOnly();

        _cache[cacheKey] = result;
        return result;
    }

    public async Task<IReadOnlyList<RelatedBookMatch>> FindRelatedBooksAsync(
        string? bookId,
        int? localBookId,
        CancellationToken cancellationToken = default)
    {
        var allDescriptors = await BuildAllDescriptorsAsync(cancellationToken);
        var source = FindSource(allDescriptors, bookId, localBookId);
        if (source is null)
            return Array.Empty<RelatedBookMatch>();

        var sourceTitle = TextNormalizer.NormalizeTitle(source.Title);
        if (string.IsNullOrEmpty(sourceTitle))
            return Array.Empty<RelatedBookMatch>();

        // Books already reported as similar are excluded
        var similarResult = await FindSimilarBooksAsync(bookId, localBookId, cancellationToken);
        // Keys are formed the same way as in FindSimilarBooksAsync, so candidate ids below can be
        // checked against them directly. The call above also fills the similar-book cache for this
        // key.
        var similarBookIds = new HashSet<string>();
        foreach (var m in similarResult)
        {
            similarBookIds.Add(m.BookId ?? $"local:{m.LocalBookId}");
        }

        var results = new List<RelatedBookMatch>();
        foreach (var candidate in allDescriptors)
        {
            if (IsSameBook(candidate, source)) continue;
            
            var candId = candidate.BookId ?? $"local:{candidate.LocalBookId}";
            if (similarBookIds.Contains(candId)) continue;

            var candTitle = TextNormalizer.NormalizeTitle(candidate.Title);
            if (string.IsNullOrEmpty(candTitle)) continue;

            double overlap = TextNormalizer.WordOverlapCoefficient(sourceTitle, candTitle);
            // Candidates whose normalized title overlap is below 0.4 are dropped. The overlap that
            // is kept becomes both the reported score and the sort key.
            if (overlap < 0.4) continue; // threshold

            results.Add(new RelatedBookMatch(
                candidate.BookId,
                candidate.LocalBookId,
                candidate.Title ?? string.Empty,
                candidate.Author,
                candidate.Format,
                candidate.CoverImagePath,
                candidate.Source,
                overlap
            ));
        }

        // Only the 20 highest-overlap candidates are returned. Ties keep descriptor order: library
        // books first, then local books with no library entry.
        return results
            .OrderByDescending(r => r.TitleOverlap)
            .Take(20)
            .ToList()
            .AsReadOnly();
    }

    public async Task<DeduplicationIndex> GetDeduplicationIndexAsync(CancellationToken cancellationToken = default)
    {
        // The fast path skips the semaphore. The second check inside covers callers that waited
        // while another caller built the index.
        if (_dedupIndex is not null) return _dedupIndex;

        await _dedupSemaphore.WaitAsync(cancellationToken);
        try
        {
            if (_dedupIndex is not null) return _dedupIndex;

            var allDescriptors = await BuildAllDescriptorsAsync(cancellationToken);
            var allLibBooks = await _ebookLibrary.ListBooksAsync(cancellationToken);

            var hiddenIds = new HashSet<string>();
            var hiddenLocalIds = new HashSet<int>();
            var libEditIds = new HashSet<string>();
            var libEditLocalIds = new HashSet<int>();
            var parentIds = new HashSet<string>();

            // Groups descriptors by normalized title and author. A descriptor whose normalized
            // title or author is blank joins no group, so it is never hidden or recorded as an
            // edition.
            var titleAuthorGroups = new Dictionary<(string Title, string Author), List<BookDescriptor>>();
            foreach (var desc in allDescriptors)
            {
                var titleKey = (
                    TextNormalizer.NormalizeTitle(desc.Title),
                    TextNormalizer.NormalizeAuthor(desc.Author));
                if (string.IsNullOrWhiteSpace(titleKey.Item1) || string.IsNullOrWhiteSpace(titleKey.Item2))
                    continue;
                if (!titleAuthorGroups.TryGetValue(titleKey, out var group))
                {
                    group = new List<BookDescriptor>();
                    titleAuthorGroups[titleKey] = group;
                }
                group.Add(desc);
            }

            foreach (var (_, group) in titleAuthorGroups)
            {
                if (group.Count <= 1) continue;

                // Record all as editions of the same book
                foreach (var d in group)
                {
                    if (d.BookId is not null) libEditIds.Add(d.BookId);
                    if (d.LocalBookId.HasValue) libEditLocalIds.Add(d.LocalBookId.Value);
                }

                // SelectPrimary receives the group in the same order, so the returned index points
                // back into group. For example, with three copies and primaryIdx 1, copies 0 and 2
                // go into the hidden sets and all three go into the edition sets.
                var primaryIdx = PrimaryVersionSelector.SelectPrimary(group.Select(d => new SimilarBookMatch(d.BookId, d.LocalBookId, d.Title ?? "", d.Author, d.Format, d.FileSize, d.CoverImagePath, d.Source, SimilarityMatchReason.MetadataSimilar, EditionLabel.DifferentFormat, 1.0)).ToList());
                
                for (int i = 0; i < group.Count; i++)
                {
                    if (i == primaryIdx) continue;
                    var d = group[i];
                    if (d.BookId is not null) hiddenIds.Add(d.BookId);
                    if (d.LocalBookId.HasValue) hiddenLocalIds.Add(d.LocalBookId.Value);
                }
            }

            // Collect ebook library relationships (ParentBookId)
            foreach (var libBook in allLibBooks)
            {
                // Only non-blank ParentBookId values are collected. parentIds holds the referenced
                // parent ids, not the ids of the child books.
                if (!string.IsNullOrWhiteSpace(libBook.ParentBookId))
                {
                    parentIds.Add(libBook.ParentBookId);
                }
            }

            _dedupIndex = new DeduplicationIndex(hiddenIds, hiddenLocalIds, libEditIds, libEditLocalIds, parentIds);
            return _dedupIndex;
        }
        finally
        {
            _dedupSemaphore.Release();
        }
    }

    /// <summary>
    /// Subscribed to UserSwitched in the constructor. It clears all three lazily built structures
    /// so the next call rebuilds them from the new user's libraries.
    /// </summary>
    public void InvalidateCache()
    {
        _cache.Clear();
        _dedupIndex = null;
        lock (_blacklistLock)
        {
            _identifierBlacklist = null;
        }
    }

    private async Task<List<BookDescriptor>> BuildAllDescriptorsAsync(CancellationToken ct)
    {
        var descriptors = new List<BookDescriptor>();

        // Fetch ALL local books across all folders, paginated
        var offset = 0;
        var allLocalBooks = new List<LocalIndexedBook>();
        while (true)
        {
            // Pages of 10000 are fetched until one comes back short. With exactly 20000 books, a
            // third, empty page ends the loop.
            var page = await _localLibrary.ListBooksAsync(null, 10000, offset, null, ct);
            allLocalBooks.AddRange(page);
            if (page.Count < 10000) break;
            offset += page.Count;
        }
        // The path lookup ignores case. TryAdd keeps the first local book when the same path
        // appears twice.
        var pathToLocalId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var lb in allLocalBooks)
        {
            pathToLocalId.TryAdd(lb.FilePath, lb.Id);
        }

        // Ebook library books
        var libBooks = await _ebookLibrary.ListBooksAsync(ct);
        var coveredLibPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var libBook in libBooks)
        {
            if (!string.IsNullOrWhiteSpace(libBook.FilePath))
                coveredLibPaths.Add(libBook.FilePath);

            // When there is no match, TryGetValue leaves localId at 0, which the checks below
            // treat as unlinked. A null FilePath is looked up as an empty string.
            pathToLocalId.TryGetValue(libBook.FilePath ?? "", out var localId);
            // A linked local book supplies the ContentHash that the library record does not carry.
            var linkedLocal = localId > 0 ? allLocalBooks.FirstOrDefault(x => x.Id == localId) : null;
            descriptors.Add(new BookDescriptor(
                BookId: libBook.Id,
                LocalBookId: localId > 0 ? localId : null,
                Title: libBook.Title,
                Author: libBook.Author,
                Identifier: libBook.Identifier,
                ContentHash: linkedLocal?.ContentHash,
                Format: libBook.Format.ToString(),
                FileSize: null,
                CoverImagePath: libBook.CoverImagePath,
                Source: "My Library",
                SimHash: null));
        }

        // Map local book IDs to their SimHash for quick lookup
        var localBookIdToSimHash = new Dictionary<int, long?>();
        foreach (var lb in allLocalBooks)
        {
            localBookIdToSimHash[lb.Id] = lb.SimHash;
        }

        // Local library books not already covered
        foreach (var localBook in allLocalBooks)
        {
            // A local book at a library book's path is skipped here because the library descriptor
            // already carries its LocalBookId. This way each file yields one descriptor.
            if (coveredLibPaths.Contains(localBook.FilePath)) continue;
            descriptors.Add(new BookDescriptor(
                BookId: null,
                LocalBookId: localBook.Id,
                Title: localBook.Title,
                Author: localBook.Author,
                Identifier: localBook.Identifier,
                ContentHash: localBook.ContentHash,
                Format: localBook.Format.ToString(),
                FileSize: localBook.FileSize,
                CoverImagePath: localBook.CoverImagePath,
                Source: "Ebook Library",
                SimHash: localBook.SimHash));
        }

        // Augment ebook library books with SimHash from local library
        for (int i = 0; i < descriptors.Count; i++)
        {
            var d = descriptors[i];
            // Library descriptors start with a null SimHash, and this copies in the linked local
            // book's SimHash. Local-only descriptors already hold their own value, so the lookup
            // leaves them unchanged.
            if (d.SimHash is null && d.LocalBookId.HasValue &&
                localBookIdToSimHash.TryGetValue(d.LocalBookId.Value, out var simHash) && simHash.HasValue)
            {
                descriptors[i] = d with { SimHash = simHash.Value };
            }
        }

        return descriptors;
    }

    private static BookDescriptor? FindSource(
        List<BookDescriptor> all,
        string? bookId,
        int? localBookId)
    {
        // A blank bookId falls back to localBookId. With neither id, the public callers return
        // empty lists.
        if (!string.IsNullOrWhiteSpace(bookId))
            return all.FirstOrDefault(d => d.BookId == bookId);
        if (localBookId.HasValue)
            return all.FirstOrDefault(d => d.LocalBookId == localBookId.Value);
        return null;
    }

    private static bool IsSameBook(BookDescriptor a, BookDescriptor b)
    {
        // Two descriptors that both have null BookId and null LocalBookId are not counted as the
        // same book.
        if (a.BookId is not null && a.BookId == b.BookId) return true;
        if (a.LocalBookId.HasValue && a.LocalBookId == b.LocalBookId) return true;
        return false;
    }

    private HashSet<string> GetOrBuildBlacklist(List<BookDescriptor> allDescriptors)
    {
        lock (_blacklistLock)
        {
            if (_identifierBlacklist is null)
                _identifierBlacklist = IdentifierBlacklist.Build(allDescriptors, 3);
            return _identifierBlacklist;
        }
    }
}
