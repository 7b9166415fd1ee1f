using System.Globalization;
using System.Text.Json;
using CyveRel.Ebook.Core;
using CyveRel.Services.EasyRead.Models;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using Microsoft.Data.Sqlite;

namespace CyveRel.Services.Ebook;

/// <summary>
/// SQLite implementation of <see cref="ILibraryIndexStore"/> in the current user's
/// ebook-library-index.db. Besides the index it answers browse queries and keeps per-book
/// easy-read settings, chapter digests, reader progress caches, the wordbook, word learning and
/// the AI dictionary cache.
/// </summary>
public sealed class SqliteLibraryIndexStore : ILibraryIndexStore
{
    /// <summary>
    /// How long a word the AI could not look up is left out of new lookups.
    /// </summary>
    private static readonly TimeSpan FailedLookupRetryAfter = TimeSpan.FromDays(7);

    private const string BookColumns = "b.id, b.file_path, b.title, b.author, b.language, b.identifier, b.cover_href, b.imported_at, b.last_opened_at, b.chapters_json, b.parent_book_id, b.format, b.cover_image_path, b.authors_json, b.languages_json, b.publishers_json, b.subjects_json";

    private const string WordLearningColumns = "ref_id, krid, bkid, level, nrt, first_ts, ts, kbiid, pass_times, pass_times_inc, fail_times, fail_times_inc, elapsed_ms, elapsed_ms_inc, memo";

    private const string AiDictColumns = "word, hw, phonetic, def, first_def, ref_id, is_prop_noun, freq_rank";

    private readonly SemaphoreSlim _initLock = new(1, 1);
    private volatile string? _initializedDbPath;

    /// <summary>
    /// Resolved on every call rather than cached, so a user switch moves to the other user's file.
    /// </summary>
    private static string DbPath => AppDataPaths.CombineUser("ebook-library-index.db");

    public SqliteLibraryIndexStore() { }

    // ---------------------------------------------------------------------------
    // Library index
    // ---------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<LibraryIndexSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        // One read transaction, so a save running meanwhile is seen whole or not at all.
        await using var tx = conn.BeginTransaction(deferred: true);

        var books = await QueryAsync(conn, $"SELECT {BookColumns} FROM books b ORDER BY b.ord", ReadBook, cancellationToken);
        var positions = await QueryAsync(conn,
            "SELECT book_id, chapter_index, cfi, updated_at FROM reading_positions ORDER BY ord",
            r => new ReadingPosition(r.GetString(0), r.GetInt32(1), Text(r, 2), ParseOffset(r.GetString(3))),
            cancellationToken);
        var bookmarks = await QueryAsync(conn,
            "SELECT id, book_id, chapter_index, cfi, note, created_at FROM bookmarks ORDER BY ord",
            r => new BookmarkEntry(r.GetString(0), r.GetString(1), r.GetInt32(2), Text(r, 3)!, Text(r, 4)!, ParseOffset(r.GetString(5))),
            cancellationToken);
        var links = await QueryAsync(conn,
            "SELECT collection_id, book_id FROM collection_books ORDER BY collection_id, ord",
            r => (CollectionId: r.GetString(0), BookId: r.GetString(1)),
            cancellationToken);
        var bookIds = links.ToLookup(l => l.CollectionId, l => l.BookId);
        var collections = await QueryAsync(conn,
            "SELECT id, name, color, kind, smart_rule_key, created_at, source FROM collections ORDER BY ord",
            r => new BookCollection(r.GetString(0), Text(r, 1)!, Text(r, 2), (BookCollectionKind)r.GetInt32(3), Text(r, 4),
                ParseOffset(r.GetString(5)), bookIds[r.GetString(0)].ToList(), Text(r, 6)),
            cancellationToken);

        return new LibraryIndexSnapshot(books, positions, bookmarks, collections);
    }

    /// <inheritdoc />
    public async Task SaveAsync(LibraryIndexSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        await using var tx = conn.BeginTransaction();

        await Command(conn, "DELETE FROM books; DELETE FROM reading_positions; DELETE FROM bookmarks; DELETE FROM collections; DELETE FROM collection_books;")
            .ExecuteNonQueryAsync(cancellationToken);

        // The list position goes into ord, so Load gives every list back in the saved order.
        await InsertAsync(conn, "books",
            ["ord", "id", "file_path", "title", "author", "language", "identifier", "cover_href", "imported_at", "last_opened_at", "chapters_json", "parent_book_id", "format", "cover_image_path", "authors_json", "languages_json", "publishers_json", "subjects_json"],
            snapshot.Books ?? [],
            (b, i) => [i, b.Id, b.FilePath, b.Title, b.Author, b.Language, b.Identifier, b.CoverHref, b.ImportedAt.ToString("O"), b.LastOpenedAt?.ToString("O"),
                Json(b.Chapters), b.ParentBookId, (int)b.Format, b.CoverImagePath, Json(b.Authors), Json(b.Languages), Json(b.Publishers), Json(b.Subjects)],
            cancellationToken);
        await InsertAsync(conn, "reading_positions",
            ["ord", "book_id", "chapter_index", "cfi", "updated_at"],
            snapshot.Positions ?? [],
            (p, i) => [i, p.BookId, p.ChapterIndex, p.Cfi, p.UpdatedAt.ToString("O")],
            cancellationToken);
        await InsertAsync(conn, "bookmarks",
            ["ord", "id", "book_id", "chapter_index", "cfi", "note", "created_at"],
            snapshot.Bookmarks ?? [],
            (m, i) => [i, m.Id, m.BookId, m.ChapterIndex, m.Cfi, m.Note, m.CreatedAt.ToString("O")],
            cancellationToken);

        // A null Collections is saved as no collections.
        var collections = snapshot.Collections ?? [];
        await InsertAsync(conn, "collections",
            ["ord", "id", "name", "color", "kind", "smart_rule_key", "created_at", "source"],
            collections,
            (c, i) => [i, c.Id, c.Name, c.Color, (int)c.Kind, c.SmartRuleKey, c.CreatedAt.ToString("O"), c.Source],
            cancellationToken);
        await InsertAsync(conn, "collection_books",
            ["collection_id", "ord", "book_id"],
            collections.SelectMany(c => (c.BookIds ?? []).Select((bookId, i) => (c.Id, Ord: i, BookId: bookId))),
            (l, _) => [l.Id, l.Ord, l.BookId],
            cancellationToken);

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Appends the book to the collection's ids, unless the collection doesn't exist or already
    /// holds the book. Other collections and the rest of the index are left as they are.
    /// </summary>
    public Task AddCollectionBookAsync(string collectionId, string bookId, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
INSERT INTO collection_books(collection_id, ord, book_id)
SELECT $collection_id, COALESCE((SELECT MAX(ord) + 1 FROM collection_books WHERE collection_id = $collection_id), 0), $book_id
WHERE EXISTS (SELECT 1 FROM collections WHERE id = $collection_id)
  AND NOT EXISTS (SELECT 1 FROM collection_books WHERE collection_id = $collection_id AND book_id = $book_id)
""", cancellationToken, ("$collection_id", collectionId), ("$book_id", bookId));

    public Task RemoveCollectionBookAsync(string collectionId, string bookId, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM collection_books WHERE collection_id = $collection_id AND book_id = $book_id",
            cancellationToken, ("$collection_id", collectionId), ("$book_id", bookId));

    // ---------------------------------------------------------------------------
    // Browse
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Gives what EbookLibraryService's in-memory browse gives: languages grouped by their group
    /// key and searched by key or display name, other values searched before grouping, case
    /// ignored; by count descending, then value.
    /// </summary>
    public async Task<IReadOnlyList<BrowseGroup>> ListGroupsAsync(BrowseDimension dimension, string? search, int limit, int offset, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        var cmd = Command(conn,
            $"{DimensionValuesSql(dimension)} {GroupsSql(dimension)} ORDER BY book_count DESC, group_value COLLATE CULTURE LIMIT $limit OFFSET $offset",
            ("$search", Search(search)), ("$limit", limit), ("$offset", offset));
        return await QueryAsync(cmd, r => new BrowseGroup(r.GetString(0), r.GetInt32(1)), cancellationToken);
    }

    public async Task<int> CountGroupsAsync(BrowseDimension dimension, string? search, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        var cmd = Command(conn, $"{DimensionValuesSql(dimension)} SELECT COUNT(*) FROM ({GroupsSql(dimension)})", ("$search", Search(search)));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// Books holding the value (for languages: a value of that group key), searched by title or
    /// author, by title.
    /// </summary>
    public async Task<IReadOnlyList<BookRecord>> ListBooksByGroupAsync(BrowseDimension dimension, string value, string? search, int limit, int offset, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        var cmd = Command(conn,
            $"{DimensionValuesSql(dimension)} SELECT {BookColumns} {BooksInGroupSql(dimension)} ORDER BY b.title COLLATE CULTURE, b.ord LIMIT $limit OFFSET $offset",
            ("$value", value), ("$search", Search(search)), ("$limit", limit), ("$offset", offset));
        return await QueryAsync(cmd, ReadBook, cancellationToken);
    }

    public async Task<int> CountBooksByGroupAsync(BrowseDimension dimension, string value, string? search, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        var cmd = Command(conn, $"{DimensionValuesSql(dimension)} SELECT COUNT(*) {BooksInGroupSql(dimension)}",
            ("$value", value), ("$search", Search(search)));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// A CTE v(book_id, ord, name) of every value a book has in the dimension: the list column, or
    /// the single column when the list is NULL (an empty list gives no value).
    /// </summary>
    private static string DimensionValuesSql(BrowseDimension dimension)
    {
        var (listColumn, singleColumn) = dimension switch
        {
            BrowseDimension.Author => ("authors_json", "author"),
            BrowseDimension.Language => ("languages_json", "language"),
            BrowseDimension.Publisher => ("publishers_json", null),
            BrowseDimension.Subject => ("subjects_json", null),
            _ => throw new ArgumentOutOfRangeException(nameof(dimension)),
        };
        var values = $"SELECT b.id AS book_id, b.ord AS ord, j.value AS name FROM books b, json_each(b.{listColumn}) j";
        if (singleColumn is not null)
            values += $" UNION ALL SELECT b.id, b.ord, b.{singleColumn} FROM books b WHERE b.{listColumn} IS NULL AND b.{singleColumn} IS NOT NULL";
        return $"WITH v AS ({values})";
    }

    /// <summary>
    /// Language groups count distinct books; other groups count values. MIN(ord) makes the
    /// group's spelling the one met first, as LINQ's GroupBy keeps it.
    /// </summary>
    private static string GroupsSql(BrowseDimension dimension) => dimension == BrowseDimension.Language
        ? """
SELECT COALESCE(lang_key(name), name) AS group_value, COUNT(DISTINCT book_id) AS book_count, MIN(ord)
FROM v WHERE trim(name) <> ''
GROUP BY group_value COLLATE ICASE
HAVING $search IS NULL OR has_text(group_value, $search) OR has_text(lang_name(group_value), $search)
"""
        : """
SELECT name AS group_value, COUNT(*) AS book_count, MIN(ord)
FROM v WHERE trim(name) <> '' AND ($search IS NULL OR has_text(name, $search))
GROUP BY group_value COLLATE ICASE
""";

    private static string BooksInGroupSql(BrowseDimension dimension) => $"""
FROM books b
WHERE b.id IN (SELECT book_id FROM v WHERE {(dimension == BrowseDimension.Language ? "COALESCE(lang_key(name), name)" : "name")} = $value COLLATE ICASE)
  AND ($search IS NULL OR has_text(b.title, $search) OR has_text(b.author, $search))
""";

    private static object? Search(string? search) => string.IsNullOrWhiteSpace(search) ? null : search;

    // ---------------------------------------------------------------------------
    // Per-book easy-read settings
    // ---------------------------------------------------------------------------

    public async Task<bool> GetBookEasyReadEnabledAsync(string bookId, CancellationToken cancellationToken = default)
        => Convert.ToInt64(await ScalarAsync("SELECT enabled FROM book_easy_read WHERE book_id = $book_id", cancellationToken, ("$book_id", bookId))) == 1;

    public Task SetBookEasyReadEnabledAsync(string bookId, bool enabled, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
INSERT INTO book_easy_read(book_id, enabled) VALUES($book_id, $enabled)
ON CONFLICT(book_id) DO UPDATE SET enabled = excluded.enabled
""", cancellationToken, ("$book_id", bookId), ("$enabled", enabled));

    public async Task<int> GetBookEasyReadModeAsync(string bookId, CancellationToken cancellationToken = default)
        => Convert.ToInt32(await ScalarAsync("SELECT mode FROM book_easy_read WHERE book_id = $book_id", cancellationToken, ("$book_id", bookId)));

    public Task SetBookEasyReadModeAsync(string bookId, int mode, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
INSERT INTO book_easy_read(book_id, mode) VALUES($book_id, $mode)
ON CONFLICT(book_id) DO UPDATE SET mode = excluded.mode
""", cancellationToken, ("$book_id", bookId), ("$mode", mode));

    // ---------------------------------------------------------------------------
    // Chapter digests
    // ---------------------------------------------------------------------------

    public async Task<ChapterDigest?> GetChapterDigestAsync(string bookId, int chapterIndex, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        var cmd = Command(conn, """
SELECT id, book_id, chapter_index, primary_language, secondary_language, summary_primary, summary_secondary,
       keywords_primary_json, keywords_secondary_json, qa_primary_json, qa_secondary_json, created_at
FROM chapter_digests WHERE book_id = $book_id AND chapter_index = $chapter_index
""", ("$book_id", bookId), ("$chapter_index", chapterIndex));
        var rows = await QueryAsync(cmd, r => new ChapterDigest(
            r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
            FromJson<List<string>>(r, 7)!, FromJson<List<string>>(r, 8)!,
            FromJson<List<ChapterDigestQA>>(r, 9)!, FromJson<List<ChapterDigestQA>>(r, 10)!,
            ParseOffset(r.GetString(11))), cancellationToken);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// One digest per chapter: a new one replaces the chapter's old one.
    /// </summary>
    public Task SaveChapterDigestAsync(ChapterDigest digest, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
INSERT OR REPLACE INTO chapter_digests(book_id, chapter_index, id, primary_language, secondary_language, summary_primary, summary_secondary,
    keywords_primary_json, keywords_secondary_json, qa_primary_json, qa_secondary_json, created_at)
VALUES($book_id, $chapter_index, $id, $primary_language, $secondary_language, $summary_primary, $summary_secondary,
    $keywords_primary_json, $keywords_secondary_json, $qa_primary_json, $qa_secondary_json, $created_at)
""", cancellationToken,
            ("$book_id", digest.BookId), ("$chapter_index", digest.ChapterIndex), ("$id", digest.Id),
            ("$primary_language", digest.PrimaryLanguage), ("$secondary_language", digest.SecondaryLanguage),
            ("$summary_primary", digest.SummaryPrimary), ("$summary_secondary", digest.SummarySecondary),
            ("$keywords_primary_json", Json(digest.KeywordsPrimary)), ("$keywords_secondary_json", Json(digest.KeywordsSecondary)),
            ("$qa_primary_json", Json(digest.QaPrimary)), ("$qa_secondary_json", Json(digest.QaSecondary)),
            ("$created_at", digest.CreatedAt.ToString("O")));

    // ---------------------------------------------------------------------------
    // Reader progress
    // ---------------------------------------------------------------------------

    public async Task<string?> GetCfiFragmentsJsonAsync(string bookId, CancellationToken ct = default)
        => await ScalarAsync("SELECT json FROM cfi_fragments WHERE book_id = $book_id", ct, ("$book_id", bookId)) as string;

    /// <summary>
    /// A null json removes the book's fragments.
    /// </summary>
    public Task SaveCfiFragmentsJsonAsync(string bookId, string? json, CancellationToken ct = default)
        => json is null
            ? ExecuteAsync("DELETE FROM cfi_fragments WHERE book_id = $book_id", ct, ("$book_id", bookId))
            : ExecuteAsync("INSERT OR REPLACE INTO cfi_fragments(book_id, json) VALUES($book_id, $json)", ct, ("$book_id", bookId), ("$json", json));

    public async Task<string?> GetPaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default)
        => await ScalarAsync("SELECT json FROM pagination_cache WHERE book_id = $book_id AND signature_hash = $signature_hash",
            ct, ("$book_id", bookId), ("$signature_hash", signatureHash)) as string;

    /// <summary>
    /// The cache saved last for the book, whatever its signature.
    /// </summary>
    public async Task<string?> GetLatestPaginationCacheBySignatureAsync(string bookId, CancellationToken ct = default)
        => await ScalarAsync("SELECT json FROM pagination_cache WHERE book_id = $book_id ORDER BY updated_at DESC LIMIT 1",
            ct, ("$book_id", bookId)) as string;

    public Task SavePaginationCacheBySignatureAsync(string bookId, string signatureHash, string signatureJson, string? json, CancellationToken ct = default)
        => ExecuteAsync("""
INSERT OR REPLACE INTO pagination_cache(book_id, signature_hash, signature_json, json, updated_at)
VALUES($book_id, $signature_hash, $signature_json, $json, $updated_at)
""", ct, ("$book_id", bookId), ("$signature_hash", signatureHash), ("$signature_json", signatureJson), ("$json", json),
            ("$updated_at", DateTimeOffset.UtcNow.ToString("O")));

    public Task DeletePaginationCacheBySignatureAsync(string bookId, string signatureHash, CancellationToken ct = default)
        => ExecuteAsync("DELETE FROM pagination_cache WHERE book_id = $book_id AND signature_hash = $signature_hash",
            ct, ("$book_id", bookId), ("$signature_hash", signatureHash));

    // ---------------------------------------------------------------------------
    // Wordbook
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Words are matched exactly; callers pass them normalised.
    /// </summary>
    public async Task<bool> WordbookContainsAsync(string word, CancellationToken ct = default)
        => await ScalarAsync("SELECT 1 FROM wordbook WHERE word = $word", ct, ("$word", word)) is not null;

    /// <summary>
    /// A word already in the wordbook keeps its book and date.
    /// </summary>
    public Task AddToWordbookAsync(string word, string? bookId, CancellationToken ct = default)
        => ExecuteAsync("INSERT OR IGNORE INTO wordbook(word, book_id, added_at) VALUES($word, $book_id, $added_at)",
            ct, ("$word", word), ("$book_id", bookId), ("$added_at", DateTime.UtcNow.ToString("O")));

    public Task RemoveFromWordbookAsync(string word, CancellationToken ct = default)
        => ExecuteAsync("DELETE FROM wordbook WHERE word = $word", ct, ("$word", word));

    /// <summary>
    /// Newest first.
    /// </summary>
    public async Task<IReadOnlyList<WordbookEntry>> GetAllWordbookAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        return await QueryAsync(conn, "SELECT word, book_id, added_at FROM wordbook ORDER BY added_at DESC",
            r => new WordbookEntry { Word = r.GetString(0), BookId = Text(r, 1), AddedAt = ParseUtc(r.GetString(2)) }, ct);
    }

    // ---------------------------------------------------------------------------
    // Word learning
    // ---------------------------------------------------------------------------

    public async Task<WordLearningEntry?> GetWordLearningAsync(string refId, CancellationToken ct = default)
        => (await GetWordLearningBatchAsync([refId], ct)).FirstOrDefault();

    /// <summary>
    /// The stored entries among the ids; ids without an entry are left out.
    /// </summary>
    public async Task<IReadOnlyList<WordLearningEntry>> GetWordLearningBatchAsync(IEnumerable<string> refIds, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        var cmd = Command(conn, $"SELECT {WordLearningColumns} FROM word_learning WHERE ref_id IN (SELECT value FROM json_each($ref_ids))",
            ("$ref_ids", JsonSerializer.Serialize(refIds)));
        return await QueryAsync(cmd, r => new WordLearningEntry
        {
            RefId = r.GetString(0),
            Krid = Text(r, 1),
            Bkid = Text(r, 2),
            Level = r.IsDBNull(3) ? null : r.GetInt32(3),
            Nrt = ParseUtc(r.GetString(4)),
            FirstTs = ParseUtc(r.GetString(5)),
            Ts = ParseUtc(r.GetString(6)),
            Kbiid = r.GetInt32(7),
            PassTimes = r.GetInt32(8),
            PassTimesInc = r.GetInt32(9),
            FailTimes = r.GetInt32(10),
            FailTimesInc = r.GetInt32(11),
            ElapsedMs = r.GetInt64(12),
            ElapsedMsInc = r.GetInt64(13),
            Memo = Text(r, 14),
        }, ct);
    }

    /// <summary>
    /// Upsert by RefId: every field of a stored entry is replaced.
    /// </summary>
    public Task SaveWordLearningAsync(WordLearningEntry entry, CancellationToken ct = default)
        => ExecuteAsync($"""
INSERT OR REPLACE INTO word_learning({WordLearningColumns})
VALUES($ref_id, $krid, $bkid, $level, $nrt, $first_ts, $ts, $kbiid, $pass_times, $pass_times_inc, $fail_times, $fail_times_inc, $elapsed_ms, $elapsed_ms_inc, $memo)
""", ct,
            ("$ref_id", entry.RefId), ("$krid", entry.Krid), ("$bkid", entry.Bkid), ("$level", entry.Level),
            ("$nrt", entry.Nrt.ToString("O")), ("$first_ts", entry.FirstTs.ToString("O")), ("$ts", entry.Ts.ToString("O")),
            ("$kbiid", entry.Kbiid), ("$pass_times", entry.PassTimes), ("$pass_times_inc", entry.PassTimesInc),
            ("$fail_times", entry.FailTimes), ("$fail_times_inc", entry.FailTimesInc),
            ("$elapsed_ms", entry.ElapsedMs), ("$elapsed_ms_inc", entry.ElapsedMsInc), ("$memo", entry.Memo));

    // ---------------------------------------------------------------------------
    // AI dictionary cache
    // ---------------------------------------------------------------------------

    /// <summary>
    /// The cached entries among the words, keyed by word; case is ignored.
    /// </summary>
    public async Task<Dictionary<string, DictionaryEntry>> GetAiDictBatchAsync(IEnumerable<string> words, string sourceLang, string targetLang, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        var cmd = Command(conn, $"""
SELECT {AiDictColumns} FROM ai_dict
WHERE source_lang = $source_lang AND target_lang = $target_lang AND word IN (SELECT value FROM json_each($words))
""", ("$source_lang", sourceLang), ("$target_lang", targetLang), ("$words", JsonSerializer.Serialize(words)));
        var rows = await QueryAsync(cmd, r => (Word: r.GetString(0), Entry: new DictionaryEntry
        {
            Hw = r.GetString(1),
            Phonetic = Text(r, 2),
            Def = Text(r, 3),
            FirstDef = Text(r, 4),
            RefId = Text(r, 5),
            IsPropNoun = r.GetBoolean(6),
            FreqRank = r.GetInt32(7),
        }), ct);
        var result = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (word, entry) in rows)
            result[word] = entry;
        return result;
    }

    public async Task<DictionaryEntry?> GetAiDictEntryAsync(string word, string sourceLang, string targetLang, CancellationToken ct = default)
        => (await GetAiDictBatchAsync([word], sourceLang, targetLang, ct)).Values.FirstOrDefault();

    /// <summary>
    /// Replaces the cached entry of each word.
    /// </summary>
    public async Task SaveAiDictBatchAsync(string sourceLang, string targetLang, IReadOnlyDictionary<string, DictionaryEntry> entries, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        await using var tx = conn.BeginTransaction();
        await InsertAsync(conn, "ai_dict",
            ["word", "source_lang", "target_lang", "hw", "phonetic", "def", "first_def", "ref_id", "is_prop_noun", "freq_rank"],
            entries,
            (e, _) => [e.Key, sourceLang, targetLang, e.Value.Hw, e.Value.Phonetic, e.Value.Def, e.Value.FirstDef, e.Value.RefId, e.Value.IsPropNoun, e.Value.FreqRank],
            ct, replace: true);
        await tx.CommitAsync(ct);
    }

    public Task SaveAiDictEntryAsync(string word, string sourceLang, string targetLang, DictionaryEntry entry, CancellationToken ct = default)
        => SaveAiDictBatchAsync(sourceLang, targetLang, new Dictionary<string, DictionaryEntry> { [word] = entry }, ct);

    /// <summary>
    /// The words, in order, without those whose lookup failed and whose retry time has not come.
    /// </summary>
    public async Task<IReadOnlyList<string>> FilterFailedWordsAsync(IReadOnlyList<string> words, string sourceLang, string targetLang, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        var cmd = Command(conn, """
SELECT word FROM ai_dict_failed
WHERE source_lang = $source_lang AND target_lang = $target_lang AND retry_at > $now AND word IN (SELECT value FROM json_each($words))
""", ("$source_lang", sourceLang), ("$target_lang", targetLang), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$words", JsonSerializer.Serialize(words)));
        var failed = (await QueryAsync(cmd, r => r.GetString(0), ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return words.Where(w => !failed.Contains(w)).ToList();
    }

    /// <summary>
    /// The words are left out of lookups until the retry time, FailedLookupRetryAfter from now.
    /// </summary>
    public Task RecordFailedLookupsAsync(IEnumerable<string> words, string sourceLang, string targetLang, CancellationToken ct = default)
        => ExecuteAsync("""
INSERT OR REPLACE INTO ai_dict_failed(word, source_lang, target_lang, retry_at)
SELECT value, $source_lang, $target_lang, $retry_at FROM json_each($words)
""", ct, ("$source_lang", sourceLang), ("$target_lang", targetLang),
            ("$retry_at", DateTimeOffset.UtcNow.Add(FailedLookupRetryAfter).ToString("O")), ("$words", JsonSerializer.Serialize(words)));

    public Task ClearFailedLookupsAsync(IEnumerable<string> words, string sourceLang, string targetLang, CancellationToken ct = default)
        => ExecuteAsync("""
DELETE FROM ai_dict_failed
WHERE source_lang = $source_lang AND target_lang = $target_lang AND word IN (SELECT value FROM json_each($words))
""", ct, ("$source_lang", sourceLang), ("$target_lang", targetLang), ("$words", JsonSerializer.Serialize(words)));

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Opens the current user's database with the functions the browse queries use, creating the
    /// schema on its first use.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var dbPath = DbPath;
        var conn = new SqliteConnection($"Data Source={dbPath}");
        try
        {
            await conn.OpenAsync(ct);
            conn.CreateCollation("ICASE", (x, y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase));
            // LINQ's OrderBy on strings compares by the current culture.
            conn.CreateCollation("CULTURE", (x, y) => string.Compare(x, y, StringComparison.CurrentCulture));
            conn.CreateFunction("has_text", (string? text, string search) => text?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
            conn.CreateFunction("lang_key", (string? raw) => LanguageDisplayHelper.GetGroupKey(raw));
            conn.CreateFunction("lang_name", (string key) => LanguageDisplayHelper.ToDisplayName(key));
            if (!string.Equals(_initializedDbPath, dbPath, StringComparison.OrdinalIgnoreCase))
                await InitializeAsync(conn, dbPath, ct);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }

    private async Task InitializeAsync(SqliteConnection conn, string dbPath, CancellationToken ct)
    {
        await _initLock.WaitAsync(ct);
        try
        {
            if (string.Equals(_initializedDbPath, dbPath, StringComparison.OrdinalIgnoreCase))
                return;

            await Command(conn, """
PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;

CREATE TABLE IF NOT EXISTS books(
    ord INTEGER PRIMARY KEY,
    id TEXT NOT NULL,
    file_path TEXT,
    title TEXT,
    author TEXT,
    language TEXT,
    identifier TEXT,
    cover_href TEXT,
    imported_at TEXT NOT NULL,
    last_opened_at TEXT,
    chapters_json TEXT,
    parent_book_id TEXT,
    format INTEGER NOT NULL,
    cover_image_path TEXT,
    authors_json TEXT,
    languages_json TEXT,
    publishers_json TEXT,
    subjects_json TEXT
);
CREATE INDEX IF NOT EXISTS idx_books_id ON books(id);

CREATE TABLE IF NOT EXISTS reading_positions(
    ord INTEGER PRIMARY KEY,
    book_id TEXT NOT NULL,
    chapter_index INTEGER NOT NULL,
    cfi TEXT,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS bookmarks(
    ord INTEGER PRIMARY KEY,
    id TEXT NOT NULL,
    book_id TEXT NOT NULL,
    chapter_index INTEGER NOT NULL,
    cfi TEXT,
    note TEXT,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS collections(
    ord INTEGER PRIMARY KEY,
    id TEXT NOT NULL,
    name TEXT,
    color TEXT,
    kind INTEGER NOT NULL,
    smart_rule_key TEXT,
    created_at TEXT NOT NULL,
    source TEXT
);

CREATE TABLE IF NOT EXISTS collection_books(
    collection_id TEXT NOT NULL,
    ord INTEGER NOT NULL,
    book_id TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_collection_books ON collection_books(collection_id, ord);

CREATE TABLE IF NOT EXISTS book_easy_read(
    book_id TEXT PRIMARY KEY,
    enabled INTEGER NOT NULL DEFAULT 0,
    mode INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS chapter_digests(
    book_id TEXT NOT NULL,
    chapter_index INTEGER NOT NULL,
    id TEXT NOT NULL,
    primary_language TEXT NOT NULL,
    secondary_language TEXT NOT NULL,
    summary_primary TEXT NOT NULL,
    summary_secondary TEXT NOT NULL,
    keywords_primary_json TEXT NOT NULL,
    keywords_secondary_json TEXT NOT NULL,
    qa_primary_json TEXT NOT NULL,
    qa_secondary_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    PRIMARY KEY(book_id, chapter_index)
);

CREATE TABLE IF NOT EXISTS cfi_fragments(
    book_id TEXT PRIMARY KEY,
    json TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS pagination_cache(
    book_id TEXT NOT NULL,
    signature_hash TEXT NOT NULL,
    signature_json TEXT NOT NULL,
    json TEXT,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(book_id, signature_hash)
);

CREATE TABLE IF NOT EXISTS wordbook(
    word TEXT PRIMARY KEY,
    book_id TEXT,
    added_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS word_learning(
    ref_id TEXT PRIMARY KEY,
    krid TEXT,
    bkid TEXT,
    level INTEGER,
    nrt TEXT NOT NULL,
    first_ts TEXT NOT NULL,
    ts TEXT NOT NULL,
    kbiid INTEGER NOT NULL,
    pass_times INTEGER NOT NULL,
    pass_times_inc INTEGER NOT NULL,
    fail_times INTEGER NOT NULL,
    fail_times_inc INTEGER NOT NULL,
    elapsed_ms INTEGER NOT NULL,
    elapsed_ms_inc INTEGER NOT NULL,
    memo TEXT
);

CREATE TABLE IF NOT EXISTS ai_dict(
    word TEXT NOT NULL COLLATE NOCASE,
    source_lang TEXT NOT NULL,
    target_lang TEXT NOT NULL,
    hw TEXT NOT NULL,
    phonetic TEXT,
    def TEXT,
    first_def TEXT,
    ref_id TEXT,
    is_prop_noun INTEGER NOT NULL,
    freq_rank INTEGER NOT NULL,
    PRIMARY KEY(word, source_lang, target_lang)
);

CREATE TABLE IF NOT EXISTS ai_dict_failed(
    word TEXT NOT NULL COLLATE NOCASE,
    source_lang TEXT NOT NULL,
    target_lang TEXT NOT NULL,
    retry_at TEXT NOT NULL,
    PRIMARY KEY(word, source_lang, target_lang)
);
""").ExecuteNonQueryAsync(ct);

            // Set only after the schema exists, so a failed attempt is retried on the next call.
            _initializedDbPath = dbPath;
        }
        finally
        {
            _initLock.Release();
        }
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private async Task ExecuteAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var conn = await OpenAsync(ct);
        await Command(conn, sql, parameters).ExecuteNonQueryAsync(ct);
    }

    private async Task<object?> ScalarAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var conn = await OpenAsync(ct);
        return await Command(conn, sql, parameters).ExecuteScalarAsync(ct);
    }

    private static Task<List<T>> QueryAsync<T>(SqliteConnection conn, string sql, Func<SqliteDataReader, T> read, CancellationToken ct)
        => QueryAsync(Command(conn, sql), read, ct);

    private static async Task<List<T>> QueryAsync<T>(SqliteCommand cmd, Func<SqliteDataReader, T> read, CancellationToken ct)
    {
        var list = new List<T>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(read(reader));
        return list;
    }

    /// <summary>
    /// Inserts one row per item with one prepared command; the caller holds the transaction.
    /// </summary>
    private static async Task InsertAsync<T>(SqliteConnection conn, string table, string[] columns, IEnumerable<T> items,
        Func<T, int, object?[]> values, CancellationToken ct, bool replace = false)
    {
        var cmd = Command(conn, $"INSERT {(replace ? "OR REPLACE " : "")}INTO {table}({string.Join(", ", columns)}) VALUES({string.Join(", ", columns.Select(c => "$" + c))})");
        var parameters = columns.Select(c => cmd.Parameters.Add(new SqliteParameter("$" + c, null))).ToArray();
        var index = 0;
        foreach (var item in items)
        {
            var row = values(item, index++);
            for (var i = 0; i < parameters.Length; i++)
                parameters[i].Value = row[i] ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Ordinals follow <see cref="BookColumns"/>. A NULL list column gives a null list, which the
    /// browse fallback to the single Author or Language relies on.
    /// </summary>
    private static BookRecord ReadBook(SqliteDataReader r) => new(
        Id: r.GetString(0),
        FilePath: Text(r, 1)!,
        Title: Text(r, 2)!,
        Author: Text(r, 3)!,
        Language: Text(r, 4)!,
        Identifier: Text(r, 5)!,
        CoverHref: Text(r, 6)!,
        ImportedAt: ParseOffset(r.GetString(7)),
        LastOpenedAt: r.IsDBNull(8) ? null : ParseOffset(r.GetString(8)),
        Chapters: FromJson<List<BookChapter>>(r, 9)!,
        ParentBookId: Text(r, 10),
        Format: (DocumentFormat)r.GetInt32(11),
        CoverImagePath: Text(r, 12),
        Authors: FromJson<List<string>>(r, 13),
        Languages: FromJson<List<string>>(r, 14),
        Publishers: FromJson<List<string>>(r, 15),
        Subjects: FromJson<List<string>>(r, 16));

    private static string? Text(SqliteDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);

    private static string? Json<T>(T? value) where T : class => value is null ? null : JsonSerializer.Serialize(value);

    private static T? FromJson<T>(SqliteDataReader r, int ordinal) where T : class
        => r.IsDBNull(ordinal) ? null : JsonSerializer.Deserialize<T>(r.GetString(ordinal));

    private static DateTimeOffset ParseOffset(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the saved DateTimeKind, so UTC times come back as UTC.
    /// </summary>
    private static DateTime ParseUtc(string value) => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
