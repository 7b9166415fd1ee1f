/*
 * Works out which storage provider a library root belongs to and a key for it that stays the same
 * across machines, then builds identity keys and per-item ids from that key. Callers either pass
 * stored provider fields, which win when a provider name is present, or just a path, which is
 * classified by looking for the "/Library/Mobile Documents/" or "/Library/CloudStorage/" folders.
 * For a cloud folder the stable key is built from the container or account folder plus the path
 * below it, so the user's home prefix is left out. Otherwise the key is the normalized path
 * itself.
 */
namespace CyveRel.Services.LocalLibrary;

/// <summary>
/// Provider and StableSourceKey are always non-blank when built by the resolver; inferred roots use
/// "icloud_drive", "google_drive", "onedrive" or "local_fs", while explicit ones keep whatever
/// trimmed provider text was stored.
/// </summary>
public sealed record LocalLibraryRootProviderMetadata(
    string Provider,
    string StableSourceKey,
    string? Container = null,
    string? Account = null,
    string? ProviderRootRelativePath = null);

public static class LocalLibraryRootProviderMetadataResolver
{
    public static LocalLibraryRootProviderMetadata Resolve(LocalLibraryRoot root)
    {
        return Resolve(
            root.Path,
            root.Provider,
            root.ProviderStableSourceKey,
            root.ProviderContainer,
            root.ProviderAccount,
            root.ProviderRootRelativePath);
    }

    public static LocalLibraryRootProviderMetadata Resolve(LocalLibraryRootRegistration root)
    {
        return Resolve(
            root.Path,
            root.Provider,
            root.ProviderStableSourceKey,
            root.ProviderContainer,
            root.ProviderAccount,
            root.ProviderRootRelativePath);
    }

    public static LocalLibraryRootProviderMetadata Resolve(string path)
    {
        var normalizedPath = NormalizePath(path);
        return InferFromPath(normalizedPath);
    }

    /// <summary>
    /// Trims every field, turning blank ones into null, so stored metadata with stray spaces
    /// resolves the same way as clean metadata.
    /// </summary>
    public static LocalLibraryRootProviderMetadata Resolve(
        string path,
        string? provider,
        string? stableSourceKey,
        string? container,
        string? account,
        string? providerRootRelativePath)
    {
        var normalizedPath = NormalizePath(path);
        var normalizedProvider = NullIfWhiteSpace(provider);
        // With no provider, all the other stored fields are ignored and the result comes from the
        // path alone.
        if (normalizedProvider is null)
        {
            return InferFromPath(normalizedPath);
        }

        var normalizedContainer = NullIfWhiteSpace(container);
        var normalizedAccount = NullIfWhiteSpace(account);
        var normalizedProviderRootRelativePath = NullIfEmpty(NormalizeRelativePath(providerRootRelativePath));
        // A stored stable key is kept as is; only when it is blank is one rebuilt from the other
        // fields.
        var normalizedStableSourceKey =
            NullIfWhiteSpace(stableSourceKey)
            ?? BuildStableSourceKey(
                normalizedProvider,
                normalizedPath,
                normalizedContainer,
                normalizedAccount,
                normalizedProviderRootRelativePath);

        return new LocalLibraryRootProviderMetadata(
            normalizedProvider,
            normalizedStableSourceKey,
            normalizedContainer,
            normalizedAccount,
            normalizedProviderRootRelativePath);
    }

    /// <summary>
    /// Joins with "::", so provider "onedrive" and key "Acct:Docs" give "onedrive::Acct:Docs".
    /// </summary>
    public static string BuildIdentityKey(string provider, string stableSourceKey) => $"{provider}::{stableSourceKey}";

    public static string? BuildIdentityKey(LocalLibraryRoot root)
    {
        return TryBuildIdentityKey(root.Provider, root.ProviderStableSourceKey);
    }

    public static string? BuildIdentityKey(LocalLibraryRootRegistration root)
    {
        return TryBuildIdentityKey(root.Provider, root.ProviderStableSourceKey);
    }

    /// <summary>
    /// Returns null unless both parts are non-blank after trimming.
    /// </summary>
    public static string? TryBuildIdentityKey(string? provider, string? stableSourceKey)
    {
        var normalizedProvider = NullIfWhiteSpace(provider);
        var normalizedStableSourceKey = NullIfWhiteSpace(stableSourceKey);
        return normalizedProvider is not null && normalizedStableSourceKey is not null
            ? BuildIdentityKey(normalizedProvider, normalizedStableSourceKey)
            : null;
    }

    /// <summary>
    /// The iCloud pattern is checked before the CloudStorage one. A path that matches neither, or
    /// that ends right at either folder, comes back as "local_fs".
    /// </summary>
    private static LocalLibraryRootProviderMetadata InferFromPath(string normalizedPath)
    {
        var iCloudRoot = normalizedPath.IndexOf("/Library/Mobile Documents/", StringComparison.OrdinalIgnoreCase);
        if (iCloudRoot >= 0)
        {
            // For "/Users/a/Library/Mobile Documents/C/Books", the suffix "C/Books" gives
            // container "C", remainder "Books" and key "C:Books".
            var suffix = normalizedPath[(iCloudRoot + "/Library/Mobile Documents/".Length)..];
            var segments = SplitSegments(suffix);
            // No segments remain when the path ends exactly at the folder, because NormalizePath
            // has already trimmed the trailing slash and IndexOf then finds nothing.
            if (segments.Count > 0)
            {
                var container = segments[0];
                var remainder = JoinSegments(segments.Skip(1));
                return new LocalLibraryRootProviderMetadata(
                    Provider: "icloud_drive",
                    StableSourceKey: BuildStableSourceKey(
                        "icloud_drive",
                        normalizedPath,
                        container,
                        account: null,
                        providerRootRelativePath: remainder),
                    Container: container,
                    ProviderRootRelativePath: remainder);
            }
        }

        var cloudStorageRoot = normalizedPath.IndexOf("/Library/CloudStorage/", StringComparison.OrdinalIgnoreCase);
        if (cloudStorageRoot >= 0)
        {
            var suffix = normalizedPath[(cloudStorageRoot + "/Library/CloudStorage/".Length)..];
            var segments = SplitSegments(suffix);
            if (segments.Count > 0)
            {
                var account = segments[0];
                // "/Users/a/Library/CloudStorage/OneDrive-Personal/Docs" gives provider "onedrive"
                // and key "OneDrive-Personal:Docs". An unrecognised account folder becomes
                // "local_fs", and BuildStableSourceKey then falls back to the full path, although
                // Account and ProviderRootRelativePath are still filled in.
                var provider = ResolveCloudStorageProvider(account);
                var remainder = JoinSegments(segments.Skip(1));
                return new LocalLibraryRootProviderMetadata(
                    Provider: provider,
                    StableSourceKey: BuildStableSourceKey(provider, normalizedPath, container: null, account: account, providerRootRelativePath: remainder),
                    Account: account,
                    ProviderRootRelativePath: remainder);
            }
        }

        return new LocalLibraryRootProviderMetadata(
            Provider: "local_fs",
            StableSourceKey: normalizedPath);
    }

    public static string BuildStableSourceKey(
        string provider,
        string path,
        string? container,
        string? account,
        string? providerRootRelativePath)
    {
        // Provider names match case-sensitively, so "OneDrive" or a missing container or account
        // falls to the path-based key.
        return provider switch
        {
            "icloud_drive" when !string.IsNullOrWhiteSpace(container) =>
                BuildStableKey(container!, providerRootRelativePath),
            "google_drive" when !string.IsNullOrWhiteSpace(account) =>
                BuildStableKey(account!, providerRootRelativePath),
            "onedrive" when !string.IsNullOrWhiteSpace(account) =>
                BuildStableKey(account!, providerRootRelativePath),
            _ => NormalizePath(path ?? string.Empty)
        };
    }

    public static string? BuildProviderItemId(LocalLibraryRootProviderMetadata metadata, string itemRelativePath)
    {
        // Local roots have no provider item ids; the ordinal comparison means only the exact
        // "local_fs" value is excluded.
        if (string.Equals(metadata.Provider, "local_fs", StringComparison.Ordinal))
        {
            return null;
        }

        var normalizedItemRelativePath = NormalizeRelativePath(itemRelativePath);
        // An item "Sub/a.pdf" under key "C:Books" becomes "C:Books:Sub/a.pdf"; the root item
        // itself gets the bare key.
        return string.IsNullOrWhiteSpace(normalizedItemRelativePath)
            ? metadata.StableSourceKey
            : $"{metadata.StableSourceKey}:{normalizedItemRelativePath}";
    }

    /// <summary>
    /// Only trailing slashes are removed, so "/" becomes an empty string and leading slashes stay.
    /// </summary>
    public static string NormalizePath(string path) => path.Replace('\\', '/').TrimEnd('/');

    /// <summary>
    /// Blank input becomes an empty string; otherwise leading and trailing slashes are stripped, so
    /// "/a/b/" becomes "a/b".
    /// </summary>
    public static string NormalizeRelativePath(string? path) =>
        string.IsNullOrWhiteSpace(path) ? string.Empty : path.Replace('\\', '/').TrimStart('/').TrimEnd('/');

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string ResolveCloudStorageProvider(string account)
    {
        if (account.StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase))
        {
            return "google_drive";
        }

        if (account.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase))
        {
            return "onedrive";
        }

        // Any other account folder is treated as plain local storage.
        return "local_fs";
    }

    private static string BuildStableKey(string head, string? tail)
    {
        return string.IsNullOrWhiteSpace(tail) ? head : $"{head}:{tail}";
    }

    /// <summary>
    /// Empty and whitespace entries are dropped and each entry is trimmed, so " a//b " yields ["a",
    /// "b"].
    /// </summary>
    private static List<string> SplitSegments(string path)
    {
        return NormalizeRelativePath(path)
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    private static string JoinSegments(IEnumerable<string> segments)
    {
        return string.Join('/', segments.Where(static x => !string.IsNullOrWhiteSpace(x)));
    }
}
