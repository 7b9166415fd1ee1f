namespace CyveRel.Services.Ebook;

/// <summary>
/// The current user's starred book ids.
/// </summary>
public interface IFavoriteStore
{
    Task<bool> IsFavoriteAsync(string bookId, CancellationToken ct = default);
    Task ToggleFavoriteAsync(string bookId, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetFavoritesAsync(CancellationToken ct = default);
    Task ReplaceFavoritesAsync(IReadOnlyCollection<string> bookIds, CancellationToken ct = default);
}
