using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NextUI.Core.Identity;
using NextUI.Sync;
using CyveRel.Ebook.Core;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Builds NextUI's ordered per-profile sync shadow from the Library module's
/// canonical database tables. The service is deliberately idempotent: it
/// compares the current canonical snapshot with the last persisted shadow and
/// emits compact replayable envelopes only for meaningful changes.
/// </summary>
public interface ILibrarySyncMaterializationService
{
    /// <summary>
    /// Idempotent: running it again without table changes should emit no new envelopes.
    /// </summary>
    Task<LibrarySyncMaterializationResult> MaterializeAsync(CancellationToken cancellationToken = default);
}
