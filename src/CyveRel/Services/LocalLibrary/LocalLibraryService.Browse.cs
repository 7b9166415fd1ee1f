/*
 * Keeps the local book library's SQLite index queryable: it records scan progress, counts and
 * lists books grouped by author, language, publisher or subject, and rewrites stored language
 * codes into normalized form. Every browse query is limited to the library roots the current user
 * owns or that are shared; that root list is cached for 30 seconds per user. Author and language
 * groups read a JSON array column and fall back to a single-value column when the array is null,
 * while publisher and subject use only the array. Language groups are merged in memory through
 * LanguageDisplayHelper group keys, so their counts and pages are computed in C# instead of in
 * SQL.
 */
using Microsoft.Data.Sqlite;

namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService : ILocalLibraryService
{
    /// <summary>
    /// Upserts the current user's single progress row, so each call replaces every counter and text
    /// field. ON CONFLICT(user_id) needs a unique constraint on user_id in scan_state_v2. The state
    /// is stored as its enum integer, null texts are stored as SQL NULL, and the timestamp uses the
    /// round-trip "O" format.
    /// </summary>
    private async Task UpdateScanStateAsync(ScanRunState state, int total, int supported, int unsupported, int inaccessibleDirectories, int processed, int imported, int skipped, int failed, string? currentFile, string? lastError, string? message, CancellationToken cancellationToken)
    {
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var update = conn.CreateCommand();
        update.CommandText = @"INSERT INTO scan_state_v2(user_id,state,total_files,supported_files,unsupported_files,inaccessible_directories,processed_files,imported_books,skipped_files,failed_files,current_file,last_error,message,updated_utc)
VALUES($user_id,$state,$total,$supported,$unsupported,$inaccessible,$processed,$imported,$skipped,$failed,$current,$last_error,$message,$updated)
ON CONFLICT(user_id) DO UPDATE SET
    state=$state,
    total_files=$total,
    supported_files=$supported,
    unsupported_files=$unsupported,
    inaccessible_directories=$inaccessible,
    processed_files=$processed,
    imported_books=$imported,
    skipped_files=$skipped,
    failed_files=$failed,
    current_file=$current,
    last_error=$last_error,
    message=$message,
    updated_utc=$updated";
        update.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        update.Parameters.AddWithValue("$state", (int)state);
        update.Parameters.AddWithValue("$total", total);
        update.Parameters.AddWithValue("$supported", supported);
        update.Parameters.AddWithValue("$unsupported", unsupported);
        update.Parameters.AddWithValue("$inaccessible", inaccessibleDirectories);
        update.Parameters.AddWithValue("$processed", processed);
        update.Parameters.AddWithValue("$imported", imported);
        update.Parameters.AddWithValue("$skipped", skipped);
        update.Parameters.AddWithValue("$failed", failed);
        update.Parameters.AddWithValue("$current", currentFile ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$last_error", lastError ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$message", message ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await update.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns one (name, book_count) row per distinct value. When a fallback column exists, books
    /// whose JSON is null contribute their scalar value and books with JSON contribute each array
    /// element. UNION ALL can therefore emit the same name twice, so callers de-duplicate on name.
    /// In the JSON branch, COUNT(DISTINCT b.id) counts a book once even if its array repeats a
    /// name. Example: A has authors_json ["X","Y"] and B has author "X" with null JSON; this yields
    /// (X,1) from the fallback branch plus (X,1),(Y,1) from the JSON branch.
    /// </summary>
    private static string BuildBrowseUnionSql(string jsonCol, string? fallbackCol, string rootCond, string formatFilter)
    {
        if (fallbackCol is not null)
        {
            return $@"SELECT b.{fallbackCol} AS name, COUNT(*) AS book_count
FROM local_books b
WHERE b.{jsonCol} IS NULL AND b.{fallbackCol} IS NOT NULL AND b.{fallbackCol} != ''
  AND {QualifyRootCondition(rootCond, "b")} {formatFilter}
GROUP BY b.{fallbackCol}
UNION ALL
SELECT j.value AS name, COUNT(DISTINCT b.id) AS book_count
FROM local_books b, json_each(b.{jsonCol}) j
WHERE b.{jsonCol} IS NOT NULL AND j.value IS NOT NULL AND j.value != ''
  AND {QualifyRootCondition(rootCond, "b")} {formatFilter}
GROUP BY j.value";
        }
        return $@"SELECT j.value AS name, COUNT(DISTINCT b.id) AS book_count
FROM local_books b, json_each(b.{jsonCol}) j
WHERE b.{jsonCol} IS NOT NULL AND j.value IS NOT NULL AND j.value != ''
  AND {QualifyRootCondition(rootCond, "b")} {formatFilter}
GROUP BY j.value";
    }

    /// <summary>
    /// Counts the distinct group names visible to the current user, optionally narrowed by format
    /// and by a substring of the name.
    /// </summary>
    public async Task<int> CountGroupsAsync(BrowseDimension dimension, string? search, IReadOnlyList<LocalBookFormat>? formats, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        var (jsonCol, fallbackCol) = GetBrowseColumns(dimension);

        var rootCond = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        var formatFilter = "";
        // Each format's enum integer goes into an IN list. A null or empty list adds no format
        // filter, so every format is included.
        if (formats is not null && formats.Count > 0)
        {
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            formatFilter = $"AND b.format IN ({formatValues})";
        }

        // Raw language values are grouped by LanguageDisplayHelper key, falling back to the value
        // itself, and de-duplicated case-insensitively. The grouping cannot be done in SQL, so
        // names are read into memory and the search is also applied here, matching either the key
        // or its display name.
        if (dimension == BrowseDimension.Language)
        {
            cmd.CommandText = "SELECT DISTINCT name FROM (\n    " + BuildBrowseUnionSql(jsonCol, fallbackCol, rootCond, formatFilter) + "\n)";
            var rawValues = new List<string>();
            await using var langReader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await langReader.ReadAsync(cancellationToken))
                if (!langReader.IsDBNull(0)) rawValues.Add(langReader.GetString(0));
            var grouped = rawValues.Select(v => LanguageDisplayHelper.GetGroupKey(v) ?? v)
                                   .Where(k => !string.IsNullOrWhiteSpace(k))
                                   .Distinct(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                grouped = grouped.Where(k => k.Contains(s, StringComparison.OrdinalIgnoreCase) || LanguageDisplayHelper.ToDisplayName(k).Contains(s, StringComparison.OrdinalIgnoreCase));
            }
            return grouped.Count();
        }

        // The search text is bound as a parameter and wrapped in % wildcards inside SQL, so it
        // matches names containing it; SQLite LIKE is case-insensitive only for ASCII letters.
        var searchFilter = "";
        if (!string.IsNullOrWhiteSpace(search))
        {
            searchFilter = "AND name LIKE '%'||$search||'%'";
            cmd.Parameters.AddWithValue("$search", search.Trim());
        }

        cmd.CommandText = $@"SELECT COUNT(*) FROM (
    SELECT DISTINCT name FROM (
        {BuildBrowseUnionSql(jsonCol, fallbackCol, rootCond, formatFilter)}
    ) sub
    WHERE name IS NOT NULL AND name != ''
    {searchFilter}
)";
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // A null scalar is reported as zero groups.
        return result is null ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Returns one page of books, ordered by title, that belong to the given group value; the
    /// language dimension is handed to the in-memory path.
    /// </summary>
    public async Task<IReadOnlyList<LocalIndexedBook>> ListBooksByGroupAsync(
        BrowseDimension dimension, string value, string? search, IReadOnlyList<LocalBookFormat>? formats,
        int limit, int offset, CancellationToken cancellationToken = default)
    {
        if (dimension == BrowseDimension.Language)
            return await ListBooksByLanguageGroupAsync(value, search, formats, limit, offset, cancellationToken);
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        var (jsonCol, fallbackCol) = GetBrowseColumns(dimension);

        var rootCond = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        var colCond = BuildGroupMatchCondition(jsonCol, fallbackCol);
        // The SELECT joins library_roots, so root_id has to be qualified with the alias b to avoid
        // an ambiguous-column error.
        var conditions = new List<string> { QualifyRootCondition(rootCond, "b"), colCond };
        cmd.Parameters.AddWithValue("$value", value);

        if (formats is not null && formats.Count > 0)
        {
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            conditions.Add($"b.format IN ({formatValues})");
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(b.title LIKE $like OR b.author LIKE $like)");
            cmd.Parameters.AddWithValue("$like", $"%{search.Trim()}%");
        }

        var where = "WHERE " + string.Join(" AND ", conditions);
        cmd.CommandText = $@"SELECT b.id,b.root_id,r.path,b.relative_path,b.file_path,b.format,b.title,b.author,b.language,b.identifier,b.provider_item_id,b.cover_href,b.cover_image_path,b.parse_status,b.file_size,b.mtime_utc,b.last_scan_utc,b.simhash,b.content_hash,b.authors_json,b.languages_json,b.publishers_json,b.subjects_json
FROM local_books b
LEFT JOIN library_roots r ON b.root_id=r.id
{where}
ORDER BY b.title ASC
LIMIT $limit OFFSET $offset";
        // The limit is raised to at least 1 and the offset to at least 0, so a zero or negative
        // paging input still produces a valid LIMIT/OFFSET.
        cmd.Parameters.AddWithValue("$limit", Math.Max(limit, 1));
        cmd.Parameters.AddWithValue("$offset", Math.Max(offset, 0));
        var rows = new List<LocalIndexedBook>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            rows.Add(ReadLocalIndexedBook(reader));
        return rows;
    }

    /// <summary>
    /// Counts the books in one group with the same root, format and search filters that
    /// ListBooksByGroupAsync applies. This query has no join, so the root condition and column
    /// names can stay unqualified.
    /// </summary>
    public async Task<int> CountBooksByGroupAsync(
        BrowseDimension dimension, string value, string? search, IReadOnlyList<LocalBookFormat>? formats,
        CancellationToken cancellationToken = default)
    {
        if (dimension == BrowseDimension.Language)
            return await CountBooksByLanguageGroupAsync(value, search, formats, cancellationToken);
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        var (jsonCol, fallbackCol) = GetBrowseColumns(dimension);

        var rootCond = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        var colCond = BuildGroupMatchCondition(jsonCol, fallbackCol);
        var conditions = new List<string> { rootCond, colCond };
        cmd.Parameters.AddWithValue("$value", value);

        if (formats is not null && formats.Count > 0)
        {
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            conditions.Add($"format IN ({formatValues})");
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(title LIKE $like OR author LIKE $like)");
            cmd.Parameters.AddWithValue("$like", $"%{search.Trim()}%");
        }

        var where = "WHERE " + string.Join(" AND ", conditions);
        cmd.CommandText = $"SELECT COUNT(1) FROM local_books b {where}";
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return result is null ? 0 : Convert.ToInt32(result);
    }

    // Build the SQL condition that matches a specific group value within per-book JSON.
    // When json has data: match via json_each.
    // When json is null but fallback has data: match via scalar fallback column.
    private static string BuildGroupMatchCondition(string jsonCol, string? fallbackCol)
    {
        // COALESCE turns a null array into '[]', so a book without JSON produces no json_each rows
        // and never matches.
        if (fallbackCol is not null)
            return $"(({jsonCol} IS NULL AND {fallbackCol} = $value) OR ({jsonCol} IS NOT NULL AND EXISTS (SELECT 1 FROM json_each({jsonCol}) j WHERE j.value = $value)))";
        return $"EXISTS (SELECT 1 FROM json_each(COALESCE({jsonCol}, '[]')) j WHERE j.value = $value)";
    }

    /// <summary>
    /// Loads every visible book that has any language value and passes the root, format and search
    /// filters, ordered by title. It then keeps only the books whose languages map to groupKey and
    /// pages the filtered list with Skip/Take. Paging happens after filtering, so offsets count
    /// matching books only, but the whole candidate set is read on every call.
    /// </summary>
    private async Task<IReadOnlyList<LocalIndexedBook>> ListBooksByLanguageGroupAsync(
        string groupKey,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        int limit,
        int offset,
        CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();

        var rootCond = await GetRootIdConditionAsync(conn, cmd, cancellationToken);
        var conditions = new List<string> { QualifyRootCondition(rootCond, "b") };
        // Rows with neither a language array nor a single language cannot match any group, so they
        // are excluded in SQL before the in-memory check.
        conditions.Add("(b.languages_json IS NOT NULL OR b.language IS NOT NULL)");
        if (formats is not null && formats.Count > 0)
        {
            var formatValues = string.Join(",", formats.Select(f => ((int)f).ToString()));
            conditions.Add($"b.format IN ({formatValues})");
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(b.title LIKE $like OR b.author LIKE $like)");
            cmd.Parameters.AddWithValue("$like", $"%{search.Trim()}%");
        }

        var where = "WHERE " + string.Join(" AND ", conditions);
        cmd.CommandText = $@"SELECT b.id,b.root_id,r.path,b.relative_path,b.file_path,b.format,b.title,b.author,b.language,b.identifier,b.provider_item_id,b.cover_href,b.cover_image_path,b.parse_status,b.file_size,b.mtime_utc,b.last_scan_utc,b.simhash,b.content_hash,b.authors_json,b.languages_json,b.publishers_json,b.subjects_json
FROM local_books b
LEFT JOIN library_roots r ON b.root_id=r.id
{where}
ORDER BY b.title ASC";

        var allBooks = new List<LocalIndexedBook>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var book = ReadLocalIndexedBook(reader);
            if (BookMatchesLanguageGroup(book, groupKey))
                allBooks.Add(book);
        }

        // limit is not clamped on this path; the count wrapper passes int.MaxValue to take every
        // match.
        return allBooks.Skip(offset).Take(limit).ToList();
    }

    private async Task<int> CountBooksByLanguageGroupAsync(
        string groupKey,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        CancellationToken cancellationToken)
    {
        // Reuses the listing with offset 0 and no effective limit, so the count always agrees with
        // the filter the page queries use.
        var books = await ListBooksByLanguageGroupAsync(groupKey, search, formats, int.MaxValue, 0, cancellationToken);
        return books.Count;
    }

    private static bool BookMatchesLanguageGroup(LocalIndexedBook book, string groupKey)
    {
        // The Languages list takes precedence. A book with neither Languages nor Language gets an
        // empty set and matches no group.
        var langs = book.Languages ?? (book.Language is null ? Array.Empty<string>() : [book.Language]);
        // Each language is mapped through its group key, or kept as-is when there is no key, and
        // compared case-insensitively. This mirrors how CountGroupsAsync builds its group names.
        return langs.Any(l => string.Equals(
            LanguageDisplayHelper.GetGroupKey(l) ?? l, groupKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Publisher and subject have no scalar fallback column. Any other dimension value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static (string JsonCol, string? FallbackCol) GetBrowseColumns(BrowseDimension dim) => dim switch
    {
        BrowseDimension.Author => ("authors_json", "author"),
        BrowseDimension.Language => ("languages_json", "language"),
        BrowseDimension.Publisher => ("publishers_json", null),
        BrowseDimension.Subject => ("subjects_json", null),
        _ => throw new ArgumentOutOfRangeException(nameof(dim))
    };

    /// <summary>
    /// Rewrites language and languages_json in place using LanguageDisplayHelper.Normalize. It
    /// returns the number of rows it changed.
    /// </summary>
    public async Task<int> NormalizeLanguageCodesAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);

        var read = conn.CreateCommand();
        read.CommandText = "SELECT id, language, languages_json FROM local_books WHERE language IS NOT NULL OR languages_json IS NOT NULL";
        var updates = new List<(int Id, string? Lang, string? JsonLangs)>();

        // The reader is disposed at the end of this block, so all rows are collected before any
        // UPDATE runs on the same connection.
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = reader.GetInt32(0);
                var lang = reader.IsDBNull(1) ? null : reader.GetString(1);
                var json = reader.IsDBNull(2) ? null : reader.GetString(2);

                // When Normalize returns null, the original value is kept rather than cleared.
                var normalized = LanguageDisplayHelper.Normalize(lang) ?? lang;
                List<string>? normalizedList = null;
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        // JSON that is malformed or an empty array leaves normalizedList null, so
                        // the stored JSON is written back unchanged. Distinct uses ordinal
                        // case-sensitive comparison, so codes that normalize to the same string
                        // collapse, e.g. ["en","EN"] becomes one entry if both normalize alike.
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                        if (parsed is not null && parsed.Count > 0)
                            normalizedList = parsed.Select(l => LanguageDisplayHelper.Normalize(l) ?? l).Distinct().ToList();
                    }
                    catch { /* ignore malformed JSON */ }
                }

                var normalizedJson = normalizedList is { Count: > 0 }
                    ? System.Text.Json.JsonSerializer.Serialize(normalizedList)
                    : json;

                // Only rows whose scalar or serialized array actually changed are queued, so
                // running the method a second time over already normalized data updates nothing.
                if (normalized != lang || normalizedJson != json)
                    updates.Add((id, normalized, normalizedJson));
            }
        }

        foreach (var (id, normalized, normalizedJson) in updates)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE local_books SET language=$lang, languages_json=$langs WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$lang", normalized ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$langs", normalizedJson ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        return updates.Count;
    }

    /// <summary>
    /// Setting the pause event before cancelling lets a scan that is waiting on it resume and
    /// observe the cancellation. The running scan task is then awaited with every exception
    /// discarded, so a cancelled scan does not make ResetAsync throw.
    /// </summary>
    public async Task ResetAsync()
    {
        _pauseEvent.Set();
        _scanCts?.Cancel();
        if (_scanTask is not null && !_scanTask.IsCompleted)
        {
            try { await _scanTask; } catch { }
        }
    }

    /// <summary>
    /// Moves the database and cover folder from the guest user's directory to the app-level
    /// location. If the new database file already exists, the method returns before checking the
    /// covers. The cover folder is moved only when the target folder does not exist yet.
    /// </summary>
    private static void MigrateDbToAppLevel()
    {
        var newPath = AppDataPaths.Combine("local-library.db");
        if (File.Exists(newPath)) return;
        var oldPath = Path.Combine(AppDataPaths.AppDataRoot, "users", "guest", "local-library.db");
        if (File.Exists(oldPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Move(oldPath, newPath);
        }
        var oldCoverDir = Path.Combine(AppDataPaths.AppDataRoot, "users", "guest", "local-library-covers");
        var newCoverDir = AppDataPaths.Combine("local-library-covers");
        if (Directory.Exists(oldCoverDir) && !Directory.Exists(newCoverDir))
        {
            Directory.Move(oldCoverDir, newCoverDir);
        }
    }

    /// <summary>
    /// Ensures the database directory exists and returns an unopened connection; callers must call
    /// OpenAsync themselves.
    /// </summary>
    private SqliteConnection Open()
    {
        var dbPath = DbPath;
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        return new SqliteConnection($"Data Source={dbPath}");
    }

    /// <summary>
    /// Produces a SQL fragment restricting root_id to the roots the current user owns or that are
    /// shared, for example "root_id IN (1,4)". The id list is re-read when nothing is cached, when
    /// the user has changed, or when the cached list is more than 30 seconds old.
    /// </summary>
    private async Task<string> GetRootIdConditionAsync(SqliteConnection conn, SqliteCommand cmd, CancellationToken ct)
    {
        var currentUserId = AppDataPaths.CurrentUserId;
        if (_cachedRootIds is null || !string.Equals(_cachedRootIdsUserId, currentUserId, StringComparison.Ordinal)
            || (DateTimeOffset.UtcNow - _rootIdsCacheTime).TotalSeconds > 30)
        {
            var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT id FROM library_roots WHERE owner_user_id=$uid OR shared=1";
            idCmd.Parameters.AddWithValue("$uid", currentUserId);
            var ids = new List<int>();
            await using var reader = await idCmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                ids.Add(reader.GetInt32(0));
            _cachedRootIds = ids.ToArray();
            _cachedRootIdsUserId = currentUserId;
            _rootIdsCacheTime = DateTimeOffset.UtcNow;
        }

        // A user with no visible roots gets "1=0", which makes every browse query return nothing
        // instead of producing an empty IN () list.
        if (_cachedRootIds.Length == 0)
            return "1=0";

        return $"root_id IN ({string.Join(",", _cachedRootIds)})";
    }

    /// <summary>
    /// 将根目录条件中的 root_id 限定在指定表别名下，避免 JOIN 后列名歧义（如“ambiguous column name: root_id”）。
    /// </summary>
    private static string QualifyRootCondition(string rootCond, string tableAlias)
    {
        // A blank condition is treated as no access. "1=0" is returned unchanged, and a leading
        // root_id is prefixed with the alias, e.g. "root_id IN (1,4)" with "b" becomes "b.root_id
        // IN (1,4)".
        if (string.IsNullOrWhiteSpace(rootCond))
            return "1=0";
        if (string.Equals(rootCond, "1=0", StringComparison.Ordinal))
            return rootCond;
        if (rootCond.StartsWith("root_id", StringComparison.Ordinal))
            return $"{tableAlias}.{rootCond}";
        return rootCond;
    }

    /// <summary>
    /// Clearing the cached ids forces the next GetRootIdConditionAsync call to query library_roots
    /// again, whatever the cache's age.
    /// </summary>
    internal void InvalidateRootIdsCache()
    {
        _cachedRootIds = null;
        _cachedRootIdsUserId = null;
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns the 32-byte digest as 64 uppercase hex
    /// characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Expects the extension with its leading dot and matches it case-insensitively. A null or
    /// unrecognized extension maps to Unknown.
    /// </summary>
    private static LocalBookFormat GetFormatByExtension(string? extension) => extension?.ToLowerInvariant() switch
    {
        ".epub" => LocalBookFormat.Epub,
        ".mobi" => LocalBookFormat.Mobi,
        ".azw" => LocalBookFormat.Azw,
        ".azw3" => LocalBookFormat.Azw3,
        ".pdf" => LocalBookFormat.Pdf,
        ".txt" => LocalBookFormat.Txt,
        ".md" or ".markdown" => LocalBookFormat.Markdown,
        ".fb2" => LocalBookFormat.Fb2,
        ".cbz" => LocalBookFormat.Cbz,
        ".cbr" => LocalBookFormat.Cbr,
        ".djvu" => LocalBookFormat.Djvu,
        ".docx" => LocalBookFormat.Docx,
        ".rtf" => LocalBookFormat.Rtf,
        ".chm" => LocalBookFormat.Chm,
        _ => LocalBookFormat.Unknown
    };
}
