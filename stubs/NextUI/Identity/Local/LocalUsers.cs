// Stand-in for NextUI.Identity.Local: the local users of this device and their bindings to remote
// sync accounts, kept on disk by IdentityStore.
namespace NextUI.Identity.Local;

public interface ILocalUserService
{
    Task<LocalUser?> GetCurrentUserAsync();

    Task<IReadOnlyList<LocalUser>> GetAllUsersAsync();

    Task<LocalUser?> GetUserAsync(string userId);

    Task<LocalUserRemoteBinding?> GetRemoteBindingAsync(string userId, string serverKey);

    Task UpsertRemoteBindingAsync(string userId, LocalUserRemoteBinding binding);

    Task UpdateUserAsync(string userId, Action<LocalUser> update);

    Task<LocalUser> CreateUserAsync(string displayName);
}

public sealed class LocalUser
{
    public string UserId { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Email { get; set; }

    public string? AvatarUrl { get; set; }

    public bool IsGuest { get; set; }

    /// <summary>
    /// Keyed by server key.
    /// </summary>
    public Dictionary<string, LocalUserRemoteBinding> RemoteBindings { get; set; } = new(StringComparer.Ordinal);
}

public sealed class LocalUserRemoteBinding
{
    public string ServerKey { get; set; } = string.Empty;

    public string Authority { get; set; } = string.Empty;

    public string ProviderType { get; set; } = string.Empty;

    public string? Realm { get; set; }

    public string ClientId { get; set; } = string.Empty;

    public string? RemoteUserId { get; set; }

    public string? RemoteUsername { get; set; }

    public string? RemoteDisplayName { get; set; }

    public string? CanonicalSyncUserId { get; set; }

    public string? RefreshToken { get; set; }

    public DateTimeOffset? AccessTokenExpiresAt { get; set; }

    public DateTimeOffset? RefreshTokenExpiresAt { get; set; }

    public DateTimeOffset? LastAuthenticatedAt { get; set; }

    public DateTimeOffset LinkedAt { get; set; }
}

public sealed class LocalUserService : ILocalUserService
{
    private readonly IdentityStore _store;

    public LocalUserService(IdentityStore store)
    {
        _store = store;
    }

    public Task<LocalUser?> GetCurrentUserAsync()
    {
        var currentUserId = _store.GetCurrentUserId();
        return Task.FromResult(_store.LoadUsers().FirstOrDefault(user => user.UserId == currentUserId));
    }

    public Task<IReadOnlyList<LocalUser>> GetAllUsersAsync() =>
        Task.FromResult<IReadOnlyList<LocalUser>>(_store.LoadUsers());

    public Task<LocalUser?> GetUserAsync(string userId) =>
        Task.FromResult(_store.LoadUsers().FirstOrDefault(user => user.UserId == userId));

    public async Task<LocalUserRemoteBinding?> GetRemoteBindingAsync(string userId, string serverKey)
    {
        var user = await GetUserAsync(userId);
        return user is not null && user.RemoteBindings.TryGetValue(serverKey, out var binding) ? binding : null;
    }

    public Task UpsertRemoteBindingAsync(string userId, LocalUserRemoteBinding binding) =>
        UpdateUserAsync(userId, user => user.RemoteBindings[binding.ServerKey] = binding);

    public Task UpdateUserAsync(string userId, Action<LocalUser> update)
    {
        _store.Update(users =>
        {
            var user = users.FirstOrDefault(candidate => candidate.UserId == userId)
                       ?? throw new InvalidOperationException($"Local user '{userId}' does not exist.");
            update(user);
            return user;
        });
        return Task.CompletedTask;
    }

    public Task<LocalUser> CreateUserAsync(string displayName)
    {
        var created = _store.Update(users =>
        {
            var user = new LocalUser { UserId = "u-" + Guid.NewGuid().ToString("N"), DisplayName = displayName.Trim() };
            users.Add(user);
            return user;
        });
        return Task.FromResult(created);
    }
}
