/*
 * Builds, caches and serves a browsable catalogue of Project Gutenberg books, merges it with an
 * online Gutendex search, and downloads and imports a chosen book. Catalogue snapshots live in the
 * catalog store; GetCatalogAsync, GetBooksByNodeAsync and RefreshCatalogAsync take the one-permit
 * semaphore before they load, rebuild or save, and RefreshCatalogCoreAsync expects its caller to
 * hold it. A rebuild pulls top-ranking buckets, category nodes and reading-list nodes from the
 * source adapters. Category and reading-list books are fetched by bookshelf only when a node is
 * first opened, then saved back into the snapshot. Book lists from the search, seed and node
 * methods pass through the localizer with the current UI culture.
 */
namespace CyveRel.Services.Gutenberg;

public sealed class GutenbergCatalogService(
    HttpClient httpClient,
    CyveRel.Services.Ebook.IEbookLibraryService libraryService,
    CyveRel.Services.Ebook.IGutenbergCatalogStore catalogStore,
    CyveRel.Services.Ebook.IGutenbergMetadataLocalizer localizer,
    CyveRel.Services.Ebook.IGutenbergFormatSelector formatSelector) : CyveRel.Services.Ebook.IGutenbergCatalogService
{
    /// <summary>
    /// The query is appended URL-escaped, so a null or blank query sends a bare search parameter.
    /// </summary>
    private const string GutendexEndpoint = "https://gutendex.com/books/?search=";
    /// <summary>
    /// Age limit checked by IsStale, which only GetCatalogAsync consults; GetBooksByNodeAsync
    /// reuses a stored snapshot of any age.
    /// </summary>
    private static readonly TimeSpan CatalogTtl = TimeSpan.FromHours(6);

    private readonly HttpClient _httpClient = httpClient;
    private readonly CyveRel.Services.Ebook.IEbookLibraryService _libraryService = libraryService;
    private readonly CyveRel.Services.Ebook.IGutenbergCatalogStore _catalogStore = catalogStore;
    private readonly CyveRel.Services.Ebook.IGutenbergMetadataLocalizer _localizer = localizer;
    private readonly CyveRel.Services.Ebook.IGutenbergFormatSelector _formatSelector = formatSelector;
    /// <summary>
    /// All four adapters share the injected HttpClient.
    /// </summary>
    private readonly CyveRel.Services.Gutenberg.Sources.GutenbergTopSourceAdapter _topAdapter = new(httpClient);
    private readonly CyveRel.Services.Gutenberg.Sources.GutenbergCategoriesSourceAdapter _categoriesAdapter = new(httpClient);
    private readonly CyveRel.Services.Gutenberg.Sources.GutenbergReadingListsSourceAdapter _readingListsAdapter = new(httpClient);
    private readonly CyveRel.Services.Gutenberg.Sources.GutenbergBookshelfSourceAdapter _bookshelfAdapter = new(httpClient);
    /// <summary>
    /// One permit serialises load, rebuild and save so two callers cannot rebuild at once and
    /// overwrite each other's snapshot. SemaphoreSlim is not reentrant, so code already holding it
    /// must call RefreshCatalogCoreAsync directly; calling GetCatalogAsync or RefreshCatalogAsync
    /// from inside would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Five fixed books that need no network; their source tag is "local-seed".
    /// </summary>
    private static readonly IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook> LocalSeed =
    [
        new(11, "Alice's Adventures in Wonderland", "Lewis Carroll", "en", "https://www.gutenberg.org/ebooks/11.epub3.images", "local-seed"),
        new(1342, "Pride and Prejudice", "Jane Austen", "en", "https://www.gutenberg.org/ebooks/1342.epub3.images", "local-seed"),
        new(84, "Frankenstein; Or, The Modern Prometheus", "Mary Wollstonecraft Shelley", "en", "https://www.gutenberg.org/ebooks/84.epub3.images", "local-seed"),
        new(1661, "The Adventures of Sherlock Holmes", "Arthur Conan Doyle", "en", "https://www.gutenberg.org/ebooks/1661.epub3.images", "local-seed"),
        new(2701, "Moby Dick; Or, The Whale", "Herman Melville", "en", "https://www.gutenberg.org/ebooks/2701.epub3.images", "local-seed")
    ];

    /// <summary>
    /// Localized again on every call; the seed itself is never changed.
    /// </summary>
    public async Task<IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>> GetLocalSeedAsync(CancellationToken cancellationToken = default)
        => await LocalizeBooksAsync(LocalSeed, cancellationToken);

    /// <summary>
    /// Local matches come from the cached catalogue and online matches from Gutendex; on a
    /// duplicate id the local copy wins because it is placed first before grouping.
    /// </summary>
    public async Task<IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>> SearchHybridAsync(string query, int pageSize, CancellationToken cancellationToken = default)
    {
        // May block on the gate and trigger a full rebuild when the stored catalogue is empty or
        // stale.
        var snapshot = await GetCatalogAsync(cancellationToken: cancellationToken);
        var normalizedQuery = query?.Trim();
        // A book can sit in several nodes, so books are grouped by id, keeping the first. A blank
        // query keeps every book; otherwise title or author must contain it, ignoring case.
        var local = snapshot.NodeBooks.Values.SelectMany(static x => x).GroupBy(static x => x.GutenbergId).Select(static x => x.First())
            .Where(book => string.IsNullOrWhiteSpace(normalizedQuery)
                || book.Title.Contains(normalizedQuery!, StringComparison.OrdinalIgnoreCase)
                || (book.Author?.Contains(normalizedQuery!, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        // At least 20 online results are requested, e.g. pageSize 5 still asks for 20, so the
        // merge has enough to fill the page after duplicates drop out.
        var online = await SearchOnlineAsync(normalizedQuery, Math.Max(pageSize, 20), cancellationToken);
        // Take applies after dedupe, so with pageSize 10 and 12 local matches the page holds only
        // local books.
        return (await LocalizeBooksAsync(local, cancellationToken)).Concat(online)
            .GroupBy(static x => x.GutenbergId).Select(static x => x.First()).Take(pageSize).ToList();
    }

    /// <summary>
    /// Returns the stored snapshot unless a rebuild is forced, nothing is stored, or IsStale
    /// reports it out of date.
    /// </summary>
    public async Task<CyveRel.Services.Ebook.GutenbergCatalogSnapshot> GetCatalogAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await _catalogStore.LoadAsync(cancellationToken);
            if (forceRefresh || snapshot == CyveRel.Services.Ebook.GutenbergCatalogSnapshot.Empty || IsStale(snapshot))
                return await RefreshCatalogCoreAsync(cancellationToken);
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns books for one node, fetching and saving category or reading-list books on a cache
    /// miss; every path after the blank check runs under the gate.
    /// </summary>
    public async Task<IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>> GetBooksByNodeAsync(string nodeId, bool forceRefresh = false, CancellationToken cancellationToken = default, IProgress<string>? progress = null)
    {
        // Checked before taking the gate, so a blank id never waits.
        if (string.IsNullOrWhiteSpace(nodeId))
            return [];

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = await _catalogStore.LoadAsync(cancellationToken);
            if (snapshot == CyveRel.Services.Ebook.GutenbergCatalogSnapshot.Empty || forceRefresh)
                snapshot = await RefreshCatalogCoreAsync(cancellationToken);

            // An empty cached list counts as a miss, so such a node is fetched again on the next
            // call.
            if (snapshot.NodeBooks.TryGetValue(nodeId, out var cached) && cached.Count > 0 && !forceRefresh)
                return await LocalizeBooksAsync(cached, cancellationToken);

            var node = snapshot.Nodes.FirstOrDefault(x => string.Equals(x.Id, nodeId, StringComparison.OrdinalIgnoreCase));
            if (node is null)
                return [];

            // Top-ranking books only arrive through a full rebuild, never through the bookshelf
            // adapter.
            if (node.NodeType == CyveRel.Services.Ebook.GutenbergNodeType.TopRanking)
            {
                if (forceRefresh || !snapshot.NodeBooks.TryGetValue(nodeId, out var existingTopBooks) || existingTopBooks.Count == 0)
                    snapshot = await RefreshCatalogCoreAsync(cancellationToken);

                if (snapshot.NodeBooks.TryGetValue(nodeId, out var topBooks) && topBooks.Count > 0)
                    return await LocalizeBooksAsync(topBooks, cancellationToken);

                return [];
            }

            if (string.IsNullOrWhiteSpace(node.SourceKey))
                return [];

            // Only category and reading-list nodes with a numeric source key are fetched; e.g. key
            // "68" passes, while a root, a category group or a key "abc" yields an empty list.
            var shouldFetch = node.NodeType == CyveRel.Services.Ebook.GutenbergNodeType.Category
                || node.NodeType == CyveRel.Services.Ebook.GutenbergNodeType.ReadingList;
            if (!shouldFetch || !int.TryParse(node.SourceKey, out _))
                return [];

            // Up to 5000 books for the bookshelf; progress text is forwarded to the caller.
            var bookshelfBooks = await _bookshelfAdapter.FetchByBookshelfAsync(node.SourceKey, 5000, cancellationToken, progress);
            var mapped = bookshelfBooks.Select(MapSourceBook).ToList();
            // A new case-insensitive map is built from the snapshot's entries, so the stored
            // snapshot's map is not modified; only this node's entry is replaced.
            var nodeBooks = new Dictionary<string, IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>>(snapshot.NodeBooks, StringComparer.OrdinalIgnoreCase)
            {
                [nodeId] = mapped
            };

            // Keeps the node's BookCount in step with the list just fetched.
            var nodes = snapshot.Nodes.Select(x =>
                string.Equals(x.Id, nodeId, StringComparison.OrdinalIgnoreCase)
                    ? x with { BookCount = mapped.Count }
                    : x)
                .ToList();

            // Bumping LastRefreshedAt also restarts the six-hour age limit for the whole
            // catalogue.
            var updated = snapshot with
            {
                Nodes = nodes,
                NodeBooks = nodeBooks,
                LastRefreshedAt = DateTimeOffset.UtcNow
            };

            await _catalogStore.SaveAsync(updated, cancellationToken);
            return await LocalizeBooksAsync(mapped, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Public entry that takes the gate and always rebuilds.
    /// </summary>
    public async Task<CyveRel.Services.Ebook.GutenbergCatalogSnapshot> RefreshCatalogAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await RefreshCatalogCoreAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate; it touches the network, the import folder and the library, not the
    /// snapshot.
    /// </summary>
    public async Task<CyveRel.Services.Ebook.GutenbergInstallResult> InstallBookAsync(CyveRel.Services.Ebook.GutenbergBook book, CancellationToken cancellationToken = default)
    {
        // The direct EpubDownloadUrl is tried before these ranked candidates in
        // ResolveDownloadUrlAsync.
        var rankedCandidates = _formatSelector.GetCandidates(book.FormatUrls, book.GutenbergId);
        var downloadUrl = await ResolveDownloadUrlAsync(rankedCandidates, book.EpubDownloadUrl, cancellationToken);
        // No candidate answered, so a failed result is returned instead of throwing.
        if (string.IsNullOrWhiteSpace(downloadUrl))
            return new CyveRel.Services.Ebook.GutenbergInstallResult(false, "No EPUB download url available for this book.");

        try
        {
            // The title is split at characters invalid in file names and the pieces are joined
            // with "_", e.g. "AC/DC Notes" with id 123 becomes "AC_DC Notes-123.epub".
            var safeTitle = string.Join("_", book.Title.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
            // A title made only of invalid characters leaves nothing, so the id is used instead.
            if (string.IsNullOrWhiteSpace(safeTitle))
                safeTitle = $"gutenberg-{book.GutenbergId}";

            var safeFileName = $"{safeTitle}-{book.GutenbergId}.epub";
            var importDir = AppDataPaths.Combine("gutenberg-imports");
            Directory.CreateDirectory(importDir);
            // The id in the name keeps same-titled books apart; installing the same book again
            // overwrites its file, since File.Create truncates.
            var targetPath = Path.Combine(importDir, safeFileName);

            // A second full GET after the probe; a non-success status throws and is turned into a
            // failed result below.
            using var response = await _httpClient.GetAsync(downloadUrl, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The block closes the file before the import so the library reads a complete,
            // unlocked file.
            await using (var target = File.Create(targetPath))
            {
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await source.CopyToAsync(target, cancellationToken);
            }

            var result = await _libraryService.ImportBookFromPathAsync(targetPath, cancellationToken);
            // A missing message from the library becomes "Imported."; success and the imported
            // book pass through unchanged.
            return new CyveRel.Services.Ebook.GutenbergInstallResult(result.Success, result.Message ?? "Imported.", result.Book);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed result carrying its message.
            return new CyveRel.Services.Ebook.GutenbergInstallResult(false, ex.Message);
        }
    }

    /// <summary>
    /// The caller must hold _gate. The three sources are fetched independently, and one that throws
    /// is skipped. When all three throw, a cached catalogue is returned as it is, not overwritten;
    /// with none cached, the snapshot with only the fixed root and top-ranking nodes is saved.
    /// </summary>
    private async Task<CyveRel.Services.Ebook.GutenbergCatalogSnapshot> RefreshCatalogCoreAsync(CancellationToken cancellationToken)
    {
        // Fixed skeleton: three roots and three top-ranking nodes under "top-ranking", each
        // starting with a count of 0 and a source key naming its period.
        var nodes = new List<CyveRel.Services.Ebook.GutenbergCatalogNode>
        {
            new("top-ranking", "Top 100", CyveRel.Services.Ebook.GutenbergNodeType.Root),
            new("main-categories", "Main Categories", CyveRel.Services.Ebook.GutenbergNodeType.Root),
            new("reading-lists", "Reading Lists", CyveRel.Services.Ebook.GutenbergNodeType.Root),
            new("top-yesterday", "Yesterday Top 100", CyveRel.Services.Ebook.GutenbergNodeType.TopRanking, "top-ranking", 0, "yesterday"),
            new("top-7d", "Last 7 Days Top 100", CyveRel.Services.Ebook.GutenbergNodeType.TopRanking, "top-ranking", 0, "7d"),
            new("top-30d", "Last 30 Days Top 100", CyveRel.Services.Ebook.GutenbergNodeType.TopRanking, "top-ranking", 0, "30d")
        };
        // Starts empty on every rebuild, so book lists that GetBooksByNodeAsync saved for
        // categories or reading lists are dropped and fetched again when next opened.
        var nodeBooks = new Dictionary<string, IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>>(StringComparer.OrdinalIgnoreCase);
        // Set as soon as any one source succeeds.
        var fetched = false;

        try
        {
            // Buckets are keyed by node id; a key that matches no fixed node still gets its books
            // stored but no node.
            var topBuckets = await _topAdapter.FetchAsync(cancellationToken);
            foreach (var pair in topBuckets)
            {
                var books = pair.Value.Select(MapSourceBook).ToList();
                nodeBooks[pair.Key] = books;
                var idx = nodes.FindIndex(x => string.Equals(x.Id, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    nodes[idx] = nodes[idx] with { BookCount = books.Count };
            }
            fetched = true;
        }
        catch
        {
        }

        try
        {
            // Ids starting with "cat-group-" become category groups; the rest become categories
            // that GetBooksByNodeAsync can fetch.
            var categories = await _categoriesAdapter.FetchAsync(cancellationToken);
            nodes.AddRange(categories.Select(node => new CyveRel.Services.Ebook.GutenbergCatalogNode(
                node.Id,
                node.Name,
                node.Id.StartsWith("cat-group-", StringComparison.OrdinalIgnoreCase)
                    ? CyveRel.Services.Ebook.GutenbergNodeType.CategoryGroup
                    : CyveRel.Services.Ebook.GutenbergNodeType.Category,
                node.ParentId,
                node.BookCount,
                node.SourceKey)));
            fetched = true;
        }
        catch
        {
        }

        try
        {
            var readingLists = await _readingListsAdapter.FetchAsync(cancellationToken);
            nodes.AddRange(readingLists.Select(node => new CyveRel.Services.Ebook.GutenbergCatalogNode(
                node.Id,
                node.Name,
                CyveRel.Services.Ebook.GutenbergNodeType.ReadingList,
                node.ParentId,
                node.BookCount,
                node.SourceKey)));
            fetched = true;
        }
        catch
        {
        }

        // The store is read only when every source failed; then any stored catalogue is kept
        // unchanged.
        if (!fetched && await _catalogStore.LoadAsync(cancellationToken) is var cached && cached != CyveRel.Services.Ebook.GutenbergCatalogSnapshot.Empty)
            return cached;

        // With some sources failed, the saved snapshot simply lacks their nodes or books.
        var snapshot = new CyveRel.Services.Ebook.GutenbergCatalogSnapshot(DateTimeOffset.UtcNow, nodes, nodeBooks);
        await _catalogStore.SaveAsync(snapshot, cancellationToken);
        return snapshot;
    }

    /// <summary>
    /// MinValue marks a snapshot that was never refreshed.
    /// </summary>
    private static bool IsStale(CyveRel.Services.Ebook.GutenbergCatalogSnapshot snapshot)
        => snapshot.LastRefreshedAt == DateTimeOffset.MinValue
           || DateTimeOffset.UtcNow - snapshot.LastRefreshedAt > CatalogTtl
           || HasMissingTopNodeBooks(snapshot);

    /// <summary>
    /// Returns true when there are no top-ranking nodes or any of them has no books. If the top
    /// source keeps failing, every GetCatalogAsync call therefore rebuilds.
    /// </summary>
    private static bool HasMissingTopNodeBooks(CyveRel.Services.Ebook.GutenbergCatalogSnapshot snapshot)
    {
        var topNodes = snapshot.Nodes.Where(node => node.NodeType == CyveRel.Services.Ebook.GutenbergNodeType.TopRanking).ToList();
        if (topNodes.Count == 0)
            return true;

        foreach (var node in topNodes)
        {
            if (!snapshot.NodeBooks.TryGetValue(node.Id, out var books) || books.Count == 0)
                return true;
        }

        return false;
    }

    private async Task<IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>> LocalizeBooksAsync(IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook> books, CancellationToken cancellationToken)
    {
        // The UI culture name, e.g. "de-DE", is the tag the localizer receives.
        var tag = System.Globalization.CultureInfo.CurrentUICulture.Name;
        return await _localizer.LocalizeAsync(books, tag, cancellationToken);
    }

    /// <summary>
    /// The direct URL goes first, then ranked candidates; Distinct ignores case and keeps the first
    /// copy. Candidates are probed one at a time, and null means none answered.
    /// </summary>
    private async Task<string?> ResolveDownloadUrlAsync(IReadOnlyList<string> rankedCandidates, string? directUrl, CancellationToken cancellationToken)
    {
        var ordered = new List<string>();
        if (!string.IsNullOrWhiteSpace(directUrl))
            ordered.Add(directUrl);
        ordered.AddRange(rankedCandidates);

        foreach (var candidate in ordered.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (await ExistsAsync(candidate, cancellationToken))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// HEAD first; a non-success status or an exception falls back to GET, and any failure there
    /// gives false.
    /// </summary>
    private async Task<bool> ExistsAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var head = new HttpRequestMessage(HttpMethod.Head, url);
            using var headResponse = await _httpClient.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (headResponse.IsSuccessStatusCode)
                return true;
        }
        catch
        {
        }

        try
        {
            // ResponseHeadersRead avoids buffering the body; disposing the response drops it
            // unread.
            using var getResponse = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return getResponse.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds three cache URLs from the id, e.g. id 84 gives .../cache/epub/84/pg84-images-3.epub.
    /// None is checked here; the map stays on the book so InstallBookAsync can probe each one.
    /// </summary>
    private CyveRel.Services.Ebook.GutenbergBook MapSourceBook(CyveRel.Services.Gutenberg.Sources.GutenbergSourceBook sourceBook)
    {
        var formatMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["application/epub+zip; profile=3; images"] = $"https://www.gutenberg.org/cache/epub/{sourceBook.GutenbergId}/pg{sourceBook.GutenbergId}-images-3.epub",
            ["application/epub+zip; images"] = $"https://www.gutenberg.org/cache/epub/{sourceBook.GutenbergId}/pg{sourceBook.GutenbergId}-images.epub",
            ["application/epub+zip"] = $"https://www.gutenberg.org/cache/epub/{sourceBook.GutenbergId}/pg{sourceBook.GutenbergId}.epub"
        };

        var best = _formatSelector.ChooseBest(formatMap, sourceBook.GutenbergId);
        return new CyveRel.Services.Ebook.GutenbergBook(
            sourceBook.GutenbergId,
            sourceBook.Title,
            sourceBook.Author,
            sourceBook.Language,
            best,
            sourceBook.Source,
            sourceBook.DownloadCount,
            formatMap);
    }

    /// <summary>
    /// Any network, status or JSON failure returns an empty list, so hybrid search still returns
    /// its local part.
    /// </summary>
    private async Task<IReadOnlyList<CyveRel.Services.Ebook.GutenbergBook>> SearchOnlineAsync(string? query, int max, CancellationToken cancellationToken)
    {
        try
        {
            var url = GutendexEndpoint + Uri.EscapeDataString(query ?? string.Empty);
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != System.Text.Json.JsonValueKind.Array)
                return [];

            var list = new List<CyveRel.Services.Ebook.GutenbergBook>();
            foreach (var item in results.EnumerateArray())
            {
                // Stops once max books are kept; skipped items do not count.
                if (list.Count >= max)
                    break;

                // A non-numeric id makes GetInt32 throw, which the outer catch turns into an empty
                // result for the whole search.
                var id = item.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
                var title = item.TryGetProperty("title", out var titleProp) ? titleProp.GetString() : null;
                // Items without an id or title are skipped.
                if (id == 0 || string.IsNullOrWhiteSpace(title))
                    continue;

                string? author = null;
                if (item.TryGetProperty("authors", out var authorsProp) && authorsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Only the first author's name is kept; a non-object entry gives null.
                    var first = authorsProp.EnumerateArray().FirstOrDefault();
                    author = first.ValueKind == System.Text.Json.JsonValueKind.Object && first.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
                }

                string? language = null;
                if (item.TryGetProperty("languages", out var langsProp) && langsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var firstLanguage = langsProp.EnumerateArray().FirstOrDefault();
                    language = firstLanguage.ValueKind == System.Text.Json.JsonValueKind.String ? firstLanguage.GetString() : null;
                }

                // The plain EPUB key is preferred, then the charset variant, then the selector's
                // choice from all string formats.
                string? epubUrl = null;
                if (item.TryGetProperty("formats", out var formatsProp) && formatsProp.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var formatMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in formatsProp.EnumerateObject())
                    {
                        if (f.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                            continue;

                        var value = f.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                            formatMap[f.Name] = value;
                    }

                    if (formatsProp.TryGetProperty("application/epub+zip", out var epub))
                        epubUrl = epub.GetString();
                    else if (formatsProp.TryGetProperty("application/epub+zip; charset=utf-8", out var epubUtf8))
                        epubUrl = epubUtf8.GetString();

                    if (string.IsNullOrWhiteSpace(epubUrl))
                        epubUrl = _formatSelector.ChooseBest(formatMap, id);

                    // download_count is read only when formats exist; without formats the book is
                    // built with no count and no format map.
                    var downloadCount = item.TryGetProperty("download_count", out var downloadCountProp) ? downloadCountProp.GetInt64() : 0;
                    list.Add(new CyveRel.Services.Ebook.GutenbergBook(id, title, author, language, epubUrl, "online", downloadCount, formatMap));
                }
                else
                {
                    list.Add(new CyveRel.Services.Ebook.GutenbergBook(id, title, author, language, epubUrl, "online"));
                }
            }

            // Localized here, so SearchHybridAsync localizes only the local list.
            return await LocalizeBooksAsync(list, cancellationToken);
        }
        catch
        {
            return [];
        }
    }
}
