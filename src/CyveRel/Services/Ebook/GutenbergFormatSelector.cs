namespace CyveRel.Services.Ebook;

/// <summary>
/// Ranks a book's EPUB formats, best first.
/// </summary>
public sealed class GutenbergFormatSelector : IGutenbergFormatSelector
{
    public IReadOnlyList<string> GetCandidates(IReadOnlyDictionary<string, string>? formatUrls, int gutenbergId) =>
        throw new NotSupportedException("Pending: Gutenberg: catalogue, lists and install");

    public string? ChooseBest(IReadOnlyDictionary<string, string> formatMap, int gutenbergId) =>
        throw new NotSupportedException("Pending: Gutenberg: catalogue, lists and install");
}
