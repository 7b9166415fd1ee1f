using AngleSharp.Html.Parser;

namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// The cleaning rules of one known site: the elements to remove, and those to unwrap (their
/// content kept, the element itself dropped), as CSS selectors.
/// </summary>
public sealed record SiteProfile(string Domain, IReadOnlyList<string> RemoveSelectors, IReadOnlyList<string>? UnwrapSelectors = null);

/// <summary>
/// Finds the site profile of a url, or null for a site without one.
/// </summary>
public sealed class SiteProfileRegistry
{
    private static readonly SiteProfile[] Profiles =
    [
        new("wikipedia.org", [".mw-editsection", ".navbox", ".hatnote", "#toc", ".toc", ".reference", ".mw-jump-link", ".metadata", ".sistersitebox"]),
        new("medium.com", [".pw-responses", ".pw-multi-vote-count", "[data-testid=headerClapButton]", "[data-testid=audioPlayButton]"]),
        new("theguardian.com", ["[data-component=rich-link]", "[data-component=meta-byline]", ".submeta"]),
        new("bbc.co.uk", ["[data-component=links-block]", "[data-component=tag-list]", "[data-component=topic-list]"]),
        new("bbc.com", ["[data-component=links-block]", "[data-component=tag-list]", "[data-component=topic-list]"]),
        new("github.com", [".anchor", ".octicon"], ["markdown-accessiblity-table"]),
    ];

    public SiteProfile? GetProfile(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        var host = uri.Host.ToLowerInvariant();
        return Profiles.FirstOrDefault(p => host == p.Domain || host.EndsWith("." + p.Domain, StringComparison.Ordinal));
    }
}

/// <summary>
/// Applies a site profile's rules to an article's html. Comments, the filter's placeholders among
/// them, stay where they are.
/// </summary>
public sealed class SiteRuleEngine
{
    public string Apply(string html, SiteProfile profile)
    {
        var document = new HtmlParser().ParseDocument("<!DOCTYPE html><html><body>" + html + "</body></html>");
        var body = document.Body!;

        foreach (var selector in profile.RemoveSelectors)
            foreach (var element in body.QuerySelectorAll(selector).ToList())
                element.Remove();

        foreach (var selector in profile.UnwrapSelectors ?? [])
            foreach (var element in body.QuerySelectorAll(selector).ToList())
                element.Replace(element.ChildNodes.ToArray());

        return body.InnerHtml;
    }
}
