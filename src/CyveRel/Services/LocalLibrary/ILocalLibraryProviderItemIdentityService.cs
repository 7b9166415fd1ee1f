/*
 * Declares resolving a file's provider item id from its root, its full path and its relative path;
 * the result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryProviderItemIdentityService
{
    Task<string?> ResolveAsync(
        LocalLibraryRoot root,
        string filePath,
        string relativePath,
        CancellationToken cancellationToken = default);
}
