/*
 * Manages a per-user ebook library kept as one snapshot of books, reading positions, bookmarks and
 * collections, which is loaded from an index store, cached in memory and saved whole after each
 * change. Reads go through GetSnapshotAsync, which reloads after a write or when the current user
 * id changes. Each snapshot-changing method builds an altered copy with `with`, saves it, then
 * drops the cache so the next read reloads. Imports choose a format adapter from the registry by
 * file path, turn its content units into chapters, try to extract a cover and append a record;
 * directory imports run the single-file import once per file. Browsing and easy-read settings go
 * to the SQLite store when that is the concrete store, and otherwise use in-memory grouping or
 * fixed defaults.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using NxReader.Core.Models;
using NxReader.Blazor.Services;
using BookChapter = CyveRel.Ebook.Core.BookChapter;
using BookmarkEntry = CyveRel.Ebook.Core.BookmarkEntry;
using ReadingPosition = CyveRel.Ebook.Core.ReadingPosition;

namespace CyveRel.Services.Ebook
{
    /// <summary>
    /// Holds no lock, so the cache fields below are read and written by whichever call runs.
    /// </summary>
    public sealed class EbookLibraryService : IEbookLibraryService
    {
        private readonly IImportFilePicker _picker;
        private readonly IEpubParser _parser;
        private readonly ILibraryIndexStore _store;
        private readonly CyveRel.Services.Ebook.FormatAdapters.IDocumentFormatRegistry _formatRegistry;
        /// <summary>
        /// Optional; when null, GetChapterCssAsync always returns null.
        /// </summary>
        private readonly EpubHtmlExtractor? _epubExtractor;
        /// <summary>
        /// Optional; used only to reach the similarity service after an import, and when null that
        /// step is skipped.
        /// </summary>
        private readonly IServiceProvider? _services;
        /// <summary>
        /// Cache pair: the snapshot and the user id that was current when it was loaded. Both are
        /// cleared together so a stale id never sits beside a fresh snapshot.
        /// </summary>
        private LibraryIndexSnapshot? _cachedSnapshot;
        private string? _cachedSnapshotUserId;

        public EbookLibraryService(
            IImportFilePicker picker,
            IEpubParser parser,
            ILibraryIndexStore store,
            CyveRel.Services.Ebook.FormatAdapters.IDocumentFormatRegistry formatRegistry,
            EpubHtmlExtractor? epubExtractor = null,
            IServiceProvider? services = null)
        {
            _services = services;
            _picker = picker;
            _parser = parser;
            _store = store;
            _formatRegistry = formatRegistry;
            _epubExtractor = epubExtractor;
        }

        /// <summary>
        /// Returns the cached snapshot, loading from store on first call.
        /// Invalidated by any mutating operation (import, bookmark, position).
        /// Also invalidated when the active user changes (e.g., different user signs in).
        /// </summary>
        private async Task<LibraryIndexSnapshot> GetSnapshotAsync(CancellationToken ct = default)
        {
            // The user id is read before the load awaits, so the id recorded below is the one the
            // cache check used.
            var currentUserId = AppDataPaths.CurrentUserId;
            // Invalidate cache if user changed (e.g., different user signed in)
            if (_cachedSnapshot is not null && !string.Equals(_cachedSnapshotUserId, currentUserId, StringComparison.Ordinal))
            {
                _cachedSnapshot = null;
                _cachedSnapshotUserId = null;
            }
            // A cache hit skips the store entirely; after any mutation or user change this is null
            // and the store is read again.
            if (_cachedSnapshot is not null) return _cachedSnapshot;
            // Normalize turns a null snapshot or null lists into empty ones, so every caller can
            // enumerate without null checks.
            _cachedSnapshot = Normalize(await _store.LoadAsync(ct));
            _cachedSnapshotUserId = currentUserId;
            return _cachedSnapshot;
        }

        /// <summary>
        /// Clears both cache fields, so the next GetSnapshotAsync reloads whatever user is current.
        /// </summary>
        private void InvalidateCache()
        {
            _cachedSnapshot = null;
            _cachedSnapshotUserId = null;
        }

        /// <summary>
        /// Exposes the same reset to callers outside this class.
        /// </summary>
        public void InvalidateSnapshotCache()
        {
            InvalidateCache();
        }

        public async Task<IReadOnlyList<BookRecord>> ListBooksAsync(CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // Orders by last opened time, falling back to import time for books never opened.
            // Example: A imported day 1 and opened day 5, B imported day 3 and never opened, gives
            // A (5) before B (3).
            return snapshot.Books
                .OrderByDescending(x => x.LastOpenedAt ?? x.ImportedAt)
                .ToList();
        }

        public async Task<BookImportResult> ImportBookAsync(CancellationToken cancellationToken = default)
        {
            var filePath = await _picker.PickEpubFileAsync(cancellationToken);
            // A null or blank path is treated as no selection and never reaches the importer.
            if (string.IsNullOrWhiteSpace(filePath))
                return new BookImportResult(false, "No file selected.", null);

            return await ImportBookFromPathAsync(filePath, cancellationToken);
        }

        public async Task<BookImportResult> ImportBookFromPathAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // The adapter is looked up before the snapshot is loaded, so an unsupported extension
            // returns without touching the store.
            var adapter = _formatRegistry.GetAdapter(filePath);
            if (adapter is null)
            {
                return new BookImportResult(false, $"Unsupported file format: {Path.GetExtension(filePath)}", null);
            }

            var snapshot = await GetSnapshotAsync(cancellationToken);

            // Duplicates are matched on file path, ignoring case. The result is Success with the
            // existing record, and ImportBooksFromDirectoryAsync tells skips from imports only by
            // the "already exists" text of this message.
            var existed = snapshot.Books.FirstOrDefault(x =>
                string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (existed is not null)
            {
                return new BookImportResult(true, "Book already exists in library.", existed);
            }

            var metadata = await adapter.ParseMetadataAsync(filePath, cancellationToken);
            var contentUnits = await adapter.GetContentUnitsAsync(filePath, cancellationToken);
            // Each unit's Reference is stored as the chapter Href, which GetChapterHtmlAsync later
            // passes back to the adapter or EPUB parser.
            var chapters = contentUnits
                .Select(u => new BookChapter(u.Index, u.Reference, u.Title))
                .ToList();

            string? coverHref = null;
            string? coverImagePath = null;

            // Extract cover image for all formats
            try
            {
                // Covers are written under a per-user "covers" folder; any exception from creating
                // it or extracting leaves coverImagePath null and the import continues.
                var coversDir = AppDataPaths.CombineUser("covers");
                Directory.CreateDirectory(coversDir);
                coverImagePath = await adapter.ExtractCoverAsync(filePath, coversDir, cancellationToken);
            }
            catch
            {
                // Cover extraction failed — book will use placeholder
            }

            // For EPUB, also extract the cover href
            if (adapter.Format == DocumentFormat.Epub)
            {
                // EPUB files are parsed a second time here only for the cover href. This call is
                // outside the try, so its exceptions leave the method; the batch import counts
                // them as failures.
                var parsed = await _parser.ParseAsync(filePath, cancellationToken);
                coverHref = parsed.CoverHref;
            }

            // The id is a new GUID in "N" form (32 hex digits, no hyphens). LastOpenedAt starts
            // null, so ListBooksAsync sorts the book by ImportedAt until it is opened.
            var book = new BookRecord(
                Id: Guid.NewGuid().ToString("N"),
                FilePath: filePath,
                Title: metadata.Title,
                Author: metadata.Author,
                Language: metadata.Language,
                Identifier: metadata.Identifier,
                CoverHref: coverHref,
                ImportedAt: DateTimeOffset.UtcNow,
                LastOpenedAt: null,
                Chapters: chapters,
                ParentBookId: null,
                Format: adapter.Format,
                CoverImagePath: coverImagePath,
                Authors: metadata.Authors,
                Languages: metadata.Languages,
                Publishers: metadata.Publishers,
                Subjects: metadata.Subjects);

            // Append plus ToList builds a new list; the cached snapshot's list is left as it was.
            var updated = snapshot with { Books = snapshot.Books.Append(book).ToList() };

            // Save comes before invalidation, so the next read reloads the saved state, new book
            // included. The similarity service is resolved on demand and only told to reset if it
            // is registered.
            await _store.SaveAsync(updated, cancellationToken);
            InvalidateCache();
            (_services?.GetService(typeof(Similarity.IBookSimilarityService)) as Similarity.IBookSimilarityService)?.InvalidateCache();
            return new BookImportResult(true, "Imported successfully.", book);
        }

        public async Task<BatchImportResult> ImportBooksFromDirectoryAsync(
            string directoryPath,
            bool recursive,
            CancellationToken cancellationToken = default)
        {
            // Bad input returns zero counts and a single error message rather than throwing.
            if (string.IsNullOrWhiteSpace(directoryPath))
                return new BatchImportResult(0, 0, 0, new[] { "Directory path is empty." });
            if (!Directory.Exists(directoryPath))
                return new BatchImportResult(0, 0, 0, new[] { $"Directory not found: {directoryPath}" });

            // ToList finishes the directory walk before any import begins.
            var files = EnumerateSupportedFilesSafe(directoryPath, recursive).ToList();
            var imported = 0;
            var skipped = 0;
            var failed = 0;
            var errors = new List<string>();

            foreach (var file in files)
            {
                // Cancellation is checked between files and this throw is outside the try, so it
                // ends the batch. A cancellation raised inside an import is caught below and
                // counted as a failure instead.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Each import saves and invalidates the cache, so a batch of N new files loads
                    // and saves the snapshot N times.
                    var result = await ImportBookFromPathAsync(file, cancellationToken);
                    if (result.Success)
                    {
                        // Success with the duplicate message counts as skipped; every other
                        // success counts as imported.
                        if (result.Message?.Contains("already exists", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            skipped++;
                        }
                        else
                        {
                            imported++;
                        }
                    }
                    else
                    {
                        failed++;
                        // A failed result with a blank message still counts as failed but adds no
                        // error line.
                        if (!string.IsNullOrWhiteSpace(result.Message))
                        {
                            errors.Add($"{Path.GetFileName(file)}: {result.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    errors.Add($"{Path.GetFileName(file)}: {ex.Message}");
                }
            }

            return new BatchImportResult(imported, skipped, failed, errors);
        }

        public async Task<BookRecord?> GetBookAsync(string bookId, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // Ordinal id match; returns null when no book has that id.
            return snapshot.Books.FirstOrDefault(x => x.Id == bookId);
        }

        public async Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex, CancellationToken cancellationToken = default)
        {
            var book = await GetBookAsync(bookId, cancellationToken);
            // Returns null for an unknown book or an index outside 0 to Chapters.Count - 1.
            if (book is null || chapterIndex < 0 || chapterIndex >= book.Chapters.Count)
                return null;

            var chapter = book.Chapters[chapterIndex];
            var adapter = _formatRegistry.GetAdapter(book.Format);
            // Only non-EPUB books go through the adapter; EPUB books, and books whose format has
            // no adapter, fall through to the EPUB parser below.
            if (adapter is not null && book.Format != DocumentFormat.Epub)
            {
                // Rebuilds the content unit from the stored chapter, using the format's default
                // unit kind because the original kind is not stored.
                var unit = new ContentUnit(
                    chapter.Index,
                    chapter.Href,
                    chapter.Title,
                    FormatConversions.DefaultContentUnitKind(book.Format));
                var rendered = await adapter.RenderContentAsync(book.FilePath, unit, cancellationToken);
                // An image page (a comic's) is shown as that image.
                return rendered.Type == ContentRenderType.Image
                    ? $"<img src=\"{rendered.Content}\" alt=\"{System.Net.WebUtility.HtmlEncode(chapter.Title)}\" style=\"max-width: 100%;\" />"
                    : rendered.Content;
            }

            // Reads the chapter by the Href saved at import.
            return await _parser.ReadChapterHtmlAsync(book.FilePath, chapter.Href, cancellationToken);
        }

        public async Task<string?> GetChapterCssAsync(string bookId, int chapterIndex, CancellationToken cancellationToken = default)
        {
            // CSS is offered only for EPUB books when an extractor was supplied; every other case
            // returns null.
            if (_epubExtractor is null) return null;

            var book = await GetBookAsync(bookId, cancellationToken);
            if (book is null || book.Format != DocumentFormat.Epub)
                return null;

            if (chapterIndex < 0 || chapterIndex >= book.Chapters.Count)
                return null;

            var chapter = book.Chapters[chapterIndex];
            try
            {
                // The file stream lives only for this extraction and is disposed when the try
                // block ends.
                using var stream = File.OpenRead(book.FilePath);
                var css = await _epubExtractor.ExtractChapterCssAsync(stream, chapter.Href, cancellationToken);
                // Blank CSS is returned as null, and any exception while opening or extracting
                // also gives null.
                return string.IsNullOrWhiteSpace(css) ? null : css;
            }
            catch
            {
                return null;
            }
        }

        public async Task<ReadingPosition?> GetReadingPositionAsync(string bookId, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // Returns the first stored position for the book, or null when none exists.
            return snapshot.Positions.FirstOrDefault(x => x.BookId == bookId);
        }

        public async Task SetReadingPositionAsync(string bookId, int chapterIndex, string? cfi, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // Removes every earlier position for this book before adding one, so the book keeps a
            // single position.
            var merged = snapshot.Positions.Where(x => x.BookId != bookId).ToList();
            merged.Add(new ReadingPosition(bookId, chapterIndex, cfi, DateTimeOffset.UtcNow));

            // Opening a position also stamps LastOpenedAt, which moves the book up in
            // ListBooksAsync. An unknown book id still stores a position but changes no book.
            var books = snapshot.Books.Select(book =>
                book.Id == bookId
                    ? book with { LastOpenedAt = DateTimeOffset.UtcNow }
                    : book)
                .ToList();

            await _store.SaveAsync(snapshot with { Positions = merged, Books = books }, cancellationToken);
            InvalidateCache();
        }

        public async Task<IReadOnlyList<BookmarkEntry>> ListBookmarksAsync(string bookId, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            var list = snapshot.Bookmarks.Where(x => x.BookId == bookId).ToList();
            // Sorts with BookmarkOrdering.Compare, given each bookmark's chapter index, CFI and
            // creation time.
            list.Sort((x, y) => BookmarkOrdering.Compare(x.ChapterIndex, x.Cfi, x.CreatedAt, y.ChapterIndex, y.Cfi, y.CreatedAt));
            return list;
        }

        public async Task AddBookmarkAsync(string bookId, int chapterIndex, string? cfi, string? note, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // CFI and note are trimmed, and blank values become null, before matching and storing.
            var normalizedCfi = string.IsNullOrWhiteSpace(cfi) ? null : cfi.Trim();
            var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
            // A bookmark counts as the same if book and chapter match and either the CFIs match
            // exactly, or, when no CFI is given, the stored CFI is blank and the trimmed notes
            // match. Example: chapter 3, no CFI, note " hi " matches a stored chapter-3 bookmark
            // with no CFI and note "hi".
            var existing = snapshot.Bookmarks.FirstOrDefault(x =>
                x.BookId == bookId
                && x.ChapterIndex == chapterIndex
                && (normalizedCfi is null
                    ? string.IsNullOrWhiteSpace(x.Cfi) && string.Equals(x.Note?.Trim(), normalizedNote, StringComparison.Ordinal)
                    : string.Equals(x.Cfi, normalizedCfi, StringComparison.Ordinal)));

            if (existing is not null)
            {
                // On a match no new entry is made: the old one keeps its note unless a new note is
                // given, and its CreatedAt is moved to now.
                var merged = snapshot.Bookmarks
                    .Select(x => x.Id == existing.Id
                        ? x with { Note = normalizedNote ?? x.Note, CreatedAt = DateTimeOffset.UtcNow }
                        : x)
                    .ToList();
                await _store.SaveAsync(snapshot with { Bookmarks = merged }, cancellationToken);
                InvalidateCache();
                return;
            }

            var entry = new BookmarkEntry(
                Id: Guid.NewGuid().ToString("N"),
                BookId: bookId,
                ChapterIndex: chapterIndex,
                Cfi: normalizedCfi,
                Note: normalizedNote,
                CreatedAt: DateTimeOffset.UtcNow);

            await _store.SaveAsync(
                snapshot with { Bookmarks = snapshot.Bookmarks.Append(entry).ToList() },
                cancellationToken);
            InvalidateCache();
        }

        public async Task UpdateBookmarkAsync(
            string bookmarkId,
            int chapterIndex,
            string? cfi,
            string? note,
            CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            var normalizedCfi = string.IsNullOrWhiteSpace(cfi) ? null : cfi.Trim();
            var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

            var target = snapshot.Bookmarks.FirstOrDefault(x => x.Id == bookmarkId);
            // An unknown bookmark id returns without saving.
            if (target is null) return;

            // Uses the same match rule as AddBookmarkAsync, but scoped to the target's book and
            // leaving out the target itself.
            var duplicate = snapshot.Bookmarks.FirstOrDefault(x =>
                x.Id != bookmarkId
                && x.BookId == target.BookId
                && x.ChapterIndex == chapterIndex
                && (normalizedCfi is null
                    ? string.IsNullOrWhiteSpace(x.Cfi) && string.Equals(x.Note?.Trim(), normalizedNote, StringComparison.Ordinal)
                    : string.Equals(x.Cfi, normalizedCfi, StringComparison.Ordinal)));

            if (duplicate is not null)
            {
                // When the edit would collide with another bookmark, the two are merged: the
                // target is removed and the survivor keeps the later CreatedAt. Example: target
                // 10:00 and duplicate 09:00 leave the survivor at 10:00.
                var duplicateCreatedAt = duplicate.CreatedAt >= target.CreatedAt ? duplicate.CreatedAt : target.CreatedAt;
                var merged = snapshot.Bookmarks
                    .Where(x => x.Id != bookmarkId)
                    .Select(x => x.Id == duplicate.Id
                        ? x with { Note = normalizedNote ?? x.Note, CreatedAt = duplicateCreatedAt }
                        : x)
                    .ToList();

                await _store.SaveAsync(snapshot with { Bookmarks = merged }, cancellationToken);
                InvalidateCache();
                return;
            }

            // With no collision the bookmark is edited in place and keeps its creation time. Here
            // a null note replaces the old note, unlike the merge paths, which keep it.
            var updatedBookmarks = snapshot.Bookmarks
                .Select(x => x.Id == bookmarkId
                    ? x with { ChapterIndex = chapterIndex, Cfi = normalizedCfi, Note = normalizedNote, CreatedAt = x.CreatedAt }
                    : x)
                .ToList();

            await _store.SaveAsync(snapshot with { Bookmarks = updatedBookmarks }, cancellationToken);
            InvalidateCache();
        }

        public async Task<BookRecord?> UpdateBookAsync(
            string bookId,
            string? title,
            string? author,
            string? language,
            string? coverHref,
            CancellationToken ct = default)
        {
            var snapshot = await GetSnapshotAsync(ct);
            var target = snapshot.Books.FirstOrDefault(x => x.Id == bookId);
            // Returns null without saving when the book id is unknown.
            if (target is null) return null;

            // A null argument keeps the current value, so these fields cannot be cleared to null
            // here. The Authors and Languages lists are not touched, and GetValues prefers those
            // lists when set.
            var updated = target with
            {
                Title = title ?? target.Title,
                Author = author ?? target.Author,
                Language = language ?? target.Language,
                CoverHref = coverHref ?? target.CoverHref,
            };

            var books = snapshot.Books
                .Select(b => b.Id == bookId ? updated : b)
                .ToList();

            await _store.SaveAsync(snapshot with { Books = books }, ct);
            InvalidateCache();
            return updated;
        }

        public async Task DeleteBookmarkAsync(string bookmarkId, CancellationToken cancellationToken = default)
        {
            var snapshot = await GetSnapshotAsync(cancellationToken);
            // Saves even when no bookmark has this id.
            var updated = snapshot.Bookmarks.Where(x => x.Id != bookmarkId).ToList();
            await _store.SaveAsync(snapshot with { Bookmarks = updated }, cancellationToken);
            InvalidateCache();
        }

        public async Task<IReadOnlyList<BrowseGroup>> ListGroupsAsync(BrowseDimension dimension, string? search, int limit, int offset, CancellationToken cancellationToken = default)
        {
            // With the SQLite store, grouping is done by that store; other stores use the
            // in-memory version below.
            if (_store is SqliteLibraryIndexStore sqlStore)
                return await sqlStore.ListGroupsAsync(dimension, search, limit, offset, cancellationToken);

            // In-memory fallback for other stores
            return await InMemoryListGroupsAsync(dimension, search, limit, offset, cancellationToken);
        }

        public async Task<int> CountGroupsAsync(BrowseDimension dimension, string? search, CancellationToken cancellationToken = default)
        {
            if (_store is SqliteLibraryIndexStore sqlStore)
                return await sqlStore.CountGroupsAsync(dimension, search, cancellationToken);

            // In-memory counting lists every group with no limit and counts the result.
            var groups = await InMemoryListGroupsAsync(dimension, search, int.MaxValue, 0, cancellationToken);
            return groups.Count;
        }

        public async Task<IReadOnlyList<BookRecord>> ListBooksByGroupAsync(BrowseDimension dimension, string value, string? search, int limit, int offset, CancellationToken cancellationToken = default)
        {
            if (_store is SqliteLibraryIndexStore sqlStore)
                return await sqlStore.ListBooksByGroupAsync(dimension, value, search, limit, offset, cancellationToken);

            var books = await ListBooksAsync(cancellationToken);
            // Language values are compared by their group key, or by the raw value when no key is
            // returned; other dimensions need an exact case-insensitive value match.
            var matchesDim = dimension == BrowseDimension.Language
                ? (Func<BookRecord, bool>)(b => GetValues(b, dimension).Any(l => string.Equals(LanguageDisplayHelper.GetGroupKey(l) ?? l, value, StringComparison.OrdinalIgnoreCase)))
                : b => GetValues(b, dimension).Contains(value, StringComparer.OrdinalIgnoreCase);
            // The title order here replaces the last-opened order from ListBooksAsync, and paging
            // is applied after both filters.
            return books
                .Where(matchesDim)
                .Where(b => string.IsNullOrWhiteSpace(search)
                    || (b.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (b.Author?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(b => b.Title)
                .Skip(offset)
                .Take(limit)
                .ToList();
        }

        public async Task<int> CountBooksByGroupAsync(BrowseDimension dimension, string value, string? search, CancellationToken cancellationToken = default)
        {
            if (_store is SqliteLibraryIndexStore sqlStore)
                return await sqlStore.CountBooksByGroupAsync(dimension, value, search, cancellationToken);

            var books = await ListBooksAsync(cancellationToken);
            // Applies the same dimension and search filters as ListBooksByGroupAsync without
            // paging, so counts and pages agree.
            var matchesDim = dimension == BrowseDimension.Language
                ? (Func<BookRecord, bool>)(b => GetValues(b, dimension).Any(l => string.Equals(LanguageDisplayHelper.GetGroupKey(l) ?? l, value, StringComparison.OrdinalIgnoreCase)))
                : b => GetValues(b, dimension).Contains(value, StringComparer.OrdinalIgnoreCase);
            return books.Count(b =>
                matchesDim(b)
                && (string.IsNullOrWhiteSpace(search)
                    || (b.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (b.Author?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)));
        }

        private async Task<IReadOnlyList<BrowseGroup>> InMemoryListGroupsAsync(BrowseDimension dimension, string? search, int limit, int offset, CancellationToken cancellationToken)
        {
            var books = await ListBooksAsync(cancellationToken);
            // Pairs each dimension value with its book and drops blank values.
            var allValues = books
                .SelectMany(b => GetValues(b, dimension).Select(v => (Values: v, Book: b)))
                .Where(x => !string.IsNullOrWhiteSpace(x.Values));

            if (dimension == BrowseDimension.Language)
            {
                // Language values are grouped by their group key, and each group counts distinct
                // book ids, so a book with two tags sharing one key counts once. Search is tested
                // after grouping, against the key or its display name.
                return allValues
                    .GroupBy(x => LanguageDisplayHelper.GetGroupKey(x.Values) ?? x.Values, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new BrowseGroup(g.Key, g.Select(x => x.Book.Id).Distinct().Count()))
                    .Where(g => !string.IsNullOrWhiteSpace(g.Value))
                    .Where(g => string.IsNullOrWhiteSpace(search) || g.Value.Contains(search, StringComparison.OrdinalIgnoreCase) || LanguageDisplayHelper.ToDisplayName(g.Value).Contains(search, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(g => g.BookCount)
                    .ThenBy(g => g.Value)
                    .Skip(offset)
                    .Take(limit)
                    .ToList();
            }

            // For other dimensions search filters raw values before grouping, and the count is the
            // number of pairs, so a book that lists the same value twice (ignoring case) counts
            // twice. Ties on count are ordered by value.
            return allValues
                .Where(x => string.IsNullOrWhiteSpace(search) || x.Values.Contains(search, StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Values, StringComparer.OrdinalIgnoreCase)
                .Select(g => new BrowseGroup(g.Key, g.Count()))
                .OrderByDescending(g => g.BookCount)
                .ThenBy(g => g.Value)
                .Skip(offset)
                .Take(limit)
                .ToList();
        }

        /// <summary>
        /// A non-null list field wins; otherwise author and language fall back to the single field
        /// wrapped in a one-item array. Publisher, subject and any other dimension fall back to
        /// empty.
        /// </summary>
        private static IReadOnlyList<string> GetValues(BookRecord book, BrowseDimension dim) => dim switch
        {
            BrowseDimension.Author => book.Authors ?? (book.Author is not null ? [book.Author] : Array.Empty<string>()),
            BrowseDimension.Language => book.Languages ?? (book.Language is not null ? [book.Language] : Array.Empty<string>()),
            BrowseDimension.Publisher => book.Publishers ?? Array.Empty<string>(),
            BrowseDimension.Subject => book.Subjects ?? Array.Empty<string>(),
            _ => Array.Empty<string>(),
        };

        /// <summary>
        /// Stores other than SQLite report easy-read as off.
        /// </summary>
        public Task<bool> GetBookEasyReadEnabledAsync(string bookId, CancellationToken cancellationToken = default)
        {
            // Only SQLite store supports native easy-read state tracking.
            if (_store is not SqliteLibraryIndexStore sqlStore)
                return Task.FromResult(false);
            return sqlStore.GetBookEasyReadEnabledAsync(bookId, cancellationToken);
        }

        public Task SetBookEasyReadEnabledAsync(string bookId, bool enabled, CancellationToken cancellationToken = default)
        {
            if (_store is not SqliteLibraryIndexStore sqlStore)
                return Task.CompletedTask;
            return sqlStore.SetBookEasyReadEnabledAsync(bookId, enabled, cancellationToken);
        }

        /// <summary>
        /// Stores other than SQLite report mode 0.
        /// </summary>
        public Task<int> GetBookEasyReadModeAsync(string bookId, CancellationToken cancellationToken = default)
        {
            if (_store is not SqliteLibraryIndexStore sqlStore)
                return Task.FromResult(0);
            return sqlStore.GetBookEasyReadModeAsync(bookId, cancellationToken);
        }

        /// <summary>
        /// Stores other than SQLite ignore the new mode.
        /// </summary>
        public Task SetBookEasyReadModeAsync(string bookId, int mode, CancellationToken cancellationToken = default)
        {
            if (_store is not SqliteLibraryIndexStore sqlStore)
                return Task.CompletedTask;
            return sqlStore.SetBookEasyReadModeAsync(bookId, mode, cancellationToken);
        }

        private static LibraryIndexSnapshot Normalize(LibraryIndexSnapshot? snapshot)
        {
            // A null snapshot from the store is replaced by the shared empty snapshot.
            if (snapshot is null)
                return LibraryIndexSnapshot.Empty;

            return new LibraryIndexSnapshot(
                Books: snapshot.Books ?? Array.Empty<BookRecord>(),
                Positions: snapshot.Positions ?? Array.Empty<ReadingPosition>(),
                Bookmarks: snapshot.Bookmarks ?? Array.Empty<BookmarkEntry>(),
                Collections: snapshot.Collections ?? Array.Empty<BookCollection>());
        }

        /// <summary>
        /// Walks the tree with an explicit stack, not recursion, and yields lazily. A directory
        /// whose files or subdirectories cannot be listed is skipped and the walk goes on.
        /// </summary>
        private IEnumerable<string> EnumerateSupportedFilesSafe(string root, bool recursive)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(current, "*.*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var file in files)
                {
                    var adapter = _formatRegistry.GetAdapter(file);
                    // Only files with an adapter that allows library scanning are yielded.
                    if (adapter is not null && adapter.IncludeInLibraryScan)
                        yield return file;
                }

                // Without recursion only the root folder is read.
                if (!recursive)
                    continue;

                IEnumerable<string> dirs;
                try
                {
                    dirs = Directory.EnumerateDirectories(current);
                }
                catch
                {
                    continue;
                }

                // Subfolders are pushed in order, so they are popped and visited in reverse order.
                foreach (var dir in dirs)
                    pending.Push(dir);
            }
        }
    }
}
