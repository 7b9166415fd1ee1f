namespace CyveRel.Services.Ebook;

/// <summary>
/// Ranks a book's EPUB formats, best first.
/// </summary>
public sealed class GutenbergFormatSelector : IGutenbergFormatSelector
{
    /// <summary>
    /// The EPUB formats the catalogue names, best first.
    /// </summary>
    private static readonly string[] RankedEpubKeys =
    [
        "application/epub+zip; profile=3; images",
        "application/epub+zip; images",
        "application/epub+zip",
        "application/epub+zip; charset=utf-8"
    ];

    public IReadOnlyList<string> GetCandidates(IReadOnlyDictionary<string, string>? formatUrls, int gutenbergId)
    {
        var candidates = new List<string>();
        if (formatUrls is not null)
        {
            candidates.AddRange(RankedEpubKeys
                .Select(key => formatUrls.TryGetValue(key, out var url) ? url : null)
                .OfType<string>());
            // Other EPUB formats the ranking does not name come after the ranked ones.
            candidates.AddRange(formatUrls
                .Where(pair => pair.Key.StartsWith("application/epub+zip", StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value));
        }

        if (gutenbergId > 0)
        {
            candidates.AddRange(IdFallbacks(gutenbergId));
        }

        return candidates
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string? ChooseBest(IReadOnlyDictionary<string, string> formatMap, int gutenbergId) =>
        GetCandidates(formatMap, gutenbergId).FirstOrDefault();

    private static IEnumerable<string> IdFallbacks(int id)
    {
        yield return $"https://www.gutenberg.org/ebooks/{id}.epub3.images";
        yield return $"https://www.gutenberg.org/cache/epub/{id}/pg{id}-images-3.epub";
        yield return $"https://www.gutenberg.org/cache/epub/{id}/pg{id}-images.epub";
        yield return $"https://www.gutenberg.org/cache/epub/{id}/pg{id}.epub";
    }
}
