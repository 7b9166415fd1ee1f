namespace CyveRel.Services.Ebook;

/// <summary>
/// The Gutenberg catalogue: its node tree, the books of a node, search and installs.
/// </summary>
public interface IGutenbergCatalogService
{
    Task<IReadOnlyList<GutenbergBook>> GetLocalSeedAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GutenbergBook>> SearchHybridAsync(string query, int pageSize, CancellationToken cancellationToken = default);
    Task<GutenbergCatalogSnapshot> GetCatalogAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GutenbergBook>> GetBooksByNodeAsync(string nodeId, bool forceRefresh = false, CancellationToken cancellationToken = default, IProgress<string>? progress = null);
    Task<GutenbergCatalogSnapshot> RefreshCatalogAsync(CancellationToken cancellationToken = default);
    Task<GutenbergInstallResult> InstallBookAsync(GutenbergBook book, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the last catalogue snapshot. LoadAsync gives <see cref="GutenbergCatalogSnapshot.Empty"/>
/// itself when nothing is stored.
/// </summary>
public interface IGutenbergCatalogStore
{
    Task<GutenbergCatalogSnapshot> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(GutenbergCatalogSnapshot snapshot, CancellationToken cancellationToken);
}

/// <summary>
/// Fills the localized titles and authors of catalogue books for a UI culture.
/// </summary>
public interface IGutenbergMetadataLocalizer
{
    Task<IReadOnlyList<GutenbergBook>> LocalizeAsync(IReadOnlyList<GutenbergBook> books, string cultureTag, CancellationToken cancellationToken);
}

/// <summary>
/// Leaves the books as they are.
/// </summary>
public sealed class NoOpGutenbergMetadataLocalizer : IGutenbergMetadataLocalizer
{
    public Task<IReadOnlyList<GutenbergBook>> LocalizeAsync(IReadOnlyList<GutenbergBook> books, string cultureTag, CancellationToken cancellationToken) =>
        Task.FromResult(books);
}

/// <summary>
/// Picks the download url of a book among its formats, best first.
/// </summary>
public interface IGutenbergFormatSelector
{
    IReadOnlyList<string> GetCandidates(IReadOnlyDictionary<string, string>? formatUrls, int gutenbergId);
    string? ChooseBest(IReadOnlyDictionary<string, string> formatMap, int gutenbergId);
}
