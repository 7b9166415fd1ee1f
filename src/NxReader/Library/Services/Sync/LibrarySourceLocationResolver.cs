/*
 * Turns local library roots and book files into provider-tagged sync records, and turns stored
 * source records back into root registrations on this machine. ResolveSource writes camelCase
 * location JSON. TryParseSourceLocation reads that JSON back, also accepting PascalCase keys.
 * ResolveReplayPath then picks a local directory: first a path rebuilt under the current user's
 * home for cloud providers, then the stored absolute path. The home directory comes from an
 * injectable delegate, so replay paths can be computed against any home.
 */
using CyveRel.Services.LocalLibrary;

namespace NxReader.Library.Services.Sync;

public sealed class LibrarySourceLocationResolver : ILibrarySourceLocationResolver
{
    /// <summary>
    /// Called on every replay-path build, not cached, so a changed environment is picked up on the
    /// next call.
    /// </summary>
    private readonly Func<string?> _currentUserHomePathProvider;

    /// <summary>
    /// Passing null selects GetCurrentUserHomePath; passing a delegate lets callers supply a fixed
    /// home directory.
    /// </summary>
    public LibrarySourceLocationResolver(Func<string?>? currentUserHomePathProvider = null)
    {
        _currentUserHomePathProvider = currentUserHomePathProvider ?? GetCurrentUserHomePath;
    }

    public ResolvedLibrarySourceLocation ResolveSource(LocalLibraryRoot root)
    {
        // Provider, stable key and cloud anchors all come from the metadata resolver; only the
        // display name is computed here.
        var metadata = LocalLibraryRootProviderMetadataResolver.Resolve(root);
        var displayName = BuildDisplayName(root.Path);
        // The anonymous type's property names become the camelCase keys that
        // TryParseSourceLocation looks for first.
        var locationJson = System.Text.Json.JsonSerializer.Serialize(new
        {
            path = root.Path,
            shared = root.Shared,
            provider = metadata.Provider,
            providerStableSourceKey = metadata.StableSourceKey,
            container = metadata.Container,
            account = metadata.Account,
            providerRootRelativePath = metadata.ProviderRootRelativePath
        });

        return new ResolvedLibrarySourceLocation(
            metadata.Provider,
            metadata.StableSourceKey,
            displayName,
            locationJson);
    }

    public ResolvedContentBindingLocation ResolveBinding(LocalLibraryRoot? root, LocalBookInfo info)
    {
        // An explicit root wins; otherwise the path recorded on the book itself is used.
        var rootPath = root?.Path ?? info.Book.RootPath;
        // Books without a relative path are bound by file name alone, e.g. FilePath
        // "/lib/a/b.epub" gives "b.epub".
        var fileRelativePath = string.IsNullOrWhiteSpace(info.Book.RelativePath)
            ? Path.GetFileName(info.Book.FilePath)
            : info.Book.RelativePath;

        // With no root at all, the binding is treated as plain local files and carries no provider
        // item id.
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return new ResolvedContentBindingLocation(
                LibrarySourceLocationResolver.Providers.LocalFileSystem,
                NormalizeRelativePath(fileRelativePath));
        }

        // Without a root object, metadata can only be inferred from the path string.
        var metadata = root == null
            ? LocalLibraryRootProviderMetadataResolver.Resolve(rootPath)
            : LocalLibraryRootProviderMetadataResolver.Resolve(root);
        // A provider sub-root is prefixed, e.g. "Books" plus "sf/dune.epub" gives
        // "Books/sf/dune.epub".
        var providerRelativePath = string.IsNullOrWhiteSpace(metadata.ProviderRootRelativePath)
            ? NormalizeRelativePath(fileRelativePath)
            : JoinRelativePath(metadata.ProviderRootRelativePath, fileRelativePath);
        // An item id already stored on the book is kept; only books without one get an id derived
        // from metadata and relative path.
        var providerItemId = !string.IsNullOrWhiteSpace(info.Book.ProviderItemId)
            ? info.Book.ProviderItemId
            : LocalLibraryRootProviderMetadataResolver.BuildProviderItemId(metadata, fileRelativePath);

        return new ResolvedContentBindingLocation(
            metadata.Provider,
            providerRelativePath,
            providerItemId);
    }

    /// <summary>
    /// Only iCloud Drive, Google Drive and OneDrive sources pass; local and Android document
    /// sources are rejected here but accepted by TryResolveExistingRootRegistration.
    /// </summary>
    public bool TryCreateRootRegistration(LibrarySourceSyncEntity? source, out LocalLibraryRootRegistration? registration)
    {
        registration = null;
        if (source == null || string.IsNullOrWhiteSpace(source.LocationJson))
        {
            return false;
        }

        var provider = source.Provider;
        if (!IsReplayableExternalProvider(provider))
        {
            return false;
        }

        // The try covers JSON parsing, so malformed LocationJson makes the method return false
        // instead of throwing.
        try
        {
            if (!TryParseSourceLocation(source, out var location))
            {
                return false;
            }

            var replayRootPath = ResolveReplayPath(location);
            if (string.IsNullOrWhiteSpace(replayRootPath))
            {
                return false;
            }

            // The registration carries no shared flag; the materializer applies the one written by
            // ResolveSource to the root afterwards.
            registration = new LocalLibraryRootRegistration(
                replayRootPath!,
                Provider: location.Provider,
                ProviderStableSourceKey: location.ProviderStableSourceKey,
                ProviderContainer: location.Container,
                ProviderAccount: location.Account,
                ProviderRootRelativePath: location.ProviderRootRelativePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Differs from TryCreateRootRegistration only in skipping the provider gate, so local_fs and
    /// android_documents sources also resolve.
    /// </summary>
    public bool TryResolveExistingRootRegistration(LibrarySourceSyncEntity? source, out LocalLibraryRootRegistration? registration)
    {
        registration = null;
        if (source == null || string.IsNullOrWhiteSpace(source.LocationJson))
        {
            return false;
        }

        try
        {
            if (!TryParseSourceLocation(source, out var location))
            {
                return false;
            }

            var replayRootPath = ResolveReplayPath(location);
            if (string.IsNullOrWhiteSpace(replayRootPath))
            {
                return false;
            }

            registration = new LocalLibraryRootRegistration(
                replayRootPath!,
                Provider: location.Provider,
                ProviderStableSourceKey: location.ProviderStableSourceKey,
                ProviderContainer: location.Container,
                ProviderAccount: location.Account,
                ProviderRootRelativePath: location.ProviderRootRelativePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Names are tried in order and the first property holding a JSON string wins; numbers, nulls
    /// or objects under that name are skipped.
    /// </summary>
    private static string? TryGetString(
        System.Text.Json.JsonElement root,
        params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Callers must have checked LocationJson is not blank; Parse throws on invalid JSON and the
    /// callers' catch turns that into false.
    /// </summary>
    private static bool TryParseSourceLocation(
        LibrarySourceSyncEntity source,
        out SourceLocation location)
    {
        location = null!;
        using var doc = System.Text.Json.JsonDocument.Parse(source.LocationJson!);
        var root = doc.RootElement;
        var provider = TryGetString(root, "provider", "Provider");
        // A provider written in the JSON takes precedence over the entity's Provider column.
        var resolvedProvider = string.IsNullOrWhiteSpace(provider) ? source.Provider : provider;
        if (!LibrarySourceLocationResolver.Providers.LocalFileSystem.Equals(resolvedProvider, StringComparison.Ordinal)
            && !IsReplayableExternalProvider(resolvedProvider)
            && !LibrarySourceLocationResolver.Providers.AndroidDocuments.Equals(resolvedProvider, StringComparison.Ordinal))
        {
            return false;
        }

        var path = NormalizeOptionalPath(TryGetString(root, "path", "Path"));
        var container = TryGetString(root, "container", "Container");
        var account = TryGetString(root, "account", "Account");
        var providerRootRelativePath = NormalizeRelativePath(TryGetString(root, "providerRootRelativePath", "ProviderRootRelativePath"));
        var providerStableSourceKey = TryGetString(root, "providerStableSourceKey", "ProviderStableSourceKey");
        // Each provider has its own anchor field. The check only matters when path is blank: a
        // Google Drive location with an account but no path is accepted, and one with neither is
        // rejected.
        var requiredAnchor = resolvedProvider switch
        {
            LibrarySourceLocationResolver.Providers.LocalFileSystem => !string.IsNullOrWhiteSpace(path),
            LibrarySourceLocationResolver.Providers.ICloudDrive => !string.IsNullOrWhiteSpace(container),
            LibrarySourceLocationResolver.Providers.GoogleDrive
                or LibrarySourceLocationResolver.Providers.OneDrive => !string.IsNullOrWhiteSpace(account),
            LibrarySourceLocationResolver.Providers.AndroidDocuments => !string.IsNullOrWhiteSpace(providerStableSourceKey),
            _ => false
        };
        if (string.IsNullOrWhiteSpace(path) && !requiredAnchor)
        {
            return false;
        }

        // Only a missing key triggers rebuilding from the parsed fields; a key present in the JSON
        // is used as is.
        var stableSourceKey = providerStableSourceKey
            ?? LocalLibraryRootProviderMetadataResolver.BuildStableSourceKey(
                resolvedProvider!,
                path,
                container,
                account,
                providerRootRelativePath);

        location = new SourceLocation(
            resolvedProvider!,
            path,
            stableSourceKey,
            container,
            account,
            providerRootRelativePath);
        return true;
    }

    /// <summary>
    /// Candidates are tried in order: the home-based path, then the stored path. The first one that
    /// exists as a directory is returned. Example: home "/Users/a", iCloud container "C", sub-root
    /// "Books" gives "/Users/a/Library/Mobile Documents/C/Books". If that directory is missing but
    /// the stored path exists, the stored path wins. If neither exists, the home-based path is
    /// still returned.
    /// </summary>
    private string? ResolveReplayPath(SourceLocation location)
    {
        var providerRelativeRootPath = BuildProviderReplayPath(location);
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(providerRelativeRootPath))
        {
            candidates.Add(providerRelativeRootPath!);
        }

        if (!string.IsNullOrWhiteSpace(location.Path))
        {
            candidates.Add(location.Path!);
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Case-insensitive de-duplication collapses the local_fs case, where both candidates are
        // the same stored path.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        // No candidate exists on disk, so the first one is returned as the expected location.
        return candidates[0];
    }

    private static bool IsReplayableExternalProvider(string? provider)
    {
        return LibrarySourceLocationResolver.Providers.ICloudDrive.Equals(provider, StringComparison.Ordinal)
            || LibrarySourceLocationResolver.Providers.GoogleDrive.Equals(provider, StringComparison.Ordinal)
            || LibrarySourceLocationResolver.Providers.OneDrive.Equals(provider, StringComparison.Ordinal);
    }

    private string? BuildProviderReplayPath(SourceLocation location)
    {
        // Without a home directory no cloud path can be rebuilt; local_fs still works through the
        // stored path candidate in ResolveReplayPath.
        var homePath = NormalizeOptionalPath(_currentUserHomePathProvider());
        if (string.IsNullOrWhiteSpace(homePath))
        {
            return null;
        }

        // Google Drive and OneDrive share the CloudStorage layout and differ only by account
        // folder. Android documents and any cloud location missing its anchor yield null.
        return location.Provider switch
        {
            LibrarySourceLocationResolver.Providers.LocalFileSystem => location.Path,
            LibrarySourceLocationResolver.Providers.ICloudDrive when !string.IsNullOrWhiteSpace(location.Container)
                => CombineNormalizedPath(
                    homePath,
                    "Library",
                    "Mobile Documents",
                    location.Container!,
                    location.ProviderRootRelativePath),
            LibrarySourceLocationResolver.Providers.GoogleDrive when !string.IsNullOrWhiteSpace(location.Account)
                => CombineNormalizedPath(
                    homePath,
                    "Library",
                    "CloudStorage",
                    location.Account!,
                    location.ProviderRootRelativePath),
            LibrarySourceLocationResolver.Providers.OneDrive when !string.IsNullOrWhiteSpace(location.Account)
                => CombineNormalizedPath(
                    homePath,
                    "Library",
                    "CloudStorage",
                    location.Account!,
                    location.ProviderRootRelativePath),
            _ => null,
        };
    }

    /// <summary>
    /// Tries HOME first, then USERPROFILE, then the framework's user-profile folder, using the
    /// first non-blank value.
    /// </summary>
    private static string? GetCurrentUserHomePath()
    {
        var envHome = Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrWhiteSpace(envHome))
        {
            envHome = Environment.GetEnvironmentVariable("USERPROFILE");
        }

        if (string.IsNullOrWhiteSpace(envHome))
        {
            envHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return NormalizeOptionalPath(envHome);
    }

    /// <summary>
    /// Trailing separators are removed first, so "/books/" yields "books". If no file name remains,
    /// the trimmed path itself is shown.
    /// </summary>
    private static string BuildDisplayName(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrWhiteSpace(name) ? trimmed : name;
    }

    private static string NormalizePath(string path)
        => LocalLibraryRootProviderMetadataResolver.NormalizePath(path);

    private static string? NormalizeOptionalPath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : NormalizePath(path.Trim());

    private static string? NormalizeRelativePath(string? path)
        => LocalLibraryRootProviderMetadataResolver.NormalizeRelativePath(path);

    /// <summary>
    /// Blank parts are dropped rather than producing stray slashes: ("Books", null) gives "Books"
    /// and (null, "a.epub") gives "a.epub".
    /// </summary>
    private static string? JoinRelativePath(string? head, string? tail)
    {
        var normalizedHead = NormalizeRelativePath(head);
        var normalizedTail = NormalizeRelativePath(tail);
        if (string.IsNullOrWhiteSpace(normalizedHead))
        {
            return normalizedTail;
        }

        return string.IsNullOrWhiteSpace(normalizedTail)
            ? normalizedHead
            : $"{normalizedHead}/{normalizedTail}";
    }

    /// <summary>
    /// Blank segments are skipped. Each remaining segment is split on '/', and an absolute segment
    /// contributes a "/" marker so that the result keeps its leading slash. For already-normalized
    /// input, ("/Users/a", "Library", "CloudStorage", "acct", null) gives
    /// "/Users/a/Library/CloudStorage/acct".
    /// </summary>
    private static string CombineNormalizedPath(params string?[] segments)
    {
        var parts = segments
            .Where(static segment => !string.IsNullOrWhiteSpace(segment))
            .SelectMany(static segment =>
            {
                var normalized = NormalizePath(segment!);
                var isAbsolute = normalized.StartsWith("/", StringComparison.Ordinal);
                var segmentParts = normalized
                    .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return isAbsolute
                    ? new[] { "/" }.Concat(segmentParts)
                    : segmentParts;
            })
            .ToList();

        if (parts.Count == 0)
        {
            return string.Empty;
        }

        if (parts[0] == "/")
        {
            return "/" + string.Join('/', parts.Skip(1));
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// Parsed form of LocationJson. The stable key is always filled, either from the JSON or
    /// rebuilt.
    /// </summary>
    private sealed record SourceLocation(
        string Provider,
        string? Path,
        string ProviderStableSourceKey,
        string? Container,
        string? Account,
        string? ProviderRootRelativePath);

    /// <summary>
    /// These strings are persisted in location JSON and compared ordinally, so their exact spelling
    /// and case must not change.
    /// </summary>
    public static class Providers
    {
        public const string LocalFileSystem = "local_fs";
        public const string ICloudDrive = "icloud_drive";
        public const string GoogleDrive = "google_drive";
        public const string OneDrive = "onedrive";
        public const string AndroidDocuments = "android_documents";
    }
}
