/*
 * Declares mapping in both directions between reader book ids and synced content: describing a
 * reader book for sync, and finding a reader book id from a content item and its bindings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Library.Services.Sync;

public interface IReaderSyncContentResolver
{
    /// <summary>
    /// Both results are nullable: a book may have no sync description, and a content item may have
    /// no reader book id.
    /// </summary>
    Task<ReaderSyncContentDescriptor?> DescribeAsync(
        string readerBookId,
        CancellationToken cancellationToken = default);

    Task<string?> ResolveReaderBookIdAsync(
        IReadOnlyList<ContentBindingSyncEntity> bindings,
        LibraryContentItemEntity contentItem,
        CancellationToken cancellationToken = default);
}
