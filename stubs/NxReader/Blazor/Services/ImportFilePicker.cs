// Stand-in for NxReader.Blazor.Services' import file picker (the host's native file dialog). A web
// server shows no native dialog, so the stand-in answers that no file was picked.
namespace NxReader.Blazor.Services;

/// <summary>
/// Lets the user pick a book file to import. Null or blank means nothing was picked.
/// </summary>
public interface IImportFilePicker
{
    Task<string?> PickEpubFileAsync(CancellationToken ct);
}

public sealed class NoImportFilePicker : IImportFilePicker
{
    public Task<string?> PickEpubFileAsync(CancellationToken ct) => Task.FromResult<string?>(null);
}
