/*
 * Builds what an easy-read view needs to open one library book: it loads the book record, then its
 * saved reading position, and returns null if no book matches the id.
 */
using NxReader.Core;

namespace CyveRel.Services.EasyRead;

public sealed class EasyReadContentService : IEasyReadContentService
{
    private readonly CyveRel.Services.Ebook.IEbookLibraryService _libraryService;

    public EasyReadContentService(CyveRel.Services.Ebook.IEbookLibraryService libraryService)
        => _libraryService = libraryService;

    public async Task<EasyReadBookContent?> GetBookContentAsync(
        string bookId,
        CancellationToken cancellationToken = default)
    {
        var book = await _libraryService.GetBookAsync(bookId, cancellationToken);
        if (book == null) return null;

        var position = await _libraryService.GetReadingPositionAsync(bookId, cancellationToken);
        var lastCfi = position?.Cfi;

        // Only the file name of the stored path is kept, so a FilePath of /data/a.epub becomes
        // Ebooks/a.epub/, with a trailing slash.
        var bookPath = "Ebooks/" + Path.GetFileName(book.FilePath) + "/";

        return new EasyReadBookContent(book.Id, bookPath, lastCfi);
    }
}

public sealed record EasyReadBookContent(string BookId, string BookPath, string? LastCfi);
