/*
 * Sends any visit to /web-reader/read/{ArticleId} on to /read/web/{ArticleId} during
 * initialization, showing only a static redirecting spinner until that navigation takes over.
 */
namespace CyveRel.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

[Route("/web-reader/read/{ArticleId}")]
public class WebArticleReader : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    [Parameter] public string ArticleId { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"loading-stage\"><div class=\"loading-spinner\"></div>\n    <p class=\"loading-text\">Redirecting...</p></div>");
    }

    /// <summary>
    /// Passing replace: true swaps this route's history entry for the target, so Back skips the
    /// redirect page.
    /// </summary>
    protected override void OnInitialized()
    {
        // Redirect to unified reader
        NavigationManager.NavigateTo($"/read/web/{ArticleId}", replace: true);
    }
}
