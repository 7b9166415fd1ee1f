/*
 * English-only dictionary provider backed by an NxNlp lemma lexicon, with one bounded in-memory
 * cache shared by the batch and single-word paths. A batch takes cache hits first, sends the
 * misses to the lexicon's BatchLookup, and retries each word still missing with morphological
 * lookup. Both found entities and misses (as null) are cached. The work runs synchronously and is
 * returned as completed tasks; the AI parameters and cancellation token are not used.
 */
using System.Collections.Concurrent;
using CyveRel.Ebook.Core;
using CyveRel.Services.EasyRead.Models;
using NxNlp;
using NxNlp.Lexicon;

namespace CyveRel.Services.EasyRead;

/// <summary>
/// 以 NxNlp 單字辭典實作的 EasyRead 辭典 Provider。
/// 使用 ILiteLemmaLexicon（單字級查詢）+ BatchLookup 進行批次查詢。
/// </summary>
public sealed class NxNlpDictionaryProvider : IEasyReadDictionaryProvider
{
    /// <summary>
    /// A null value records a known miss, so a repeated unknown word is answered from the cache
    /// without touching the lexicon.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiteLemmaEntity?> _cache = new();
    private readonly ILiteLemmaLexicon _lexicon;
    /// <summary>
    /// Reaching this count stops new additions; nothing is ever evicted.
    /// </summary>
    private const int MaxCacheSize = 10000;

    public int Priority => 0;

    public NxNlpDictionaryProvider(ILiteLemmaLexicon lexicon) => _lexicon = lexicon;

    /// <summary>
    /// Only the source language is checked, case-insensitively; any target language is accepted.
    /// </summary>
    public bool CanHandle(string sourceLang, string targetLang)
        => string.Equals(sourceLang, "en", StringComparison.OrdinalIgnoreCase);

    public Task<Dictionary<string, DictionaryEntry>> BatchLookupAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null, string? aiEndpoint = null, string? aiModel = null,
        CancellationToken ct = default)
    {
        // Keys ignore case, so "Apple" and "apple" in one batch end up as a single result entry.
        var results = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        // 檢查快取
        var uncached = new List<string>();
        foreach (var w in words)
        {
            // The batch path looks up the word exactly as given, while LookupAsync trims and
            // lowercases first, so the two paths can cache the same word under different keys.
            if (_cache.TryGetValue(w, out var cached))
            {
                // A cached null or empty entity means the word was not found; it is left out of
                // the results and is not queried again.
                if (cached != null && !cached.IsEmpty)
                    results[w] = ToEntry(cached);
            }
            else
            {
                uncached.Add(w);
            }
        }

        if (uncached.Count > 0)
        {
            // 使用 NxNlp 批次查詢
            var lexicon = (ILemmaLexicon<LiteLemmaEntity>)_lexicon;  // 顯式轉型，避免 overload 推斷問題
            var entityMap = lexicon.BatchLookup(uncached.Cast<string>().ToList());
            foreach (var word in uncached)
            {
                // A word missing from entityMap, or mapped to an empty entity, falls through to
                // the morphology retry.
                if (entityMap.TryGetValue(word, out var entity) && !entity.IsEmpty)
                {
                    results[word] = ToEntry(entity);
                    CacheEntity(word, entity);
                }
                else
                {
                    // 備援：帶形態還原查詢
                    var retry = _lexicon.LookupWithMorph(word);
                    if (!retry.IsEmpty)
                    {
                        results[word] = ToEntry(retry);
                        CacheEntity(word, retry);
                    }
                    else
                    {
                        // Both lookups failed, so null is cached for this word.
                        CacheEntity(word, null);
                    }
                }
            }
        }

        return Task.FromResult(results);
    }

    public Task<DictionaryEntry?> LookupAsync(
        string word,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null, string? aiEndpoint = null, string? aiModel = null,
        CancellationToken ct = default)
    {
        // For example, " Running " becomes "running" before the cache and lexicon are consulted.
        var normalized = word.Trim().ToLowerInvariant();
        LiteLemmaEntity? entity;
        if (_cache.TryGetValue(normalized, out var cached))
        {
            entity = cached;
        }
        else
        {
            entity = _lexicon.LookupWithMorph(normalized);
            // Turning an empty entity into null makes misses look the same in the cache as on the
            // batch path.
            if (entity.IsEmpty) entity = null;
            CacheEntity(normalized, entity);
        }
        if (entity == null) return Task.FromResult<DictionaryEntry?>(null);
        return Task.FromResult<DictionaryEntry?>(ToEntry(entity));
    }

    /// <summary>
    /// Hw and RefId fall back to Key when absent, and FirstDef is null when GetDefs returns no
    /// definitions.
    /// </summary>
    private static DictionaryEntry ToEntry(LiteLemmaEntity entity)
    {
        var defs = entity.GetDefs();
        return new DictionaryEntry
        {
            Hw = entity.DisplayTitle ?? entity.Key,
            Phonetic = entity.PhoneticA,
            Def = entity.Def,
            FirstDef = defs.Count > 0 ? defs[0] : null,
            RefId = entity.GetRefId() ?? entity.Key,
            IsPropNoun = entity.IsProperNoun,
            FreqRank = entity.FreqRank,
        };
    }

    private void CacheEntity(string word, LiteLemmaEntity? entity)
    {
        if (_cache.Count >= MaxCacheSize) return;
        // TryAdd keeps the first value stored for a key; a later result for the same word does not
        // replace it.
        _cache.TryAdd(word, entity);
    }
}
