// Stand-in for NextUI.Identity.Users: the canonical sync user id of a remote account, derived from
// the account's provider, issuer, realm, client and subject, so it is the same on every device.
using System.Security.Cryptography;
using System.Text;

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
    public Task<string> GetOrCreateRemoteCanonicalUserIdAsync(RemoteUserIdentity identity, CancellationToken ct)
    {
        var key = string.Join('\n',
            identity.ProviderType.Trim().ToLowerInvariant(),
            identity.Issuer.Trim().TrimEnd('/').ToLowerInvariant(),
            identity.Realm?.Trim().ToLowerInvariant() ?? string.Empty,
            identity.ClientId.Trim(),
            identity.Subject.Trim());
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Task.FromResult("sync-" + hash[..32]);
    }
}
