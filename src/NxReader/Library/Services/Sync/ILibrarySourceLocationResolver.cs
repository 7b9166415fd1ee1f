using System.Text.Json;
using CyveRel.Services.LocalLibrary;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Converts durably synchronized source descriptors into local-library roots
/// without exposing or persisting an absolute local path. The only compatibility
/// case retained here is the desktop's current security-scoped bookmark JSON,
/// which contains an access token rather than a path.
/// </summary>
public interface ILibrarySourceLocationResolver
{
    /// <summary>
    /// Describes a root without producing an absolute local path.
    /// </summary>
    ResolvedLibrarySourceLocation ResolveSource(LocalLibraryRoot root);
    ResolvedContentBindingLocation ResolveBinding(LocalLibraryRoot root, LocalBookInfo info);
    /// <summary>
    /// Returns false when the source cannot be turned into a registration on this device;
    /// registration is then unusable.
    /// </summary>
    bool TryCreateRootRegistration(LibrarySourceSyncEntity source, out LocalLibraryRootRegistration registration);
    /// <summary>
    /// Only reuses a root that is already known, rather than creating a new one.
    /// </summary>
    bool TryResolveExistingRootRegistration(
        LibrarySourceSyncEntity source,
        out LocalLibraryRootRegistration registration);
}
