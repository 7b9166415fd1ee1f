/*
 * Scrapes the top-downloads HTML page into three ranked lists keyed by period. FetchAsync
 * downloads the page once and parses it three times, once per heading hint. The section regex
 * splits the page at h2 headings, and the book regex pulls ebook links from the chosen section's
 * body. Each entry's trailing download count is then removed, and the remaining text is split into
 * title and author at " by ".
 */
using System.Net;
using System.Text.RegularExpressions;

namespace CyveRel.Services.Gutenberg.Sources;

public sealed class GutenbergTopSourceAdapter
{
    private const string Url = "https://www.gutenberg.org/browse/scores/top";
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The body runs lazily up to the next "&lt;h2" or the end of input. Singleline lets a body
    /// span line breaks.
    /// </summary>
    internal static readonly Regex SectionRegex = new(
        @"<h2[^>]*>(?<title>[^<]+)</h2>(?<body>.*?)(?=<h2|$)",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex BookRegex = new(
        @"<a[^>]*href=""/ebooks/(?<id>\d+)""[^>]*>(?<entry>[^<]+)</a>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DownloadsSuffixRegex = new(
        @"\((?<downloads>[\d,]+)\)\s*$",
        RegexOptions.Compiled);

    public GutenbergTopSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<GutenbergSourceBook>>> FetchAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(Url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var html = await response.Content.ReadAsStringAsync(cancellationToken);
        // Keys are looked up case-insensitively. A heading that is not found yields an empty list,
        // not an error.
        return new Dictionary<string, IReadOnlyList<GutenbergSourceBook>>(StringComparer.OrdinalIgnoreCase)
        {
            ["top-yesterday"] = ParseTopSection(html, "Yesterday"),
            ["top-7d"] = ParseTopSection(html, "Last 7 Days"),
            ["top-30d"] = ParseTopSection(html, "Last 30 Days"),
        };
    }

    private static IReadOnlyList<GutenbergSourceBook> ParseTopSection(string html, string titleHint)
    {
        // The first heading whose text contains the hint is used.
        var match = SectionRegex.Matches(html)
            .FirstOrDefault(m => m.Groups["title"].Value.Contains(titleHint, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return [];
        }

        var list = new List<GutenbergSourceBook>();
        foreach (Match entryMatch in BookRegex.Matches(match.Groups["body"].Value))
        {
            if (!int.TryParse(entryMatch.Groups["id"].Value, out var id) || id <= 0)
            {
                continue;
            }

            var raw = WebUtility.HtmlDecode(entryMatch.Groups["entry"].Value).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Entries without a "(n)" suffix are skipped entirely. For example, "Frankenstein by
            // Mary Shelley (1,234)" yields 1234 downloads.
            var downloadsMatch = DownloadsSuffixRegex.Match(raw);
            if (!downloadsMatch.Success)
            {
                continue;
            }

            // The regex guarantees digits and commas, so this parse fails only on overflow, which
            // leaves downloads at 0.
            long.TryParse(downloadsMatch.Groups["downloads"].Value.Replace(",", string.Empty, StringComparison.Ordinal), out var downloads);
            var withoutDownloads = raw[..downloadsMatch.Index].TrimEnd();
            var (title, author) = SplitTitleAuthor(withoutDownloads);
            list.Add(new GutenbergSourceBook(id, title, author, null, downloads, "top"));

            // Each section is capped at 100 entries.
            if (list.Count >= 100)
            {
                break;
            }
        }

        return list;
    }

    private static (string Title, string? Author) SplitTitleAuthor(string raw)
    {
        // The last " by " is used, so "Stand by Me by X" gives the title "Stand by Me" and the
        // author "X". An index of 0 or -1 keeps the whole text as the title.
        var byIndex = raw.LastIndexOf(" by ", StringComparison.OrdinalIgnoreCase);
        if (byIndex <= 0)
        {
            return (raw, null);
        }

        var title = raw[..byIndex].Trim();
        var author = raw[(byIndex + 4)..].Trim();
        return (title, string.IsNullOrWhiteSpace(author) ? null : author);
    }
}
