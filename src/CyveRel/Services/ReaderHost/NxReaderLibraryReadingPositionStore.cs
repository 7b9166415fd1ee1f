/*
 * Reads and writes the reader's position through the library service, converting between the
 * library's position record and ReadingPosition.
 */
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

public sealed class NxReaderLibraryReadingPositionStore : IReadingPositionStore
{
    private readonly IEbookLibraryService _library;

    public NxReaderLibraryReadingPositionStore(IEbookLibraryService library)
    {
        _library = library;
    }

    public async Task<ReadingPosition?> GetAsync(string bookId, CancellationToken ct = default)
    {
        var position = await _library.GetReadingPositionAsync(bookId, ct);
        if (position is null)
        {
            return null;
        }

        // The fifth ReadingPosition argument is always null here.
        return new ReadingPosition(
            position.BookId,
            position.ChapterIndex,
            position.Cfi,
            position.UpdatedAt,
            null);
    }

    /// <summary>
    /// Only chapter index and CFI are saved, under the bookId argument; the position's own BookId
    /// and UpdatedAt are not passed.
    /// </summary>
    public Task SetAsync(string bookId, ReadingPosition position, CancellationToken ct = default)
    {
        return _library.SetReadingPositionAsync(bookId, position.ChapterIndex, position.Cfi, ct);
    }
}
