/*
 * Persists the reader's EasyRead mode through the library service, keyed by reader book id.
 */
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderShellPreferencesHost : IReaderShellPreferencesHost
{
    private readonly IEbookLibraryService _libraryService;

    public CyveRelReaderShellPreferencesHost(IEbookLibraryService libraryService)
    {
        _libraryService = libraryService;
    }

    /// <summary>
    /// Content type and content id are accepted but not used; only readerBookId reaches the
    /// library.
    /// </summary>
    public Task PersistEasyReadModeAsync(string contentType, string contentId, string readerBookId, int easyReadMode, CancellationToken ct = default)
    {
        return _libraryService.SetBookEasyReadModeAsync(readerBookId, easyReadMode, ct);
    }
}
