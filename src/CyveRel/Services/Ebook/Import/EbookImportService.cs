/*
 * Forwards each import request unchanged to the library service and returns its task directly, so
 * results, cancellation and exceptions all come from the library's import methods.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.Import;

/// <summary>
/// Service for importing books into the eBook library.
/// Delegates to <see cref="IEbookLibraryService"/> import methods.
/// </summary>
public sealed class EbookImportService : IEbookImportService
{
    /// <summary>
    /// The injected library performs every import; this class keeps no other state.
    /// </summary>
    private readonly IEbookLibraryService _library;

    public EbookImportService(IEbookLibraryService library)
    {
        _library = library;
    }

    /// <inheritdoc />
    public Task<BookImportResult> ImportSingleAsync(CancellationToken cancellationToken = default)
        => _library.ImportBookAsync(cancellationToken);

    /// <inheritdoc />
    public Task<BookImportResult> ImportPathAsync(string filePath, CancellationToken cancellationToken = default)
        => _library.ImportBookFromPathAsync(filePath, cancellationToken);

    /// <inheritdoc />
    public Task<BatchImportResult> ImportDirectoryAsync(string path, bool recursive, CancellationToken cancellationToken = default)
        => _library.ImportBooksFromDirectoryAsync(path, recursive, cancellationToken);
}
