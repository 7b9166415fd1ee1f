/*
 * Declares two immutable records: an options value with one flag that defaults to false, and a
 * result holding ten integer counts.
 */
namespace NxReader.Library.Services.Sync
{
    /// <summary>
    /// Omitting the argument leaves PreserveExistingState false, so callers must pass true
    /// explicitly.
    /// </summary>
    public sealed record LibrarySyncProjectionOptions(
        bool PreserveExistingState = false);

    /// <summary>
    /// As a record, two results with the same ten counts compare equal.
    /// </summary>
    public sealed record LibrarySyncProjectionResult(
        int ContentItems,
        int ContentSignatures,
        int LibraryEntries,
        int ReadingProgress,
        int ReadingBookmarks,
        int Favorites,
        int Collections,
        int CollectionItems,
        int ContentBindings,
        int LibrarySources);
}
