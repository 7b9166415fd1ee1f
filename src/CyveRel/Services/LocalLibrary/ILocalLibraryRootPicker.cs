/*
 * Declares obtaining a new library root registration through a picker, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryRootPicker
{
    Task<LocalLibraryRootRegistration> PickRootAsync(CancellationToken cancellationToken = default);
}
