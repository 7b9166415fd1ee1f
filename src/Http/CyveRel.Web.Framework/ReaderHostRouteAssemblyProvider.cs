using System.Reflection;
using CyveRel.Services.ReaderHost;

namespace CyveRel.Web.Framework;

/// <summary>
/// The reader host's routable components are this program's.
/// </summary>
public sealed class ReaderHostRouteAssemblyProvider : IReaderHostRouteAssemblyProvider
{
    public Assembly RouteAppAssembly => typeof(ReaderHostRouteAssemblyProvider).Assembly;
}
