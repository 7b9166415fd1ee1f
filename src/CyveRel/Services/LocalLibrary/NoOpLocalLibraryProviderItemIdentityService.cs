/*
 * Resolves every file to a null provider item identity, whatever root or paths it is given.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary
{
    public sealed class NoOpLocalLibraryProviderItemIdentityService : ILocalLibraryProviderItemIdentityService
    {
        public Task<string?> ResolveAsync(
            LocalLibraryRoot root,
            string filePath,
            string relativePath,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult<string?>(null);
        }
    }
}
