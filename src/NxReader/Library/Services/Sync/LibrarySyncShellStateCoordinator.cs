/*
 * Recomputes the sync shell state for a user and pushes it to the user state bridge in three
 * steps: the active server profile, then the user with its guest flag, then whether a sync session
 * is live. A session counts as live only for a non-guest user with an active profile whose stored
 * remote binding for that server has a canonical sync user id and a refresh token that is not
 * about to expire.
 */
using NextUI.Core.Identity;
using NextUI.Identity.Local;
using NextUI.Identity.ServerProfile;
using NextUI.Sync.Services;
using NextUI.Sync.Storage;

namespace NxReader.Library.Services.Sync;

public sealed class LibrarySyncShellStateCoordinator
{
    private readonly ISyncServerProfileBootstrapper _serverProfileBootstrapper;
    private readonly ILocalUserService _localUserService;
    private readonly ISyncUserStateBridge _syncUserStateBridge;

    public LibrarySyncShellStateCoordinator(
        ISyncServerProfileBootstrapper serverProfileBootstrapper,
        ILocalUserService localUserService,
        ISyncUserStateBridge syncUserStateBridge)
    {
        _serverProfileBootstrapper = serverProfileBootstrapper;
        _localUserService = localUserService;
        _syncUserStateBridge = syncUserStateBridge;
    }

    public async Task RefreshAsync(ICurrentUser? user, CancellationToken cancellationToken = default)
    {
        var activeProfile = await _serverProfileBootstrapper.GetHydratedActiveProfileAsync();
        _syncUserStateBridge.NotifyServerProfileChanged(activeProfile);

        // A user counts as a guest if it is null, unauthenticated, or has the id "guest" in any
        // letter case.
        var isGuest = user is null || !user.IsAuthenticated ||
                      string.Equals(user.UserId, "guest", StringComparison.OrdinalIgnoreCase);
        _syncUserStateBridge.NotifyUserChanged(user, isGuest);

        if (activeProfile is null || isGuest || string.IsNullOrWhiteSpace(user?.UserId))
        {
            _syncUserStateBridge.NotifySyncSessionChanged(false, null);
            return;
        }

        var serverKey = RemoteSyncServerKey.Create(activeProfile);
        var binding = await _localUserService.GetRemoteBindingAsync(user.UserId, serverKey);
        // An expiry counts as valid only if it is more than one minute away. A token that expires
        // 30 seconds from now marks the session logged out, while a token with no expiry stays
        // valid.
        var isLoggedIn = binding is not null
                         && !string.IsNullOrWhiteSpace(binding.CanonicalSyncUserId)
                         && !string.IsNullOrWhiteSpace(binding.RefreshToken)
                         && (!binding.RefreshTokenExpiresAt.HasValue
                             || binding.RefreshTokenExpiresAt.Value > DateTimeOffset.UtcNow.AddMinutes(1));
        _syncUserStateBridge.NotifySyncSessionChanged(isLoggedIn, binding?.CanonicalSyncUserId);
    }
}
