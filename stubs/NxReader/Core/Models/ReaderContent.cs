// Stand-in for NxReader.Core.Models.ReaderContent (the maker's reader engine): one loaded page of
// content. A book's pages are its chapters, so CurrentChapter is CurrentPageIndex.
namespace NxReader.Core.Models;

public sealed record ReaderContent(
    string Title,
    string Html,
    string? BaseUrl,
    int TotalPages,
    int CurrentPageIndex,
    string? SourceLanguage = null)
{
    public string? Css { get; init; }

    public int CurrentChapter => CurrentPageIndex;
}
