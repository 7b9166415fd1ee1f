// Stand-in for NextUI.Identity.ServerProfile: a sync server profile (its sign-in server and data
// server) and the service holding the active one. Surface only; it comes with "Accounts: local
// users, switching user, signing in to a sync server".
namespace NextUI.Identity.ServerProfile;

public sealed class ServerProfile
{
    public AuthServerSettings AuthServer { get; set; } = new();

    public DataServerSettings? DataServer { get; set; }
}

public sealed class AuthServerSettings
{
    public string Url { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string? Realm { get; set; }
}

public sealed class DataServerSettings
{
    public string? Url { get; set; }
}

public interface IServerProfileService
{
    Task<ServerProfile?> GetActiveProfileAsync();
}

public sealed class ServerProfileService : IServerProfileService
{
    public Task<ServerProfile?> GetActiveProfileAsync() => throw new NotSupportedException("Pending: Accounts: local users, switching user, signing in to a sync server");
}
