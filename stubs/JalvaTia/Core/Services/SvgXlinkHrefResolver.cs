// Stand-in for JalvaTia.Core.Services.SvgXlinkHrefResolver (the maker's content library): makes the
// relative xlink:href of SVG <image> elements absolute against a base URL, since a page's base does
// not reach them once the chapter is shown inline.
using System.Text.RegularExpressions;

namespace JalvaTia.Core.Services;

public static class SvgXlinkHrefResolver
{
    private static readonly Regex ImageTag = new(@"<(?:svg:)?image\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex XlinkHref = new(@"(\bxlink:href\s*=\s*)([""'])(.*?)\2", RegexOptions.IgnoreCase);
    private static readonly Uri LocalRoot = new("http://local.invalid/");

    public static string Resolve(string html, string baseUrl) =>
        ImageTag.Replace(html, tag => XlinkHref.Replace(tag.Value, m =>
            m.Groups[1].Value + m.Groups[2].Value + MakeAbsolute(m.Groups[3].Value, baseUrl) + m.Groups[2].Value));

    /// <summary>
    /// Leaves alone an empty href, a fragment, a rooted path and one with a scheme (http:, data:).
    /// A base URL without a scheme gives a rooted path back.
    /// </summary>
    private static string MakeAbsolute(string href, string baseUrl)
    {
        if (href.Length == 0 || href[0] is '#' or '/' || HasScheme(href)) return href;
        var isLocal = !baseUrl.Contains("://", StringComparison.Ordinal);
        var resolved = new Uri(isLocal ? new Uri(LocalRoot, baseUrl) : new Uri(baseUrl), href);
        return isLocal ? resolved.PathAndQuery + resolved.Fragment : resolved.AbsoluteUri;
    }

    private static bool HasScheme(string href)
    {
        var colon = href.IndexOf(':');
        var pathStart = href.IndexOfAny(['/', '?', '#']);
        return colon > 0 && (pathStart < 0 || colon < pathStart);
    }
}
