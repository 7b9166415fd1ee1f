/*
 * Declares running a script in the browser, extracting the current page as an article, and an
 * availability flag.
 */
using System.Threading.Tasks;

namespace CyveRel.Services.WebReader;

public interface IWebBrowserService
{
    Task<string> EvaluateJavaScriptAsync(string script);

    Task<ReadabilityResult> ExtractArticleAsync();

    bool IsAvailable { get; }
}
