/*
 * Declares three ebook import entry points: one that takes no path argument, one for a single
 * given file path, and a directory import that can optionally recurse.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.Import;

public interface IEbookImportService
{
    Task<BookImportResult> ImportSingleAsync(CancellationToken cancellationToken = default);
    Task<BookImportResult> ImportPathAsync(string filePath, CancellationToken cancellationToken = default);
    Task<BatchImportResult> ImportDirectoryAsync(string path, bool recursive, CancellationToken cancellationToken = default);
}
