namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the catalogue's reading lists.
/// </summary>
public sealed class GutenbergReadingListsSourceAdapter
{
    private readonly HttpClient _httpClient;

    public GutenbergReadingListsSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<IReadOnlyList<GutenbergSourceNode>> FetchAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("Pending: Gutenberg: catalogue, lists and install");
}
