// Stand-in for NxReader.Blazor's reader global-page helpers. There are no tabbed global pages
// here, so opening a reader page navigates to its route and no page template is ever registered.
using System.Reflection;
using NextUI.Blazor.Services;

namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageOpenHelper
{
    public static void OpenOrRegister(
        IGlobalPageService pages,
        string pageId,
        string title,
        string icon,
        string route,
        Assembly routeAppAssembly,
        string tabKey) =>
        pages.Open(route);
}

public static class ReaderGlobalPageTitleHelper
{
    /// <summary>
    /// "prefix - title", with fallbackId for a blank title and no prefix part for a blank prefix.
    /// </summary>
    public static string Build(string titlePrefix, string? contentTitle, string fallbackId)
    {
        var name = string.IsNullOrWhiteSpace(contentTitle) ? fallbackId : contentTitle.Trim();
        return string.IsNullOrWhiteSpace(titlePrefix) ? name : $"{titlePrefix} - {name}";
    }
}

public static class ReaderGlobalPageTemplateRegistrar
{
    /// <summary>
    /// The assembly of the page template registered under templateKey; none is, so fallback.
    /// </summary>
    public static Assembly ResolveRouteAppAssembly(IGlobalPageService pages, string templateKey, Assembly fallback) => fallback;
}

/// <summary>
/// Context kept for open reader global pages; with no tabbed pages there is none to keep.
/// </summary>
public sealed class ReaderGlobalPageContextStore
{
}
