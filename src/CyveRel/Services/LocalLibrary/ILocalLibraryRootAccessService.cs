/*
 * Declares two steps: capture turns a path into a root registration, and acquire later obtains
 * access to a stored root.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryRootAccessService
{
    Task<LocalLibraryRootRegistration> CaptureAsync(string path, CancellationToken cancellationToken = default);
    ValueTask<LocalLibraryRootAccessResult> AcquireAsync(LocalLibraryRoot root, CancellationToken cancellationToken = default);
}
