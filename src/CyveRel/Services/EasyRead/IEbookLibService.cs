// Stand-in for NxReader.Core.IEbookLibService (the maker's reader engine): the ebook list the
// legacy EasyRead reader reads. Declared here because its members use the project's BookRecord.
using CyveRel.Ebook.Core;

namespace NxReader.Core;

public interface IEbookLibService
{
    Task<IReadOnlyList<BookRecord>> GetEbooksAsync(CancellationToken cancellationToken = default);

    Task<BookRecord?> GetEbookAsync(string bookId, CancellationToken cancellationToken = default);
}
