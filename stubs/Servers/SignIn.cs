// Stand-in for the sync server's sign-in server (an OpenID Connect server shaped like Keycloak):
// the token endpoint (grant_type=password and refresh_token) answering with unsigned JWTs, userinfo,
// and the admin calls that creating an account makes. Accounts live in memory, per realm; the admin
// account is admin/admin in the master realm; `SignIn:Users:<realm>:<username>=<password>` seeds
// accounts.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Servers;

public static class SignInServer
{
    private const int AccessTokenSeconds = 300;
    private const int RefreshTokenSeconds = 1800;

    private sealed class Account
    {
        public required string Id { get; init; }
        public required string Realm { get; init; }
        public required string Username { get; set; }
        public string? Password { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        public string Name => string.Join(' ', new[] { FirstName, LastName }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private sealed record RefreshGrant(string AccountId, string ClientId, DateTimeOffset ExpiresAt);

    public static void MapSignIn(this WebApplication app)
    {
        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.Ordinal);
        var refreshGrants = new ConcurrentDictionary<string, RefreshGrant>(StringComparer.Ordinal);
        var gate = new object();

        accounts["master/admin"] = new Account { Id = Guid.NewGuid().ToString(), Realm = "master", Username = "admin", Password = "admin" };
        foreach (var realm in app.Configuration.GetSection("SignIn:Users").GetChildren())
        {
            foreach (var user in realm.GetChildren())
            {
                accounts[$"{realm.Key}/{user.Key}"] = new Account
                {
                    Id = Guid.NewGuid().ToString(), Realm = realm.Key, Username = user.Key, Password = user.Value
                };
            }
        }

        string Issuer(HttpContext context, string realm) =>
            $"{context.Request.Scheme}://{context.Request.Host}/realms/{realm}";

        IResult Error(int status, string error, string description) =>
            Results.Json(new { error, error_description = description }, statusCode: status);

        IResult IssueTokens(HttpContext context, Account account, string clientId)
        {
            var now = DateTimeOffset.UtcNow;
            var payload = new JsonObject
            {
                ["iss"] = Issuer(context, account.Realm),
                ["sub"] = account.Id,
                ["azp"] = clientId,
                ["preferred_username"] = account.Username,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddSeconds(AccessTokenSeconds).ToUnixTimeSeconds(),
                ["jti"] = Guid.NewGuid().ToString()
            };
            if (!string.IsNullOrWhiteSpace(account.Email)) payload["email"] = account.Email;
            if (!string.IsNullOrWhiteSpace(account.Name)) payload["name"] = account.Name;

            // The refresh token is an opaque hex string made from two GUIDs, whereas Keycloak
            // issues its refresh tokens as JWTs.
            var refreshToken = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
            refreshGrants[refreshToken] = new RefreshGrant(account.Id, clientId, now.AddSeconds(RefreshTokenSeconds));
            return Results.Json(new
            {
                access_token = $"{Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Base64Url(payload.ToJsonString())}.",
                token_type = "Bearer",
                expires_in = AccessTokenSeconds,
                refresh_token = refreshToken,
                refresh_expires_in = RefreshTokenSeconds
            });
        }

        app.MapPost("/realms/{realm}/protocol/openid-connect/token", async (HttpContext context, string realm) =>
        {
            var form = await context.Request.ReadFormAsync();
            // Any client_id is accepted; Keycloak rejects a client it does not know.
            var clientId = form["client_id"].ToString();
            switch (form["grant_type"].ToString())
            {
                case "password":
                {
                    var found = accounts.TryGetValue($"{realm}/{form["username"]}", out var account);
                    if (!found || account!.Password is null || account.Password != form["password"].ToString())
                        return Error(401, "invalid_grant", "Invalid user credentials");
                    return IssueTokens(context, account, clientId);
                }
                case "refresh_token":
                {
                    // A refresh token is used once: the answer carries a new one.
                    if (!refreshGrants.TryRemove(form["refresh_token"].ToString(), out var grant) ||
                        grant.ExpiresAt <= DateTimeOffset.UtcNow ||
                        grant.ClientId != clientId)
                        return Error(400, "invalid_grant", "Token is not active");
                    var account = accounts.Values.FirstOrDefault(candidate => candidate.Id == grant.AccountId && candidate.Realm == realm);
                    return account is null
                        ? Error(400, "invalid_grant", "Token is not active")
                        : IssueTokens(context, account, clientId);
                }
                default:
                    return Error(400, "unsupported_grant_type", "Unsupported grant_type");
            }
        });

        Account? Bearer(HttpContext context, string realm)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            var segments = header["Bearer ".Length..].Split('.');
            if (segments.Length < 2) return null;
            try
            {
                // The claims are read without checking any signature, unlike Keycloak.
                var payload = JsonNode.Parse(Base64UrlDecode(segments[1]))!;
                if (payload["iss"]?.GetValue<string>() != Issuer(context, realm) ||
                    payload["exp"]?.GetValue<long>() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return null;
                var subject = payload["sub"]?.GetValue<string>();
                return accounts.Values.FirstOrDefault(account => account.Id == subject && account.Realm == realm);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                return null;
            }
        }

        app.MapGet("/realms/{realm}/protocol/openid-connect/userinfo", (HttpContext context, string realm) =>
        {
            var account = Bearer(context, realm);
            if (account is null) return Results.Unauthorized();
            return Results.Json(new
            {
                sub = account.Id,
                preferred_username = account.Username,
                email = account.Email,
                name = string.IsNullOrWhiteSpace(account.Name) ? null : account.Name
            });
        });

        // Admin calls need only a master-realm token for a user named admin; Keycloak checks the
        // token's roles instead.
        bool IsAdmin(HttpContext context) => Bearer(context, "master") is { Username: "admin" };

        app.MapPost("/admin/realms/{realm}/users", async (HttpContext context, string realm) =>
        {
            if (!IsAdmin(context)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var username = body?["username"]?.GetValue<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(username)) return Results.Json(new { errorMessage = "User name is missing" }, statusCode: 400);
            var email = body?["email"]?.GetValue<string>();
            var password = body?["credentials"]?.AsArray()
                .FirstOrDefault(credential => credential?["type"]?.GetValue<string>() == "password")?["value"]?.GetValue<string>();
            lock (gate)
            {
                // User names are compared exactly as given, case included, whereas Keycloak stores
                // them in lower case.
                if (accounts.Values.Any(account => account.Realm == realm &&
                        (account.Username == username ||
                         (!string.IsNullOrWhiteSpace(email) && string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase)))))
                    return Results.Json(new { errorMessage = "User exists with same username or email" }, statusCode: 409);
                var created = new Account
                {
                    Id = Guid.NewGuid().ToString(),
                    Realm = realm,
                    Username = username,
                    Password = password,
                    Email = email,
                    FirstName = body?["firstName"]?.GetValue<string>(),
                    LastName = body?["lastName"]?.GetValue<string>()
                };
                accounts[$"{realm}/{username}"] = created;
                return Results.Created($"/admin/realms/{realm}/users/{created.Id}", null);
            }
        });

        app.MapGet("/admin/realms/{realm}/users", (HttpContext context, string realm, string? username) =>
        {
            if (!IsAdmin(context)) return Results.Unauthorized();
            // The username filter matches only the exact name; Keycloak's filter searches by
            // substring unless exact=true is sent.
            return Results.Json(accounts.Values
                .Where(account => account.Realm == realm && (username is null || account.Username == username))
                .Select(account => new { id = account.Id, username = account.Username, email = account.Email }));
        });

        app.MapPut("/admin/realms/{realm}/users/{id}", async (HttpContext context, string realm, string id) =>
        {
            if (!IsAdmin(context)) return Results.Unauthorized();
            var account = accounts.Values.FirstOrDefault(candidate => candidate.Id == id && candidate.Realm == realm);
            if (account is null) return Results.NotFound();
            var body = await JsonNode.ParseAsync(context.Request.Body);
            account.Email = body?["email"]?.GetValue<string>() ?? account.Email;
            account.FirstName = body?["firstName"]?.GetValue<string>() ?? account.FirstName;
            account.LastName = body?["lastName"]?.GetValue<string>() ?? account.LastName;
            return Results.NoContent();
        });

        app.MapPut("/admin/realms/{realm}/users/{id}/reset-password", async (HttpContext context, string realm, string id) =>
        {
            if (!IsAdmin(context)) return Results.Unauthorized();
            var account = accounts.Values.FirstOrDefault(candidate => candidate.Id == id && candidate.Realm == realm);
            if (account is null) return Results.NotFound();
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var password = body?["value"]?.GetValue<string>();
            if (string.IsNullOrEmpty(password)) return Results.BadRequest();
            account.Password = password;
            return Results.NoContent();
        });
    }

    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Base64UrlDecode(string segment)
    {
        var normalized = segment.Replace('-', '+').Replace('_', '/');
        normalized += (normalized.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
    }
}
