/*
 * Declares an async-disposable session over one library root. It enumerates the root's files,
 * resolves a single file by relative path and an optional provider item id, and exposes issues
 * found during enumeration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryRootFileSession : IAsyncDisposable
{
    string RootPath { get; }
    IReadOnlyList<LocalLibraryEnumerationIssue> EnumerationIssues { get; }

    IAsyncEnumerable<LocalLibraryEnumeratedFile> EnumerateFilesAsync(CancellationToken cancellationToken = default);

    ValueTask<LocalLibraryEnumeratedFile?> ResolveFileAsync(
        string relativePath,
        string? providerItemId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enumerated files are not treated as directly openable; the caller gets a readable path for a
    /// file through this call.
    /// </summary>
    ValueTask<string> MaterializeReadablePathAsync(
        LocalLibraryEnumeratedFile file,
        CancellationToken cancellationToken = default);
}
