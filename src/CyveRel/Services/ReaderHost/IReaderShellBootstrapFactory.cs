/*
 * Declares async creation of a reader shell bootstrap from the content type and id, a chapter
 * index, the content and the book info.
 */
using System.Threading;
using System.Threading.Tasks;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

public interface IReaderShellBootstrapFactory
{
    Task<ReaderShellBootstrap> CreateAsync(
        string contentType,
        string contentId,
        int chapterIndex,
        ReaderContent content,
        BookInfo book,
        CancellationToken ct = default);
}
