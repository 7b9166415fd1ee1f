/*
 * Grants root access without any checks. CaptureAsync registers the trimmed path. AcquireAsync
 * always reports success, with the root's path and a handle built on that path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary
{
    public sealed class NoOpLocalLibraryRootAccessService : ILocalLibraryRootAccessService
    {
        public Task<LocalLibraryRootRegistration> CaptureAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // Trimming means " /books " and "/books" register as the same path.
            return Task.FromResult(new LocalLibraryRootRegistration(path.Trim()));
        }

        public ValueTask<LocalLibraryRootAccessResult> AcquireAsync(
            LocalLibraryRoot root,
            CancellationToken cancellationToken = default)
        {
            return ValueTask.FromResult(
                new LocalLibraryRootAccessResult(
                    true,
                    root.Path,
                    null,
                    new LocalLibraryRootAccessHandle(root.Path)));
        }
    }
}
