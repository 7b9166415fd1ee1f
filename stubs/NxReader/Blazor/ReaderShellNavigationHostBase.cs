// Stand-in for NxReader.Blazor.ReaderShellNavigationHostBase (the maker's reader shell): the base of
// a host's reader navigation, which names the reader's routes and global pages for the shell.
using Microsoft.AspNetCore.Components;
using NextUI.Blazor.Services;
using NxReader.Blazor.Services;

namespace NxReader.Blazor;

public abstract class ReaderShellNavigationHostBase
{
    protected ReaderShellNavigationHostBase(
        NavigationManager navigation,
        IGlobalPageService globalPages,
        ReaderGlobalPageContextStore? globalPageContexts = null)
    {
        Navigation = navigation;
        GlobalPages = globalPages;
        GlobalPageContexts = globalPageContexts;
    }

    protected NavigationManager Navigation { get; }

    protected IGlobalPageService GlobalPages { get; }

    protected ReaderGlobalPageContextStore? GlobalPageContexts { get; }

    /// <summary>
    /// Whether opening content on its default route replaces the history entry instead of adding
    /// one.
    /// </summary>
    protected virtual bool ReplaceHistoryOnDefaultRoute => false;

    protected abstract string BuildGlobalPageId(string contentType, string contentId);

    protected abstract string BuildRoute(string contentType, string contentId, int? chapterIndex);

    protected abstract bool TryParseCurrentRoute(string currentRoute, out string contentType, out string contentId);
}
