namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// Removes an article's certain boilerplate and sets its doubtful elements aside as placeholders,
/// to be kept or dropped later.
/// </summary>
public sealed class ArticleContentFilter
{
    public ContentFilterResult Filter(string html) =>
        throw new NotSupportedException("Pending: Web reader: save, clean, organise and read web articles");

    public static string ResolveUncertainElements(
        string html,
        IReadOnlyList<UncertainElement> elements,
        IReadOnlyDictionary<int, bool> decisions) =>
        throw new NotSupportedException("Pending: Web reader: save, clean, organise and read web articles");
}
