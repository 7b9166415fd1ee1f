using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CyveRel.Ebook.Core;
using CyveRel.Services.EasyRead.Models;
using CyveRel.Services.Ebook.State;
using NxNlp.Translation;

namespace CyveRel.Services.EasyRead;

/// <summary>
/// EasyRead's dictionary and translation: word lookups, word glosses for a text, and sentence
/// translations with their cache. The AI key, endpoint and model are passed in on each call.
/// </summary>
public interface IEasyReadDictService
{
    Task<EasyReadWordResult?> GetWordAsync(
        string word, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default);

    /// <summary>
    /// Words is the text's words when the caller has them already; null means split the text.
    /// </summary>
    Task<Dictionary<string, EasyReadWordResult>> TranslateWordsAsync(
        string text, IReadOnlyList<string>? words, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        string apiKey, string endpoint, string model, CancellationToken ct = default);

    Task ClearSentenceCacheForTextAsync(
        string text, string sourceLang, IReadOnlyList<string> targetLangs, CancellationToken ct = default);
}

public sealed partial class EasyReadDictService : IEasyReadDictService
{
    private readonly CompositeDictionaryProvider _dictionary;
    private readonly IWordLearningService _wordLearning;
    private readonly ITranslationCache _cache;

    public EasyReadDictService(CompositeDictionaryProvider dictionary, IWordLearningService wordLearning, ITranslationCache cache)
    {
        _dictionary = dictionary;
        _wordLearning = wordLearning;
        _cache = cache;
    }

    public async Task<EasyReadWordResult?> GetWordAsync(
        string word, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default)
    {
        var entry = await _dictionary.LookupAsync(word, sourceLang, targetLang, apiKey, endpoint, model, ct);
        if (entry == null) return null;
        var learning = entry.RefId == null ? null : await _wordLearning.GetAsync(NormalizeRefId(entry.RefId), ct);
        return ToResult(entry, learning);
    }

    public async Task<Dictionary<string, EasyReadWordResult>> TranslateWordsAsync(
        string text, IReadOnlyList<string>? words, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default)
    {
        Dictionary<string, DictionaryEntry> entries;
        if (words == null && IsCjk(sourceLang))
        {
            entries = await _dictionary.SegmentAndTranslateAsync(text, sourceLang, targetLang, apiKey, endpoint, model, ct);
        }
        else
        {
            words ??= WordPattern().Matches(text).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            entries = await _dictionary.BatchLookupAsync(words, sourceLang, targetLang, apiKey, endpoint, model, ct);
            var missing = words.Where(w => !entries.ContainsKey(w)).ToList();
            // Words no dictionary layer knows go to the AI in the background, for the next reading.
            if (missing.Count > 0 && !string.IsNullOrWhiteSpace(apiKey))
                _ = _dictionary.TranslateMissingWordsAsync(missing, sourceLang, targetLang, apiKey, endpoint, model, CancellationToken.None);
        }

        var learning = (await _wordLearning.GetBatchAsync(
                entries.Values.Select(e => e.RefId).OfType<string>().Select(NormalizeRefId).Distinct(), ct))
            .ToDictionary(e => e.RefId);
        return entries.ToDictionary(
            kv => kv.Key,
            kv => ToResult(kv.Value, kv.Value.RefId == null ? null : learning.GetValueOrDefault(NormalizeRefId(kv.Value.RefId))),
            StringComparer.Ordinal);
    }

    public Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        TranslateSentencesStreamingAsync(text, sourceLang, targetLang, null, apiKey, endpoint, model, ct, stream: false);

    public Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        TranslateSentencesStreamingAsync(text, sourceLang, targetLang, onBatchReady, apiKey, endpoint, model, ct, stream: true);

    public async Task ClearSentenceCacheForTextAsync(
        string text, string sourceLang, IReadOnlyList<string> targetLangs, CancellationToken ct = default)
    {
        foreach (var targetLang in targetLangs)
            await _cache.InvalidateAllAsync(ContentId(text), sourceLang, targetLang, ct);
    }

    /// <summary>
    /// Cached sentences come first; the rest go to the AI, batch or streamed, each translation
    /// reported through onBatchReady(batch, done, total) and saved.
    /// </summary>
    private async Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        string apiKey, string endpoint, string model, CancellationToken ct, bool stream)
    {
        var sentences = SplitSentences(text);
        var contentId = ContentId(text);
        var ids = sentences.ToDictionary(s => s, SentenceId);
        var cached = await _cache.LoadAsync(contentId, ids.Values, sourceLang, targetLang, ct);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sentence in sentences)
            if (cached.TryGetValue(ids[sentence], out var translation))
                result[sentence] = translation;
        if (result.Count > 0 && onBatchReady != null)
            await onBatchReady(new Dictionary<string, string>(result), result.Count, sentences.Count);

        var missing = sentences.Where(s => !result.ContainsKey(s)).ToList();
        var ai = _dictionary.Providers.OfType<AiDictionaryProvider>().FirstOrDefault();
        if (missing.Count == 0 || ai == null) return result;

        async Task AcceptAsync(string sentence, string translation)
        {
            if (!ids.ContainsKey(sentence) || result.ContainsKey(sentence)) return;
            result[sentence] = translation;
            await _cache.SaveAsync(contentId, ids[sentence], sourceLang, targetLang, translation, ct);
            if (onBatchReady != null)
                await onBatchReady(new Dictionary<string, string> { [sentence] = translation }, result.Count, sentences.Count);
        }

        var translated = stream
            ? await ai.TranslateSentencesStreamAsync(missing, sourceLang, targetLang, AcceptAsync, apiKey, endpoint, model, ct)
            : await ai.TranslateSentencesBatchAsync(missing, sourceLang, targetLang, apiKey, endpoint, model, ct);
        foreach (var (sentence, translation) in translated)
            await AcceptAsync(sentence, translation);
        return result;
    }

    private static EasyReadWordResult ToResult(DictionaryEntry entry, WordLearningEntry? learning) => new()
    {
        Hw = entry.Hw,
        Phonetic = entry.Phonetic,
        Def = entry.Def,
        FirstDef = entry.FirstDef,
        RefId = entry.RefId,
        IsPropNoun = entry.IsPropNoun,
        FreqRank = entry.FreqRank,
        KrankKey = Krank.GetKey(learning?.Level),
    };

    // The word learning plugin keeps entries under this form of the ref id.
    private static string NormalizeRefId(string refId) => refId.Trim().ToLowerInvariant();

    private static bool IsCjk(string lang) =>
        LanguageDisplayHelper.GetPrimarySubtag(lang) is "zh" or "ja" or "ko";

    private static List<string> SplitSentences(string text) =>
        SentencePattern().Matches(text).Select(m => m.Value.Trim()).Where(s => s.Length > 0).Distinct().ToList();

    private static string ContentId(string text) => Hash(text);

    private static string SentenceId(string sentence) => Hash(sentence);

    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32];

    [GeneratedRegex(@"\p{L}+(?:['’-]\p{L}+)*")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"[^.!?。！？\n]+[.!?。！？]*[\)\]""'”’]*")]
    private static partial Regex SentencePattern();
}
