using System.Net;
using System.Text.RegularExpressions;

namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the books of one bookshelf, page by page.
/// </summary>
public sealed class GutenbergBookshelfSourceAdapter
{
    private const string UrlFormat = "https://www.gutenberg.org/ebooks/bookshelf/{0}?start_index={1}";
    private readonly HttpClient _httpClient;

    /// <summary>
    /// One book of a listing page: &lt;li class="booklink"&gt; with a link to /ebooks/{id}, spans
    /// "title", "subtitle" (the author) and "extra" ("1,234 downloads").
    /// </summary>
    private static readonly Regex BookRegex = new(
        @"<li[^>]*class=""booklink""[^>]*>(?<body>.*?)</li>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex IdRegex = new(@"href=""/ebooks/(?<id>\d+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex TitleRegex = new(@"<span[^>]*class=""title""[^>]*>(?<v>[^<]*)</span>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex AuthorRegex = new(@"<span[^>]*class=""subtitle""[^>]*>(?<v>[^<]*)</span>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex DownloadsRegex = new(@"(?<v>[\d,]+)\s+downloads", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex NextRegex = new(@"href=""[^""]*start_index=(?<v>\d+)""[^>]*>\s*Next", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public GutenbergBookshelfSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Follows the pages' "Next" links until a page has none, lists no new book, or maxBooks are
    /// read. Progress tells the count read so far after each page.
    /// </summary>
    public async Task<IReadOnlyList<GutenbergSourceBook>> FetchByBookshelfAsync(string bookshelfId, int maxBooks, CancellationToken cancellationToken, IProgress<string>? progress)
    {
        var books = new List<GutenbergSourceBook>();
        var seen = new HashSet<int>();
        // The first page is requested with start_index 1. Each later index comes from that page's
        // "Next" link.
        var startIndex = 1;
        while (books.Count < maxBooks)
        {
            var url = string.Format(System.Globalization.CultureInfo.InvariantCulture, UrlFormat, Uri.EscapeDataString(bookshelfId), startIndex);
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A failing page throws, so books already read from earlier pages are not returned.
            response.EnsureSuccessStatusCode();
            var html = await response.Content.ReadAsStringAsync(cancellationToken);

            var added = 0;
            foreach (Match entry in BookRegex.Matches(html))
            {
                var body = entry.Groups["body"].Value;
                var idMatch = IdRegex.Match(body);
                var title = WebUtility.HtmlDecode(TitleRegex.Match(body).Groups["v"].Value).Trim();
                // The seen set spans all pages, so a book listed again on a later page is neither
                // added twice nor counted in added.
                if (!idMatch.Success || !int.TryParse(idMatch.Groups["id"].Value, out var id) || id <= 0
                    || string.IsNullOrWhiteSpace(title) || !seen.Add(id))
                {
                    continue;
                }

                var author = WebUtility.HtmlDecode(AuthorRegex.Match(body).Groups["v"].Value).Trim();
                // "1,234" becomes 1234. A missing or unreadable count leaves 0.
                long.TryParse(DownloadsRegex.Match(body).Groups["v"].Value.Replace(",", string.Empty, StringComparison.Ordinal), out var downloads);
                books.Add(new GutenbergSourceBook(id, title, string.IsNullOrWhiteSpace(author) ? null : author, null, downloads, "bookshelf"));
                added++;
                // Stopping mid-page keeps the result at most maxBooks long. A maxBooks of zero or
                // less returns an empty list without any request.
                if (books.Count >= maxBooks)
                {
                    break;
                }
            }

            progress?.Report($"Loaded {books.Count} books…");
            var next = NextRegex.Match(html);
            // Requiring the next index to grow stops a "Next" link that points to the same or an
            // earlier page from looping forever.
            if (added == 0 || !next.Success || !int.TryParse(next.Groups["v"].Value, out var nextIndex) || nextIndex <= startIndex)
            {
                break;
            }

            startIndex = nextIndex;
        }

        return books;
    }
}
