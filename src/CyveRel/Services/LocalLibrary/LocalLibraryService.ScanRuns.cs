/*
 * Runs library scans in the background and reports their progress, and finds a usable local file
 * for a stored book so it can be read, re-parsed or given a cover. StartScanAsync and
 * StartScanForRootAsync take _mutex and launch one background task, kept in _scanTask.
 * PauseScanAsync, ResumeScanAsync and CancelScanAsync steer that task only through _pauseEvent and
 * _scanCts, which ProcessScanFilesAsync checks before each file. Progress goes to one
 * scan_state_v2 row per user, which GetScanStatusAsync reads back, and per-file problems go to
 * scan_issues. Book reads go through EnsureMaterializedBookPathAsync, which reuses a stored path
 * that still exists or else resolves the file through its root and stores the new path.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.Ebook.Similarity;

namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService : ILocalLibraryService
{
    /// <summary>
    /// Reads the current user's single progress row; the ordinal reads follow the SELECT column
    /// order, and the stored integer is cast straight to ScanRunState. When no row exists yet, the
    /// result is Idle with all counts zero, no texts, and the current time as the update time.
    /// </summary>
    public async Task<LocalScanStatus> GetScanStatusAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT state,total_files,supported_files,unsupported_files,inaccessible_directories,processed_files,imported_books,skipped_files,failed_files,current_file,last_error,message,updated_utc
FROM scan_state_v2 WHERE user_id=$user_id
""";
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return new LocalScanStatus(ScanRunState.Idle, 0, 0, 0, 0, 0, 0, 0, 0, null, null, null, DateTimeOffset.UtcNow);
        }

        return new LocalScanStatus(
            (ScanRunState)reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetInt32(2),
            reader.GetInt32(3),
            reader.GetInt32(4),
            reader.GetInt32(5),
            reader.GetInt32(6),
            reader.GetInt32(7),
            reader.GetInt32(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            DateTimeOffset.Parse(reader.GetString(12)));
    }

    /// <summary>
    /// Returns the current user's issues newest first, ordered by descending id, so the most
    /// recently recorded issue comes first.
    /// </summary>
    public async Task<IReadOnlyList<LocalScanIssue>> GetRecentScanIssuesAsync(int limit = 20, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        var rows = new List<LocalScanIssue>();
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id,kind,path,message,created_utc
FROM scan_issues
WHERE user_id=$user_id
ORDER BY id DESC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        // The limit is clamped to 1..200: a limit of 0 or -5 returns at most one row, and 500
        // returns at most 200.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(new LocalScanIssue(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4))));
        }

        return rows;
    }

    /// <summary>
    /// Starts a full scan unless one is still running. In that case it returns at once and
    /// continueInterrupted is ignored. Holding _mutex across the check and the start stops two
    /// callers from both seeing no task and launching two scans. With continueInterrupted true,
    /// RunScanAsync keeps the earlier issues and skips clearing books.
    /// </summary>
    public async Task StartScanAsync(bool continueInterrupted = false, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            if (_scanTask is not null && !_scanTask.IsCompleted)
            {
                return;
            }

            // A pause asked for as the last scan finished leaves the event reset, and the new scan
            // would block at its first file.
            _pauseEvent.Set();
            // Each run gets a new token source, and CancelScanAsync cancels whichever one is
            // current. The token also goes to Task.Run, so a cancel that arrives before the task
            // starts keeps the delegate from running at all.
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;
            _scanTask = Task.Run(async () => { await RunScanAsync(continueInterrupted, token); }, token);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Shares _scanTask and _scanCts with StartScanAsync, so a root scan and a full scan never run
    /// at the same time. Whichever starts first makes the other return without effect.
    /// </summary>
    public async Task StartScanForRootAsync(int rootId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            if (_scanTask is not null && !_scanTask.IsCompleted)
            {
                return;
            }

            _pauseEvent.Set();
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;
            _scanTask = Task.Run(async () => { await RunScanForRootAsync(rootId, token); }, token);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Only signals the scan and does not wait for it. The running scan writes the Cancelled state
    /// itself when the token stops it. With no scan ever started, _scanCts is null and only the
    /// pause event changes.
    /// </summary>
    public Task CancelScanAsync(CancellationToken cancellationToken = default)
    {
        // Set before cancelling, so a paused scan wakes and observes the cancellation.
        _pauseEvent.Set();
        _scanCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tries the book's main file and then each stored copy, in order, and returns the id from the
    /// first file the ebook library imports. A failed import or open is recorded as an issue, and
    /// the loop moves on to the next candidate. Missing files are only collected, and after every
    /// candidate has failed a single file_missing issue names the first one. Three missing copies
    /// therefore produce one issue. The result is null when the book is unknown or no candidate
    /// works.
    /// </summary>
    public async Task<string?> EnsureReadableBookIdAsync(int localBookId, CancellationToken cancellationToken = default)
    {
        var info = await GetBookInfoAsync(localBookId, cancellationToken);
        if (info is null)
        {
            return null;
        }

        var missingCandidates = new List<string>();
        foreach (var candidate in EnumerateReadableCandidates(info))
        {
            var filePath = await EnsureMaterializedBookPathAsync(candidate.RootId, candidate.RelativePath, candidate.FilePath, candidate.ProviderItemId, cancellationToken);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // When no path could be materialized, only a stored path can be reported as
                // missing. A candidate with no stored path is skipped silently.
                if (!string.IsNullOrWhiteSpace(candidate.FilePath))
                {
                    missingCandidates.Add(candidate.FilePath);
                }

                continue;
            }

            // A materialized path can still point to a file that is not there, so it is checked
            // again before the import.
            if (!File.Exists(filePath))
            {
                missingCandidates.Add(filePath);
                continue;
            }

            try
            {
                var readable = await _ebookLibraryService.ImportBookFromPathAsync(filePath, cancellationToken);
                // An import result with no book id counts as a failure. Its message, if it has
                // one, is recorded as file_unreadable, and the next candidate is tried.
                if (!string.IsNullOrEmpty(readable.Book?.Id))
                {
                    return readable.Book!.Id;
                }

                if (!string.IsNullOrWhiteSpace(readable.Message))
                {
                    await TryRecordReadableBookIssueAsync("file_unreadable", filePath, readable.Message, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it ends the whole call instead of being
                // recorded as a file_open_failed issue.
                throw;
            }
            catch (Exception ex)
            {
                await TryRecordReadableBookIssueAsync("file_open_failed", filePath, ex.Message, cancellationToken);
            }
        }

        if (missingCandidates.Count > 0)
        {
            var firstMissing = missingCandidates[0];
            await TryRecordReadableBookIssueAsync("file_missing", firstMissing, $"Book source file is missing: {firstMissing}", cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Re-reads one book's file and writes fresh metadata back through UpsertBookAsync, then clears
    /// the similarity cache if that service is registered. EPUB files go through _epubParser, and
    /// other formats through the adapter the registry returns for the path. With no adapter, only
    /// the title taken from the file name, the hash and the simhash are refreshed, and the status
    /// stays "detected". The method returns quietly when the book is unknown or its file cannot be
    /// made available.
    /// </summary>
    public async Task RefreshBookMetadataAsync(int localBookId, CancellationToken cancellationToken = default)
    {
        var info = await GetBookInfoAsync(localBookId, cancellationToken);
        if (info is null)
        {
            return;
        }

        var filePath = await EnsureMaterializedBookPathAsync(info.Book.RootId, info.Book.RelativePath, info.Book.FilePath, info.Book.ProviderItemId, cancellationToken);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        var format = info.Book.Format;
        // Default title when nothing parses: a path ending in "Dune.epub" gives "Dune".
        var title = Path.GetFileNameWithoutExtension(filePath);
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
            var parsed = await _epubParser.ParseAsync(filePath, cancellationToken);
            title = parsed.Title;
            author = parsed.Author;
            language = parsed.Language;
            identifier = parsed.Identifier;
            coverHref = parsed.CoverHref;
            // The EPUB cover is extracted and cached from the parsed cover href, and its path is
            // also written into metadataJson.
            coverImagePath = await ExtractAndCacheEpubCoverAsync(filePath, parsed.CoverHref, cancellationToken);
            chaptersJson = JsonSerializer.Serialize(parsed.Chapters);
            metadataJson = JsonSerializer.Serialize(new
            {
                parsed.Title,
                parsed.Author,
                parsed.Language,
                parsed.Identifier,
                parsed.CoverHref,
                CoverImagePath = coverImagePath,
                parsed.FilePath,
                ChapterCount = parsed.Chapters.Count
            });
            parseStatus = "parsed";
            authors = parsed.Authors;
            languages = parsed.Languages;
            publishers = parsed.Publishers;
            subjects = parsed.Subjects;
        }
        else
        {
            var adapter = _formatRegistry.GetAdapter(filePath);
            if (adapter is not null)
            {
                var metadata = await adapter.ParseMetadataAsync(filePath, cancellationToken);
                title = metadata.Title;
                author = metadata.Author;
                language = metadata.Language;
                identifier = metadata.Identifier;
                metadataJson = JsonSerializer.Serialize(metadata);
                parseStatus = "parsed";
                authors = metadata.Authors;
                languages = metadata.Languages;
                publishers = metadata.Publishers;
                subjects = metadata.Subjects;

                // Non-EPUB covers all go into one shared cover folder under the app data
                // directory, created first if it is absent.
                var coverDir = AppDataPaths.Combine("local-library-covers");
                Directory.CreateDirectory(coverDir);
                coverImagePath = await adapter.ExtractCoverAsync(filePath, coverDir, cancellationToken);
            }
        }

        // The hash is computed for every format, including files with no parser.
        var hash = await ComputeSha256Async(filePath, cancellationToken);
        long? simhash = null;
        // The simhash is best effort: any exception leaves it null and the metadata update still
        // goes ahead.
        try
        {
            simhash = await _fingerprintService.ComputeSimHashAsync(filePath, format, cancellationToken);
        }
        catch
        {
        }

        // A null RootId is stored as 0, and a null RelativePath falls back to the file name. File
        // size and modified time come from the stored record, not from the file just read.
        await UpsertBookAsync(
            info.Book.RootId ?? 0,
            info.Book.RelativePath ?? Path.GetFileName(filePath),
            filePath,
            format,
            title,
            author,
            language,
            identifier,
            info.Book.ProviderItemId,
            coverHref,
            coverImagePath,
            metadataJson,
            chaptersJson,
            info.Book.FileSize,
            info.Book.LastModifiedAt.UtcDateTime,
            hash,
            parseStatus,
            simhash,
            cancellationToken,
            authors,
            languages,
            publishers,
            subjects);
        (_services?.GetService(typeof(Ebook.Similarity.IBookSimilarityService)) as Ebook.Similarity.IBookSimilarityService)?.InvalidateCache();
    }

    /// <summary>
    /// Returns the stored cover path when that file still exists. Otherwise it makes the book file
    /// available, extracts the cover again, and saves the new path. It returns null when the book
    /// row is missing, the book file is unavailable, or extraction throws.
    /// </summary>
    public async Task<string?> EnsureCoverImagePathAsync(int localBookId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync(cancellationToken);
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT cover_image_path,cover_href,file_path,format,root_id,relative_path,provider_item_id FROM local_books WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", localBookId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        var coverPath = reader.IsDBNull(0) ? null : reader.GetString(0);
        if (!string.IsNullOrWhiteSpace(coverPath) && File.Exists(coverPath))
        {
            return coverPath;
        }

        var coverHref = reader.IsDBNull(1) ? null : reader.GetString(1);
        var filePath = reader.GetString(2);
        var format = (LocalBookFormat)reader.GetInt32(3);
        // A null root_id becomes 0 here, and a 0 is turned back into null before materializing, so
        // rootless books only use their stored path.
        var rootId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
        var relativePath = reader.IsDBNull(5) ? null : reader.GetString(5);
        var providerItemId = reader.IsDBNull(6) ? null : reader.GetString(6);
        filePath = await EnsureMaterializedBookPathAsync(rootId != 0 ? rootId : null, relativePath, filePath, providerItemId, cancellationToken);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }
        coverPath = null;
        try
        {
            if (format == LocalBookFormat.Epub)
            {
                coverPath = await ExtractAndCacheEpubCoverAsync(filePath, coverHref, cancellationToken);
            }
            else
            {
                var adapter = _formatRegistry.GetAdapter(filePath);
                if (adapter is not null)
                {
                    var coverDir = AppDataPaths.Combine("local-library-covers");
                    Directory.CreateDirectory(coverDir);
                    coverPath = await adapter.ExtractCoverAsync(filePath, coverDir, cancellationToken);
                }
            }
        }
        catch
        {
            return null;
        }

        // The cover update is keyed by root and relative path. Without a relative path the new
        // cover is returned but not stored, so the next call extracts it again.
        if (!string.IsNullOrWhiteSpace(coverPath) && relativePath is not null)
        {
            await UpdateCoverImagePathAsync(rootId, relativePath, coverPath, cancellationToken);
        }

        return coverPath;
    }

    /// <summary>
    /// Resetting the event makes ProcessScanFilesAsync block before its next file, and the file in
    /// progress still finishes. The stored state becomes Paused with its counts kept. With no
    /// running task, nothing changes.
    /// </summary>
    public async Task PauseScanAsync(CancellationToken cancellationToken = default)
    {
        if (_scanTask is null || _scanTask.IsCompleted)
        {
            return;
        }
        _pauseEvent.Reset();
        await UpdateScanStateKeepCountsAsync(ScanRunState.Paused, cancellationToken);
    }

    public async Task ResumeScanAsync(CancellationToken cancellationToken = default)
    {
        // The event is set even with no running scan, so a stale reset can never block a later
        // scan.
        _pauseEvent.Set();
        // Like pausing, resuming with no running scan leaves the stored state as it is.
        if (_scanTask is null || _scanTask.IsCompleted)
        {
            return;
        }
        await UpdateScanStateKeepCountsAsync(ScanRunState.Running, cancellationToken);
    }

    /// <summary>
    /// Yields the main file first and then the copies in their stored order. Because the sequence
    /// is lazy, EnsureReadableBookIdAsync touches no further candidates once one succeeds.
    /// </summary>
    private IEnumerable<ReadableBookCandidate> EnumerateReadableCandidates(LocalBookInfo info)
    {
        yield return new ReadableBookCandidate(
            info.Book.RootId,
            info.Book.RelativePath,
            info.Book.FilePath,
            info.Book.ProviderItemId);

        foreach (var copy in info.Copies)
        {
            yield return new ReadableBookCandidate(
                copy.RootId,
                copy.RelativePath,
                copy.FilePath,
                copy.ProviderItemId);
        }
    }

    /// <summary>
    /// A stored path that still exists is returned at once, without opening the root. Otherwise the
    /// method needs both a root id and a relative path, finds that root among all configured roots,
    /// acquires access to it, resolves the entry, and materializes a readable local path. When that
    /// path differs from the stored one by ordinal, case-sensitive comparison, file_path is
    /// updated, so the next call takes the fast path. It returns null if any step yields nothing.
    /// </summary>
    private async Task<string?> EnsureMaterializedBookPathAsync(int? rootId, string? relativePath, string? cachedFilePath, string? providerItemId, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(cachedFilePath) && File.Exists(cachedFilePath))
        {
            return cachedFilePath;
        }

        if (!rootId.HasValue || string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var root = (await GetRootsAsync(cancellationToken)).FirstOrDefault(x => x.Id == rootId.Value);
        if (root is null)
        {
            return null;
        }

        var access = await TryAcquireAccessibleRootAsync(root, cancellationToken);
        if (access is null)
        {
            return null;
        }

        await using (access)
        {
            var resolved = await access.Handle.FileSession.ResolveFileAsync(relativePath, providerItemId, cancellationToken);
            if (resolved is null)
            {
                return null;
            }

            var materializedPath = await access.Handle.FileSession.MaterializeReadablePathAsync(resolved, cancellationToken);
            if (string.IsNullOrWhiteSpace(materializedPath))
            {
                return null;
            }

            if (!string.Equals(cachedFilePath, materializedPath, StringComparison.Ordinal))
            {
                await UpdateMaterializedFilePathAsync(rootId.Value, relativePath, materializedPath, cancellationToken);
            }

            return materializedPath;
        }
    }

    /// <summary>
    /// Inserts a zero-count row if the user has none. Otherwise it changes only state and
    /// updated_utc, so pausing and resuming keep the progress counts and current file already
    /// stored.
    /// </summary>
    private async Task UpdateScanStateKeepCountsAsync(ScanRunState state, CancellationToken cancellationToken)
    {
        await using var conn = Open();
        await conn.OpenAsync(cancellationToken);
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO scan_state_v2(user_id,state,total_files,processed_files,imported_books,skipped_files,failed_files,updated_utc)
VALUES($user_id,$state,0,0,0,0,0,$updated)
ON CONFLICT(user_id) DO UPDATE SET state=$state, updated_utc=$updated
""";
        cmd.Parameters.AddWithValue("$user_id", AppDataPaths.CurrentUserId);
        cmd.Parameters.AddWithValue("$state", (int)state);
        // The "O" round-trip format is what GetScanStatusAsync parses back.
        cmd.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A full scan first writes Running with zero counts, then loads the enabled roots and acquires
    /// access to them. It collects every file before processing any, so totals are known up front,
    /// and ProcessScanFilesAsync then imports them. Cancellation writes Cancelled and any other
    /// exception writes Failed, both with zeroed counts. Those writes use CancellationToken.None
    /// because the scan token may already be cancelled and would make the write itself throw.
    /// </summary>
    private async Task RunScanAsync(bool continueMode, CancellationToken cancellationToken)
    {
        await UpdateScanStateAsync(ScanRunState.Running, 0, 0, 0, 0, 0, 0, 0, 0, null, null, continueMode ? "Continue scan..." : "Start scan...", cancellationToken);
        try
        {
            if (!continueMode)
            {
                await ClearScanIssuesAsync(cancellationToken);
            }

            var roots = (await GetRootsAsync(cancellationToken)).Where(r => r.Enabled).ToList();
            if (roots.Count == 0)
            {
                await AddScanIssueAsync("config", null, "No enabled library roots configured.", cancellationToken);
                await UpdateScanStateAsync(ScanRunState.Completed, 0, 0, 0, 0, 0, 0, 0, 0, null, "No enabled library roots configured.", "Scan finished immediately because no enabled roots are configured.", cancellationToken);
                return;
            }

            var accessibleRoots = await AcquireAccessibleRootsAsync(roots, cancellationToken);
            // The lease holds every acquired root until the method returns, so file sessions stay
            // open through processing.
            await using var accessLease = accessibleRoots;
            var inaccessibleRoots = accessibleRoots.InaccessibleCount;
            if (accessibleRoots.Roots.Count == 0)
            {
                await UpdateScanStateAsync(
                    ScanRunState.Completed,
                    0,
                    0,
                    0,
                    inaccessibleRoots,
                    0,
                    0,
                    0,
                    0,
                    null,
                    $"All enabled roots are inaccessible ({inaccessibleRoots}).",
                    "Scan finished immediately because none of the enabled roots can be read.",
                    cancellationToken);
                return;
            }

            // The catalogue is cleared only here, after at least one root proved readable. If
            // every root is unreachable the method has already returned, and the books of each
            // unreachable root are kept, so a disconnected drive or share does not wipe its books.
            if (!continueMode)
            {
                await ClearLocalBooksAsync(roots.Select(r => r.Id).Except(accessibleRoots.Roots.Select(a => a.Root.Id)), cancellationToken);
            }

            var total = 0;
            var supported = 0;
            var unsupported = 0;
            // An unreachable root counts as one inaccessible directory. For example, 1 unreachable
            // root plus 2 enumeration issues gives 3.
            var inaccessibleDirs = inaccessibleRoots;
            var fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<ScanFileProbe>();

            foreach (var root in accessibleRoots.Roots)
            {
                await foreach (var probe in EnumerateScanFilesAsync(root, cancellationToken))
                {
                    // Files are deduplicated by root id and relative path, ignoring case, so
                    // "3|Books/A.epub" and "3|books/a.EPUB" count once.
                    var key = $"{probe.RootId}|{probe.Entry.RelativePath}";
                    if (!fileSet.Add(key))
                    {
                        continue;
                    }

                    total++;
                    // The class is decided by extension alone. Unsupported files count toward the
                    // totals and are dropped later in ProcessScanFilesAsync.
                    if (GetFormatByExtension(Path.GetExtension(probe.Entry.RelativePath)) == LocalBookFormat.Unknown)
                    {
                        unsupported++;
                    }
                    else
                    {
                        supported++;
                    }

                    files.Add(probe);
                }

                inaccessibleDirs += root.Handle.FileSession.EnumerationIssues.Count;
            }

            await ProcessScanFilesAsync(files, total, supported, unsupported, inaccessibleDirs, inaccessibleRoots, singleRootScan: false, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            await UpdateScanStateAsync(ScanRunState.Cancelled, 0, 0, 0, 0, 0, 0, 0, 0, null, null, "Scan cancelled.", CancellationToken.None);
        }
        catch (Exception ex)
        {
            await UpdateScanStateAsync(ScanRunState.Failed, 0, 0, 0, 0, 0, 0, 0, 0, null, ex.Message, ex.Message, CancellationToken.None);
        }
    }

    /// <summary>
    /// Scans one root without clearing issues or books, and without checking whether the root is
    /// enabled. An unknown root ends as Completed with "Root not found." An unreachable root ends
    /// as Completed with an inaccessible count of 1. Otherwise it collects files as the full scan
    /// does, starting from zero inaccessible roots.
    /// </summary>
    private async Task RunScanForRootAsync(int rootId, CancellationToken cancellationToken)
    {
        await UpdateScanStateAsync(ScanRunState.Running, 0, 0, 0, 0, 0, 0, 0, 0, null, null, "Scanning root...", cancellationToken);
        try
        {
            var roots = await GetRootsAsync(cancellationToken);
            var root = roots.FirstOrDefault(r => r.Id == rootId);
            if (root is null)
            {
                await UpdateScanStateAsync(ScanRunState.Completed, 0, 0, 0, 0, 0, 0, 0, 0, null, "Root not found.", "Root not found.", cancellationToken);
                return;
            }

            var access = await TryAcquireAccessibleRootAsync(root, cancellationToken);
            if (access is null)
            {
                await UpdateScanStateAsync(ScanRunState.Completed, 0, 0, 0, 1, 0, 0, 0, 0, null, "Root inaccessible.", "Root inaccessible.", cancellationToken);
                return;
            }

            await using (access)
            {
                var total = 0;
                var supported = 0;
                var unsupported = 0;
                var inaccessibleDirs = 0;
                var fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var files = new List<ScanFileProbe>();

                await foreach (var probe in EnumerateScanFilesAsync(access, cancellationToken))
                {
                    var key = $"{probe.RootId}|{probe.Entry.RelativePath}";
                    if (!fileSet.Add(key))
                    {
                        continue;
                    }

                    total++;
                    if (GetFormatByExtension(Path.GetExtension(probe.Entry.RelativePath)) == LocalBookFormat.Unknown)
                    {
                        unsupported++;
                    }
                    else
                    {
                        supported++;
                    }

                    files.Add(probe);
                }

                inaccessibleDirs += access.Handle.FileSession.EnumerationIssues.Count;

                await ProcessScanFilesAsync(files, total, supported, unsupported, inaccessibleDirs, 0, singleRootScan: true, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            await UpdateScanStateAsync(ScanRunState.Cancelled, 0, 0, 0, 0, 0, 0, 0, 0, null, null, "Scan cancelled.", CancellationToken.None);
        }
        catch (Exception ex)
        {
            await UpdateScanStateAsync(ScanRunState.Failed, 0, 0, 0, 0, 0, 0, 0, 0, null, ex.Message, ex.Message, CancellationToken.None);
        }
    }

    /// <summary>
    /// Keeps only supported files and writes the starting totals. For each file it then honours a
    /// pause, checks for cancellation, and imports it. processed is counted before the attempt, so
    /// every write keeps processed equal to imported plus skipped plus failed. A failing file is
    /// recorded and the loop continues, and a cancel propagates to the caller. At the end it writes
    /// Completed with the final counts and clears the similarity cache.
    /// </summary>
    private async Task ProcessScanFilesAsync(List<ScanFileProbe> files, int total, int supported, int unsupported, int inaccessibleDirs, int inaccessibleRoots, bool singleRootScan, CancellationToken cancellationToken)
    {
        files = files.Where(f => GetFormatByExtension(Path.GetExtension(f.Entry.RelativePath)) != LocalBookFormat.Unknown).ToList();
        var processed = 0;
        var imported = 0;
        var skipped = 0;
        var failed = 0;
        // With 2 unreachable roots this starts as "Inaccessible roots: 2". It stays until a file
        // failure replaces it.
        string? lastError = inaccessibleRoots > 0 ? $"Inaccessible roots: {inaccessibleRoots}" : null;
        await UpdateScanStateAsync(ScanRunState.Running, total, supported, unsupported, inaccessibleDirs, 0, 0, 0, 0, null, lastError, "Scanning...", cancellationToken);

        foreach (var probe in files)
        {
            // A pause requested while the last state was being written is recorded again here,
            // after that write, so the stored state does not stay Running while paused.
            if (!_pauseEvent.IsSet)
            {
                await UpdateScanStateKeepCountsAsync(ScanRunState.Paused, cancellationToken);
            }

            // Blocks while the scan is paused; a cancel ends the wait with
            // OperationCanceledException. The next line catches a cancel that arrives while the
            // scan is not paused.
            _pauseEvent.Wait(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            processed++;
            try
            {
                var status = await UpsertFileAsync(probe, cancellationToken);
                // Only the status "imported" counts as an import; any other returned status counts
                // as skipped.
                if (status == "imported")
                {
                    imported++;
                }
                else
                {
                    skipped++;
                }

                await UpdateScanStateAsync(
                    ScanRunState.Running,
                    total,
                    supported,
                    unsupported,
                    inaccessibleDirs,
                    processed,
                    imported,
                    skipped,
                    failed,
                    probe.Entry.DisplayPath,
                    lastError,
                    "Scanning...",
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                // A failure on ".../Bad.mobi" with message "Corrupt" sets lastError to "Bad.mobi:
                // Corrupt".
                lastError = $"{Path.GetFileName(probe.Entry.DisplayPath)}: {ex.Message}";
                await AddScanIssueAsync("file_failed", probe.Entry.DisplayPath, ex.Message, cancellationToken);
                await UpdateScanStateAsync(
                    ScanRunState.Running,
                    total,
                    supported,
                    unsupported,
                    inaccessibleDirs,
                    processed,
                    imported,
                    skipped,
                    failed,
                    probe.Entry.DisplayPath,
                    lastError,
                    ex.Message,
                    cancellationToken);
            }
        }

        // The root-scan summary leaves out the unsupported and inaccessible counts, which the
        // full-scan summary includes.
        var finishMessage = singleRootScan
            ? $"Root scan completed. total={total}, supported={supported}, imported={imported}, skipped={skipped}, failed={failed}"
            : $"Scan completed. total={total}, supported={supported}, imported={imported}, skipped={skipped}, failed={failed}, unsupported={unsupported}, inaccessibleDirs={inaccessibleDirs}, inaccessibleRoots={inaccessibleRoots}";
        await UpdateScanStateAsync(ScanRunState.Completed, total, supported, unsupported, inaccessibleDirs, processed, imported, skipped, failed, null, lastError, finishMessage, cancellationToken);
        (_services?.GetService(typeof(Ebook.Similarity.IBookSimilarityService)) as Ebook.Similarity.IBookSimilarityService)?.InvalidateCache();
    }
}
