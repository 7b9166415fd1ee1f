// Stand-in for NxReader.Core.Contracts.IContentLoader, IReaderShellContentResolver,
// IReaderShellPreferencesHost and IReaderShellThemeHost (the maker's reader engine): how the reader
// shell loads content and hands preferences and theme back to the host.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts;

public interface IContentLoader
{
    bool CanLoad(string contentId);

    Task<ReaderContent?> LoadAsync(string contentId, int? chapterIndex, CancellationToken ct = default);
}

public interface IReaderShellContentResolver
{
    Task<ReaderShellBootstrap?> LoadAsync(string contentType, string contentId, int chapterIndex, CancellationToken ct = default);
}

public interface IReaderShellPreferencesHost
{
    Task PersistEasyReadModeAsync(string contentType, string contentId, string readerBookId, int easyReadMode, CancellationToken ct = default);
}

public interface IReaderShellThemeHost
{
    Task SyncBackgroundSeedAsync(string contentType, string contentId, string? backgroundSeedHex, CancellationToken ct = default);
}
