/*
 * Keeps a SQLite index of library roots and the local books found under them, and answers root and
 * book queries for the current user. Every public method first awaits InitializeAsync, which
 * builds and upgrades the schema once per instance, then opens its own short-lived connection.
 * Root-changing methods act only on rows owned by AppDataPaths.CurrentUserId and then clear the
 * cached root ids. Book listing and counting narrow rows through a shared root condition plus
 * optional keyword and format filters, while single-book lookups go by id or file path and add the
 * book's copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Markdig.Helpers;

using Microsoft.Data.Sqlite;

using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.Ebook.Similarity;

namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService : ILocalLibraryService
{
    private readonly IEpubParser _epubParser;
    private readonly IEbookLibraryService _ebookLibraryService;
    private readonly IContentFingerprintService _fingerprintService;
    private readonly IDocumentFormatRegistry _formatRegistry;
    /// <summary>
    /// Semaphore with one slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Created in the signaled state, so a wait on it passes straight through until something
    /// resets it.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(true);
    private readonly ILocalLibraryRootAccessService _rootAccessService;
    private readonly ILocalLibraryProviderItemIdentityService _providerItemIdentityService;
    private readonly IServiceProvider? _services;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Recomputed on each read, so it always follows AppDataPaths.Combine for the file name.
    /// </summary>
    private string DbPath => AppDataPaths.Combine("local-library.db");
    private CancellationTokenSource? _scanCts;
    private Task? _scanTask;
    /// <summary>
    /// Volatile because InitializeAsync reads it outside _initLock on its fast path and must see a
    /// true written by another thread.
    /// </summary>
    private volatile bool _dbInitialized;

    // Root ID 缓存（避免每次查询都访问数据库）
    private int[]? _cachedRootIds;
    /// <summary>
    /// Every method here that changes library_roots ends by calling InvalidateRootIdsCache, so this
    /// cache never outlives a root edit made through this class.
    /// </summary>
    private string? _cachedRootIdsUserId;
    private DateTimeOffset _rootIdsCacheTime;

    /// <summary>
    /// The service provider is optional and is stored as given; every other dependency is assigned
    /// straight to its field.
    /// </summary>
    public LocalLibraryService(IEpubParser epubParser, IEbookLibraryService ebookLibraryService, IContentFingerprintService fingerprintService, IDocumentFormatRegistry formatRegistry, ILocalLibraryRootAccessService rootAccessService, ILocalLibraryProviderItemIdentityService providerItemIdentityService, IServiceProvider? services = null)
    {
        _services = services;
        _epubParser = epubParser;
        _ebookLibraryService = ebookLibraryService;
        _fingerprintService = fingerprintService;
        _formatRegistry = formatRegistry;
        _rootAccessService = rootAccessService;
        _providerItemIdentityService = providerItemIdentityService;
    }

    /// <summary>
    /// Double-checked initialization: a cheap flag test, then the lock, then a second test, so
    /// concurrent first callers run the schema work only once.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_dbInitialized) return;
        await _initLock.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited on the lock may find that the holder before it already
            // finished, so it returns without repeating the work.
            if (_dbInitialized) return;
            MigrateDbToAppLevel();
            await using var conn = Open();
            await conn.OpenAsync(cancellationToken);
            await using (var wal = conn.CreateCommand())
            {
                // WAL mode lets readers keep going while a write is in progress, and NORMAL sync
                // lowers flush cost in that mode; journal_mode WAL is stored in the database file
                // itself.
                wal.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
                await wal.ExecuteNonQueryAsync(cancellationToken);
            }

            // Every statement uses IF NOT EXISTS, so the script is safe to run on an existing
            // database. Later queries read columns not declared here, such as owner_user_id,
            // shared, provider, simhash and authors_json, so the column steps after this script
            // have to supply them on a fresh database.
            var sql = """
                CREATE TABLE IF NOT EXISTS library_roots(
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    path TEXT NOT NULL UNIQUE,
                    enabled INTEGER NOT NULL DEFAULT 1,
                    created_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS local_books(
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    root_id INTEGER NULL,
                    relative_path TEXT NULL,
                    file_path TEXT NOT NULL UNIQUE,
                    format INTEGER NOT NULL,
                    title TEXT NULL,
                    author TEXT NULL,
                    language TEXT NULL,
                    identifier TEXT NULL,
                    provider_item_id TEXT NULL,
                    cover_href TEXT NULL,
                    cover_image_path TEXT NULL,
                    metadata_json TEXT NULL,
                    chapters_json TEXT NULL,
                    file_size INTEGER NOT NULL DEFAULT 0,
                    mtime_utc TEXT NOT NULL,
                    content_hash TEXT NULL,
                    parse_status TEXT NOT NULL DEFAULT 'new',
                    last_scan_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS scan_state_v2(
                    user_id TEXT NOT NULL PRIMARY KEY,
                    state INTEGER NOT NULL,
                    total_files INTEGER NOT NULL,
                    supported_files INTEGER NOT NULL DEFAULT 0,
                    unsupported_files INTEGER NOT NULL DEFAULT 0,
                    inaccessible_directories INTEGER NOT NULL DEFAULT 0,
                    processed_files INTEGER NOT NULL,
                    imported_books INTEGER NOT NULL,
                    skipped_files INTEGER NOT NULL,
                    failed_files INTEGER NOT NULL,
                    current_file TEXT NULL,
                    last_error TEXT NULL,
                    message TEXT NULL,
                    updated_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS scan_issues(
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    kind TEXT NOT NULL,
                    path TEXT NULL,
                    message TEXT NOT NULL,
                    created_utc TEXT NOT NULL
                );
                """;
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            // Order matters: columns are added only after the tables exist, scan state is moved
            // into scan_state_v2 only after that table is created, and indexes come last so they
            // can cover the added columns.
            await EnsureLibraryRootColumnsAsync(conn, cancellationToken);
            await MigrateScanStateV1ToV2Async(conn, cancellationToken);
            await EnsureScanIssuesColumnsAsync(conn, cancellationToken);
            await EnsureLocalBookColumnsAsync(conn, cancellationToken);
            await EnsureLocalBookIndexesAsync(conn, cancellationToken);
            // Set only after every step succeeds; if any step throws, the flag stays false and the
            // next call retries the whole sequence, while the finally block still frees the lock.
            _dbInitialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Returns roots the current user owns plus roots any user marked shared, newest id first.
    /// </summary>
    public async Task<IReadOnlyList<LocalLibraryRoot>> GetRootsAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        var rows = new List<LocalLibraryRoot>();
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,path,enabled,created_utc,owner_user_id,shared,access_bookmark,provider,provider_stable_source_key,provider_container,provider_account,provider_root_relative_path\nFROM library_roots\nWHERE owner_user_id=$user_id OR shared=1\nORDER BY id DESC";
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // enabled and shared are stored as 0/1 integers and read back as bools; created_utc is
            // parsed from the round-trip "O" text that AddRootAsync writes. Owner is read without
            // a null check, unlike the optional bookmark and provider columns.
            rows.Add(new LocalLibraryRoot(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2) == 1, DateTimeOffset.Parse(reader.GetString(3)), reader.GetString(4), reader.GetInt32(5) == 1, reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9), reader.IsDBNull(10) ? null : reader.GetString(10), reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return rows;
    }

    public async Task AddRootAsync(string path, CancellationToken cancellationToken = default)
    {
        // Asks the root access service to capture a registration for the raw path, then stores it
        // through the registration overload.
        var registration = await _rootAccessService.CaptureAsync(path, cancellationToken);
        await AddRootAsync(registration, cancellationToken);
    }

    public async Task AddRootAsync(LocalLibraryRootRegistration root, CancellationToken cancellationToken = default)
    {
        // A blank path returns silently, before the database is even initialized.
        if (string.IsNullOrWhiteSpace(root.Path)) return;

        var normalizedPath = root.Path.Trim();
        // The trimmed path is fed to the provider resolver so the metadata and the stored path
        // describe the same string.
        var providerMetadata = LocalLibraryRootProviderMetadataResolver.Resolve(root with { Path = normalizedPath });
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        // Upsert keyed on the unique path. Re-adding an existing path turns it back on but keeps
        // its owner, created_utc and shared flag, since those are not in the update list. Bookmark
        // and provider fields are replaced only when the new value is non-empty; e.g. re-adding
        // with a null bookmark keeps the stored one. The relative path is replaced whenever it is
        // non-null, so an empty string does overwrite.
        cmd.CommandText = """
            INSERT INTO library_roots(path,enabled,created_utc,owner_user_id,access_bookmark,provider,provider_stable_source_key,provider_container,provider_account,provider_root_relative_path)
            VALUES($path,1,$created,$owner,$bookmark,$provider,$provider_stable_source_key,$provider_container,$provider_account,$provider_root_relative_path)
            ON CONFLICT(path) DO UPDATE SET
                enabled=1,
                access_bookmark=CASE
                    WHEN excluded.access_bookmark IS NOT NULL AND length(excluded.access_bookmark) > 0
                        THEN excluded.access_bookmark
                    ELSE library_roots.access_bookmark
                END,
                provider=CASE
                    WHEN excluded.provider IS NOT NULL AND length(excluded.provider) > 0
                        THEN excluded.provider
                    ELSE library_roots.provider
                END,
                provider_stable_source_key=CASE
                    WHEN excluded.provider_stable_source_key IS NOT NULL AND length(excluded.provider_stable_source_key) > 0
                        THEN excluded.provider_stable_source_key
                    ELSE library_roots.provider_stable_source_key
                END,
                provider_container=CASE
                    WHEN excluded.provider_container IS NOT NULL AND length(excluded.provider_container) > 0
                        THEN excluded.provider_container
                    ELSE library_roots.provider_container
                END,
                provider_account=CASE
                    WHEN excluded.provider_account IS NOT NULL AND length(excluded.provider_account) > 0
                        THEN excluded.provider_account
                    ELSE library_roots.provider_account
                END,
                provider_root_relative_path=CASE
                    WHEN excluded.provider_root_relative_path IS NOT NULL
                        THEN excluded.provider_root_relative_path
                    ELSE library_roots.provider_root_relative_path
                END
            """;
        cmd.Parameters.AddWithValue("$path", normalizedPath);
        cmd.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$owner", AppDataPaths.CurrentUserId);
        cmd.Parameters.AddWithValue("$bookmark", DbValue(root.AccessBookmark));
        cmd.Parameters.AddWithValue("$provider", DbValue(providerMetadata.Provider));
        cmd.Parameters.AddWithValue("$provider_stable_source_key", DbValue(providerMetadata.StableSourceKey));
        cmd.Parameters.AddWithValue("$provider_container", DbValue(providerMetadata.Container));
        cmd.Parameters.AddWithValue("$provider_account", DbValue(providerMetadata.Account));
        cmd.Parameters.AddWithValue("$provider_root_relative_path", DbValue(providerMetadata.ProviderRootRelativePath));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        // Root ids drive the book filters, so the cache is dropped after the write.
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// The owner check means a shared root owned by another user is not removed; the statement then
    /// matches zero rows and no error follows. Only library_roots is touched, so local_books rows
    /// with this root_id stay as they are.
    /// </summary>
    public async Task RemoveRootAsync(int rootId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM library_roots WHERE id=$id AND owner_user_id=$user_id";
        cmd.Parameters.AddWithValue("$id", rootId);
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// Owner-scoped like removal; enabled is stored as 1 or 0.
    /// </summary>
    public async Task SetRootEnabledAsync(int rootId, bool enabled, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE library_roots SET enabled=$enabled WHERE id=$id AND owner_user_id=$user_id";
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", rootId);
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// Once shared is 1, GetRootsAsync returns this root to every user, though only the owner can
    /// still change it.
    /// </summary>
    public async Task SetRootSharedAsync(int rootId, bool shared, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE library_roots SET shared=$shared WHERE id=$id AND owner_user_id=$user_id";
        cmd.Parameters.AddWithValue("$shared", shared ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", rootId);
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// Unlike the upsert, this writes the value as given: null stores NULL, which clears the
    /// bookmark, and an empty string is stored as an empty string.
    /// </summary>
    public async Task SetRootAccessBookmarkAsync(int rootId, string? accessBookmark, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE library_roots SET access_bookmark=$bookmark WHERE id=$id AND owner_user_id=$user_id";
        cmd.Parameters.AddWithValue("$bookmark", (object?)accessBookmark ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", rootId);
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// Replaces the path and all provider fields outright, so resolver nulls clear them. The
    /// bookmark changes only when the new one is not blank. root.Path must be non-null, because it
    /// is trimmed without a check.
    /// </summary>
    public async Task SetRootRegistrationMetadataAsync(int rootId, LocalLibraryRootRegistration root, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        var providerMetadata = LocalLibraryRootProviderMetadataResolver.Resolve(root);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE library_roots
            SET path=$path,
                access_bookmark=CASE
                    WHEN $has_bookmark = 1 THEN $bookmark
                    ELSE access_bookmark
                END,
                provider=$provider,
                provider_stable_source_key=$provider_stable_source_key,
                provider_container=$provider_container,
                provider_account=$provider_account,
                provider_root_relative_path=$provider_root_relative_path
            WHERE id=$id AND owner_user_id=$user_id
            """;
        cmd.Parameters.AddWithValue("$path", root.Path.Trim());
        cmd.Parameters.AddWithValue("$bookmark", DbValue(root.AccessBookmark));
        cmd.Parameters.AddWithValue("$has_bookmark", string.IsNullOrWhiteSpace(root.AccessBookmark) ? 0 : 1);
        cmd.Parameters.AddWithValue("$provider", DbValue(providerMetadata.Provider));
        cmd.Parameters.AddWithValue("$provider_stable_source_key", DbValue(providerMetadata.StableSourceKey));
        cmd.Parameters.AddWithValue("$provider_container", DbValue(providerMetadata.Container));
        cmd.Parameters.AddWithValue("$provider_account", DbValue(providerMetadata.Account));
        cmd.Parameters.AddWithValue("$provider_root_relative_path", DbValue(providerMetadata.ProviderRootRelativePath));
        cmd.Parameters.AddWithValue("$id", rootId);
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        InvalidateRootIdsCache();
    }

    /// <summary>
    /// Pages through the visible books, newest scan first, joining each row's root path.
    /// </summary>
    public async Task<IReadOnlyList<LocalIndexedBook>> ListBooksAsync(string? query, int limit, int offset, IReadOnlyList<LocalBookFormat>? formats = null, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        var rows = new List<LocalIndexedBook>();
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();

        var keyword = query?.Trim();
        // The helper is handed cmd, so any parameters its condition needs go onto the same command
        // that runs below.
        var rootCondition = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        // The condition is qualified with alias b because this query joins library_roots, while
        // CountBooksAsync uses the same condition unqualified on local_books alone.
        var conditions = new List<string> { QualifyRootCondition(rootCondition, "b") };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            conditions.Add("(b.title LIKE $like OR b.author LIKE $like OR b.file_path LIKE $like)");
            // Substring match on title, author or path: "tol" becomes "%tol%". The keyword is not
            // escaped, so a % or _ typed by the user acts as a LIKE wildcard.
            cmd.Parameters.AddWithValue("$like", $"%{keyword}%");
        }
        if (formats is { Count: > 0 })
        {
            // Formats are cast to their integer values and written into the SQL text, so only
            // digits and commas enter it; values 1 and 3 give "b.format IN (1,3)".
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            conditions.Add($"b.format IN ({formatValues})");
        }
        // The root condition is always present, so the WHERE clause is never empty.
        var where = "WHERE " + string.Join(" AND ", conditions);
        cmd.CommandText = $"""
            SELECT b.id,b.root_id,r.path,b.relative_path,b.file_path,b.format,b.title,b.author,b.language,b.identifier,b.provider_item_id,b.cover_href,b.cover_image_path,b.parse_status,b.file_size,b.mtime_utc,b.last_scan_utc,b.simhash,b.content_hash,b.authors_json,b.languages_json,b.publishers_json,b.subjects_json
            FROM local_books b
            LEFT JOIN library_roots r ON b.root_id=r.id
            {where}
            ORDER BY b.last_scan_utc DESC
            LIMIT $limit OFFSET $offset
            """;
        // Bad paging input is clamped rather than rejected: limit 0 or -5 returns at most 1 row,
        // and offset -10 starts at 0.
        cmd.Parameters.AddWithValue("$limit", Math.Max(limit, 1));
        cmd.Parameters.AddWithValue("$offset", Math.Max(offset, 0));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) rows.Add(ReadLocalIndexedBook(reader));
        return rows;
    }

    /// <summary>
    /// Applies the same root, keyword and format filters as ListBooksAsync, so a count lines up
    /// with the pages listed.
    /// </summary>
    public async Task<int> CountBooksAsync(string? query = null, IReadOnlyList<LocalBookFormat>? formats = null, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        var keyword = query?.Trim();
        var rootCondition = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        var conditions = new List<string> { rootCondition };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            conditions.Add("(title LIKE $like OR author LIKE $like OR file_path LIKE $like)");
            cmd.Parameters.AddWithValue("$like", $"%{keyword}%");
        }
        if (formats is { Count: > 0 })
        {
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            conditions.Add($"format IN ({formatValues})");
        }
        var where = "WHERE " + string.Join(" AND ", conditions);
        cmd.CommandText = "SELECT COUNT(1) FROM local_books " + where;
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // COUNT always yields one row; the null check only guards the scalar call, and Convert
        // narrows the SQLite integer to int.
        return value == null ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Unlike listing and counting, this lookup applies no root condition, so any row with the id
    /// is returned.
    /// </summary>
    public async Task<LocalBookInfo?> GetBookInfoAsync(int localBookId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT b.id,b.root_id,r.path,b.relative_path,b.file_path,b.format,b.title,b.author,b.language,b.identifier,b.provider_item_id,b.cover_href,b.cover_image_path,b.parse_status,b.file_size,b.mtime_utc,b.last_scan_utc,b.metadata_json,b.chapters_json,b.content_hash,b.simhash,b.authors_json,b.languages_json,b.publishers_json,b.subjects_json\nFROM local_books b\nLEFT JOIN library_roots r ON b.root_id=r.id\nWHERE b.id=$id";
        cmd.Parameters.AddWithValue("$id", localBookId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Ordinals do not follow the record's argument order: provider_item_id (10) is passed
        // last, simhash (20) comes before content_hash (19), and ordinals 17 and 18 are skipped
        // because the metadata and chapter JSON go into LocalBookInfo instead.
        var book = new LocalIndexedBook(reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetString(4), (LocalBookFormat)reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9), reader.IsDBNull(11) ? null : reader.GetString(11), reader.IsDBNull(12) ? null : reader.GetString(12), reader.GetString(13), reader.GetInt64(14), DateTimeOffset.Parse(reader.GetString(15)), DateTimeOffset.Parse(reader.GetString(16)), reader.IsDBNull(20) ? null : reader.GetInt64(20), reader.IsDBNull(19) ? null : reader.GetString(19), DeserializeJsonList(reader, 21), DeserializeJsonList(reader, 22), DeserializeJsonList(reader, 23), DeserializeJsonList(reader, 24), reader.IsDBNull(10) ? null : reader.GetString(10));
        var identifier = reader.IsDBNull(9) ? null : reader.GetString(9);
        var contentHash = reader.IsDBNull(19) ? null : reader.GetString(19);
        // The book's id, identifier and content hash go to ListBookCopiesAsync, and its result
        // becomes the copies list of the returned info.
        var copies = await ListBookCopiesAsync(book.Id, identifier, contentHash, cancellationToken);
        return new LocalBookInfo(book, reader.IsDBNull(17) ? null : reader.GetString(17), reader.IsDBNull(18) ? null : reader.GetString(18), contentHash, copies);
    }

    /// <summary>
    /// An exact, case-sensitive match on file_path, which is UNIQUE, so at most one id comes back.
    /// </summary>
    public async Task<LocalBookInfo?> GetBookInfoByFilePathAsync(string filePath, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var conn = Open();
        await conn.OpenAsync(ct);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM local_books WHERE file_path=$path LIMIT 1";
        cmd.Parameters.AddWithValue("$path", filePath);
        var r = await cmd.ExecuteScalarAsync(ct);
        // Microsoft.Data.Sqlite returns INTEGER values as long, and the scalar is null when no row
        // matches, so a missing path returns null here.
        if (r is not long id) return null;
        // A second lookup by id builds the full info, copies included, on a new connection of its
        // own.
        return await GetBookInfoAsync((int)id, ct);
    }
}
