/*
 * Supplies bearer tokens for remote sync by finding a local, non-guest user bound to the active
 * server profile. It returns that user's cached access token while it is still valid, and
 * otherwise exchanges the binding's refresh token at the auth server's token endpoint. A
 * successful exchange writes the rotated refresh token and new expiry times back through the
 * scoped local user service, then caches the access token. A rejected or empty exchange evicts the
 * cache entry and yields null. When no bound user resolves, only cache lookups by sync user id or
 * by server are tried, and no refresh happens.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NextUI.Core.Sync;
using System.Text.Json.Serialization;
using NextUI.Identity.Local;
using NextUI.Identity.ServerProfile;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Resolves remote sync bearer tokens from the user's persisted remote binding state.
/// </summary>
public sealed class RemoteBindingSyncAccessTokenProvider : ISyncAccessTokenProvider
{
    /// <summary>
    /// Tokens within one minute of expiry count as expired, both for cache reads and the refresh
    /// token check; a refresh token expiring 30 seconds from now satisfies expiry &lt;= now + 60s
    /// and is rejected.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromMinutes(1);
    private readonly HttpClient _httpClient;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly RemoteSyncAccessTokenCache _tokenCache;
    private readonly ILogger<RemoteBindingSyncAccessTokenProvider>? _logger;
    /// <summary>
    /// A single permit shared by every user and server on this instance, so refreshes for different
    /// users also wait on each other.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Creates a remote binding bearer token provider.
    /// </summary>
    /// <param name="httpClient">The HTTP client used for token refresh.</param>
    /// <param name="scopeFactory">The scope factory used to resolve per-request services.</param>
    /// <param name="currentUserProvider">The current user provider.</param>
    /// <param name="tokenCache">The remote token cache.</param>
    /// <param name="logger">The optional logger.</param>
    public RemoteBindingSyncAccessTokenProvider(
        HttpClient httpClient,
        IServiceScopeFactory scopeFactory,
        ICurrentUserProvider currentUserProvider,
        RemoteSyncAccessTokenCache tokenCache,
        ILogger<RemoteBindingSyncAccessTokenProvider>? logger = null)
    {
        _httpClient = httpClient;
        _scopeFactory = scopeFactory;
        _currentUserProvider = currentUserProvider;
        _tokenCache = tokenCache;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The scope lives for the whole call, so the user service it hands out can still persist
        // the rotated refresh token after the refresh.
        using var scope = _scopeFactory.CreateScope();
        // Null here covers several cases: missing services, an unusable profile, no unique bound
        // user, a guest, or a missing or nearly expired refresh token.
        var boundContext = await ResolveContextAsync(scope, cancellationToken).ConfigureAwait(false);
        if (boundContext is null)
        {
            return await TryGetFallbackTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        // Lock-free fast path, so callers holding a valid cached token never wait behind a
        // refresh.
        if (TryGetCachedToken(boundContext.User.UserId, boundContext.Binding.ServerKey, out var cachedToken))
        {
            return cachedToken;
        }

        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release is not called for a permit that was never taken.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked under the lock because another caller may have refreshed and cached a
            // token while this one waited, which avoids a second exchange of the same refresh
            // token.
            if (TryGetCachedToken(boundContext.User.UserId, boundContext.Binding.ServerKey, out cachedToken))
            {
                return cachedToken;
            }

            // The null-forgiving refresh token is non-blank here because ResolveContextAsync
            // rejects blank ones.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                BuildTokenEndpoint(boundContext.Profile))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = boundContext.Profile.AuthServer.ClientId,
                    ["refresh_token"] = boundContext.Binding.RefreshToken!
                })
            };

            // Transport exceptions propagate to the caller without evicting the cache; the finally
            // block still releases the lock.
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The persisted refresh token is left untouched on rejection, so the next call
                // will try the same token again.
                _tokenCache.Remove(
                    boundContext.User.UserId,
                    boundContext.Binding.ServerKey,
                    boundContext.Binding.CanonicalSyncUserId);

                _logger?.LogWarning(
                    "Remote sync token refresh failed with status {StatusCode} for user {UserId} on {ServerKey}.",
                    (int)response.StatusCode,
                    boundContext.User.UserId,
                    boundContext.Binding.ServerKey);
                return null;
            }

            // Fields absent from the JSON keep their defaults: an empty access token, and zero
            // expiry seconds that GetExpiry turns into null.
            var payload = await response.Content.ReadFromJsonAsync<TokenResponsePayload>(cancellationToken).ConfigureAwait(false);
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
            {
                _tokenCache.Remove(
                    boundContext.User.UserId,
                    boundContext.Binding.ServerKey,
                    boundContext.Binding.CanonicalSyncUserId);

                _logger?.LogWarning(
                    "Remote sync token refresh returned an empty access token for user {UserId} on {ServerKey}.",
                    boundContext.User.UserId,
                    boundContext.Binding.ServerKey);
                return null;
            }

            // Keeps the old refresh token when the server does not issue a rotated one.
            boundContext.Binding.RefreshToken = string.IsNullOrWhiteSpace(payload.RefreshToken)
                ? boundContext.Binding.RefreshToken
                : payload.RefreshToken;
            boundContext.Binding.AccessTokenExpiresAt = GetExpiry(payload.ExpiresIn);
            // A null refresh expiry is read by ResolveContextAsync as "no known expiry", so the
            // binding stays usable.
            boundContext.Binding.RefreshTokenExpiresAt = GetExpiry(payload.RefreshExpiresIn);
            boundContext.Binding.LastAuthenticatedAt = DateTimeOffset.UtcNow;

            // Persisted before caching; if this throws, no token is cached or returned, and the
            // lock is still released.
            await boundContext.LocalUserService.UpsertRemoteBindingAsync(
                boundContext.User.UserId,
                boundContext.Binding).ConfigureAwait(false);

            // With no expires_in from the server, the cached token is given a five-minute
            // lifetime.
            var expiresAt = boundContext.Binding.AccessTokenExpiresAt ?? DateTimeOffset.UtcNow.AddMinutes(5);
            _tokenCache.Store(
                boundContext.User.UserId,
                boundContext.Binding.ServerKey,
                payload.AccessToken,
                expiresAt,
                boundContext.Binding.CanonicalSyncUserId);

            return payload.AccessToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Remembers a freshly authenticated access token without requiring a refresh.
    /// </summary>
    public void RememberAccessToken(
        string userId,
        string serverKey,
        string accessToken,
        DateTimeOffset? expiresAt,
        string? syncUserId = null)
    {
        // Blank inputs are ignored silently rather than stored or rejected with an exception.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(serverKey) || string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        _tokenCache.Store(
            userId,
            serverKey,
            accessToken,
            expiresAt ?? DateTimeOffset.UtcNow.AddMinutes(5),
            syncUserId);
    }

    /// <summary>
    /// Always measured against the current UTC time with the one-minute skew, so a token valid for
    /// 59 more seconds is reported missing.
    /// </summary>
    private bool TryGetCachedToken(string userId, string serverKey, out string? token)
    {
        return _tokenCache.TryGetValidLocalUserToken(
            userId,
            serverKey,
            DateTimeOffset.UtcNow,
            ExpirySkew,
            out token);
    }

    private async Task<BoundRemoteContext?> ResolveContextAsync(IServiceScope scope, CancellationToken cancellationToken)
    {

        // GetService yields null for unregistered services, which sends the caller down the
        // cache-only fallback.
        var serverProfileService = scope.ServiceProvider.GetService(typeof(IServerProfileService)) as IServerProfileService;
        var localUserService = scope.ServiceProvider.GetService(typeof(ILocalUserService)) as ILocalUserService;
        if (serverProfileService is null || localUserService is null)
        {
            return null;
        }

        var profile = await serverProfileService.GetActiveProfileAsync().ConfigureAwait(false);
        if (!HasUsableRemoteSyncProfile(profile))
        {
            return null;
        }

        var serverKey = RemoteSyncServerKey.Create(profile);
        var candidate = await ResolveBoundUserAsync(localUserService, serverKey, cancellationToken).ConfigureAwait(false);
        // A guest match is refused even if it carries a binding.
        if (candidate is null || candidate.User.IsGuest)
        {
            return null;
        }

        var binding = candidate.Binding;
        // Only an expiry that is set and within the skew rejects the binding; an unset expiry is
        // accepted.
        if (string.IsNullOrWhiteSpace(binding.RefreshToken) ||
            (binding.RefreshTokenExpiresAt.HasValue &&
             binding.RefreshTokenExpiresAt.Value <= DateTimeOffset.UtcNow.Add(ExpirySkew)))
        {
            return null;
        }

        // The null-forgiving profile is safe to dereference because HasUsableRemoteSyncProfile
        // already ruled out null.
        return new BoundRemoteContext(candidate.User, binding, profile!, localUserService);
    }

    private async Task<ResolvedBindingCandidate?> ResolveBoundUserAsync(
        ILocalUserService localUserService,
        string serverKey,
        CancellationToken cancellationToken)
    {
        // The current user's binding wins outright when usable; the scan of all users below runs
        // only otherwise.
        var currentUserId = _currentUserProvider.UserId;
        if (!string.IsNullOrWhiteSpace(currentUserId))
        {
            var currentUser = await localUserService.GetUserAsync(currentUserId).ConfigureAwait(false);
            var currentBinding = currentUser is null
                ? null
                : await localUserService.GetRemoteBindingAsync(currentUser.UserId, serverKey).ConfigureAwait(false);
            if (HasUsableBinding(currentUser, currentBinding))
            {
                return new ResolvedBindingCandidate(currentUser!, currentBinding!);
            }
        }

        // A sync user id is available only when the current user provider also implements
        // ISyncUserIdProvider.
        var syncUserId = (_currentUserProvider as ISyncUserIdProvider)?.SyncUserId;

        // A null user list is treated as empty.
        var users = await localUserService.GetAllUsersAsync().ConfigureAwait(false) ?? Array.Empty<LocalUser>();
        var candidates = new List<ResolvedBindingCandidate>();

        foreach (var user in users)
        {
            if (user is null || user.IsGuest || string.IsNullOrWhiteSpace(user.UserId))
            {
                continue;
            }

            // One binding lookup per user, awaited one at a time.
            var binding = await localUserService.GetRemoteBindingAsync(user.UserId, serverKey).ConfigureAwait(false);
            if (HasUsableBinding(user, binding))
            {
                candidates.Add(new(user, binding!));
            }
        }

        // Cancellation is checked only here, after all lookups; the service calls themselves
        // receive no token.
        cancellationToken.ThrowIfCancellationRequested();

        // Ordinal match on the canonical sync user id; the first candidate in list order wins.
        // With several candidates and no match, the result below is null.
        if (!string.IsNullOrWhiteSpace(syncUserId))
        {
            var syncMatch = candidates.FirstOrDefault(user =>
                string.Equals(user.Binding.CanonicalSyncUserId, syncUserId, StringComparison.Ordinal));
            if (syncMatch is not null)
            {
                return syncMatch;
            }
        }

        // Fallback to the only viable user on this server when there is exactly one.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Does not look at refresh token expiry, so an expired binding can be selected here and then
    /// rejected by ResolveContextAsync.
    /// </summary>
    private static bool HasUsableBinding(LocalUser? user, LocalUserRemoteBinding? binding)
    {
        return user is not null && !user.IsGuest && binding is not null &&
               !string.IsNullOrWhiteSpace(binding.RefreshToken);
    }

    private static bool HasUsableRemoteSyncProfile(ServerProfile? profile)
    {
        // Realm is not required here, so a profile passing this check can still make
        // BuildTokenEndpoint throw.
        return profile is not null &&
               !string.IsNullOrWhiteSpace(profile.AuthServer.Url) &&
               !string.IsNullOrWhiteSpace(profile.AuthServer.ClientId) &&
               !string.IsNullOrWhiteSpace(profile.DataServer?.Url);
    }

    private static string BuildTokenEndpoint(ServerProfile profile)
    {
        // Whitespace and trailing slashes are removed first, so an authority ending in
        // /realms/app/ becomes .../realms/app/protocol/openid-connect/token.
        var authority = profile.AuthServer.Url?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(authority))
        {
            throw new InvalidOperationException("The active server profile does not have an auth authority.");
        }

        // An authority already containing a realm path is used as is; otherwise the realm is
        // appended, so base plus realm app gives base/realms/app/protocol/openid-connect/token.
        if (authority.Contains("/realms/", StringComparison.OrdinalIgnoreCase))
        {
            return $"{authority}/protocol/openid-connect/token";
        }

        var realm = profile.AuthServer.Realm?.Trim();
        if (string.IsNullOrWhiteSpace(realm))
        {
            // Thrown inside the refresh try block, so the lock is released and the exception
            // reaches the caller of GetAccessTokenAsync.
            throw new InvalidOperationException("The active server profile does not specify a Keycloak realm.");
        }

        return $"{authority}/realms/{realm}/protocol/openid-connect/token";
    }

    private static DateTimeOffset? GetExpiry(int seconds)
    {
        // Zero or negative seconds mean no expiry; an expires_in of 300 gives now plus five
        // minutes.
        return seconds <= 0 ? null : DateTimeOffset.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Carries the local user service from the caller's scope so the refreshed binding is persisted
    /// through that same scope.
    /// </summary>
    private sealed record BoundRemoteContext(
        LocalUser User,
        LocalUserRemoteBinding Binding,
        ServerProfile Profile,
        ILocalUserService LocalUserService);

    private sealed record ResolvedBindingCandidate(
        LocalUser User,
        LocalUserRemoteBinding Binding);

    /// <summary>
    /// Maps the snake_case fields of the token endpoint's JSON response.
    /// </summary>
    private sealed class TokenResponsePayload
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("refresh_expires_in")]
        public int RefreshExpiresIn { get; set; }
    }

    private async Task<string?> TryGetFallbackTokenAsync(CancellationToken cancellationToken)
    {
        // Uses its own short-lived scope, since the bound-context path did not produce a profile
        // to reuse.
        var profile = await TryGetActiveProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            return null;
        }

        var serverKey = RemoteSyncServerKey.Create(profile);
        // The first fallback is a cached token stored under the current sync user id for this
        // server.
        if (_currentUserProvider is ISyncUserIdProvider syncUserIdProvider &&
            _tokenCache.TryGetValidSyncUserToken(
                syncUserIdProvider.SyncUserId,
                serverKey,
                DateTimeOffset.UtcNow,
                ExpirySkew,
                out var fallbackToken))
        {
            return fallbackToken;
        }

        // The last resort asks the cache for a server-wide token; nothing is refreshed on this
        // path.
        return _tokenCache.TryGetSingleServerToken(
            serverKey,
            DateTimeOffset.UtcNow,
            ExpirySkew,
            out fallbackToken)
            ? fallbackToken
            : null;
    }

    private async Task<ServerProfile?> TryGetActiveProfileAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed on return, while the returned profile is still used by the caller
        // afterwards.
        using var scope = _scopeFactory.CreateScope();
        var serverProfileService = scope.ServiceProvider.GetService(typeof(IServerProfileService)) as IServerProfileService;
        if (serverProfileService is null)
        {
            return null;
        }

        var profile = await serverProfileService.GetActiveProfileAsync().ConfigureAwait(false);
        return HasUsableRemoteSyncProfile(profile) ? profile : null;
    }
}
