// Stand-in for NxReader.NlpPlugins.ReaderDigestWorkflow and NlpTranslationWorkflowFactory (the
// maker's NLP plugins): the reader's digest and translation workflows, registered by the host. The
// digest workflow builds the generate request from the host's NLP plugin config (AI profile and
// languages) and hands it to the host's digest provider; the translation workflow factory is a
// surface only, the stand-in reader translating through the annotation plugin.
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace NxReader.NlpPlugins;

public sealed class ReaderDigestWorkflow : IReaderDigestWorkflow
{
    private readonly IReaderDigestProvider _provider;
    private readonly INlpPluginConfig _config;

    public ReaderDigestWorkflow(IReaderDigestProvider provider, INlpPluginConfig config)
    {
        _provider = provider;
        _config = config;
    }

    public bool HasApiKey => !string.IsNullOrWhiteSpace(_config.AiApiKey);

    public Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default) =>
        _provider.GetAsync(bookId, chapterIndex, ct);

    public Task<ReaderDigest?> GenerateAsync(string bookId, int chapterIndex, string chapterText, CancellationToken ct = default) =>
        _provider.GenerateAsync(new ReaderDigestGenerateRequest
        {
            BookId = bookId,
            ChapterIndex = chapterIndex,
            ChapterText = chapterText,
            PrimaryLanguage = _config.NativeLanguage,
            SecondaryLanguage = _config.SecondLanguage,
            ApiKey = _config.AiApiKey,
            Endpoint = _config.AiEndpoint,
            Model = _config.AiModel,
        }, ct);
}

public sealed class NlpTranslationWorkflowFactory : IReaderTranslationWorkflowFactory
{
}
