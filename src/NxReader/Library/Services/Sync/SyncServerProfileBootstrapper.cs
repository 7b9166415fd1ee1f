/*
 * Returns the active server profile just as IServerProfileService gives it, null included, with no
 * hydration or caching of its own.
 */
using NextUI.Identity.ServerProfile;

namespace NxReader.Library.Services.Sync;

public sealed class SyncServerProfileBootstrapper : ISyncServerProfileBootstrapper
{
    private readonly IServerProfileService _serverProfileService;

    public SyncServerProfileBootstrapper(IServerProfileService serverProfileService)
    {
        _serverProfileService = serverProfileService;
    }

    public Task<ServerProfile?> GetHydratedActiveProfileAsync() =>
        _serverProfileService.GetActiveProfileAsync();
}
