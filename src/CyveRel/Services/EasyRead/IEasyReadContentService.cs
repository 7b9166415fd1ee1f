// Stand-in for NxReader.Core.IEasyReadContentService (the maker's reader engine): where the
// legacy EasyRead reader finds a book's content and last place. Declared here because its member
// uses the project's EasyReadBookContent.
using CyveRel.Services.EasyRead;

namespace NxReader.Core;

public interface IEasyReadContentService
{
    Task<EasyReadBookContent?> GetBookContentAsync(string bookId, CancellationToken cancellationToken = default);
}
