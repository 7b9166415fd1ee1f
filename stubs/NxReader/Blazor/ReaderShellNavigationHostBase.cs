// Stand-in for NxReader.Blazor.ReaderShellNavigationHostBase (the maker's reader shell): the base of
// a host's reader navigation, which names the reader's routes and global pages for the shell and
// keeps the address in step with the chapter the reader shows.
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

    /// <summary>
    /// Points the address at the chapter the reader now shows, while the address is still the
    /// reader's route of that content. From the default route (no chapter) the history entry is
    /// replaced when ReplaceHistoryOnDefaultRoute says so; a chapter change adds one.
    /// </summary>
    public void SyncRoute(string contentType, string contentId, int chapterIndex)
    {
        var current = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0];
        if (!TryParseCurrentRoute(current, out var type, out var id) || type != contentType || id != contentId)
            return;

        var target = BuildRoute(contentType, contentId, chapterIndex);
        if (string.Equals(current, target, StringComparison.Ordinal)) return;

        var onDefaultRoute = string.Equals(current, BuildRoute(contentType, contentId, null), StringComparison.Ordinal);
        Navigation.NavigateTo(target, replace: onDefaultRoute && ReplaceHistoryOnDefaultRoute);
    }

    protected abstract string BuildGlobalPageId(string contentType, string contentId);

    protected abstract string BuildRoute(string contentType, string contentId, int? chapterIndex);

    protected abstract bool TryParseCurrentRoute(string currentRoute, out string contentType, out string contentId);
}
