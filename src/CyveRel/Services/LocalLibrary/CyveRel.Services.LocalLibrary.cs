/*
 * Describes a library root folder (its path, owner, sharing and provider fields), how one is
 * registered, and which root-entry UI features a platform offers. The default capability service
 * offers manual path entry only, so no root ever needs reconnecting. The access handle pairs a
 * file session over a root with an optional release callback and undoes both when disposed.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyveRel.Services.LocalLibrary;

/// <summary>
/// Default UI capabilities for local library root entry.
/// </summary>
public sealed class DefaultLocalLibraryRootUiCapabilityService : ILocalLibraryRootUiCapabilityService
{
    /// <summary>
    /// Positional record properties are init-only, so this one shared instance is returned to every
    /// caller.
    /// </summary>
    private static readonly LocalLibraryRootUiCapabilities Capabilities = new(
        SupportsManualPathEntry: true,
        SupportsFolderPicker: false,
        SupportsReconnect: false,
        RequiresPickerForPersistentAccess: false);

    public LocalLibraryRootUiCapabilities GetCapabilities() => Capabilities;
    /// <summary>
    /// Reconnect is not supported, so no root is reported as needing it, and the message below is
    /// null for every root.
    /// </summary>
    public bool NeedsReconnect(LocalLibraryRoot root) => false;
    public string? GetReconnectMessage(LocalLibraryRoot root) => null;
}

/// <summary>
/// Unless given, OwnerUserId is "guest" and Shared is false; the provider fields stay null for
/// plain paths.
/// </summary>
public sealed record LocalLibraryRoot(
    int Id,
    string Path,
    bool Enabled,
    DateTimeOffset CreatedAt,
    string OwnerUserId = "guest",
    bool Shared = false,
    string? AccessBookmark = null,
    string? Provider = null,
    string? ProviderStableSourceKey = null,
    string? ProviderContainer = null,
    string? ProviderAccount = null,
    string? ProviderRootRelativePath = null);

public sealed record LocalLibraryRootRegistration(
    string Path,
    string? AccessBookmark = null,
    string? Provider = null,
    string? ProviderStableSourceKey = null,
    string? ProviderContainer = null,
    string? ProviderAccount = null,
    string? ProviderRootRelativePath = null);

public sealed record LocalLibraryRootUiCapabilities(
    bool SupportsManualPathEntry = true,
    bool SupportsFolderPicker = false,
    bool SupportsReconnect = false,
    bool RequiresPickerForPersistentAccess = false);

public sealed class LocalLibraryRootAccessHandle : IAsyncDisposable
{
    private readonly ILocalLibraryRootFileSession _fileSession;
    private readonly Func<ValueTask>? _releaseAsync;

    /// <summary>
    /// When no session is passed, a LocalPathRootFileSession is built over path, which may itself
    /// be null.
    /// </summary>
    public LocalLibraryRootAccessHandle(
        string? path,
        ILocalLibraryRootFileSession? fileSession = null,
        Func<ValueTask>? releaseAsync = null)
    {
        Path = path;
        _fileSession = fileSession ?? new LocalPathRootFileSession(path);
        _releaseAsync = releaseAsync;
    }

    public string? Path { get; }
    public ILocalLibraryRootFileSession FileSession => _fileSession;

    /// <summary>
    /// The file session is disposed before the release callback runs; if that disposal throws, the
    /// callback is skipped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _fileSession.DisposeAsync();
        if (_releaseAsync is not null)
            await _releaseAsync();
    }
}
