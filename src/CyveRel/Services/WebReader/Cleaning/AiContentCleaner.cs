namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// Asks the AI endpoint which doubtful elements of an article are noise.
/// </summary>
public sealed class AiContentCleaner : IAiContentCleaner
{
    public Task<IReadOnlyDictionary<int, bool>> ClassifyAsync(
        IReadOnlyList<UncertainElement> elements,
        string articleTitle,
        string? domain,
        CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: Web reader: save, clean, organise and read web articles");
}
