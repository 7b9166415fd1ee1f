// Stand-in for NxNlp.Translation.ITranslationCache (the maker's NLP library): the sentence
// translation cache, keyed by content, sentence and language pair.
namespace NxNlp.Translation;

public interface ITranslationCache
{
    Task<Dictionary<string, string>> LoadAsync(
        string contentId,
        IEnumerable<string> sentenceIds,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default);

    Task SaveAsync(
        string contentId,
        string sentenceId,
        string sourceLang,
        string targetLang,
        string translation,
        CancellationToken ct = default);

    Task InvalidateAsync(
        string contentId,
        IEnumerable<string> sentenceIds,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default);

    Task InvalidateAllAsync(
        string contentId,
        string sourceLang,
        string targetLang,
        CancellationToken ct = default);
}
