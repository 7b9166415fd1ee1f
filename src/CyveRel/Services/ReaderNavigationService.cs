using CyveRel.Services.Ebook;
using Microsoft.AspNetCore.Components;
using NxReader.Core.Services;

namespace CyveRel.Services;

/// <summary>
/// Opens a library book in the reader, at its saved chapter or at a chapter asked for.
/// </summary>
public interface IReaderNavigationService
{
    Task OpenAtLastPositionAsync(string bookId, CancellationToken ct = default);
    Task OpenAtChapterAsync(string bookId, int chapterIndex, CancellationToken ct = default);
}

public sealed class ReaderNavigationService : IReaderNavigationService
{
    private readonly IEbookLibraryService _library;
    private readonly NavigationManager _navigation;

    public ReaderNavigationService(IEbookLibraryService library, NavigationManager navigation)
    {
        _library = library;
        _navigation = navigation;
    }

    public async Task OpenAtLastPositionAsync(string bookId, CancellationToken ct = default)
    {
        var position = await _library.GetReadingPositionAsync(bookId, ct);
        // A book with no saved position opens at chapter 0.
        await OpenAtChapterAsync(bookId, position?.ChapterIndex ?? 0, ct);
    }

    /// <summary>
    /// NavigateTo runs synchronously, so navigation has started before the completed task is
    /// returned.
    /// </summary>
    public Task OpenAtChapterAsync(string bookId, int chapterIndex, CancellationToken ct = default)
    {
        _navigation.NavigateTo(ReaderRouteHelper.BuildRoute("ebook", bookId, chapterIndex));
        return Task.CompletedTask;
    }
}
