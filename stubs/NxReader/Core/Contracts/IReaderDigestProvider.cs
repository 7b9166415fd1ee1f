// Stand-in for NxReader.Core.Contracts.IReaderDigestProvider, IReaderDigestWorkflow and
// IReaderTranslationWorkflowFactory (the maker's reader engine): chapter digests and the reader's
// digest and translation workflows.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts;

public interface IReaderDigestProvider
{
    Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default);

    Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct = default);
}

public interface IReaderDigestWorkflow
{
    bool HasApiKey { get; }

    Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default);

    Task<ReaderDigest?> GenerateAsync(string bookId, int chapterIndex, string chapterText, CancellationToken ct = default);
}

public interface IReaderTranslationWorkflowFactory
{
}
