namespace CyveRel.Services.Ebook;

/// <summary>
/// Lets the user pick a book file to import. Null or blank means nothing was picked.
/// </summary>
public interface IImportFilePicker
{
    Task<string?> PickEpubFileAsync(CancellationToken ct);
}
