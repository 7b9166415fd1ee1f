namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the books of one bookshelf, page by page.
/// </summary>
public sealed class GutenbergBookshelfSourceAdapter
{
    private readonly HttpClient _httpClient;

    public GutenbergBookshelfSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<IReadOnlyList<GutenbergSourceBook>> FetchByBookshelfAsync(string bookshelfId, int maxBooks, CancellationToken cancellationToken, IProgress<string>? progress) =>
        throw new NotSupportedException("Pending: Gutenberg: catalogue, lists and install");
}
