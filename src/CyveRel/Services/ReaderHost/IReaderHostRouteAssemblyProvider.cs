/*
 * Declares a provider of the assembly that holds the reader host's route app.
 */
using System.Reflection;

namespace CyveRel.Services.ReaderHost;

public interface IReaderHostRouteAssemblyProvider
{
    Assembly RouteAppAssembly { get; }
}
