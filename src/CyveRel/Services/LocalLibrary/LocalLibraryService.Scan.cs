/*
 * Scans library roots and syncs their files into the local_books SQLite table. Roots are acquired
 * one by one, and failures are counted and recorded as scan issues. Files from each accessible
 * root are streamed as probes, and each probe is upserted. An unchanged file, meaning one with the
 * same size and mtime, only gets a missing cover, fingerprints and provider item id backfilled,
 * plus a new scan time. A new or changed file is parsed, hashed and written with an
 * UPDATE-then-INSERT command. Every database helper here opens its own connection per call.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.Similarity;

namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService
{
    /// <summary>
    /// Tries the roots one at a time, in order. Each failure adds one to the count; the issue
    /// itself is recorded inside TryAcquireAccessibleRootAsync. For example, three roots where the
    /// second fails give a set of two roots and an inaccessible count of 1.
    /// </summary>
    private async Task<AccessibleRootSet> AcquireAccessibleRootsAsync(IReadOnlyList<LocalLibraryRoot> roots, CancellationToken cancellationToken)
    {
        var accessibleRoots = new List<AccessibleRoot>();
        var inaccessibleCount = 0;
        foreach (var root in roots)
        {
            var accessibleRoot = await TryAcquireAccessibleRootAsync(root, cancellationToken);
            if (accessibleRoot is null)
                inaccessibleCount++;
            else
                accessibleRoots.Add(accessibleRoot);
        }

        return new AccessibleRootSet(accessibleRoots, inaccessibleCount);
    }

    /// <summary>
    /// Returns null whenever the root cannot be used, after recording a "root_inaccessible" issue.
    /// The issue uses the access service's error text, or the default message when that error is
    /// null.
    /// </summary>
    private async Task<AccessibleRoot?> TryAcquireAccessibleRootAsync(LocalLibraryRoot root, CancellationToken cancellationToken)
    {
        var access = await _rootAccessService.AcquireAsync(root, cancellationToken);
        if (!access.Success)
        {
            await AddScanIssueAsync("root_inaccessible", root.Path, access.Error ?? "Root path does not exist or is not accessible.", cancellationToken);
            return null;
        }

        // When access succeeds without a handle, a handle is built around the resolved path with
        // both other arguments null.
        var handle = access.Handle ?? new LocalLibraryRootAccessHandle(access.Path, null, null);
        // Only local-path sessions are checked against the directory on disk. The handle is
        // disposed before returning null because no caller will receive it.
        if (handle.FileSession is LocalPathRootFileSession && !Directory.Exists(access.Path))
        {
            await handle.DisposeAsync();
            await AddScanIssueAsync("root_inaccessible", root.Path, access.Error ?? "Root path does not exist or is not accessible.", cancellationToken);
            return null;
        }

        // The returned root carries both the original configuration and the resolved path; probes
        // later use each of them.
        return new AccessibleRoot(root, access.Path, handle);
    }

    /// <summary>
    /// Yields probes lazily, one per enumerated file. The root id is looked up once, before
    /// enumeration, and every probe from this root shares it. EnumeratorCancellation lets a token
    /// passed through WithCancellation reach this method.
    /// </summary>
    private async IAsyncEnumerable<ScanFileProbe> EnumerateScanFilesAsync(AccessibleRoot root, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var rootId = await GetAndUpdateRootIdAsync(root.Root.Path, cancellationToken);
        await foreach (var file in root.FileSession.EnumerateFilesAsync(cancellationToken))
        {
            // The native path is normalized once here and carried in the probe, so the recovery
            // check and later processing see the same form.
            var materializedPath = NormalizeLocalFsPath(file.NativePath);
            // Both conditions must hold for the file to be skipped. The database-backed orphan
            // check runs only when the name and path test already matched. The readable marker is
            // required only for roots whose provider is "baidu_pan" or null.
            if (CyveRel.Shared.Services.LibraryCopyMatcher.IsHiddenRecoveryDirectory(file.RelativePath, file.Name, requireReadableMarker: root.Root.Provider is "baidu_pan" or null)
                && await ShouldSkipOrphanRecoveryDirectoryAsync(rootId, file.RelativePath, materializedPath, cancellationToken))
            {
                await AddScanIssueAsync("skipped_orphan_recovery_dir", file.RelativePath ?? file.Name, "Skipped hidden directory containing orphan recovery files.", cancellationToken);
                continue;
            }

            // This format is only a hint taken from the file name's extension. UpsertFileAsync
            // derives the format again from the relative path.
            var format = GetFormatByExtension(Path.GetExtension(file.Name));
            if (!IsKnownFormatHint(format))
            {
                await AddScanIssueAsync("skipped_unknown_format", file.RelativePath ?? file.Name, "Unsupported local book format.", cancellationToken);
                // The file still goes on, so the scan counts it as unsupported; processing drops it.
            }

            // Each probe carries the session as well as the entry, so processing can materialize a
            // readable copy later without reacquiring the root.
            yield return new ScanFileProbe(root.Root, root.AccessiblePath, file, materializedPath, format, rootId, rootId, root.FileSession);
        }
    }

    /// <summary>
    /// Returns "imported" when a row is written from a fresh read of the file. Otherwise it returns
    /// "skipped": with no root id, a blank relative path, no readable file, an unknown format, or
    /// an unchanged row. For an unchanged row, the missing data is still backfilled and the scan
    /// time is touched.
    /// </summary>
    private async Task<string> UpsertFileAsync(ScanFileProbe probe, CancellationToken cancellationToken)
    {
        if (!probe.RootId.HasValue || string.IsNullOrWhiteSpace(probe.Entry.RelativePath))
            return "skipped";

        var rootId = probe.RootId.Value;
        var relativePath = probe.Entry.RelativePath!;
        var displayPath = probe.Entry.DisplayPath;
        // Prefers the entry's native path when that file exists; otherwise the session is asked
        // for a readable path. The extra File.Exists check still skips the file if the returned
        // path is missing.
        var filePath = await EnsureMaterializedPathAsync(probe, cancellationToken);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return "skipped";

        // Unknown-format probes, already reported during enumeration, are dropped here.
        var format = GetFormatByExtension(Path.GetExtension(relativePath));
        if (format == LocalBookFormat.Unknown)
            return "skipped";

        // Size and UTC mtime come from the enumerated entry, not from the materialized file, so
        // the comparison below matches what the provider reports.
        var mtime = probe.Entry.LastModifiedAt.UtcDateTime;
        var size = probe.Entry.Size;
        // Resolved before the unchanged check, so an unchanged row can still get a provider item
        // id filled in.
        var providerItemId = await ResolveProviderItemIdAsync(probe.Root, probe.Entry, filePath, cancellationToken);
        var existing = await GetBookRowByLocationAsync(rootId, relativePath, cancellationToken);
        // A row counts as unchanged only if both size and mtime match exactly. The mtime
        // round-trips through the "O" format, which keeps full ticks. For example, a file whose
        // size is the same but whose mtime moved by one second goes through a full reparse and
        // rehash.
        if (existing is not null && existing.Size == size && existing.MtimeUtc == mtime)
        {
            // Retries cover extraction for EPUBs whose row has no cover. The cover href is null
            // here, so the extractor has no parsed hint. A null result writes NULL again, and the
            // retry repeats on the next scan.
            if (format == LocalBookFormat.Epub && string.IsNullOrWhiteSpace(existing.CoverImagePath))
            {
                var newCover = await ExtractAndCacheEpubCoverAsync(filePath!, null, cancellationToken);
                await UpdateCoverImagePathAsync(rootId, relativePath, newCover, cancellationToken);
            }
            await BackfillMissingFingerprintsAsync(existing, rootId, relativePath, providerItemId, cancellationToken);
            await TouchScanTimeAsync(rootId, relativePath, cancellationToken);
            return "skipped";
        }

        // These defaults are what non-EPUB formats store: title from the file name without its
        // extension, no metadata, and parse status "detected".
        var title = Path.GetFileNameWithoutExtension(relativePath);
        string? author = null;
        string? language = null;
        string? identifier = null;
        string? coverHref = null;
        string? coverImagePath = null;
        string? metadataJson = null;
        string? chaptersJson = null;
        var parseStatus = "detected";
        IReadOnlyList<string>? authors = null;
        IReadOnlyList<string>? languages = null;
        IReadOnlyList<string>? publishers = null;
        IReadOnlyList<string>? subjects = null;

        if (format == LocalBookFormat.Epub)
        {
            // Parser exceptions are not caught here, so they leave UpsertFileAsync and no row is
            // written for this file.
            var parsed = await _epubParser.ParseAsync(filePath, cancellationToken);
            title = parsed.Title;
            author = parsed.Author;
            language = parsed.Language;
            identifier = parsed.Identifier;
            coverHref = parsed.CoverHref;
            coverImagePath = await ExtractAndCacheEpubCoverAsync(filePath!, parsed.CoverHref, cancellationToken);
            chaptersJson = JsonSerializer.Serialize(parsed.Chapters);
            // The metadata snapshot records the chapter count, while the full chapter list is
            // stored separately in chaptersJson.
            metadataJson = JsonSerializer.Serialize(new { parsed.Title, parsed.Author, parsed.Language, parsed.Identifier, parsed.CoverHref, CoverImagePath = coverImagePath, parsed.FilePath, ChapterCount = parsed.Chapters.Count });
            parseStatus = "parsed";
            authors = parsed.Authors;
            languages = parsed.Languages;
            publishers = parsed.Publishers;
            subjects = parsed.Subjects;
        }

        // A hashing failure propagates. A SimHash failure is swallowed and leaves null, which
        // BackfillMissingFingerprintsAsync retries on later scans where the file is unchanged.
        var hash = await ComputeSha256Async(filePath!, cancellationToken);

        long? simhash = null;
        try
        {
            simhash = await _fingerprintService.ComputeSimHashAsync(filePath!, format, cancellationToken);
        }
        catch
        {
            // 指纹计算失败不影响扫描
        }

        // Writes every column at once, including last_scan_utc. A changed file's row is therefore
        // fully replaced, not merged.
        await UpsertBookAsync(rootId, relativePath, filePath!, format, title, author, language, identifier,
            providerItemId, coverHref, coverImagePath, metadataJson, chaptersJson, size, mtime, hash, parseStatus, simhash, cancellationToken, authors, languages, publishers, subjects);
        return "imported";
    }

    /// <summary>
    /// Returns null when no row exists for the root and relative path pair. mtime_utc is parsed
    /// from its stored text and converted to UTC so it can be compared with the entry's
    /// UtcDateTime. The format is stored as an int and cast back to the enum.
    /// </summary>
    private async Task<ExistingBookRow?> GetBookRowByLocationAsync(int rootId, string relativePath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT file_size,mtime_utc,cover_image_path,simhash,content_hash,format,file_path,provider_item_id FROM local_books WHERE root_id=$root_id AND relative_path=$relative_path";
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        return new ExistingBookRow(
            reader.GetInt64(0),
            DateTime.Parse(reader.GetString(1)).ToUniversalTime(),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            (LocalBookFormat)reader.GetInt32(5),
            reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7));
    }

    /// <summary>
    /// Resolution order: a non-blank enumerated id, trimmed; then null when the provider is null or
    /// "local_fs"; then the identity service. A blank result or any exception from that service
    /// also gives null.
    /// </summary>
    private async Task<string?> ResolveProviderItemIdAsync(LocalLibraryRoot root, LocalLibraryEnumeratedFile file, string? materializedPath, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(file.ProviderItemId))
            return file.ProviderItemId.Trim();
        if (root.Provider is null || string.Equals(root.Provider, "local_fs", StringComparison.Ordinal))
            return null;
        try
        {
            var resolved = await _providerItemIdentityService.ResolveAsync(root, materializedPath, file.RelativePath, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(resolved) ? null : resolved.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of a blank path, so callers only need a null-or-whitespace check.
    /// </summary>
    private static async Task<string?> EnsureMaterializedPathAsync(ScanFileProbe probe, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(probe.Entry.NativePath) && File.Exists(probe.Entry.NativePath))
            return probe.Entry.NativePath;
        var path = await probe.FileSession.MaterializeReadablePathAsync(probe.Entry, cancellationToken);
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// A null cover path writes NULL. If no row matches the root and relative path, nothing
    /// changes.
    /// </summary>
    private async Task UpdateCoverImagePathAsync(int rootId, string relativePath, string? coverImagePath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE local_books SET cover_image_path=$cover WHERE root_id=$root_id AND relative_path=$relative_path";
        cmd.Parameters.AddWithValue("$cover", (object?)coverImagePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Overwrites only file_path for the matching row; no row is created.
    /// </summary>
    private async Task UpdateMaterializedFilePathAsync(int rootId, string relativePath, string filePath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE local_books SET file_path=$file_path WHERE root_id=$root_id AND relative_path=$relative_path";
        cmd.Parameters.AddWithValue("$file_path", filePath);
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

        /// <summary>
        /// One command holds two statements. SQLite's changes() reports rows changed by the most
        /// recent statement on this connection, so the INSERT runs only when the UPDATE matched no
        /// row. The connection is opened just for this call, so changes() refers to this UPDATE.
        /// </summary>
        private async Task UpsertBookAsync(int rootId, string relativePath, string filePath, LocalBookFormat format, string? title, string? author, string? language, string? identifier,
        string? providerItemId, string? coverHref, string? coverImagePath, string? metadataJson,
        string? chaptersJson, long size, DateTime mtimeUtc, string? hash, string parseStatus, long? simhash, CancellationToken cancellationToken,
        IReadOnlyList<string>? authors = null, IReadOnlyList<string>? languages = null,
        IReadOnlyList<string>? publishers = null, IReadOnlyList<string>? subjects = null)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        // UPDATE-first; INSERT only if no row exists
        cmd.CommandText =
            """
            UPDATE local_books SET
                file_path=$file_path,
                format=$format,
                title=$title,
                author=$author,
                language=$language,
                identifier=$identifier,
                provider_item_id=$provider_item_id,
                cover_href=$cover_href,
                cover_image_path=$cover_image_path,
                metadata_json=$metadata_json,
                chapters_json=$chapters_json,
                file_size=$file_size,
                mtime_utc=$mtime_utc,
                content_hash=$content_hash,
                parse_status=$parse_status,
                simhash=$simhash,
                authors_json=$authors_json,
                publishers_json=$publishers_json,
                subjects_json=$subjects_json,
                languages_json=$languages_json,
                last_scan_utc=$last_scan_utc
            WHERE root_id=$root_id AND relative_path=$relative_path;
            INSERT INTO local_books(
                root_id,relative_path,file_path,format,title,author,language,identifier,provider_item_id,cover_href,cover_image_path,metadata_json,chapters_json,file_size,mtime_utc,content_hash,parse_status,simhash,authors_json,publishers_json,subjects_json,languages_json,last_scan_utc
            )
            SELECT
                $root_id,$relative_path,$file_path,$format,$title,$author,$language,$identifier,$provider_item_id,$cover_href,$cover_image_path,$metadata_json,$chapters_json,$file_size,$mtime_utc,$content_hash,$parse_status,$simhash,$authors_json,$publishers_json,$subjects_json,$languages_json,$last_scan_utc
            WHERE changes()=0;
            """;
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        cmd.Parameters.AddWithValue("$file_path", filePath);
        cmd.Parameters.AddWithValue("$format", (int)format);
        cmd.Parameters.AddWithValue("$title", (object?)title ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$author", (object?)author ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$language", (object?)language ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$identifier", (object?)identifier ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$provider_item_id", (object?)providerItemId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cover_href", (object?)coverHref ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cover_image_path", (object?)coverImagePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$metadata_json", (object?)metadataJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$chapters_json", (object?)chaptersJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file_size", size);
        // The "O" round-trip format is the form GetBookRowByLocationAsync parses back for the
        // unchanged check.
        cmd.Parameters.AddWithValue("$mtime_utc", mtimeUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$content_hash", hash);
        cmd.Parameters.AddWithValue("$parse_status", parseStatus);
        cmd.Parameters.AddWithValue("$simhash", (object?)simhash ?? DBNull.Value);
        // Null and empty lists both store NULL. A reparse that finds no authors therefore clears
        // any authors stored before.
        cmd.Parameters.AddWithValue("$authors_json", authors is { Count: > 0 } ? JsonSerializer.Serialize(authors) : DBNull.Value);
        cmd.Parameters.AddWithValue("$publishers_json", publishers is { Count: > 0 } ? JsonSerializer.Serialize(publishers) : DBNull.Value);
        cmd.Parameters.AddWithValue("$subjects_json", subjects is { Count: > 0 } ? JsonSerializer.Serialize(subjects) : DBNull.Value);
        cmd.Parameters.AddWithValue("$languages_json", languages is { Count: > 0 } ? JsonSerializer.Serialize(languages) : DBNull.Value);
        // Stamped with the current time, so rows not touched in a scan keep an older
        // last_scan_utc.
        cmd.Parameters.AddWithValue("$last_scan_utc", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

        /// <summary>
        /// Fills in only what is missing: content hash, SimHash, or a provider item id when the
        /// stored one is blank and a new one is known. If nothing is missing, it returns before any
        /// I/O.
        /// </summary>
        private async Task BackfillMissingFingerprintsAsync(ExistingBookRow existing, int rootId, string relativePath, string? providerItemId, CancellationToken cancellationToken)
    {
        var needsContentHash = string.IsNullOrEmpty(existing.ContentHash);
        var needsSimHash = !existing.SimHash.HasValue;
        var needsProviderItemId = string.IsNullOrWhiteSpace(existing.ProviderItemId) && !string.IsNullOrWhiteSpace(providerItemId);
        if (!needsContentHash && !needsSimHash && !needsProviderItemId)
            return;
        var contentHash = existing.ContentHash;
        var simHash = existing.SimHash;
        var resolvedProviderItemId = existing.ProviderItemId;
        // The readable path is resolved from the stored file path and provider id, not from the
        // current probe.
        var readablePath = await EnsureMaterializedBookPathAsync(rootId, relativePath, existing.FilePath, existing.ProviderItemId, cancellationToken);
        // With no readable file, only the provider id can be filled. The existing hash values are
        // written back unchanged.
        if (string.IsNullOrWhiteSpace(readablePath) || !File.Exists(readablePath))
        {
            if (needsProviderItemId)
                await UpdateFingerprintsAsync(rootId, relativePath, contentHash, simHash, providerItemId, cancellationToken);
            return;
        }

        // A failure on either fingerprint keeps the previous null value, so the next unchanged
        // scan tries again.
        if (needsContentHash)
        {
            try { contentHash = await ComputeSha256Async(readablePath!, cancellationToken); }
            catch { }
        }
        if (needsSimHash)
        {
            try
            {
                simHash = await _fingerprintService.ComputeSimHashAsync(readablePath!, existing.Format, cancellationToken);
            }
            catch { }
        }
        if (needsProviderItemId)
            resolvedProviderItemId = providerItemId;
        // Falls back to the stored provider id when none was needed, so the update never removes
        // it.
        await UpdateFingerprintsAsync(rootId, relativePath, contentHash, simHash, resolvedProviderItemId, cancellationToken);
    }

    /// <summary>
    /// COALESCE keeps the stored provider id when the parameter is null. Both hashes are
    /// overwritten directly, including with NULL.
    /// </summary>
    private async Task UpdateFingerprintsAsync(int rootId, string relativePath, string? contentHash, long? simHash, string? providerItemId, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE local_books SET content_hash=$hash, simhash=$simhash, provider_item_id=COALESCE($provider_item_id, provider_item_id) WHERE root_id=$root_id AND relative_path=$relative_path";
        cmd.Parameters.AddWithValue("$hash", (object?)contentHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$simhash", (object?)simHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$provider_item_id", (object?)providerItemId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Only marks the row as seen in this scan; size, mtime and metadata are left as they are.
    /// </summary>
    private async Task TouchScanTimeAsync(int rootId, string relativePath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE local_books SET last_scan_utc=$ts WHERE root_id=$root_id AND relative_path=$relative_path";
        cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$root_id", rootId);
        cmd.Parameters.AddWithValue("$relative_path", relativePath);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Finds other rows sharing the identifier or content hash, newest scan first, excluding the
    /// current book. When both keys are blank, it returns an empty list without touching the
    /// database.
    /// </summary>
    private async Task<IReadOnlyList<LocalBookCopy>> ListBookCopiesAsync(int currentBookId, string? identifier, string? contentHash, CancellationToken cancellationToken)
    {
        var hasIdentifier = !string.IsNullOrWhiteSpace(identifier);
        var hasContentHash = !string.IsNullOrWhiteSpace(contentHash);
        if (!hasIdentifier && !hasContentHash)
            return Array.Empty<LocalBookCopy>();
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        // LEFT JOIN keeps books whose root row is gone; their root path comes back null.
        cmd.CommandText =
            """
            SELECT b.id,b.root_id,r.path,b.relative_path,b.file_path,b.identifier,b.content_hash,b.provider_item_id
            FROM local_books b
            LEFT JOIN library_roots r ON b.root_id=r.id
            WHERE b.id <> $id
              AND (
                  ($identifier <> '' AND b.identifier = $identifier)
                  OR ($hash <> '' AND b.content_hash = $hash)
              )
            ORDER BY b.last_scan_utc DESC
            """;
        cmd.Parameters.AddWithValue("$id", currentBookId);
        // A null key becomes an empty string, which makes the matching <> '' guard turn off that
        // side of the SQL filter.
        cmd.Parameters.AddWithValue("$identifier", identifier ?? string.Empty);
        cmd.Parameters.AddWithValue("$hash", contentHash ?? string.Empty);

        var rows = new List<LocalBookCopy>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var rowIdentifier = reader.IsDBNull(5) ? null : reader.GetString(5);
            var rowContentHash = reader.IsDBNull(6) ? null : reader.GetString(6);

            // The SQL is only a prefilter. LibraryCopyMatcher decides which candidate rows count
            // as copies.
            if (!CyveRel.Shared.Services.LibraryCopyMatcher.IsPotentialCopy(identifier, contentHash, rowIdentifier, rowContentHash))
                continue;

            rows.Add(new LocalBookCopy(
                Id: reader.GetInt32(0),
                RootId: reader.IsDBNull(1) ? null : reader.GetInt32(1),
                RootPath: reader.IsDBNull(2) ? null : reader.GetString(2),
                RelativePath: reader.IsDBNull(3) ? null : reader.GetString(3),
                FilePath: reader.GetString(4),
                Identifier: rowIdentifier,
                ContentHash: rowContentHash,
                ProviderItemId: reader.IsDBNull(7) ? null : reader.GetString(7)));
        }

        return rows;
    }

    /// <summary>
    /// This removes books from every root but the kept ones. library_roots is left untouched.
    /// </summary>
    private async Task ClearLocalBooksAsync(IEnumerable<int> keptRootIds, CancellationToken cancellationToken)
    {
        // The kept ids are serialized to a JSON array and expanded by json_each. For example, kept
        // [1,3] deletes rows with root 2 or a null root. An empty list deletes every book row.
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM local_books WHERE root_id IS NULL OR root_id NOT IN (SELECT value FROM json_each($kept_root_ids))";
        cmd.Parameters.AddWithValue("$kept_root_ids", JsonSerializer.Serialize(keptRootIds));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
