/*
 * Adapts the easy-read dictionary service to the reader's annotation plugin contract. Each
 * translation call first asks the workflow profile resolver for a named profile, "dictionary" for
 * word lookups and "translation" for sentences. It then forwards that profile's API key, endpoint
 * and model ID, together with the caller's text and languages, to the dictionary service. Word
 * results are copied field by field into the reader's own result type, while sentence results pass
 * through unchanged. Cache clearing goes straight to the service without any profile lookup.
 */
using NextUI.Core.Services;
using CyveRel.Services.EasyRead;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

/// <summary>
/// CyveRel.Library で実装した辞書アノテーション（易読化）プラグイン。
/// IEasyReadDictService のラッパーとして IReaderAnnotationPlugin インターフェースを提供する。
/// </summary>
public sealed class CyveRelAnnotationPlugin : IReaderAnnotationPlugin
{
    private readonly IEasyReadDictService     _dictionary;
    private readonly IAiWorkflowProfileResolver _aiWorkflowProfileResolver;

    public CyveRelAnnotationPlugin(
        IEasyReadDictService     dictionary,
        IAiWorkflowProfileResolver aiWorkflowProfileResolver)
    {
        _dictionary              = dictionary;
        _aiWorkflowProfileResolver = aiWorkflowProfileResolver;
    }

    public async Task<Dictionary<string, AnnotationWordResult>> TranslateWordsAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct = default)
    {
        // The profile is resolved on every call rather than kept in a field, so whatever the
        // resolver returns at call time is what gets used.
        var dictProfile = _aiWorkflowProfileResolver.Resolve("dictionary");
        // The second argument is passed as null, and how the dictionary service treats it is
        // decided there.
        var elib = await _dictionary.TranslateWordsAsync(
            text, null, sourceLang, targetLang,
            dictProfile.ApiKey, dictProfile.Endpoint, dictProfile.ModelId, ct);
        // The map is rebuilt with ordinal key comparison, so lookups into the result are exact and
        // case-sensitive regardless of how the source map compared its keys.
        return elib.ToDictionary(
            kv => kv.Key,
            kv => new AnnotationWordResult
            {
                Hw         = kv.Value.Hw,
                Phonetic   = kv.Value.Phonetic,
                Def        = kv.Value.Def,
                FirstDef   = kv.Value.FirstDef,
                KrankKey   = kv.Value.KrankKey,
                Level      = kv.Value.Level,
                RefId      = kv.Value.RefId,
                IsPropNoun = kv.Value.IsPropNoun,
                FreqRank   = kv.Value.FreqRank,
            },
            StringComparer.Ordinal);
    }

    public async Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct = default)
    {
        var translationProfile = _aiWorkflowProfileResolver.Resolve("translation");
        return await _dictionary.TranslateSentencesAsync(
            text, sourceLang, targetLang,
            translationProfile.ApiKey, translationProfile.Endpoint, translationProfile.ModelId, ct);
    }

    /// <summary>
    /// onBatchReady is forwarded as-is and may be null; when it fires and what its two integer
    /// arguments carry are up to the dictionary service.
    /// </summary>
    public async Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        CancellationToken ct = default)
    {
        var translationProfile = _aiWorkflowProfileResolver.Resolve("translation");
        return await _dictionary.TranslateSentencesStreamingAsync(
            text, sourceLang, targetLang, onBatchReady,
            translationProfile.ApiKey, translationProfile.Endpoint, translationProfile.ModelId, ct);
    }

    /// <summary>
    /// No AI profile is resolved here, because this only removes cached sentence translations for
    /// the given text and the listed target languages.
    /// </summary>
    public Task ClearSentenceCacheAsync(
        string text, string sourceLang, IReadOnlyList<string> targetLangs,
        CancellationToken ct = default)
        => _dictionary.ClearSentenceCacheForTextAsync(text, sourceLang, targetLangs, ct);
}
