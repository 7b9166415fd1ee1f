using CyveRel.Services.EasyRead.Models;

namespace CyveRel.Services.EasyRead;

/// <summary>
/// Ordered composite of <see cref="IEasyReadDictionaryProvider"/> instances.
/// Routes lookups by provider priority.
/// Stops at the first provider that returns results for a given word.
/// </summary>
public sealed class CompositeDictionaryProvider
{
    private readonly IReadOnlyList<IEasyReadDictionaryProvider> _providers;

    /// <summary>
    /// Sorted ascending, so lower Priority values are consulted first; OrderBy is stable, so
    /// providers with equal priority keep their registration order.
    /// </summary>
    public CompositeDictionaryProvider(IEnumerable<IEasyReadDictionaryProvider> providers)
        => _providers = providers.OrderBy(p => p.Priority).ToList();

    public IReadOnlyList<IEasyReadDictionaryProvider> Providers => _providers;

    /// <summary>
    /// Batch lookup across dictionary providers in priority order.
    /// For each provider that handles the language pair:
    ///   - Look up remaining words not yet found
    ///   - Remove found words from the remaining list
    ///   - Continue until all words found or providers exhausted
    /// </summary>
    public async Task<Dictionary<string, DictionaryEntry>> BatchLookupAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Keys compare case-insensitively, so a hit for "word" also counts "Word" as found when
        // the remaining list is filtered.
        var result = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);
        var remaining = words;

        foreach (var provider in _providers)
        {
            if (!provider.CanHandle(sourceLang, targetLang))
                continue;

            // Empty input returns an empty result without calling any provider.
            if (remaining.Count == 0)
                break;

            // No exception is caught here, so one failing provider aborts the whole batch and
            // discards earlier results.
            var providerResults = await provider.BatchLookupAsync(remaining, sourceLang, targetLang,
                aiApiKey, aiEndpoint, aiModel, ct);
            foreach (var (word, entry) in providerResults)
                result[word] = entry;

            // Later providers only see words still missing, which keeps the costlier sources (such
            // as AI) for leftovers.
            remaining = remaining.Where(w => !result.ContainsKey(w)).ToList();
        }

        return result;
    }

    /// <summary>
    /// Look up a single word. Returns the first provider's result.
    /// </summary>
    public async Task<DictionaryEntry?> LookupAsync(
        string word,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        foreach (var provider in _providers)
        {
            if (!provider.CanHandle(sourceLang, targetLang))
                continue;

            var entry = await provider.LookupAsync(word, sourceLang, targetLang,
                aiApiKey, aiEndpoint, aiModel, ct);
            // A null entry means not found, so the next provider is tried.
            if (entry != null)
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Segment text and translate syntactic units using the first available
    /// provider that supports the language pair.
    /// </summary>
    public Task<Dictionary<string, DictionaryEntry>> SegmentAndTranslateAsync(
        string text,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Only the first matching provider is used; an empty result from it is not retried
        // elsewhere.
        var provider = _providers.FirstOrDefault(p => p.CanHandle(sourceLang, targetLang));
        if (provider == null)
            return Task.FromResult(new Dictionary<string, DictionaryEntry>());

        return provider.SegmentAndTranslateAsync(text, sourceLang, targetLang,
            aiApiKey, aiEndpoint, aiModel, ct);
    }

    /// <summary>
    /// Dedicated AI translation for words not found in any dictionary layer.
    /// Delegates to the underlying AI provider's translate method.
    /// </summary>
    public Task<Dictionary<string, DictionaryEntry>> TranslateMissingWordsAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Takes the first AI provider by priority and skips the CanHandle check; with none
        // registered, the result is empty.
        var ai = _providers.OfType<AiDictionaryProvider>().FirstOrDefault();
        if (ai == null)
            return Task.FromResult(new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase));

        return ai.TranslateMissingWordsAsync(words, sourceLang, targetLang, apiKey, aiEndpoint, aiModel, ct);
    }
}
