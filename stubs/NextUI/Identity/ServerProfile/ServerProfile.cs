// Stand-in for NextUI.Identity.ServerProfile: a sync server profile (its sign-in server and data
// server) and the service holding the active one, read from the program's settings (`SyncServer:*`).
using Microsoft.Extensions.Configuration;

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

/// <summary>
/// The active profile is the one in the settings: `SyncServer:AuthServerUrl`, `SyncServer:Realm`,
/// `SyncServer:ClientId` and `SyncServer:DataServerUrl`. With neither server set there is none.
/// </summary>
public sealed class ServerProfileService : IServerProfileService
{
    private readonly IConfiguration _configuration;

    public ServerProfileService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<ServerProfile?> GetActiveProfileAsync()
    {
        var section = _configuration.GetSection("SyncServer");
        var authUrl = section["AuthServerUrl"];
        var dataUrl = section["DataServerUrl"];
        if (string.IsNullOrWhiteSpace(authUrl) && string.IsNullOrWhiteSpace(dataUrl))
        {
            return Task.FromResult<ServerProfile?>(null);
        }

        return Task.FromResult<ServerProfile?>(new ServerProfile
        {
            AuthServer = new AuthServerSettings
            {
                Url = authUrl ?? string.Empty,
                ClientId = section["ClientId"] ?? string.Empty,
                Realm = string.IsNullOrWhiteSpace(section["Realm"]) ? null : section["Realm"]
            },
            DataServer = new DataServerSettings { Url = string.IsNullOrWhiteSpace(dataUrl) ? null : dataUrl }
        });
    }
}
