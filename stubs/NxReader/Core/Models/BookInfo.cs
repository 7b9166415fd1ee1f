// Stand-in for NxReader.Core.Models.BookInfo and BookChapter (the maker's reader engine): a book
// as the reader sees it, with its table of contents and a content version.
namespace NxReader.Core.Models;

public sealed record BookInfo(
    string Id,
    string Title,
    string Author,
    string Language,
    string? CoverImagePath,
    IReadOnlyList<BookChapter> Chapters,
    string ContentVersion);

public sealed record BookChapter(int Index, string Href, string Title);
