using System.Threading.Tasks;
using NextUI.Core.Identity;
using NextUI.Sync;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Recovers the durable active sync profile before NextUI's async UI state
/// store and browser storage finish loading. This keeps the Library page's UI
/// in favourites mode while still leaving the reading flow non-interruptive.
/// </summary>
public interface ISyncServerProfileBootstrapper
{
    /// <summary>
    /// May return null when no active profile has been stored.
    /// </summary>
    Task<NextUI.Identity.ServerProfile.ServerProfile?> GetHydratedActiveProfileAsync();
}
