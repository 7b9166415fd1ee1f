/*
 * Lets the ebook library service be used where IEbookLibService is expected by forwarding each
 * call unchanged: listing goes to ListBooksAsync and single-book lookup to GetBookAsync, with the
 * cancellation token passed through.
 */
using NxReader.Core;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.EasyRead;

public sealed class EbookLibServiceAdapter : IEbookLibService
{
    private readonly CyveRel.Services.Ebook.IEbookLibraryService _libraryService;

    public EbookLibServiceAdapter(CyveRel.Services.Ebook.IEbookLibraryService libraryService)
        => _libraryService = libraryService;

    public Task<IReadOnlyList<BookRecord>> GetEbooksAsync(CancellationToken cancellationToken = default)
        => _libraryService.ListBooksAsync(cancellationToken);

    public Task<BookRecord?> GetEbookAsync(string bookId, CancellationToken cancellationToken = default)
        => _libraryService.GetBookAsync(bookId, cancellationToken);
}
