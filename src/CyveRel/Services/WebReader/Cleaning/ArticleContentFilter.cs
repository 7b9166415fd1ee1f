using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// Removes an article's certain boilerplate and sets its doubtful elements aside as placeholders,
/// to be kept or dropped later.
/// </summary>
public sealed class ArticleContentFilter
{
    // Elements that are never article text.
    private const string BoilerplateSelector =
        "script, style, noscript, template, nav, footer, aside, iframe, object, embed, button, " +
        "[hidden], [aria-hidden=true], [role=navigation], [role=contentinfo], [role=complementary]";

    // Class or id words of blocks that are clearly not the article: share bars, ads, comments.
    private static readonly Regex NoiseName = new(
        @"(^|[\s_-])(share|sharing|social|ad|ads|advert|advertisement|sponsor|sponsored|comment|comments|cookie|cookies|breadcrumb|breadcrumbs)($|[\s_-])",
        RegexOptions.IgnoreCase);

    // Class or id words of blocks that may or may not belong to the article.
    private static readonly Regex UncertainName = new(
        @"(^|[\s_-])(related|recommended|recommend|promo|newsletter|subscribe|signup|popular|trending|banner|callout|more|bio|author)($|[\s_-])",
        RegexOptions.IgnoreCase);

    private static readonly Regex HiddenStyle = new(@"display\s*:\s*none|visibility\s*:\s*hidden", RegexOptions.IgnoreCase);

    public ContentFilterResult Filter(string html)
    {
        var document = new HtmlParser().ParseDocument("<!DOCTYPE html><html><body>" + html + "</body></html>");
        var body = document.Body!;

        foreach (var element in body.QuerySelectorAll(BoilerplateSelector).ToList())
            element.Remove();

        foreach (var element in body.QuerySelectorAll("*").ToList())
        {
            if (body.Contains(element) && (NoiseName.IsMatch(NameOf(element)) || HiddenStyle.IsMatch(element.GetAttribute("style") ?? "")))
                element.Remove();
        }

        var uncertain = new List<UncertainElement>();
        foreach (var element in body.QuerySelectorAll("div, section, ul, ol, form, table, figure, p").ToList())
        {
            if (!body.Contains(element))
                continue;
            var hint = UncertainHint(element);
            if (hint is null)
                continue;

            var marker = $"cyverel-uncertain-{uncertain.Count}";
            uncertain.Add(new UncertainElement(element.OuterHtml, $"<!--{marker}-->", hint));
            element.Replace(document.CreateComment(marker));
        }

        return new ContentFilterResult(body.InnerHtml, uncertain);
    }

    /// <summary>
    /// Puts back each element set aside, unless its decision (keyed by its index in the list) marks
    /// it as noise; an empty map keeps them all.
    /// </summary>
    public static string ResolveUncertainElements(
        string html,
        IReadOnlyList<UncertainElement> elements,
        IReadOnlyDictionary<int, bool> decisions)
    {
        for (var i = 0; i < elements.Count; i++)
        {
            var isNoise = decisions.TryGetValue(i, out var noise) && noise;
            html = html.Replace(elements[i].Placeholder, isNoise ? "" : elements[i].ElementHtml);
        }
        return html;
    }

    private static string NameOf(IElement element) =>
        (element.GetAttribute("class") ?? "") + " " + (element.Id ?? "");

    private static string? UncertainHint(IElement element)
    {
        var name = NameOf(element);
        var match = UncertainName.Match(name);
        if (match.Success)
            return $"class or id \"{name.Trim()}\" ({match.Groups[2].Value})";

        // A block made mostly of links, such as a list of other articles.
        var text = element.TextContent.Trim();
        var links = element.QuerySelectorAll("a").ToList();
        if (links.Count >= 3 && text.Length > 0)
        {
            var linkText = links.Sum(a => a.TextContent.Trim().Length);
            if (linkText * 10 >= text.Length * 8)
                return $"{links.Count} links, mostly link text";
        }
        return null;
    }
}
