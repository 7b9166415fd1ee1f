/*
 * Gives read access to a root folder on the local disk. It walks the folder tree, resolves single
 * files by relative path and hands back on-disk paths unchanged. Enumeration walks depth-first
 * with an explicit stack and records unreadable folders or files in EnumerationIssues instead of
 * failing the whole walk. Both enumeration and lookup only report files whose full path resolves
 * inside the root. There is nothing to release, so disposal does nothing.
 */
using System.Runtime.CompilerServices;

namespace CyveRel.Services.LocalLibrary;

public sealed class LocalPathRootFileSession : ILocalLibraryRootFileSession
{
    /// <summary>
    /// Shared across calls and reset at the start of each enumeration, so it only holds issues from
    /// the latest pass.
    /// </summary>
    private readonly List<LocalLibraryEnumerationIssue> _issues = new();

    public LocalPathRootFileSession(string rootPath)
    {
        RootPath = rootPath;
    }

    public string RootPath { get; }

    public IReadOnlyList<LocalLibraryEnumerationIssue> EnumerationIssues => _issues;

    public async IAsyncEnumerable<LocalLibraryEnumeratedFile> EnumerateFilesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _issues.Clear();
        // A stack rather than recursion, so deep trees cannot overflow the call stack; the last
        // directory pushed is visited next, so the order is depth-first and unsorted.
        var pending = new Stack<string>();
        pending.Push(RootPath);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();

            IEnumerable<string> directories;
            IEnumerable<string> files;
            // These calls are lazy, so this catch only sees errors raised when the listing starts;
            // errors raised while reading it are caught in ToSafeList.
            try
            {
                directories = Directory.EnumerateDirectories(current);
                files = Directory.EnumerateFiles(current);
            }
            catch (Exception ex)
            {
                _issues.Add(new LocalLibraryEnumerationIssue(current, ex.Message));
                continue;
            }

            // Entries read before a failure are kept, so a directory that fails partway still
            // contributes what was listed.
            var (safeDirectories, directoryError) = ToSafeList(directories);
            if (!string.IsNullOrWhiteSpace(directoryError))
            {
                _issues.Add(new LocalLibraryEnumerationIssue(current, directoryError));
            }

            foreach (var directory in safeDirectories)
            {
                pending.Push(directory);
            }

            var (safeFiles, fileError) = ToSafeList(files);
            if (!string.IsNullOrWhiteSpace(fileError))
            {
                _issues.Add(new LocalLibraryEnumerationIssue(current, fileError));
            }

            foreach (var filePath in safeFiles)
            {
                // Skips files whose full path resolves outside the root.
                if (!IsUnderRoot(RootPath, filePath))
                {
                    continue;
                }

                FileInfo fileInfo;
                try
                {
                    fileInfo = new FileInfo(filePath);
                    // A file deleted between listing and this check is skipped silently.
                    if (!fileInfo.Exists)
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    _issues.Add(new LocalLibraryEnumerationIssue(filePath, ex.Message));
                    continue;
                }

                yield return new LocalLibraryEnumeratedFile(
                    RelativePath: TryGetRelativePath(RootPath, filePath),
                    DisplayPath: filePath,
                    Size: fileInfo.Length,
                    LastModifiedAt: fileInfo.LastWriteTimeUtc,
                    NativePath: filePath,
                    null);
            }

            // Gives up the thread once per directory, so a large walk does not run synchronously
            // to the end.
            await Task.Yield();
        }
    }

    public ValueTask<LocalLibraryEnumeratedFile?> ResolveFileAsync(
        string relativePath,
        string? providerItemId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Leading slashes are stripped before combining, because Path.Combine discards the root
        // when the second part is rooted.
        var normalized = NormalizeRelativePath(relativePath);
        var combined = Path.Combine(RootPath, normalized.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(combined))
        {
            return ValueTask.FromResult<LocalLibraryEnumeratedFile?>(null);
        }

        // An empty root cannot be turned into a full path, so the current directory stands in for
        // it in the containment check.
        var rootForComparison = string.IsNullOrEmpty(RootPath) ? Directory.GetCurrentDirectory() : RootPath;
        // Rejects relative paths such as "../x" that escape the root even when the file exists.
        if (!IsUnderRoot(rootForComparison, combined))
        {
            return ValueTask.FromResult<LocalLibraryEnumeratedFile?>(null);
        }

        var info = new FileInfo(combined);
        return ValueTask.FromResult<LocalLibraryEnumeratedFile?>(
            new LocalLibraryEnumeratedFile(
                RelativePath: normalized,
                DisplayPath: combined,
                Size: info.Length,
                LastModifiedAt: info.LastWriteTimeUtc,
                NativePath: combined,
                providerItemId));
    }

    public ValueTask<string> MaterializeReadablePathAsync(
        LocalLibraryEnumeratedFile file,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Local files are already readable in place, so no copy is made.
        return ValueTask.FromResult(file.NativePath ?? file.DisplayPath);
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Drains the lazy sequence inside a try so an error raised partway returns the items read so
    /// far plus the error message.
    /// </summary>
    private static (List<string> Items, string? Error) ToSafeList(IEnumerable<string> source)
    {
        var list = new List<string>();
        try
        {
            foreach (var item in source)
            {
                list.Add(item);
            }

            return (list, null);
        }
        catch (Exception ex)
        {
            return (list, ex.Message);
        }
    }

    private static string NormalizePathForComparison(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool IsUnderRoot(string rootPath, string filePath)
    {
        // Appending the separator stops "/data/lib2" from counting as inside "/data/lib"; the
        // comparison ignores case.
        var root = NormalizePathForComparison(rootPath) + Path.DirectorySeparatorChar;
        var path = NormalizePathForComparison(filePath);
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(path, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static string TryGetRelativePath(string rootPath, string filePath)
    {
        try
        {
            return NormalizeRelativePath(Path.GetRelativePath(rootPath, filePath));
        }
        catch
        {
            // Falls back to the bare file name if no relative path can be computed.
            return Path.GetFileName(filePath);
        }
    }

    private static string NormalizeRelativePath(string path) => path.Replace('\\', '/').TrimStart('/').TrimEnd('/');
}
