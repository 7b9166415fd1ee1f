// Stand-in for NextUI.Identity.Users: the canonical sync user id of a remote account. Surface
// only; it comes with "Accounts: local users, switching user, signing in to a sync server".
namespace NextUI.Identity.Users;

public sealed record RemoteUserIdentity(
    string ProviderType,
    string Issuer,
    string? Realm,
    string ClientId,
    string Subject);

public interface ICanonicalUserIdService
{
    Task<string> GetOrCreateRemoteCanonicalUserIdAsync(RemoteUserIdentity identity, CancellationToken ct);
}

public sealed class CanonicalUserIdService : ICanonicalUserIdService
{
    public Task<string> GetOrCreateRemoteCanonicalUserIdAsync(RemoteUserIdentity identity, CancellationToken ct) => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");
}
