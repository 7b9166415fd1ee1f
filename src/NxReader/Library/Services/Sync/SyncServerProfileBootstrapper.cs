using NextUI.Identity.ServerProfile;

namespace NxReader.Library.Services.Sync;

public sealed class SyncServerProfileBootstrapper : ISyncServerProfileBootstrapper
{
    public Task<ServerProfile?> GetHydratedActiveProfileAsync() =>
        throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");
}
