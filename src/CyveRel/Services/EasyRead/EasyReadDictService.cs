using CyveRel.Ebook.Core;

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

public sealed class EasyReadDictService : IEasyReadDictService
{
    public Task<EasyReadWordResult?> GetWordAsync(
        string word, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public Task<Dictionary<string, EasyReadWordResult>> TranslateWordsAsync(
        string text, IReadOnlyList<string>? words, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        string apiKey, string endpoint, string model, CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public Task ClearSentenceCacheForTextAsync(
        string text, string sourceLang, IReadOnlyList<string> targetLangs, CancellationToken ct = default) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");
}
