using NextUI.Core.Identity;
using NextUI.Identity.ServerProfile;
using NextUI.Sync;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Pushes durable account/profile state into the NextUI runtime.
/// </summary>
public interface ISyncUserStateBridge
{
    /// <summary>
    /// Each call pushes one kind of change. Call it after the durable state has been saved, so the
    /// runtime never shows unsaved state.
    /// </summary>
    void NotifyServerProfileChanged(ServerProfile profile);
    void NotifyUserChanged(ICurrentUser user, bool isGuest);
    /// <summary>
    /// syncUserId may be null, for example when isAuthenticated is false.
    /// </summary>
    void NotifySyncSessionChanged(bool isAuthenticated, string? syncUserId);
}
