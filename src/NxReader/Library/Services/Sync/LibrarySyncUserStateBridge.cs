/*
 * Keeps one shared snapshot of the local user, the sync account and the server mode, and exposes
 * it through four sync interfaces. Callers push changes through the Notify methods. Each one
 * recomputes its fields and raises UserStateChanged only when a compared value differs. A null
 * server profile means local mode, and a profile with a non-blank data server URL means remote
 * mode. In remote mode IsAuthenticated follows the sync session instead of the local login, and
 * the sync user id is kept apart from the local user.
 */
using NextUI.Core.Identity;
using NextUI.Core.Sync;
using NextUI.Identity.ServerProfile;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// 将 Reader 当前用户/服务器切换桥接到 NextUI.Sync 的全局状态抽象。
/// </summary>
public sealed class LibrarySyncUserStateBridge : ICurrentUserProvider, ISyncUserIdProvider, ICurrentUserStateNotifier, ISyncUserStateBridge
{
    private volatile bool _isLocalAuthenticated;
    private volatile bool _isSyncAuthenticated;
    private volatile bool _isGuest;
    private volatile string? _userId;
    private volatile string? _syncUserId;
    private volatile bool _hasRemoteServerConfigured;
    private volatile bool _isLocalMode = true;

    public event Action? UserStateChanged;

    /// <summary>
    /// A user counts as a guest when flagged so or when not locally authenticated. For example, an
    /// authenticated user flagged as guest and an unflagged signed-out user both give true.
    /// </summary>
    public bool IsGuest => _isGuest || !_isLocalAuthenticated;

    public bool IsAuthenticated
    {
        get
        {
            if (!_isLocalMode && _hasRemoteServerConfigured)
            {
                return _isSyncAuthenticated;
            }

            return _isLocalAuthenticated;
        }
    }

    public string? UserId => _userId;

    /// <summary>
    /// Falls back to the local user id while no sync id is set.
    /// </summary>
    public string? SyncUserId => _syncUserId ?? _userId;

    public bool HasServerConfigured => _isLocalMode || _hasRemoteServerConfigured;

    public bool IsLocalMode => _isLocalMode;

    public bool IsNetworkAvailable => true;

    public void NotifyUserChanged(ICurrentUser? user, bool isGuest)
    {
        var isAuthenticated = user?.IsAuthenticated == true;
        var userId = user?.UserId;
        var effectiveGuest = isGuest || !isAuthenticated;

        // Only authentication, user id and guest flag are compared, so a change to the sync user
        // id made below raises no event by itself.
        var changed = _isLocalAuthenticated != isAuthenticated
                      || !string.Equals(_userId, userId, StringComparison.Ordinal)
                      || _isGuest != effectiveGuest;

        _isLocalAuthenticated = isAuthenticated;
        _userId = userId;
        _isGuest = effectiveGuest;

        // 本地模式或未启用远端过程目录时，物理同步账户跟随本地当前用户。
        // 远端过程目录模式不能让本地游客挤掉长期 Cookie 的远端用户数据插槽。
        if (!_hasRemoteServerConfigured || _isLocalMode)
        {
            _syncUserId = userId;
        }

        if (changed)
        {
            UserStateChanged?.Invoke();
        }
    }

    public void NotifyServerProfileChanged(ServerProfile? profile)
    {
        var hasRemote = !string.IsNullOrWhiteSpace(profile?.DataServer?.Url);
        // A non-null profile with a blank URL is neither local nor remote. HasServerConfigured is
        // then false, and IsAuthenticated uses the local login.
        var local = profile == null;
        var changed = _hasRemoteServerConfigured != hasRemote
                      || _isLocalMode != local;

        _hasRemoteServerConfigured = hasRemote;
        _isLocalMode = local;
        if (!_hasRemoteServerConfigured || _isLocalMode)
        {
            _isSyncAuthenticated = false;
            _syncUserId = _userId;
        }

        if (changed)
        {
            UserStateChanged?.Invoke();
        }
    }

    public void NotifySyncSessionChanged(bool isAuthenticated, string? syncUserId)
    {
        // In remote mode a blank incoming id keeps the current sync id. Outside remote mode the
        // argument is ignored and the local user id is used.
        var resolvedSyncUserId = _hasRemoteServerConfigured
                                 && !_isLocalMode
                                     ? (string.IsNullOrWhiteSpace(syncUserId) ? _syncUserId : syncUserId)
                                     : _userId;
        var changed = _isSyncAuthenticated != isAuthenticated
                      || !string.Equals(_syncUserId, resolvedSyncUserId, StringComparison.Ordinal);

        _isSyncAuthenticated = isAuthenticated;
        _syncUserId = resolvedSyncUserId;

        if (changed)
        {
            UserStateChanged?.Invoke();
        }
    }

    public void NotifySyncUserIdChanged(string? syncUserId)
    {
        // Unlike NotifySyncSessionChanged, this ignores the server mode, and a blank id resets the
        // sync id to the local user id.
        var resolvedSyncUserId = string.IsNullOrWhiteSpace(syncUserId)
            ? _userId
            : syncUserId;
        if (string.Equals(_syncUserId, resolvedSyncUserId, StringComparison.Ordinal))
        {
            return;
        }

        _syncUserId = resolvedSyncUserId;
        UserStateChanged?.Invoke();
    }
}
