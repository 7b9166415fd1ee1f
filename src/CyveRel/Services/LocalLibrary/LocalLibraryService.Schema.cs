/*
 * Upgrades the SQLite schema of the local library, records scan issues for each user, extracts
 * EPUB covers into an on-disk cache, and maps query rows to LocalIndexedBook values. The static
 * Ensure and Migrate methods work on a connection the caller has already opened, and they can be
 * run again on an upgraded database because failing ALTERs are swallowed, backfills and index
 * creation are guarded, and the migration first checks that the old table exists. The scan issue
 * methods open their own connection through Open() and scope every row to
 * AppDataPaths.CurrentUserId. For cover extraction, the EPUB's container.xml is read to find the
 * OPF, the OPF is read to find the cover href, and the matching zip entry is copied to a cache
 * file.
 */
using Microsoft.Data.Sqlite;
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService : ILocalLibraryService
{
    /// <summary>
    /// Adds the ownership, sharing, bookmark and provider columns to library_roots. Through the
    /// column defaults, rows that already exist become owned by 'guest' and are not shared.
    /// </summary>
    private static async Task EnsureLibraryRootColumnsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        CancellationToken cancellationToken)
    {
        string[] alterStatements =
        {
            "ALTER TABLE library_roots ADD COLUMN owner_user_id TEXT NOT NULL DEFAULT 'guest'",
            "ALTER TABLE library_roots ADD COLUMN shared INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE library_roots ADD COLUMN access_bookmark TEXT NULL",
            "ALTER TABLE library_roots ADD COLUMN provider TEXT NULL",
            "ALTER TABLE library_roots ADD COLUMN provider_stable_source_key TEXT NULL",
            "ALTER TABLE library_roots ADD COLUMN provider_container TEXT NULL",
            "ALTER TABLE library_roots ADD COLUMN provider_account TEXT NULL",
            "ALTER TABLE library_roots ADD COLUMN provider_root_relative_path TEXT NULL"
        };

        // Each ALTER runs in its own try, so a statement that fails (for example one whose column
        // is already there) does not stop the statements after it.
        foreach (string sql in alterStatements)
        {
            try
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
                // Column already exists — ignore
            }
        }
    }

    /// <summary>
    /// Adds the newer local_books columns and then fills the JSON list columns from the older
    /// single-value author and language columns.
    /// </summary>
    private static async Task EnsureLocalBookColumnsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        CancellationToken cancellationToken)
    {
        string[] alterStatements =
        {
            "ALTER TABLE local_books ADD COLUMN cover_image_path TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN root_id INTEGER NULL",
            "ALTER TABLE local_books ADD COLUMN relative_path TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN simhash INTEGER NULL",
            "ALTER TABLE local_books ADD COLUMN provider_item_id TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN authors_json TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN publishers_json TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN subjects_json TEXT NULL",
            "ALTER TABLE local_books ADD COLUMN languages_json TEXT NULL"
        };

        foreach (var sql in alterStatements)
        {
            try
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
                // Column already exists — ignore
            }
        }

        // Backfill list metadata fields from legacy single-value columns.
        string[] backfillStatements =
        {
            "UPDATE local_books SET authors_json = json_array(author) WHERE authors_json IS NULL AND author IS NOT NULL",
            "UPDATE local_books SET languages_json = json_array(language) WHERE languages_json IS NULL AND language IS NOT NULL"
        };

        // The backfills run after the ALTERs because they write to authors_json and
        // languages_json. Their WHERE clauses touch only rows whose JSON column is still NULL, so
        // a second run changes nothing; an author "X" becomes the JSON text ["X"].
        foreach (var sql in backfillStatements)
        {
            try
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
                // Best-effort backfill; continue if json_array is unavailable in any SQLite runtime.
            }
        }
    }

    /// <summary>
    /// IF NOT EXISTS lets this run again without error. These statements are not wrapped in try, so
    /// a failure reaches the caller. root_id, relative_path and provider_item_id are columns that
    /// EnsureLocalBookColumnsAsync adds, so on an older table that method has to run first.
    /// </summary>
    private static async Task EnsureLocalBookIndexesAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        CancellationToken cancellationToken)
    {
        string[] indexStatements =
        {
            "CREATE INDEX IF NOT EXISTS idx_local_books_last_scan ON local_books(last_scan_utc DESC)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_root_relative ON local_books(root_id, relative_path)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_identifier ON local_books(identifier)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_provider_item_id ON local_books(provider_item_id)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_content_hash ON local_books(content_hash)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_format ON local_books(format)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_title ON local_books(title COLLATE NOCASE)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_author ON local_books(author COLLATE NOCASE)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_language ON local_books(language)",
            "CREATE INDEX IF NOT EXISTS idx_local_books_root_format ON local_books(root_id, format)"
        };

        foreach (var sql in indexStatements)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// One-time data migration: copies the id=1 row from the old scan_state table into
    /// scan_state_v2 (as user 'guest') and drops the old table.
    /// Does nothing when the old table does not exist; INSERT OR IGNORE keeps an
    /// existing scan_state_v2 row.
    /// </summary>
    private static async Task MigrateScanStateV1ToV2Async(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        CancellationToken cancellationToken)
    {
        // Only run when the old table exists.
        var checkCmd = conn.CreateCommand();
        // sqlite_master holds one row per schema object, so ExecuteScalar gives null when no table
        // named scan_state exists.
        checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='scan_state'";
        var exists = await checkCmd.ExecuteScalarAsync(cancellationToken);
        if (exists is null) return;

        try
        {
            var insertCmd = conn.CreateCommand();
            // Copies the single id=1 row and fixes user_id to 'guest'. COALESCE turns a NULL
            // supported, unsupported or inaccessible count into 0.
            insertCmd.CommandText =
                """
                INSERT OR IGNORE INTO scan_state_v2(user_id,state,total_files,supported_files,unsupported_files,inaccessible_directories,processed_files,imported_books,skipped_files,failed_files,current_file,last_error,message,updated_utc)
                SELECT 'guest',state,total_files,
                    COALESCE((SELECT supported_files FROM scan_state WHERE id=1),0),
                    COALESCE((SELECT unsupported_files FROM scan_state WHERE id=1),0),
                    COALESCE((SELECT inaccessible_directories FROM scan_state WHERE id=1),0),
                    processed_files,imported_books,skipped_files,failed_files,current_file,
                    COALESCE((SELECT last_error FROM scan_state WHERE id=1),NULL),
                    message,updated_utc
                FROM scan_state WHERE id=1
                """;
            await insertCmd.ExecuteNonQueryAsync(cancellationToken);

            // The drop runs only after the insert succeeds. If the insert throws, control goes to
            // the catch, scan_state stays, and the existence check finds it again on the next run,
            // so the migration is retried.
            var dropCmd = conn.CreateCommand();
            dropCmd.CommandText = "DROP TABLE scan_state";
            await dropCmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch
        {
            // Migration is best-effort; the old table will remain if this fails.
        }
    }

    /// <summary>Adds the user_id column to scan_issues if it does not already exist.</summary>
    private static async Task EnsureScanIssuesColumnsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn, CancellationToken cancellationToken)
    {
        // Existing scan_issues rows get user_id 'guest' through the column default.
        try
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE scan_issues ADD COLUMN user_id TEXT NOT NULL DEFAULT 'guest'";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch { /* Column already exists — ignore */ }
    }

    /// <summary>
    /// Deletes only the current user's issues, so other users' issue lists stay as they are.
    /// </summary>
    private async Task ClearScanIssuesAsync(CancellationToken cancellationToken)
    {
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM scan_issues WHERE user_id=$user_id";
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts one issue for the current user and then trims that user's issues to the 500 with the
    /// highest ids. Both commands use the same connection, opened here. For example, the 501st
    /// insert removes that user's lowest-id issue, and rows of other users are not touched.
    /// </summary>
    private async Task AddScanIssueAsync(
        string kind,
        string? path,
        string message,
        CancellationToken cancellationToken)
    {
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO scan_issues(kind,path,message,created_utc,user_id)
            VALUES($kind,$path,$message,$created,$user_id)
            """;
        cmd.Parameters.AddWithValue("$kind", kind);
        // A null path is stored as SQL NULL through DBNull.Value.
        cmd.Parameters.AddWithValue("$path", (object?)path ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$message", message);
        // The "O" round-trip format gives an ISO 8601 UTC timestamp with its offset, which
        // DateTimeOffset.Parse can read back.
        cmd.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        var trimCmd = conn.CreateCommand();
        trimCmd.CommandText =
            """
            DELETE FROM scan_issues
            WHERE user_id=$user_id AND id NOT IN (
                SELECT id FROM scan_issues WHERE user_id=$user_id ORDER BY id DESC LIMIT 500
            )
            """;
        trimCmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await trimCmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Calls AddScanIssueAsync and swallows any exception from it, including cancellation, so
    /// recording an issue can never make the calling scan path fail.
    /// </summary>
    private async Task TryRecordReadableBookIssueAsync(
        string kind,
        string path,
        string message,
        CancellationToken cancellationToken)
    {
        try
        {
            await AddScanIssueAsync(kind, path, message, cancellationToken);
        }
        catch
        {
            // Scan issue reporting must never replace import failure handling,
            // deletion handling, unsupported-file handling, or scan state updates.
        }
    }

    /// <summary>
    /// Returns the path of the cached cover file, or null when any step finds nothing or throws.
    /// The cache name is the uppercase hex SHA-1 of the EPUB path plus the entry's extension in
    /// lowercase, so the same EPUB path always maps to the same file. File.Create overwrites that
    /// file on each extraction.
    /// </summary>
    private async Task<string?> ExtractAndCacheEpubCoverAsync(
        string epubPath,
        string? parserCoverHref,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var archiveStream = File.OpenRead(epubPath);
            using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);

            var opfPath = ResolveOpfPath(archive);
            if (string.IsNullOrWhiteSpace(opfPath))
            {
                return null;
            }

            var coverZipPath = ResolveCoverPathFromOpf(archive, opfPath, parserCoverHref);
            if (string.IsNullOrWhiteSpace(coverZipPath))
            {
                return null;
            }

            var coverEntry = GetEntryCaseInsensitive(archive, coverZipPath);
            // A zero-length entry is treated as no cover, so no empty cache file is written.
            if (coverEntry is null || coverEntry.Length <= 0)
            {
                return null;
            }

            var cacheDir = AppDataPaths.Combine("local-library-covers");
            Directory.CreateDirectory(cacheDir);

            var fileNameHash = Convert.ToHexString(
                SHA1.HashData(Encoding.UTF8.GetBytes(epubPath))
            );
            var extension = Path.GetExtension(coverEntry.FullName);
            // An entry with no extension is cached with ".img".
            if (string.IsNullOrWhiteSpace(extension)) extension = ".img";
            var coverFilePath = Path.Combine(cacheDir, fileNameHash + extension.ToLowerInvariant());

            await using var entryStream = coverEntry.Open();
            await using var output = File.Create(coverFilePath);
            await entryStream.CopyToAsync(output, cancellationToken);

            return coverFilePath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads META-INF/container.xml and takes the full-path attribute of the first rootfile
    /// element, matched by local name so that any XML namespace works. A missing or blank attribute
    /// gives null.
    /// </summary>
    private static string? ResolveOpfPath(ZipArchive archive)
    {
        var containerEntry = GetEntryCaseInsensitive(archive, "META-INF/container.xml");
        if (containerEntry is null) return null;

        using var stream = containerEntry.Open();
        var doc = XDocument.Load(stream);
        var rootfile = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "rootfile");
        var fullPath = rootfile?.Attribute("full-path")?.Value?.Trim();
        return string.IsNullOrWhiteSpace(fullPath) ? null : NormalizeZipPath(fullPath);
    }

    /// <summary>
    /// Chooses the cover href in this order: the href from the parser, then the manifest item whose
    /// id equals the content of meta name="cover", then the first item whose properties contain
    /// "cover-image". All attribute matches ignore case.
    /// </summary>
    private static string? ResolveCoverPathFromOpf(
        ZipArchive archive,
        string opfPath,
        string? parserCoverHref)
    {
        var opfEntry = GetEntryCaseInsensitive(archive, opfPath);
        if (opfEntry is null) return null;

        var coverHref = parserCoverHref;

        using var stream = opfEntry.Open();
        var doc = XDocument.Load(stream);

        if (string.IsNullOrWhiteSpace(coverHref))
        {
            var items = doc.Descendants().Where(x => x.Name.LocalName == "item").ToList();
            var coverId = doc.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "meta" &&
                                     string.Equals(x.Attribute("name")?.Value, "cover", StringComparison.OrdinalIgnoreCase))?
                .Attribute("content")?.Value;

            if (!string.IsNullOrWhiteSpace(coverId))
            {
                coverHref = items.FirstOrDefault(x =>
                        string.Equals(x.Attribute("id")?.Value, coverId, StringComparison.OrdinalIgnoreCase))?
                    .Attribute("href")?.Value;
            }

            if (string.IsNullOrWhiteSpace(coverHref))
            {
                coverHref = items.FirstOrDefault(x =>
                        (x.Attribute("properties")?.Value ?? string.Empty)
                        .Contains("cover-image", StringComparison.OrdinalIgnoreCase))?
                    .Attribute("href")?.Value;
            }
        }

        if (string.IsNullOrWhiteSpace(coverHref)) return null;

        // An href found in the OPF is relative to the OPF's folder. For example, OPF
        // "OEBPS/content.opf" with href "images/c.jpg" gives "OEBPS/images/c.jpg", and an OPF at
        // the archive root uses the href as is. The parser's href is already from the archive root.
        var opfDir = Path.GetDirectoryName(opfPath)?.Replace('\\', '/') ?? string.Empty;
        // The opfDir check covers an OPF at the archive root, where GetDirectoryName gives an
        // empty string.
        if (string.IsNullOrWhiteSpace(opfDir) || coverHref == parserCoverHref)
            return NormalizeZipPath(coverHref);

        return NormalizeZipPath(opfDir + "/" + coverHref);
    }

    /// <summary>
    /// Tries the exact normalized name first and only then scans every entry with a
    /// case-insensitive compare. The fallback is linear in the number of entries.
    /// </summary>
    private static ZipArchiveEntry? GetEntryCaseInsensitive(ZipArchive archive, string fullName)
    {
        var normalized = NormalizeZipPath(fullName);
        return archive.GetEntry(normalized) ??
               archive.Entries.FirstOrDefault(e => string.Equals(
                   NormalizeZipPath(e.FullName),
                   normalized,
                   StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns backslashes into slashes, trims whitespace, collapses repeated slashes and removes
    /// leading slashes, so "\\OEBPS//images\\c.jpg" becomes "OEBPS/images/c.jpg". The loop is
    /// needed because one Replace turns "///" into "//".
    /// </summary>
    private static string NormalizeZipPath(string path)
    {
        var normalized = path.Replace('\\', '/').Trim();
        while (normalized.Contains("//", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        }

        return normalized.TrimStart('/');
    }

    /// <summary>
    /// Reads columns by position, so the SELECT that produced the reader must list them in exactly
    /// this order (0 to 22). Ordinals 0, 4, 5, 13, 14, 15 and 16 are read without a null check, and
    /// the two timestamps go through DateTimeOffset.Parse. Publisher comes from ordinal 10 but is
    /// the last constructor argument.
    /// </summary>
    private static LocalIndexedBook ReadLocalIndexedBook(SqliteDataReader reader)
    {
        var rootId = reader.GetInt32(0);
        int? folderId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
        var filePath = reader.IsDBNull(2) ? null : reader.GetString(2);
        var relativePath = reader.IsDBNull(3) ? null : reader.GetString(3);
        var title = reader.GetString(4);
        var format = (LocalBookFormat)reader.GetInt32(5);
        var identifier = reader.IsDBNull(6) ? null : reader.GetString(6);
        var author = reader.IsDBNull(7) ? null : reader.GetString(7);
        var language = reader.IsDBNull(8) ? null : reader.GetString(8);
        var summary = reader.IsDBNull(9) ? null : reader.GetString(9);
        var coverPath = reader.IsDBNull(11) ? null : reader.GetString(11);
        var coverImagePath = reader.IsDBNull(12) ? null : reader.GetString(12);
        var contentHash = reader.GetString(13);
        var size = reader.GetInt64(14);
        var mtimeUtc = DateTimeOffset.Parse(reader.GetString(15));
        var lastScanUtc = DateTimeOffset.Parse(reader.GetString(16));
        long? simHash = reader.IsDBNull(17) ? null : reader.GetInt64(17);
        var providerItemId = reader.IsDBNull(18) ? null : reader.GetString(18);
        var authors = DeserializeJsonList(reader, 19);
        var publishers = DeserializeJsonList(reader, 20);
        var subjects = DeserializeJsonList(reader, 21);
        var languages = DeserializeJsonList(reader, 22);
        var publisher = reader.IsDBNull(10) ? null : reader.GetString(10);

        return new LocalIndexedBook(
            rootId,
            folderId,
            filePath,
            relativePath,
            title,
            format,
            identifier,
            author,
            language,
            summary,
            coverPath,
            coverImagePath,
            contentHash,
            size,
            mtimeUtc,
            lastScanUtc,
            simHash,
            providerItemId,
            authors,
            publishers,
            subjects,
            languages,
            publisher);
    }

    /// <summary>
    /// Gives null both for SQL NULL and for text that is not a JSON string array, so one bad stored
    /// value does not stop the whole row from being read. The JSON literal null also gives null.
    /// </summary>
    private static IReadOnlyList<string>? DeserializeJsonList(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(reader.GetString(ordinal));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only strings are all stored as SQL NULL; for example "  " is
    /// written as NULL, not as spaces.
    /// </summary>
    private static object DbValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    /// <summary>
    /// A positional record, so equality compares all eight values: two rows are equal only when
    /// size, mtime, cover path, both hashes, format, file path and provider item id all match.
    /// </summary>
    private sealed record ExistingBookRow(
        long Size,
        DateTime MtimeUtc,
        string? CoverImagePath,
        long? SimHash,
        string ContentHash,
        LocalBookFormat Format,
        string? FilePath,
        string? ProviderItemId);

    private sealed partial record AccessibleRoot(
        LocalLibraryRoot Root,
        string Path,
        LocalLibraryRootAccessHandle Handle) : IAsyncDisposable
    {
        /// <summary>
        /// Forwards disposal to Handle, so using an AccessibleRoot in an await using releases its
        /// root access handle.
        /// </summary>
        public ValueTask DisposeAsync() => Handle.DisposeAsync();
    }
}
