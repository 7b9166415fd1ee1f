// Stand-in for NextUI.Identity.Local: the local users of this device and their bindings to remote
// sync accounts. Surface only; it comes with "Accounts: local users, switching user, signing in to
// a sync server".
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
    public Task<LocalUser?> GetCurrentUserAsync() => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task<IReadOnlyList<LocalUser>> GetAllUsersAsync() => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task<LocalUser?> GetUserAsync(string userId) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task<LocalUserRemoteBinding?> GetRemoteBindingAsync(string userId, string serverKey) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task UpsertRemoteBindingAsync(string userId, LocalUserRemoteBinding binding) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task UpdateUserAsync(string userId, Action<LocalUser> update) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");

    public Task<LocalUser> CreateUserAsync(string displayName) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");
}
