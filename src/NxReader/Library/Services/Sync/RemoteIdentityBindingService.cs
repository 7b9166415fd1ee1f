/*
 * Binds a local user on this device to an account on the active sync server's OpenID Connect
 * identity provider, which is addressed with Keycloak-style realm paths, and can create that
 * remote account first. Sign-in uses the password grant. The access token's payload supplies the
 * subject, issuer, realm and names, and a userinfo call fills in the subject when the token lacks
 * one. The subject then selects or creates the local user. That user's per-server binding record
 * gets the new tokens and expiries, the access token goes into the shared token cache, and the
 * identity service and sync bridge learn of the bound user and session. Account creation goes
 * through the admin REST API and is offered only for a loopback demo realm. It depends on a probe
 * whose result is cached per server key, and it ends by running the normal bind path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NextUI.Core.Identity;
using NextUI.Identity;
using NextUI.Identity.Local;
using NextUI.Identity.ServerProfile;
using NextUI.Identity.Users;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Keeps no per-user state of its own; each bind call rereads the active profile and the local
/// users, and only the registration probe results persist between calls.
/// </summary>
public sealed class RemoteIdentityBindingService : IRemoteIdentityBindingService
{
    private readonly HttpClient _httpClient;
    private readonly ILocalUserService _localUserService;
    private readonly IIdentityService _identityService;
    private readonly ICanonicalUserIdService _canonicalUserIds;
    private readonly ISyncServerProfileBootstrapper _serverProfileBootstrapper;
    private readonly ISyncUserStateBridge _syncUserStateBridge;
    private readonly RemoteSyncAccessTokenCache _syncAccessTokenCache;
    private readonly ILogger<RemoteIdentityBindingService> _logger;
    /// <summary>
    /// Probe results keyed by server key with ordinal comparison. Both available and unavailable
    /// outcomes are stored, and nothing in this class removes entries, so a failed probe is not
    /// retried for the lifetime of this instance.
    /// </summary>
    private readonly Dictionary<string, ProgrammaticRegistrationAvailability> _programmaticRegistrationAvailabilityCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Web defaults make property matching case-insensitive; the token payload still relies on its
    /// explicit snake_case attribute names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps the first registration probe per server, so a silent demo server delays the
    /// availability check by at most this long.
    /// </summary>
    private static readonly TimeSpan ProgrammaticRegistrationProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The sync bridge, token cache and logger may be absent; the code checks the first explicitly
    /// and reaches the other two through null-conditional calls.
    /// </summary>
    public RemoteIdentityBindingService(
        HttpClient httpClient,
        ILocalUserService localUserService,
        IIdentityService identityService,
        ICanonicalUserIdService canonicalUserIds,
        ISyncServerProfileBootstrapper serverProfileBootstrapper,
        ISyncUserStateBridge? syncUserStateBridge = null,
        RemoteSyncAccessTokenCache? syncAccessTokenCache = null,
        ILogger<RemoteIdentityBindingService>? logger = null)
    {
        _httpClient = httpClient;
        _localUserService = localUserService;
        _identityService = identityService;
        _canonicalUserIds = canonicalUserIds;
        _serverProfileBootstrapper = serverProfileBootstrapper;
        _syncUserStateBridge = syncUserStateBridge;
        _syncAccessTokenCache = syncAccessTokenCache;
        _logger = logger;
    }

    /// <summary>
    /// Reports whether sign-in and sign-up can be offered, with a message for the UI. Sign-in
    /// depends only on a usable profile, while sign-up depends on the cached or freshly probed
    /// registration availability.
    /// </summary>
    public async Task<RemoteIdentityBindingAvailability> GetBindingAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is observed here before any work; afterwards it only reaches the probe.
        cancellationToken.ThrowIfCancellationRequested();

        var activeProfile = await _serverProfileBootstrapper.GetHydratedActiveProfileAsync();
        var localUser = await _localUserService.GetCurrentUserAsync();

        // Returns before any network probe, so no admin request is made while the profile lacks an
        // auth URL, client id or data server URL.
        if (!HasUsableRemoteSyncProfile(activeProfile))
        {
            return new RemoteIdentityBindingAvailability
            {
                HasActiveServer = false,
                Message = "Configure an authentication and data server before binding a remote account."
            };
        }

        // On the first call for a server this may issue the admin-token probe and wait up to the
        // probe timeout; later calls hit the cache.
        var programmaticRegistrationAvailability =
            await GetProgrammaticRegistrationAvailabilityAsync(activeProfile!, cancellationToken);

        // Guest or missing users and named users get the same flags; only the wording differs,
        // since a guest session is replaced rather than bound.
        if (localUser is null || localUser.IsGuest)
        {
            return new RemoteIdentityBindingAvailability
            {
                HasActiveServer = true,
                CanSignIn = true,
                CanSignUp = programmaticRegistrationAvailability.IsAvailable,
                Message = programmaticRegistrationAvailability.IsAvailable
                    ? "Sign in or create a remote account to replace the current guest session."
                    : programmaticRegistrationAvailability.Message ??
                      "Sign in with an existing remote account to replace the current guest session."
            };
        }

        return new RemoteIdentityBindingAvailability
        {
            HasActiveServer = true,
            CanSignIn = true,
            CanSignUp = programmaticRegistrationAvailability.IsAvailable,
            Message = programmaticRegistrationAvailability.IsAvailable
                ? "Sign in to bind an existing remote account, or create a new remote account on the active sync server."
                : programmaticRegistrationAvailability.Message ??
                  "This server supports binding an existing remote account. Creating a new remote account is currently unavailable."
        };
    }

    /// <summary>
    /// Signs in with the password grant, resolves which local user the remote subject belongs to,
    /// and stores or refreshes that user's binding for the active server. Every failure is returned
    /// as an ErrorMessage rather than thrown, and the identity and sync state change only after the
    /// binding has been written.
    /// </summary>
    public async Task<RemoteIdentityBindingResult> BindExistingAccountAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The check runs on the raw values; the username is trimmed only when sent, and the
        // password is sent exactly as given.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Username and password are required."
            };
        }

        var activeProfile = await _serverProfileBootstrapper.GetHydratedActiveProfileAsync();
        if (!HasUsableRemoteSyncProfile(activeProfile))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Configure an authentication server before enabling sync."
            };
        }

        TokenResponsePayload tokenResponse;
        RemoteIdentitySnapshot remoteIdentity;
        // This catch takes every exception, including cancellation, and turns it into an error
        // result carrying the remote or local message.
        try
        {
            tokenResponse = await RequestPasswordTokenAsync(activeProfile, username.Trim(), password, cancellationToken);
        }
        catch (Exception ex)
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = ex.Message
            };
        }

        try
        {
            // A failure here means the password grant already succeeded, hence the prefixed
            // message that distinguishes it from a login rejection.
            remoteIdentity = await ParseRemoteIdentityAsync(activeProfile, tokenResponse.AccessToken, cancellationToken);
        }
        catch (Exception ex)
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = $"Remote login succeeded but token parsing failed: {ex.Message}"
            };
        }

        // Requested before the local user is resolved, so this call happens even when resolution
        // then fails below.
        var canonicalSyncUserId = await _canonicalUserIds.GetOrCreateRemoteCanonicalUserIdAsync(
            new RemoteUserIdentity(
                ProviderType: "oidc",
                Issuer: remoteIdentity.Issuer,
                Realm: remoteIdentity.Realm,
                ClientId: remoteIdentity.ClientId,
                Subject: remoteIdentity.Subject),
            cancellationToken);
        // The same key identifies the binding entry, the token cache entry and the registration
        // probe cache entry for this server.
        var serverKey = RemoteSyncServerKey.Create(activeProfile!);
        var bindingResolution = await ResolveTargetLocalUserAsync(serverKey, remoteIdentity, cancellationToken);
        // Resolution reports conflicts such as duplicate or mismatched bindings through
        // ErrorMessage, and returns no user in that case.
        if (!string.IsNullOrWhiteSpace(bindingResolution.ErrorMessage))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = bindingResolution.ErrorMessage
            };
        }

        var localUser = bindingResolution.LocalUser;
        if (localUser is null)
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Unable to resolve a local user for this remote account."
            };
        }

        // An existing binding object is reused and mutated in place, which keeps its original
        // LinkedAt; only a new binding gets the current time.
        var binding = localUser.RemoteBindings.TryGetValue(serverKey, out var existing)
            ? existing
            : new LocalUserRemoteBinding
            {
                ServerKey = serverKey,
                Authority = NormalizeAuthority(
                    activeProfile!.AuthServer.Url,
                    activeProfile.AuthServer.Realm),
                ProviderType = "oidc",
                Realm = remoteIdentity.Realm,
                ClientId = remoteIdentity.ClientId,
                LinkedAt = DateTimeOffset.UtcNow
            };

        // Reassigned for reused bindings too, so a changed auth URL or realm in the profile is
        // picked up on every sign-in.
        binding.Authority = NormalizeAuthority(
            activeProfile.AuthServer.Url,
            activeProfile.AuthServer.Realm);
        binding.Realm = remoteIdentity.Realm;
        binding.ClientId = remoteIdentity.ClientId;
        binding.RemoteUserId = remoteIdentity.Subject;
        binding.RemoteUsername = remoteIdentity.PreferredUsername;
        binding.RemoteDisplayName = remoteIdentity.DisplayName;
        binding.CanonicalSyncUserId = canonicalSyncUserId;
        // Overwrites the stored refresh token even when the response carried none, leaving it
        // null.
        binding.RefreshToken = tokenResponse.RefreshToken;
        // A missing or zero lifetime deserializes as 0 and yields a null expiry; see GetExpiry.
        binding.AccessTokenExpiresAt = GetExpiry(tokenResponse.ExpiresIn);
        binding.RefreshTokenExpiresAt = GetExpiry(tokenResponse.RefreshExpiresIn);
        binding.LastAuthenticatedAt = DateTimeOffset.UtcNow;
        // The access token is cached under the local user and server key before the binding is
        // persisted; without a cache this step is skipped.
        _syncAccessTokenCache?.Store(
            localUser.UserId,
            serverKey,
            tokenResponse.AccessToken,
            binding.AccessTokenExpiresAt,
            canonicalSyncUserId);

        _logger?.LogInformation(
            "Bound remote sync account for LocalUserId={LocalUserId} SyncUserId={SyncUserId} ServerKey={ServerKey}.",
            localUser.UserId,
            canonicalSyncUserId,
            serverKey);

        await _localUserService.UpsertRemoteBindingAsync(localUser.UserId, binding);
        // Copies the remote email only into a local user that has none; an existing local email is
        // never replaced.
        if (!string.IsNullOrWhiteSpace(remoteIdentity.Email) && string.IsNullOrWhiteSpace(localUser.Email))
        {
            await _localUserService.UpdateUserAsync(localUser.UserId, user =>
            {
                user.Email = remoteIdentity.Email;
            });
        }

        // Switches the active session when the bound user is not the current one, for example
        // after replacing a guest or creating a new local user.
        if (!string.Equals(_identityService.CurrentUser.UserId, localUser.UserId, StringComparison.Ordinal))
        {
            await _identityService.LoginAsync(localUser.UserId);
        }

        // Runs after the login switch so the bridge sees the bound user as the current user where
        // the switch took effect.
        PushSyncUserState(activeProfile, localUser, canonicalSyncUserId);

        return new RemoteIdentityBindingResult
        {
            Success = true,
            LocalUserId = localUser.UserId,
            SyncUserId = canonicalSyncUserId
        };
    }

    /// <summary>
    /// Creates the account through the admin API and then signs in with the same credentials
    /// through BindExistingAccountAsync, so both steps must succeed for a bound result.
    /// </summary>
    public async Task<RemoteIdentityBindingResult> CreateAndBindAccountAsync(
        RemoteIdentityRegistrationRequest request,
        CancellationToken cancellationToken = default)
    {
        var username = request.Username?.Trim() ?? string.Empty;
        var password = request.Password ?? string.Empty;
        // A blank display name falls back to the trimmed username, which later feeds the first and
        // last name split.
        var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim();
        var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Username and password are required."
            };
        }

        // Email is mandatory here even though the admin payload would accept it empty.
        if (string.IsNullOrWhiteSpace(email))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Email is required to create a remote account on this server."
            };
        }

        var activeProfile = await _serverProfileBootstrapper.GetHydratedActiveProfileAsync();
        if (!HasUsableRemoteSyncProfile(activeProfile))
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = "Configure an authentication server before creating a remote account."
            };
        }

        // Checked again at submit time, normally served from the probe cache filled by the
        // availability check.
        var programmaticRegistrationAvailability =
            await GetProgrammaticRegistrationAvailabilityAsync(activeProfile!, cancellationToken);
        if (!programmaticRegistrationAvailability.IsAvailable)
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = programmaticRegistrationAvailability.Message ??
                               "Creating a remote account is currently unavailable for the active sync server."
            };
        }

        // For example, "A B C" gives first name "A" and last name "B C".
        var (firstName, lastName) = SplitDisplayName(displayName, username);
        try
        {
            await CreateRemoteUserAsync(activeProfile!, username, password, firstName, lastName, email, cancellationToken);
        }
        catch (Exception ex)
        {
            return new RemoteIdentityBindingResult
            {
                ErrorMessage = ex.Message
            };
        }

        // If this bind fails, the remote account created above remains and the result carries only
        // the bind error.
        return await BindExistingAccountAsync(username, password, cancellationToken);
    }

    /// <summary>
    /// Decides which local user receives the binding. An existing binding of this subject on this
    /// server wins, but fails if it exists on several users, or on one user while a different named
    /// user is signed in. Without a match, a signed-in named user is used unless already bound to
    /// another subject here; otherwise a new local user is created.
    /// </summary>
    private async Task<BindingResolution> ResolveTargetLocalUserAsync(
        string serverKey,
        RemoteIdentitySnapshot remoteIdentity,
        CancellationToken cancellationToken)
    {
        var allUsers = await _localUserService.GetAllUsersAsync();
        // Matches by server key plus remote subject with ordinal comparison, so the same subject
        // on another server does not count.
        var matchedUsers = allUsers
            .Where(user => user.RemoteBindings.TryGetValue(serverKey, out var binding) &&
                           string.Equals(binding.RemoteUserId, remoteIdentity.Subject, StringComparison.Ordinal))
            .ToList();

        var currentUser = await _localUserService.GetCurrentUserAsync();

        if (matchedUsers.Count > 1)
        {
            return BindingResolution.Fail(
                "This remote account is linked to multiple local users on this device. Remove the duplicate local binding before signing in.");
        }

        if (matchedUsers.Count == 1)
        {
            var matchedUser = matchedUsers[0];
            // A guest or absent current user may be replaced by the matched user; only a different
            // named user is a conflict.
            if (currentUser is not null &&
                !currentUser.IsGuest &&
                !string.Equals(currentUser.UserId, matchedUser.UserId, StringComparison.Ordinal))
            {
                return BindingResolution.Fail(
                    $"This remote account is already linked to local user \"{matchedUser.DisplayName}\".");
            }

            return BindingResolution.Success(matchedUser);
        }

        if (currentUser is not null && !currentUser.IsGuest)
        {
            // A named user may hold at most one remote subject per server; rebinding it to another
            // subject is refused.
            if (currentUser.RemoteBindings.TryGetValue(serverKey, out var existingCurrentBinding) &&
                !string.Equals(existingCurrentBinding.RemoteUserId, remoteIdentity.Subject, StringComparison.Ordinal))
            {
                return BindingResolution.Fail(
                    "Current local user is already linked to a different remote account for this server.");
            }

            return BindingResolution.Success(currentUser);
        }

        // The last chance to cancel before a local user is created.
        cancellationToken.ThrowIfCancellationRequested();
        // Subject is the final fallback and is never empty at this point, because parsing either
        // found a subject or threw.
        var displayName = remoteIdentity.DisplayName ??
                          remoteIdentity.PreferredUsername ??
                          remoteIdentity.Email ??
                          remoteIdentity.Subject;
        var createdUser = await _localUserService.CreateUserAsync(displayName);
        return BindingResolution.Success(createdUser);
    }

    /// <summary>
    /// Posts the resource-owner password grant as form data. A non-success status throws with the
    /// server's error description when one can be extracted, and a JSON null body throws as an
    /// empty response.
    /// </summary>
    private async Task<TokenResponsePayload> RequestPasswordTokenAsync(
        ServerProfile? profile,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // Throws when the profile has neither a realm path in its URL nor a realm name; the caller
        // turns that into an error result.
        var endpoint = BuildTokenEndpoint(profile!);
        using var response = await _httpClient.PostAsync(
            endpoint,
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = profile!.AuthServer.ClientId,
                ["username"] = username,
                ["password"] = password
            }),
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var message = FormatRemoteErrorMessage(
                content,
                $"Remote login failed ({(int)response.StatusCode}).");
            throw new InvalidOperationException(message);
        }

        return await response.Content.ReadFromJsonAsync<TokenResponsePayload>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("Remote login returned an empty token response.");
    }

    /// <summary>
    /// Requires a profile with an auth URL, an auth client id and a data server URL; the attribute
    /// lets the compiler treat the profile as non-null after a true result.
    /// </summary>
    private static bool HasUsableRemoteSyncProfile([NotNullWhen(true)] ServerProfile? profile)
    {
        return profile != null &&
               !string.IsNullOrWhiteSpace(profile.AuthServer.Url) &&
               !string.IsNullOrWhiteSpace(profile.AuthServer.ClientId) &&
               !string.IsNullOrWhiteSpace(profile.DataServer?.Url);
    }

    /// <summary>
    /// Builds the realm's token endpoint. A URL already containing a realm path is used as is,
    /// otherwise the configured realm is appended, and a missing realm throws instead of falling
    /// back to the bare URL.
    /// </summary>
    private static string BuildTokenEndpoint(ServerProfile profile)
    {
        var authority = profile.AuthServer.Url?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(authority))
        {
            throw new InvalidOperationException("The active server profile does not have an auth authority.");
        }

        if (authority.Contains("/realms/", StringComparison.OrdinalIgnoreCase))
        {
            return $"{authority}/protocol/openid-connect/token";
        }

        if (string.IsNullOrWhiteSpace(profile.AuthServer.Realm))
        {
            throw new InvalidOperationException("The active server profile does not specify a Keycloak realm.");
        }

        return $"{authority}/realms/{profile.AuthServer.Realm.Trim()}/protocol/openid-connect/token";
    }

    /// <summary>
    /// Tells the sync bridge, in order, about the active profile, the bound user and an
    /// authenticated session under the canonical sync id. It does nothing when no bridge was
    /// supplied.
    /// </summary>
    private void PushSyncUserState(
        ServerProfile? activeProfile,
        LocalUser localUser,
        string canonicalSyncUserId)
    {
        if (_syncUserStateBridge is null)
        {
            return;
        }

        _syncUserStateBridge.NotifyServerProfileChanged(activeProfile);

        var currentUser = _identityService.CurrentUser;
        // When the identity service's current user is not the bound one, a local wrapper stands in
        // so the bridge still receives the bound user.
        if (!string.Equals(currentUser.UserId, localUser.UserId, StringComparison.Ordinal))
        {
            currentUser = new BoundLocalCurrentUser(localUser);
        }

        _syncUserStateBridge.NotifyUserChanged(currentUser, isGuest: false);
        _syncUserStateBridge.NotifySyncSessionChanged(isAuthenticated: true, syncUserId: canonicalSyncUserId);
    }

    private static string BuildUserInfoEndpoint(ServerProfile profile)
    {
        return $"{NormalizeAuthority(profile.AuthServer.Url, profile.AuthServer.Realm)}/protocol/openid-connect/userinfo";
    }

    /// <summary>
    /// The admin token always comes from the master realm at the server root, whatever realm the
    /// profile targets.
    /// </summary>
    private static string BuildAdminTokenEndpoint(ServerProfile profile)
    {
        return $"{GetKeycloakRoot(profile)}/realms/master/protocol/openid-connect/token";
    }

    /// <summary>
    /// The realm comes from the authority path or the configured realm and is URL-escaped before
    /// being put into the admin path.
    /// </summary>
    private static string BuildAdminUsersEndpoint(ServerProfile profile)
    {
        var keycloakRoot = GetKeycloakRoot(profile);
        var realm = ExtractRealm(NormalizeAuthority(profile.AuthServer.Url, profile.AuthServer.Realm), profile.AuthServer.Realm)
                    ?? throw new InvalidOperationException("The active server profile does not specify a Keycloak realm.");
        return $"{keycloakRoot}/admin/realms/{Uri.EscapeDataString(realm)}/users";
    }

    /// <summary>
    /// Derives the server root by cutting the normalized authority at its first realm segment; for
    /// example, a path ending in /auth/realms/r becomes the same path ending in /auth. GetLeftPart
    /// drops any query or fragment first.
    /// </summary>
    private static string GetKeycloakRoot(ServerProfile profile)
    {
        var authority = NormalizeAuthority(profile.AuthServer.Url, profile.AuthServer.Realm);
        if (!Uri.TryCreate(authority, UriKind.Absolute, out var authorityUri))
        {
            throw new InvalidOperationException("The active server profile has an invalid auth authority.");
        }

        const string realmMarker = "/realms/";
        var path = authorityUri.GetLeftPart(UriPartial.Path);
        var markerIndex = path.IndexOf(realmMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return path.TrimEnd('/');
        }

        return path[..markerIndex].TrimEnd('/');
    }

    /// <summary>
    /// Registration is considered only for a loopback host whose realm matches the demo realm name
    /// case-insensitively; every other server gets the bind-only message without any network call.
    /// </summary>
    private static bool SupportsProgrammaticRegistration(ServerProfile profile)
    {
        var authority = NormalizeAuthority(profile.AuthServer.Url, profile.AuthServer.Realm);
        if (!Uri.TryCreate(authority, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        var realm = ExtractRealm(authority, profile.AuthServer.Realm);
        return (host is "localhost" or "127.0.0.1") &&
               string.Equals(realm, "nextui-demo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the unsupported message without probing for non-demo servers, otherwise the cached
    /// or freshly probed result for this server key.
    /// </summary>
    private async Task<ProgrammaticRegistrationAvailability> GetProgrammaticRegistrationAvailabilityAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        if (!SupportsProgrammaticRegistration(profile))
        {
            return ProgrammaticRegistrationAvailability.Unavailable(
                "This server supports binding an existing remote account. Creating a new remote account is only available for the local NextUI demo identity server.");
        }

        var cacheKey = RemoteSyncServerKey.Create(profile);
        if (_programmaticRegistrationAvailabilityCache.TryGetValue(cacheKey, out var cachedAvailability))
        {
            return cachedAvailability;
        }

        var probedAvailability = await ProbeProgrammaticRegistrationAvailabilityAsync(profile, cancellationToken);
        // Stored without locking, so concurrent first calls for one server may each probe, and the
        // last result written is the one kept.
        _programmaticRegistrationAvailabilityCache[cacheKey] = probedAvailability;
        return probedAvailability;
    }

    /// <summary>
    /// Tries to obtain an admin token to see whether account creation could work. A success status
    /// means available, and any other outcome is wrapped into an unavailable message.
    /// </summary>
    private async Task<ProgrammaticRegistrationAvailability> ProbeProgrammaticRegistrationAvailabilityAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or the probe timeout, and the
        // catch filters below tell the two apart.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probeCts.CancelAfter(ProgrammaticRegistrationProbeTimeout);

        try
        {
            using var adminTokenResponse = await _httpClient.PostAsync(
                BuildAdminTokenEndpoint(profile),
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["client_id"] = "admin-cli",
                    ["username"] = "admin",
                    ["password"] = "admin"
                }),
                probeCts.Token);

            if (adminTokenResponse.IsSuccessStatusCode)
            {
                return ProgrammaticRegistrationAvailability.Available();
            }

            // The error body is read under the probe token as well, so a slow body still counts
            // against the timeout.
            var raw = await adminTokenResponse.Content.ReadAsStringAsync(probeCts.Token);
            var message = FormatRemoteErrorMessage(
                raw,
                $"Remote admin login failed ({(int)adminTokenResponse.StatusCode}).");
            return ProgrammaticRegistrationAvailability.Unavailable(
                BuildProgrammaticRegistrationUnavailableMessage(message));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout, not the caller, cancelled, so the result can be
            // cached as a timeout instead of surfacing as cancellation.
            return ProgrammaticRegistrationAvailability.Unavailable(
                "Creating a new remote account is currently unavailable because the active demo identity server did not respond in time. Sign in with an existing remote account instead.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Catches everything except cancellation requested by the caller, which propagates to
            // the caller.
            return ProgrammaticRegistrationAvailability.Unavailable(
                BuildProgrammaticRegistrationUnavailableMessage(ex.Message));
        }
    }

    /// <summary>
    /// Gets a master-realm admin token, posts the new user with a permanent password, and on
    /// success looks the user up to finalize it. A 409 conflict becomes a duplicate username or
    /// email message, and other failures carry the formatted server error.
    /// </summary>
    private async Task CreateRemoteUserAsync(
        ServerProfile profile,
        string username,
        string password,
        string firstName,
        string lastName,
        string email,
        CancellationToken cancellationToken)
    {
        using var adminTokenResponse = await _httpClient.PostAsync(
            BuildAdminTokenEndpoint(profile),
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = "admin-cli",
                ["username"] = "admin",
                ["password"] = "admin"
            }),
            cancellationToken);
        if (!adminTokenResponse.IsSuccessStatusCode)
        {
            var adminRaw = await adminTokenResponse.Content.ReadAsStringAsync(cancellationToken);
            var adminMessage = FormatRemoteErrorMessage(
                adminRaw,
                $"Remote admin login failed ({(int)adminTokenResponse.StatusCode}).");
            throw new InvalidOperationException(adminMessage);
        }

        var adminTokenPayload = await adminTokenResponse.Content.ReadFromJsonAsync<TokenResponsePayload>(JsonOptions, cancellationToken)
                                 ?? throw new InvalidOperationException("Remote admin login returned an empty token response.");

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildAdminUsersEndpoint(profile));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            adminTokenPayload.AccessToken);
        // emailVerified is true whenever an email is present, which for this path is always since
        // the caller requires one.
        request.Content = JsonContent.Create(new
        {
            username,
            email,
            enabled = true,
            emailVerified = !string.IsNullOrWhiteSpace(email),
            firstName,
            lastName,
            requiredActions = Array.Empty<string>(),
            credentials = new[]
            {
                new
                {
                    type = "password",
                    value = password,
                    temporary = false
                }
            }
        });

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            // If the lookup finds no id, finalization is skipped silently and the account is left
            // as created.
            var remoteUserId = await FindRemoteUserIdAsync(profile, adminTokenPayload.AccessToken, username, cancellationToken);
            if (!string.IsNullOrWhiteSpace(remoteUserId))
            {
                await EnsureRemoteUserReadyForPasswordGrantAsync(
                    profile,
                    adminTokenPayload.AccessToken,
                    remoteUserId,
                    username,
                    password,
                    firstName,
                    lastName,
                    email,
                    cancellationToken);
            }

            return;
        }

        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new InvalidOperationException("A remote user with that username or email already exists.");
        }

        var message = FormatRemoteErrorMessage(raw, $"Creating the remote account failed ({(int)response.StatusCode}).");
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Looks the user up by exact username and returns its id. A failed request, a non-array body
    /// or no element with matching id and username all give null instead of throwing.
    /// </summary>
    private async Task<string?> FindRemoteUserIdAsync(
        ServerProfile profile,
        string adminAccessToken,
        string username,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{BuildAdminUsersEndpoint(profile)}?username={Uri.EscapeDataString(username)}&exact=true");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            adminAccessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var element in document.RootElement.EnumerateArray())
        {
            // The username is compared again ordinally on the client, so only an element with
            // exactly this username is accepted.
            if (element.TryGetProperty("id", out var idElement) &&
                idElement.ValueKind == JsonValueKind.String &&
                element.TryGetProperty("username", out var usernameElement) &&
                usernameElement.ValueKind == JsonValueKind.String &&
                string.Equals(usernameElement.GetString(), username, StringComparison.Ordinal))
            {
                return idElement.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Rewrites the user with no required actions and enabled set, then resets the password as
    /// non-temporary. Pending required actions or a temporary password would make the following
    /// password-grant sign-in fail.
    /// </summary>
    private async Task EnsureRemoteUserReadyForPasswordGrantAsync(
        ServerProfile profile,
        string adminAccessToken,
        string userId,
        string username,
        string password,
        string firstName,
        string lastName,
        string email,
        CancellationToken cancellationToken)
    {
        using (var userRequest = new HttpRequestMessage(
                   HttpMethod.Put,
                   $"{BuildAdminUsersEndpoint(profile)}/{Uri.EscapeDataString(userId)}"))
        {
            userRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                adminAccessToken);
            userRequest.Content = JsonContent.Create(new
            {
                id = userId,
                username,
                email,
                enabled = true,
                emailVerified = !string.IsNullOrWhiteSpace(email),
                firstName,
                lastName,
                requiredActions = Array.Empty<string>()
            });

            using var userResponse = await _httpClient.SendAsync(userRequest, cancellationToken);
            if (!userResponse.IsSuccessStatusCode)
            {
                var raw = await userResponse.Content.ReadAsStringAsync(cancellationToken);
                var message = FormatRemoteErrorMessage(
                    raw,
                    $"Finalizing the remote account failed ({(int)userResponse.StatusCode}).");
                throw new InvalidOperationException(message);
            }
        }

        // Disposed explicitly in the finally block below instead of through a using declaration;
        // the effect is the same.
        var passwordRequest = new HttpRequestMessage(
            HttpMethod.Put,
            $"{BuildAdminUsersEndpoint(profile)}/{Uri.EscapeDataString(userId)}/reset-password");
        try
        {
            passwordRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                adminAccessToken);
            passwordRequest.Content = JsonContent.Create(new
            {
                type = "password",
                value = password,
                temporary = false
            });

            using var passwordResponse = await _httpClient.SendAsync(passwordRequest, cancellationToken);
            if (!passwordResponse.IsSuccessStatusCode)
            {
                var raw = await passwordResponse.Content.ReadAsStringAsync(cancellationToken);
                var message = FormatRemoteErrorMessage(
                    raw,
                    $"Setting the remote account password failed ({(int)passwordResponse.StatusCode}).");
                throw new InvalidOperationException(message);
            }
        }
        finally
        {
            passwordRequest.Dispose();
        }
    }

    /// <summary>
    /// Prefers error_description, then message, from a JSON object body, and otherwise uses the
    /// trimmed raw text. Non-JSON text and JSON that is not an object both fall through to the raw
    /// text, and a blank body gives the fallback.
    /// </summary>
    private static string FormatRemoteErrorMessage(string raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("error_description", out var errorDescription) &&
                    errorDescription.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(errorDescription.GetString()))
                {
                    return errorDescription.GetString()!;
                }

                if (document.RootElement.TryGetProperty("message", out var message) &&
                    message.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(message.GetString()))
                {
                    return message.GetString()!;
                }
            }
        }
        catch (JsonException)
        {
        }

        return raw.Trim();
    }

    /// <summary>
    /// Trailing periods are stripped so the reason sits inside the parentheses without doubling
    /// punctuation; a reason ending in "." is embedded without it.
    /// </summary>
    private static string BuildProgrammaticRegistrationUnavailableMessage(string? reason)
    {
        var normalizedReason = string.IsNullOrWhiteSpace(reason)
            ? null
            : reason.Trim().TrimEnd('.');

        if (string.IsNullOrWhiteSpace(normalizedReason))
        {
            return "Creating a new remote account is currently unavailable from the active sync server. Sign in with an existing remote account instead.";
        }

        return $"Creating a new remote account is currently unavailable from the active sync server ({normalizedReason}). Sign in with an existing remote account instead.";
    }

    /// <summary>
    /// Splits on spaces into the first word and the rest. A single word gets the username as its
    /// last name, and an empty input uses the username for both.
    /// </summary>
    private static (string FirstName, string LastName) SplitDisplayName(string displayName, string username)
    {
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return (username, username);
        }

        if (parts.Length == 1)
        {
            return (parts[0], username);
        }

        return (parts[0], string.Join(' ', parts.Skip(1)));
    }

    /// <summary>
    /// Appends /realms/{realm} unless the URL already contains a realm path or no realm is
    /// configured, after trimming whitespace and trailing slashes; a base ending in "/" with realm
    /// r becomes base/realms/r.
    /// </summary>
    private static string NormalizeAuthority(string authority, string? realm)
    {
        var normalized = authority.Trim().TrimEnd('/');
        if (normalized.Contains("/realms/", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        if (string.IsNullOrWhiteSpace(realm))
        {
            return normalized;
        }

        return $"{normalized}/realms/{realm.Trim()}";
    }

    /// <summary>
    /// Reads claims from the token's payload segment. The issuer falls back to the profile
    /// authority, the client id to azp, then client_id, then the profile value, and the display
    /// name to the preferred username. A missing subject triggers a userinfo request.
    /// </summary>
    private async Task<RemoteIdentitySnapshot> ParseRemoteIdentityAsync(
        ServerProfile? profile,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Fewer than two segments, which includes an empty access token, cannot hold a payload and
        // is rejected.
        var segments = accessToken.Split('.');
        if (segments.Length < 2)
        {
            throw new InvalidOperationException("Access token is not a valid JWT.");
        }

        // Only the payload is decoded; invalid base64 or JSON throws here and the caller reports
        // it as a parsing failure.
        var payloadJson = System.Text.Encoding.UTF8.GetString(DecodeBase64Url(segments[1]));
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;
        var issuer = GetString(root, "iss") ?? NormalizeAuthority(profile!.AuthServer.Url, profile.AuthServer.Realm);
        var clientId = GetString(root, "azp") ?? GetString(root, "client_id") ?? profile!.AuthServer.ClientId;
        var snapshot = new RemoteIdentitySnapshot
        {
            Issuer = issuer,
            Subject = GetString(root, "sub") ?? string.Empty,
            ClientId = clientId,
            Realm = ExtractRealm(issuer, profile!.AuthServer.Realm),
            PreferredUsername = GetString(root, "preferred_username"),
            DisplayName = GetString(root, "name") ?? GetString(root, "preferred_username"),
            Email = GetString(root, "email")
        };

        if (!string.IsNullOrWhiteSpace(snapshot.Subject))
        {
            return snapshot;
        }

        return await PopulateSubjectFromUserInfoAsync(profile!, accessToken, snapshot, cancellationToken);
    }

    /// <summary>
    /// Calls the userinfo endpoint with the access token to get the subject. Both a failed request
    /// and a response without sub throw, and the ??= assignments fill only fields the token left
    /// empty.
    /// </summary>
    private async Task<RemoteIdentitySnapshot> PopulateSubjectFromUserInfoAsync(
        ServerProfile profile,
        string accessToken,
        RemoteIdentitySnapshot snapshot,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUserInfoEndpoint(profile));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Access token does not contain a 'sub' claim and userinfo lookup failed ({(int)response.StatusCode}).");
        }

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        var subject = GetString(root, "sub");
        if (string.IsNullOrWhiteSpace(subject))
        {
            throw new InvalidOperationException("Remote userinfo response does not contain a 'sub' claim.");
        }

        snapshot.Subject = subject;
        snapshot.PreferredUsername ??= GetString(root, "preferred_username");
        snapshot.DisplayName ??= GetString(root, "name") ?? snapshot.PreferredUsername;
        snapshot.Email ??= GetString(root, "email");
        return snapshot;
    }

    /// <summary>
    /// Returns a property's value only when it is a JSON string; numbers, null and missing
    /// properties all give null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding from the length remainder; for
    /// example, a 10-character segment has remainder 2 and gets "==" to reach 12.
    /// </summary>
    private static byte[] DecodeBase64Url(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 is never valid base64, gets no padding and makes FromBase64String
        // throw.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Returns whatever follows the first realm segment with slashes trimmed, so an issuer ending
    /// in /realms/r/ gives r; without that segment the fallback is returned, possibly null.
    /// </summary>
    private static string? ExtractRealm(string issuer, string? fallbackRealm)
    {
        const string marker = "/realms/";
        var markerIndex = issuer.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            return issuer[(markerIndex + marker.Length)..].Trim('/');
        }

        return fallbackRealm;
    }

    /// <summary>
    /// A positive lifetime becomes an absolute UTC time from now, so 300 gives now plus five
    /// minutes; 0 or a negative value gives null.
    /// </summary>
    private static DateTimeOffset? GetExpiry(int seconds)
    {
        return seconds > 0 ? DateTimeOffset.UtcNow.AddSeconds(seconds) : null;
    }

    /// <summary>
    /// Exactly one of the two values is set: a user on success, a message on failure.
    /// </summary>
    private sealed record BindingResolution(LocalUser? LocalUser, string? ErrorMessage)
    {
        public static BindingResolution Success(LocalUser localUser) => new(localUser, null);

        public static BindingResolution Fail(string errorMessage) => new(null, errorMessage);
    }

    /// <summary>
    /// Represents the bound local user to the sync bridge as authenticated but with no roles,
    /// groups, claims or permissions. Its Changed event discards subscribers because the wrapped
    /// values never change through it.
    /// </summary>
    private sealed class BoundLocalCurrentUser(LocalUser user) : ICurrentUser
    {
        public bool IsAuthenticated => true;
        public string UserId => user.UserId;
        public string? DisplayName => user.DisplayName;
        public string? Email => user.Email;
        public string? AvatarUrl => user.AvatarUrl;
        public IReadOnlyList<string> Roles { get; } = [];
        public IReadOnlyList<string> Groups { get; } = [];
        public IReadOnlyDictionary<string, string> Claims { get; } = new Dictionary<string, string>();
        public event Action? Changed
        {
            add { }
            remove { }
        }
        public bool IsInRole(string role) => false;
        public bool IsInGroup(string group) => false;
        public bool HasPermission(string permission) => false;
        public IReadOnlyList<string> GetClientRoles(string clientId) => [];
        public bool HasClientRole(string clientId, string role) => false;
    }

    /// <summary>
    /// Message is null when available and set when unavailable, so callers can show it directly or
    /// fall back to their own text.
    /// </summary>
    private sealed record ProgrammaticRegistrationAvailability(bool IsAvailable, string? Message)
    {
        public static ProgrammaticRegistrationAvailability Available() => new(true, null);

        public static ProgrammaticRegistrationAvailability Unavailable(string message) => new(false, message);
    }

    /// <summary>
    /// Lifetimes absent from the response stay 0, which GetExpiry maps to no expiry.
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

    /// <summary>
    /// Mutable so the userinfo lookup can fill in the subject and any missing names after the token
    /// has been parsed.
    /// </summary>
    private sealed class RemoteIdentitySnapshot
    {
        public string Issuer { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string? Realm { get; set; }
        public string? PreferredUsername { get; set; }
        public string? DisplayName { get; set; }
        public string? Email { get; set; }
    }
}
