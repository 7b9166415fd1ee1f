using System.Net;
using System.Text.RegularExpressions;

namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the catalogue's category tree.
/// </summary>
public sealed class GutenbergCategoriesSourceAdapter
{
    private const string Url = "https://www.gutenberg.org/ebooks/categories";
    private readonly HttpClient _httpClient;

    public GutenbergCategoriesSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Each heading becomes a group "cat-group-{slug}" under "main-categories"; each bookshelf link
    /// in it becomes a category "cat-{bookshelf id}" under that group, its SourceKey the bookshelf id.
    /// </summary>
    public async Task<IReadOnlyList<GutenbergSourceNode>> FetchAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(Url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        var nodes = new List<GutenbergSourceNode>();
        // Links before the first heading have no group.
        var firstHeading = html.IndexOf("<h2", StringComparison.OrdinalIgnoreCase);
        var beforeHeadings = firstHeading < 0 ? html : html[..firstHeading];
        nodes.AddRange(GutenbergBookshelfLinks.Parse(beforeHeadings)
            .Select(link => new GutenbergSourceNode($"cat-{link.Id}", link.Name, "main-categories", link.BookCount, link.Id)));

        // One h2 heading's section each, as on the top page.
        foreach (Match section in GutenbergTopSourceAdapter.SectionRegex.Matches(html))
        {
            var title = WebUtility.HtmlDecode(section.Groups["title"].Value).Trim();
            var links = GutenbergBookshelfLinks.Parse(section.Groups["body"].Value);
            if (string.IsNullOrWhiteSpace(title) || links.Count == 0)
            {
                continue;
            }

            var groupId = "cat-group-" + Regex.Replace(title.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "-").Trim('-');
            nodes.Add(new GutenbergSourceNode(groupId, title, "main-categories", links.Sum(link => link.BookCount), string.Empty));
            nodes.AddRange(links.Select(link => new GutenbergSourceNode($"cat-{link.Id}", link.Name, groupId, link.BookCount, link.Id)));
        }

        // A bookshelf listed under two headings keeps its first place.
        return nodes.GroupBy(node => node.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }
}

/// <summary>
/// The bookshelf links of a catalogue page: &lt;a href="/ebooks/bookshelf/{id}"&gt;Name&lt;/a&gt;, an
/// optional "(count)" after the link.
/// </summary>
internal static class GutenbergBookshelfLinks
{
    private static readonly Regex LinkRegex = new(
        @"<a[^>]*href=""(?:https?://[^""/]+)?/ebooks/bookshelf/(?<id>\d+)/?""[^>]*>(?<name>[^<]+)</a>\s*(?:\((?<count>[\d,]+)\))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IReadOnlyList<(string Id, string Name, int BookCount)> Parse(string html) =>
        LinkRegex.Matches(html)
            .Select(match =>
            {
                int.TryParse(match.Groups["count"].Value.Replace(",", string.Empty, StringComparison.Ordinal), out var count);
                return (match.Groups["id"].Value, WebUtility.HtmlDecode(match.Groups["name"].Value).Trim(), count);
            })
            .Where(link => !string.IsNullOrWhiteSpace(link.Item2))
            .ToList();
}
