/*
 * Opens a saved web article as a global page tab. It derives the page id and route from the "web"
 * prefix and the article id, and fetches the article only to build the tab title. It then passes
 * everything to a helper that opens the page or registers it, with the route assembly resolved
 * under the "web-reader" key.
 */
using System.Threading.Tasks;
using NextUI.Core;
using CyveRel.Services.ReaderHost;
using NxReader.Core.Services;
using NextUI.Blazor.Services;
using NxReader.Blazor.Services;

namespace CyveRel.Services.WebReader;

/// <summary>
/// Imperative action for opening a Web Reader article as a Global Page.
/// </summary>
public sealed class WebReaderNavigationService
{
    private readonly IWebReaderService _webReaderService;
    private readonly IGlobalPageService _globalPages;
    private readonly INextUILocalizer _localizer;
    private readonly IReaderHostRouteAssemblyProvider _routeAssemblyProvider;

    public WebReaderNavigationService(
        IWebReaderService webReaderService,
        IGlobalPageService globalPages,
        INextUILocalizer localizer,
        IReaderHostRouteAssemblyProvider routeAssemblyProvider)
    {
        _webReaderService = webReaderService;
        _globalPages = globalPages;
        _localizer = localizer;
        _routeAssemblyProvider = routeAssemblyProvider;
    }

    public async Task OpenArticleAsync(string articleId)
    {
        var pageId = ReaderRouteHelper.BuildGlobalPageId("web", articleId);
        var route = ReaderRouteHelper.BuildRoute("web", articleId);
        // The null-conditional below passes a null title when no article comes back, rather than
        // throwing, and the article id goes alongside it.
        var article = await _webReaderService.GetArticleAsync(articleId);

        var title = ReaderGlobalPageTitleHelper.Build(
            _localizer["Reader.Title"],
            article?.Title,
            articleId);

        // For article id "abc" the key is "web-abc", so repeated calls for one article reuse the
        // same key.
        var tabKey = "web-" + articleId;
        ReaderGlobalPageOpenHelper.OpenOrRegister(
            _globalPages,
            pageId,
            title,
            "globe",
            route,
            ReaderGlobalPageTemplateRegistrar.ResolveRouteAppAssembly(
                _globalPages,
                "web-reader",
                _routeAssemblyProvider.RouteAppAssembly),
            tabKey);
    }
}
