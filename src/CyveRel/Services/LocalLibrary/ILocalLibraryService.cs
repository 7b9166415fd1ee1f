/*
 * Declares the local-library service. It manages roots: adding them by path or by registration,
 * removing them, enabling or sharing them, and setting their access bookmark and metadata. It
 * starts, pauses, resumes and cancels scans, and queries indexed books either as flat pages or
 * grouped by a browse dimension. Listing and counting methods come in pairs that take the same
 * search text and optional format filter, so a caller can page with limit and offset against a
 * total. Books are addressed by an integer local id and roots by an integer root id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.LocalLibrary;

public interface ILocalLibraryService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalLibraryRoot>> GetRootsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// There are two ways to add a root: from a raw path, or from a registration such as those
    /// returned by CaptureAsync or PickRootAsync.
    /// </summary>
    Task AddRootAsync(string path, CancellationToken cancellationToken = default);
    Task AddRootAsync(LocalLibraryRootRegistration root, CancellationToken cancellationToken = default);
    Task RemoveRootAsync(int rootId, CancellationToken cancellationToken = default);
    Task SetRootEnabledAsync(int rootId, bool enabled, CancellationToken cancellationToken = default);
    Task SetRootSharedAsync(int rootId, bool shared, CancellationToken cancellationToken = default);
    /// <summary>
    /// accessBookmark is nullable, so a root can be set to have no access bookmark.
    /// </summary>
    Task SetRootAccessBookmarkAsync(int rootId, string? accessBookmark, CancellationToken cancellationToken = default);
    Task SetRootRegistrationMetadataAsync(
        int rootId,
        LocalLibraryRootRegistration root,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Paging is by limit and offset; CountBooksAsync takes the same query and formats to give the
    /// total for those pages.
    /// </summary>
    Task<IReadOnlyList<LocalIndexedBook>> ListBooksAsync(string? query, int limit, int offset, IReadOnlyList<LocalBookFormat>? formats = null, CancellationToken cancellationToken = default);
    Task<int> CountBooksAsync(string? query = null, IReadOnlyList<LocalBookFormat>? formats = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// A book can be found by local id or by file path; both lookups may return null.
    /// </summary>
    Task<LocalBookInfo?> GetBookInfoAsync(int localBookId, CancellationToken cancellationToken = default);
    Task<LocalBookInfo?> GetBookInfoByFilePathAsync(string filePath, CancellationToken cancellationToken = default);
    Task<LocalScanStatus> GetScanStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// When no limit is given, recent issues default to a limit of 20.
    /// </summary>
    Task<IReadOnlyList<LocalScanIssue>> GetRecentScanIssuesAsync(int limit = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// continueInterrupted chooses between resuming a previous run and starting a full scan.
    /// </summary>
    Task StartScanAsync(bool continueInterrupted = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Scans the single root with this id, unlike StartScanAsync.
    /// </summary>
    Task StartScanForRootAsync(int rootId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancel, pause and resume act on a scan; ScanRunState lists Paused separately from Cancelled,
    /// Completed and Failed.
    /// </summary>
    Task CancelScanAsync(CancellationToken cancellationToken = default);

    /// <summary>Ensures a local-library book is readable by ReaderHost. PDF is registered directly; ebook formats are imported.</summary>
    Task<string?> EnsureReadableBookIdAsync(int localBookId, CancellationToken cancellationToken = default);
    Task RefreshBookMetadataAsync(int localBookId, CancellationToken cancellationToken = default);
    Task PauseScanAsync(CancellationToken cancellationToken = default);
    Task ResumeScanAsync(CancellationToken cancellationToken = default);

    // Browse queries
    Task<IReadOnlyList<BrowseGroup>> ListGroupsAsync(
        BrowseDimension dimension,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts groups for the same dimension, search and formats as ListGroupsAsync, without paging.
    /// </summary>
    Task<int> CountGroupsAsync(
        BrowseDimension dimension,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// value picks one group within the dimension, for example one author's name under
    /// BrowseDimension.Author.
    /// </summary>
    Task<IReadOnlyList<LocalIndexedBook>> ListBooksByGroupAsync(
        BrowseDimension dimension,
        string value,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives the total for ListBooksByGroupAsync with the same arguments, minus limit and offset.
    /// </summary>
    Task<int> CountBooksByGroupAsync(
        BrowseDimension dimension,
        string value,
        string? search,
        IReadOnlyList<LocalBookFormat>? formats,
        CancellationToken cancellationToken = default);

    /// <summary>Ensures a cached cover image exists for a local book. Returns the cached file path, or null if no cover available.</summary>
    Task<string?> EnsureCoverImagePathAsync(int localBookId, CancellationToken cancellationToken = default);
}
