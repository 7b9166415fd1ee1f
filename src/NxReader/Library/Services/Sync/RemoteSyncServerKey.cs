/*
 * Builds the string "oidc|authority|clientId|dataServer" from a server profile. The client id and
 * both URLs are trimmed and lower-cased, so equivalent spellings of the same server produce the
 * same key. A missing client id or data server becomes an empty segment.
 */
using NextUI.Identity.ServerProfile;

namespace NxReader.Library.Services.Sync;

public static class RemoteSyncServerKey
{
    public static string Create(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var authority = Normalize(profile.AuthServer.Url);
        var clientId = profile.AuthServer.ClientId?.Trim().ToLowerInvariant()
            ?? string.Empty;
        var dataServer = Normalize(profile.DataServer?.Url);
        return $"oidc|{authority}|{clientId}|{dataServer}";
    }

    private static string Normalize(string? value)
    {
        var normalized = value?.Trim().TrimEnd('/').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // A value that does not parse as an absolute URI is returned only trimmed and lower-cased.
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            return normalized;
        }

        var builder = new UriBuilder(uri);
        if (builder.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            builder.Host = "localhost";
        }

        return builder.Uri.ToString().TrimEnd('/').ToLowerInvariant();
    }
}
