using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

/// <summary>
/// Reads an EPUB's metadata and chapter list, and the HTML of one chapter by its archive path.
/// </summary>
public interface IEpubParser
{
    Task<ParsedEpubBook> ParseAsync(string filePath, CancellationToken cancellationToken = default);
    Task<string> ReadChapterHtmlAsync(string filePath, string chapterHref, CancellationToken cancellationToken = default);
}
