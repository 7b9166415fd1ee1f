/*
 * Adapts the reader shell's navigation base class to this app's routes. Page ids, route building
 * and route parsing are delegated to ReaderRouteHelper, and ReplaceHistoryOnDefaultRoute returns
 * true.
 */
using Microsoft.AspNetCore.Components;
using NextUI.Blazor.Services;
using NxReader.Blazor;
using NxReader.Blazor.Services;
using NxReader.Core.Services;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderShellNavigationHost : ReaderShellNavigationHostBase
{
    public CyveRelReaderShellNavigationHost(IGlobalPageService globalPages, NavigationManager navigation, ReaderGlobalPageContextStore? globalPageContexts = null)
        : base(navigation, globalPages, globalPageContexts)
    {
    }

    protected override bool ReplaceHistoryOnDefaultRoute => true;

    protected override string BuildGlobalPageId(string contentType, string contentId) =>
        ReaderRouteHelper.BuildGlobalPageId(contentType, contentId);

    protected override string BuildRoute(string contentType, string contentId, int? chapterIndex) =>
        ReaderRouteHelper.BuildRoute(contentType, contentId, chapterIndex);

    /// <summary>
    /// Parsing uses the compatible parser. On failure both outputs are set to empty strings before
    /// returning false, as out parameters must be assigned.
    /// </summary>
    protected override bool TryParseCurrentRoute(string currentRoute, out string contentType, out string contentId)
    {
        if (ReaderRouteHelper.TryParseCompatible(currentRoute, out var routeInfo))
        {
            contentType = routeInfo.ContentType;
            contentId = routeInfo.ContentId;
            return true;
        }

        contentType = string.Empty;
        contentId = string.Empty;
        return false;
    }
}
