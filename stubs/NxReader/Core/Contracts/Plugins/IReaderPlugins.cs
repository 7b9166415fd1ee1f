// Stand-in for the NxReader.Core.Contracts.Plugins interfaces (the maker's reader engine): the
// annotation, dictionary, word-learning, wordbook and read-aloud plugins a host gives the reader.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts.Plugins;

public interface IReaderAnnotationPlugin
{
    Task<Dictionary<string, AnnotationWordResult>> TranslateWordsAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct = default);

    Task<Dictionary<string, string>> TranslateSentencesStreamingAsync(
        string text, string sourceLang, string targetLang,
        Func<Dictionary<string, string>, int, int, Task>? onBatchReady,
        CancellationToken ct = default);

    Task ClearSentenceCacheAsync(
        string text, string sourceLang, IReadOnlyList<string> targetLangs,
        CancellationToken ct = default);
}

public interface IReaderDictionaryPlugin
{
    Task<ReaderDictionaryLookupResult?> LookupAsync(ReaderDictionaryLookupRequest request, CancellationToken ct = default);
}

public interface IReaderWordLearningPlugin
{
    Task<ReaderWordProgressResult> MarkAsync(string refId, string? krankKey, string? bookId, CancellationToken ct = default);

    Task<ReaderWordProgressResult> AnswerAsync(string refId, string answer, string? krankKey, string? bookId, CancellationToken ct = default);
}

public interface IReaderWordbookPlugin
{
    Task SaveWordAsync(string word, string bookId, CancellationToken ct = default);

    Task<bool> IsWordSavedAsync(string word, CancellationToken ct = default);

    Task RemoveWordAsync(string word, CancellationToken ct = default);
}

public interface IReaderReadAloudPlugin
{
}
