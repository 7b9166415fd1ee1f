using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NextUI.Core.Identity;
using NextUI.Sync;
using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Projects NextUI's authoritative change log into normalized, read-only local
/// `views/` tables. It intentionally stores only compact remote identifiers and
/// safe metadata: canonical ebooks, documents, web articles, and provider-file
/// pointers. It never moves or exposes local file paths and never parses a
/// single-file sync envelope's opaque body.
/// </summary>
public interface ILibrarySyncProjectionService
{
    /// <summary>
    /// options may be null.
    /// </summary>
    Task<LibrarySyncProjectionResult> ProjectAsync(
        LibrarySyncProjectionOptions? options = null,
        CancellationToken cancellationToken = default);
}
