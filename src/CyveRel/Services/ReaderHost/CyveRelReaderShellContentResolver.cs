/*
 * Gathers what the reader shell needs to open content. It finds a loader for the reader book id,
 * loads the chapter, fetches book info and passes everything to the bootstrap factory. A missing
 * loader or missing content gives null.
 */
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderShellContentResolver : IReaderShellContentResolver
{
    private readonly IEnumerable<IContentLoader> _contentLoaders;
    private readonly IBookContentProvider _bookContentProvider;
    private readonly IReaderShellBootstrapFactory _bootstrapFactory;

    public CyveRelReaderShellContentResolver(
        IEnumerable<IContentLoader> contentLoaders,
        IBookContentProvider bookContentProvider,
        IReaderShellBootstrapFactory bootstrapFactory)
    {
        _contentLoaders = contentLoaders;
        _bookContentProvider = bookContentProvider;
        _bootstrapFactory = bootstrapFactory;
    }

    public async Task<ReaderShellBootstrap?> LoadAsync(string contentType, string contentId, int chapterIndex, CancellationToken ct = default)
    {
        var readerBookId = ReaderShellContentHelper.BuildReaderBookId(contentType, contentId);
        // The first loader in enumeration order whose CanLoad accepts the id is used; later
        // matching loaders are never tried.
        var loader = _contentLoaders.FirstOrDefault(l => l.CanLoad(readerBookId));
        if (loader is null)
        {
            return null;
        }

        var content = await loader.LoadAsync(readerBookId, chapterIndex, ct);
        if (content is null)
        {
            return null;
        }

        var book = await _bookContentProvider.GetBookAsync(readerBookId, ct);
        // The loaded content's current chapter is passed instead of the requested index, so the
        // bootstrap follows where the loader landed; a null book is passed on.
        return await _bootstrapFactory.CreateAsync(
            contentType,
            contentId,
            content.CurrentChapter,
            content,
            book,
            ct);
    }
}
