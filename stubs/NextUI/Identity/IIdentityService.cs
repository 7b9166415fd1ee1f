// Stand-in for NextUI.Identity's identity service: the signed-in user and signing in as a local
// user. Signing in writes the user's id where the per-user data folders read it (IdentityStore), then
// raises the current user's Changed.
using NextUI.Core.Identity;
using NextUI.Identity.Local;

namespace NextUI.Identity;

public interface IIdentityService
{
    ICurrentUser CurrentUser { get; }

    Task LoginAsync(string userId);
}

public sealed class IdentityService : IIdentityService
{
    private readonly IdentityStore _store;
    private readonly ILocalUserService _localUsers;
    private readonly LocalCurrentUser _currentUser = new();

    public IdentityService(IdentityStore store, ILocalUserService localUsers)
    {
        _store = store;
        _localUsers = localUsers;
        var currentUserId = store.GetCurrentUserId();
        _currentUser.Set(store.LoadUsers().FirstOrDefault(user => user.UserId == currentUserId));
    }

    public ICurrentUser CurrentUser => _currentUser;

    public async Task LoginAsync(string userId)
    {
        var user = await _localUsers.GetUserAsync(userId)
                   ?? throw new InvalidOperationException($"Local user '{userId}' does not exist.");
        _store.SetCurrentUserId(user.UserId);
        _currentUser.Set(user);
        _currentUser.RaiseChanged();
    }

    /// <summary>
    /// The signed-in local user; the guest (or no user) is not authenticated.
    /// </summary>
    private sealed class LocalCurrentUser : ICurrentUser
    {
        private LocalUser? _user;

        public void Set(LocalUser? user) => _user = user;

        public void RaiseChanged() => Changed?.Invoke();

        public bool IsAuthenticated => _user is { IsGuest: false };
        public string UserId => _user?.UserId ?? IdentityStore.GuestUserId;
        public string? DisplayName => _user?.DisplayName;
        public string? Email => _user?.Email;
        public string? AvatarUrl => _user?.AvatarUrl;
        public IReadOnlyList<string> Roles { get; } = [];
        public IReadOnlyList<string> Groups { get; } = [];
        public IReadOnlyDictionary<string, string> Claims { get; } = new Dictionary<string, string>();
        public event Action? Changed;
        public bool IsInRole(string role) => false;
        public bool IsInGroup(string group) => false;
        public bool HasPermission(string permission) => false;
        public IReadOnlyList<string> GetClientRoles(string clientId) => [];
        public bool HasClientRole(string clientId, string role) => false;
    }
}
