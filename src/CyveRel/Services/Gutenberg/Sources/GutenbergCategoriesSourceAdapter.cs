namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// Reads the catalogue's category tree.
/// </summary>
public sealed class GutenbergCategoriesSourceAdapter
{
    private readonly HttpClient _httpClient;

    public GutenbergCategoriesSourceAdapter(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<IReadOnlyList<GutenbergSourceNode>> FetchAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("Pending: Gutenberg: catalogue, lists and install");
}
