/*
 * Keeps access tokens in memory, each stored under up to two keys: a local-user key
 * "localUserId|serverKey" and a sync-user key "sync:syncUserId|serverKey". Store and Remove act on
 * both keys and skip any key whose id or server key is blank. Every lookup goes through
 * TryGetValidToken, which deletes an entry once its expiry falls within the given skew of the
 * current time. Entries with no expiry never lapse. TryGetSingleServerToken scans all keys ending
 * in "|serverKey" and succeeds only when exactly one distinct valid token remains.
 */
using System.Collections.Concurrent;

namespace NxReader.Library.Services.Sync;

public sealed class RemoteSyncAccessTokenCache
{
    /// <summary>
    /// Ordinal comparison, so ids that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedToken> _tokens =
        new(StringComparer.Ordinal);

    public void Store(
        string localUserId,
        string serverKey,
        string accessToken,
        DateTimeOffset? expiresAt,
        string? syncUserId = null)
    {
        // A blank token is dropped before either key is written, so no entry ever holds one.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        StoreCore(
            CreateLocalUserCacheKey(localUserId, serverKey),
            accessToken,
            expiresAt);
        // With no syncUserId the key comes back null and StoreCore skips it, so only the
        // local-user entry is written.
        StoreCore(
            CreateSyncUserCacheKey(syncUserId, serverKey),
            accessToken,
            expiresAt);
    }

    public bool TryGetValidLocalUserToken(
        string localUserId,
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan expirySkew,
        out string accessToken)
    {
        return TryGetValidToken(
            CreateLocalUserCacheKey(localUserId, serverKey),
            utcNow,
            expirySkew,
            out accessToken!);
    }

    public bool TryGetValidSyncUserToken(
        string syncUserId,
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan expirySkew,
        out string accessToken)
    {
        return TryGetValidToken(
            CreateSyncUserCacheKey(syncUserId, serverKey),
            utcNow,
            expirySkew,
            out accessToken!);
    }

    public bool TryGetSingleServerToken(
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan expirySkew,
        out string? accessToken)
    {
        accessToken = null;
        if (string.IsNullOrWhiteSpace(serverKey))
        {
            return false;
        }

        // Both key forms end in "|" plus the server key, so one suffix test finds local-user and
        // sync-user entries alike.
        var suffix = "|" + serverKey;
        // Expired entries met during this scan are removed as a side effect of TryGetValidToken.
        var tokens = _tokens.Keys
            .Where(key => key.EndsWith(suffix, StringComparison.Ordinal))
            .Select(key => TryGetValidToken(key, utcNow, expirySkew, out var token)
                ? token
                : null)
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // One user stored under both keys gives the same token twice, and Distinct reduces it to
        // one, so the count is 1. Two users with different tokens give 2, and no valid entries
        // give 0; both fail.
        if (tokens.Count != 1)
        {
            return false;
        }

        accessToken = tokens[0];
        return true;
    }

    public void Remove(
        string localUserId,
        string serverKey,
        string? syncUserId = null)
    {
        RemoveCore(CreateLocalUserCacheKey(localUserId, serverKey));
        RemoveCore(CreateSyncUserCacheKey(syncUserId, serverKey));
    }

    public IReadOnlyList<string> GetCacheKeysSnapshot()
    {
        return _tokens.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
    }

    private bool TryGetValidToken(
        string? cacheKey,
        DateTimeOffset utcNow,
        TimeSpan expirySkew,
        out string? accessToken)
    {
        accessToken = null;
        if (string.IsNullOrWhiteSpace(cacheKey) ||
            !_tokens.TryGetValue(cacheKey, out var cachedToken))
        {
            return false;
        }

        // Example: expiry 12:00, utcNow 11:58 and skew 5 minutes give 12:00 <= 12:03, so the entry
        // is removed and the lookup fails.
        if (cachedToken.ExpiresAt is { } cachedExpiry &&
            cachedExpiry <= utcNow.Add(expirySkew))
        {
            _tokens.TryRemove(cacheKey, out _);
            return false;
        }

        accessToken = cachedToken.AccessToken;
        return !string.IsNullOrWhiteSpace(accessToken);
    }

    private void StoreCore(
        string? cacheKey,
        string accessToken,
        DateTimeOffset? expiresAt)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        // Overwrites any entry already under this key.
        _tokens[cacheKey] = new CachedToken(accessToken, expiresAt);
    }

    private void RemoveCore(string? cacheKey)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        _tokens.TryRemove(cacheKey, out _);
    }

    private static string? CreateLocalUserCacheKey(
        string? localUserId,
        string serverKey)
    {
        if (string.IsNullOrWhiteSpace(localUserId) ||
            string.IsNullOrWhiteSpace(serverKey))
        {
            return null;
        }

        return localUserId + "|" + serverKey;
    }

    private static string? CreateSyncUserCacheKey(
        string? syncUserId,
        string serverKey)
    {
        if (string.IsNullOrWhiteSpace(syncUserId) ||
            string.IsNullOrWhiteSpace(serverKey))
        {
            return null;
        }

        // The "sync:" prefix keeps a sync-user key apart from a local-user key with the same id
        // text.
        return "sync:" + syncUserId + "|" + serverKey;
    }

    private sealed record CachedToken(
        string AccessToken,
        DateTimeOffset? ExpiresAt);
}
