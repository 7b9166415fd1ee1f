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
/// Reads the Library module's canonical tables without side effects. This lets
/// a projection confirm that durable state exists before a local views/ cursor
/// advances, and it provides deterministic diagnostics during repair.
/// </summary>
public interface ILibrarySyncStateInspector
{
    /// <summary>
    /// Read-only check. A projection uses it to confirm durable state exists before it advances its
    /// cursor.
    /// </summary>
    Task<bool> HasProjectedSyncStateAsync(CancellationToken cancellationToken = default);
}
