using System.Threading;
using System.Threading.Tasks;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Durable state for deterministically converting the canonical Library tables
/// into ordered envelopes owned by the profile's single NextUI module stream.
/// </summary>
public interface ILibrarySyncShadowStore
{
    /// <summary>
    /// Load and Save must pair with the materialization run. Saving a shadow before its envelopes
    /// are emitted would skip those changes.
    /// </summary>
    Task<LibrarySyncShadowState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LibrarySyncShadowState state, CancellationToken cancellationToken = default);
}
