namespace CyveRel.Services.LocalLibrary;

public sealed partial class LocalLibraryService
{
    /// <summary>
    /// One enumerated file of one accessible root, as the scan collects it before processing.
    /// </summary>
    private sealed record ScanFileProbe(
        LocalLibraryRoot Root,
        string RootPath,
        LocalLibraryEnumeratedFile Entry,
        string? MaterializedPath,
        LocalBookFormat Format,
        int? RootId,
        int? IndexedRootId,
        ILocalLibraryRootFileSession FileSession);

    /// <summary>
    /// Holds the handles of every reachable root for one full scan. Disposing it releases each
    /// handle, and one failing release does not keep the others open.
    /// </summary>
    private sealed record AccessibleRootSet(IReadOnlyList<AccessibleRoot> Roots, int InaccessibleCount) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            foreach (var root in Roots)
            {
                try { await root.DisposeAsync(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// One place a book can be opened from: the book itself or one of its copies.
    /// </summary>
    private sealed record ReadableBookCandidate(int? RootId, string? RelativePath, string FilePath, string? ProviderItemId);

    private sealed partial record AccessibleRoot
    {
        public string AccessiblePath => Path;
        public ILocalLibraryRootFileSession FileSession => Handle.FileSession;
    }

    /// <summary>
    /// Returns the id of the root stored under rootPath, or null when there is none. Books indexed
    /// before roots had ids (root_id NULL, absolute file_path under the root) are attached to it,
    /// so a continued scan updates them instead of failing on their unique file_path.
    /// </summary>
    private async Task<int?> GetAndUpdateRootIdAsync(string rootPath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM library_roots WHERE path=$path";
        cmd.Parameters.AddWithValue("$path", rootPath);
        if (await cmd.ExecuteScalarAsync(cancellationToken) is not long id)
            return null;

        await using var update = conn.CreateCommand();
        update.CommandText = "UPDATE local_books SET root_id=$root_id, relative_path=replace(substr(file_path, length($prefix) + 1), '\\', '/') WHERE root_id IS NULL AND substr(file_path, 1, length($prefix))=$prefix";
        update.Parameters.AddWithValue("$root_id", id);
        update.Parameters.AddWithValue("$prefix", rootPath.TrimEnd('/', '\\') + Path.DirectorySeparatorChar);
        await update.ExecuteNonQueryAsync(cancellationToken);
        return (int)id;
    }

    /// <summary>
    /// A file in a hidden recovery directory is an orphan when the catalogue holds no row for it,
    /// by location or by file path. Orphans are skipped, so such folders never add new books;
    /// files already catalogued keep being rescanned.
    /// </summary>
    private async Task<bool> ShouldSkipOrphanRecoveryDirectoryAsync(int? rootId, string? relativePath, string? materializedPath, CancellationToken cancellationToken)
    {
        await using var conn = Open(); await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM local_books WHERE (root_id=$root_id AND relative_path=$relative_path) OR file_path=$file_path";
        cmd.Parameters.AddWithValue("$root_id", (object?)rootId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$relative_path", (object?)relativePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file_path", (object?)materializedPath ?? DBNull.Value);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken)) == 0;
    }

    /// <summary>
    /// Blank gives null; any other path becomes absolute.
    /// </summary>
    private static string? NormalizeLocalFsPath(string? nativePath)
        => string.IsNullOrWhiteSpace(nativePath) ? null : Path.GetFullPath(nativePath);

    private static bool IsKnownFormatHint(LocalBookFormat format) => format != LocalBookFormat.Unknown;
}
