namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the catalogue's reading lists.
/// </summary>
public sealed class GutenbergReadingListsSourceAdapter
{
    private const string Url = "https://www.gutenberg.org/ebooks/bookshelf/";
    private readonly HttpClient _httpClient;

    public GutenbergReadingListsSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Each bookshelf link becomes a reading list "rl-{bookshelf id}" under "reading-lists", its
    /// SourceKey the bookshelf id.
    /// </summary>
    public async Task<IReadOnlyList<GutenbergSourceNode>> FetchAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(Url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        return GutenbergBookshelfLinks.Parse(html)
            .DistinctBy(link => link.Id)
            .Select(link => new GutenbergSourceNode($"rl-{link.Id}", link.Name, "reading-lists", link.BookCount, link.Id))
            .ToList();
    }
}
