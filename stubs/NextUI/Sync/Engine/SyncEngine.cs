// Stand-in for NextUI.Sync.Engine: the sync engine. One round pushes the rows changed in the
// current sync user's database and pulls the rows changed on the server since its cursor, with the
// bearer token from ISyncAccessTokenProvider, to the data server of the active server profile:
// POST {data}/sync/{namespace}/push {changes:[…]} and GET {data}/sync/{namespace}/pull?since=n.
// With no profile (or one without a data server) the round stays local and says so.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core.Sync;
using NextUI.Identity.ServerProfile;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Engine;

/// <summary>
/// What one round did; DisabledReason is set when it stayed local.
/// </summary>
public sealed record SyncRoundResult(int PushedCount, int PulledCount, string? DisabledReason);

public interface ISyncEngine
{
    Task<SyncRoundResult> RunRoundAsync(CancellationToken cancellationToken = default);
}

public sealed class SyncEngine : ISyncEngine
{
    public const string NoServerReason = "No sync server is set up; the library stays on this device.";

    private readonly SyncOptions _options;
    private readonly ISyncableDbContextAccessor _dbContexts;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IServiceProvider _services;

    public SyncEngine(SyncOptions options, ISyncableDbContextAccessor dbContexts, IServiceScopeFactory scopeFactory, IServiceProvider services)
    {
        _options = options;
        _dbContexts = dbContexts;
        _scopeFactory = scopeFactory;
        _services = services;
    }

    public async Task<SyncRoundResult> RunRoundAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false)
                 ?? throw new InvalidOperationException("There is no current sync user.");

        ServerProfile? profile;
        using (var scope = _scopeFactory.CreateScope())
        {
            var profiles = scope.ServiceProvider.GetService<IServerProfileService>();
            profile = profiles is null ? null : await profiles.GetActiveProfileAsync().ConfigureAwait(false);
        }

        var dataUrl = profile?.DataServer?.Url?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(dataUrl))
        {
            return new SyncRoundResult(0, 0, NoServerReason);
        }

        var tokenProvider = _services.GetService<ISyncAccessTokenProvider>();
        var token = tokenProvider is null ? null : await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Not signed in to the sync server.");
        }

        var http = _services.GetService<HttpClient>() ?? new HttpClient();
        var baseUrl = $"{dataUrl}/sync/{Uri.EscapeDataString(_options.Namespace)}";

        var pending = await db.GetPendingChangesAsync().ConfigureAwait(false);
        if (pending.Count > 0)
        {
            using var push = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/push")
            {
                Content = JsonContent.Create(new SyncChangeSet(pending.ToList(), 0)),
            };
            push.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var pushResponse = await http.SendAsync(push, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(pushResponse, cancellationToken).ConfigureAwait(false);
            await db.MarkPushedAsync(pending).ConfigureAwait(false);
        }

        var cursorKey = $"cursor|{_options.Namespace}|{dataUrl.ToLowerInvariant()}";
        var since = long.TryParse(await db.GetStateAsync(cursorKey).ConfigureAwait(false), out var stored) ? stored : 0;
        using var pull = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/pull?since={since}");
        pull.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var pullResponse = await http.SendAsync(pull, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(pullResponse, cancellationToken).ConfigureAwait(false);
        var pulled = await pullResponse.Content.ReadFromJsonAsync<SyncChangeSet>(cancellationToken).ConfigureAwait(false)
                     ?? new SyncChangeSet([], since);

        var applied = 0;
        foreach (var change in pulled.Changes)
        {
            if (await db.ApplyRemoteAsync(change).ConfigureAwait(false))
            {
                applied++;
            }
        }

        await db.SetStateAsync(cursorKey, pulled.Cursor.ToString()).ConfigureAwait(false);
        return new SyncRoundResult(pending.Count, applied, null);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException($"The sync server answered {(int)response.StatusCode}: {body}");
    }

    private sealed record SyncChangeSet(List<SyncRowChange> Changes, long Cursor);
}
