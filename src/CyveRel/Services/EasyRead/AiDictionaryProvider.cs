/*
 * Gives word, phrase and sentence translations by calling a chat-completions HTTP endpoint, and
 * stores word results in a SQLite-backed library store. Word lookups read the store first and send
 * only the misses to the AI, in chunks, writing any returned entries back. The background variant
 * also records words that failed, so later calls filter them out. Sentence translation returns a
 * map from the model's keys to translations, which is then realigned onto the exact input
 * sentences; the streaming variant also reports each pair to a callback as it arrives. For CJK
 * text, cached substrings are returned at once, and when cache coverage is low a detached
 * background job segments and translates the text and saves the results for later calls.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CyveRel.Services.EasyRead.Models;
using CyveRel.Services.Ebook;

namespace CyveRel.Services.EasyRead;

/// <summary>
/// On-the-fly AI dictionary lookup for any word.
/// Results are cached in the library store so each word is only looked up once.
/// </summary>
public sealed class AiDictionaryProvider : IEasyReadDictionaryProvider
{
    /// <summary>
    /// Shared client used by every AI request; the authorization header is added to each request
    /// message instead of to the client.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Cache for AI dictionary entries and for recent failed lookups; every AI result that gets
    /// saved goes through it.
    /// </summary>
    private readonly SqliteLibraryIndexStore _store;

    public int Priority => 100;

    public AiDictionaryProvider(HttpClient http, SqliteLibraryIndexStore store)
    {
        _http = http;
        _store = store;
    }

    /// <summary>
    /// Accepts every language pair; codes unknown to GetLanguageDisplayName are put into the
    /// prompts as raw codes.
    /// </summary>
    public bool CanHandle(string sourceLang, string targetLang) => true;

    // ── Batch lookup: check cache first, AI-lookup missing words in one batch ──

    /// <summary>
    /// Look up dictionary entries for a batch of words. Cache-first; AI for misses.
    /// Returns entries for words that were found (from cache or AI).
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
        // Keys compare case-insensitively, so "Word" and "word" share one slot and the later
        // assignment wins.
        var result = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);
        if (words.Count == 0) return result;

        // 1. Check cache
        var cached = await _store.GetAiDictBatchAsync(words, sourceLang, targetLang, ct);
        var missing = new List<string>();
        foreach (var w in words)
        {
            if (cached.TryGetValue(w, out var entry))
                result[w] = entry;
            else
                missing.Add(w);
        }

        // With no API key the caller gets only cache hits and no error.
        if (missing.Count == 0 || string.IsNullOrWhiteSpace(aiApiKey))
            return result;

        // 2. AI lookup for missing words in chunks of 50
        foreach (var chunk in missing.Chunk(50))
        {
            // Each chunk is independent: the bare catch absorbs HTTP, JSON and cancellation
            // exceptions alike, so entries merged from earlier chunks are kept and the loop moves
            // on to the next chunk.
            try
            {
                // At most 50 words per request; for example, 120 misses become requests of 50, 50
                // and 20 words.
                var aiResults = await CallAiAsync(chunk.ToList(), sourceLang, targetLang,
                    aiApiKey, aiEndpoint, aiModel, ct);

                // Only returned entries are cached; words the AI left out stay uncached and are
                // requested again on the next call.
                if (aiResults.Count > 0)
                {
                    // 3. Save to cache
                    await _store.SaveAiDictBatchAsync(sourceLang, targetLang, aiResults, ct);

                    // 4. Merge into results
                    foreach (var (w, entry) in aiResults)
                        result[w] = entry;
                }
            }
            catch
            {
                // AI failure on a chunk — continue with other chunks
            }
        }

        // Contains cache hits plus whatever the AI returned for the chunks that succeeded.
        return result;
    }

    // ── Single word lookup (for hover/click) ──

    /// <summary>
    /// Look up a single word. Cache-first, AI fallback on miss.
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
        // The trimmed lowercase form is used for the cache read, the AI request and the cache
        // write, so "  Hello " and "hello" share one entry.
        var normalizedWord = word.Trim().ToLowerInvariant();

        // 1. Check cache
        var cached = await _store.GetAiDictEntryAsync(normalizedWord, sourceLang, targetLang, ct);
        // A cache hit returns without any network call.
        if (cached != null) return cached;

        // 2. AI lookup
        if (string.IsNullOrWhiteSpace(aiApiKey))
            return null;

        try
        {
            // Reuses the batch request path with a one-word list.
            var aiResults = await CallAiAsync(new List<string>(1) { normalizedWord }, sourceLang, targetLang,
                aiApiKey, aiEndpoint, aiModel, ct);

            // CallAiAsync keys are case-insensitive, so case differences still match; if the model
            // returned the word in another form, its first entry is taken instead.
            var entry = aiResults.GetValueOrDefault(normalizedWord) ?? aiResults.Values.FirstOrDefault();
            if (entry != null)
            {
                // Stored under the normalized word rather than the model's key, so the next lookup
                // of this word hits the cache.
                await _store.SaveAiDictEntryAsync(normalizedWord, sourceLang, targetLang, entry, ct);
                return entry;
            }
        }
        catch { }

        // Reached on cache miss with no usable AI entry, including any request or parse failure.
        return null;
    }

    // ── Batch translate missing words (called in background) ──

    /// <summary>
    /// Take missing words, call AI, save results.
    /// Call as a background task after page render.
    /// </summary>
    public async Task<Dictionary<string, DictionaryEntry>> TranslateMissingWordsAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Nothing is filtered or sent when the list is empty or the key is blank.
        if (words.Count == 0 || string.IsNullOrWhiteSpace(apiKey))
            return new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        // Filter out words that failed recently
        var freshWords = await _store.FilterFailedWordsAsync(words, sourceLang, targetLang, ct);
        // When every word is a recent failure, no request is made.
        if (freshWords.Count == 0)
            return new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        var results = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        // Chunks of 50 words, one request each, processed one after another.
        foreach (var chunk in freshWords.Chunk(50))
        {
            var chunkList = chunk.ToList();
            try
            {
                var aiResults = await CallAiAsync(chunkList, sourceLang, targetLang, apiKey, aiEndpoint, aiModel, ct);
                if (aiResults.Count > 0)
                {
                    // Entries are saved first; failure records are then cleared only for the keys
                    // the AI actually returned.
                    await _store.SaveAiDictBatchAsync(sourceLang, targetLang, aiResults, ct);
                    // Words AI found — clear their prior failure records
                    await _store.ClearFailedLookupsAsync(aiResults.Keys, sourceLang, targetLang, ct);
                    foreach (var (w, entry) in aiResults)
                        results[w] = entry;
                }

                // Words AI didn't find — record failure so we don't retry until TTL expires
                var failed = chunkList.Where(w => !aiResults.ContainsKey(w)).ToList();
                // The found check uses the case-insensitive result keys, so a word returned in
                // another case counts as found, while a word returned under a different spelling
                // is recorded as failed.
                if (failed.Count > 0)
                    await _store.RecordFailedLookupsAsync(failed, sourceLang, targetLang, ct);
            }
            catch (Exception ex)
            {
                // An exception marks the whole chunk as failed, so its words are filtered out by
                // later calls the same way as words the AI did not return.
                Console.WriteLine($"[EasyRead] AI batch error: {ex.Message}");
                // Record all words in chunk as failed (API error = same outcome as AI not found)
                await _store.RecordFailedLookupsAsync(chunkList, sourceLang, targetLang, ct);
            }
        }

        // Holds only AI results from this call; words already cached are not read here.
        return results;
    }

    // ── Sentence-level translation ──

    /// <summary>
    /// Translate sentences to the target language via AI.
    /// Returns a dictionary mapping each input sentence to its translation.
    /// </summary>
    public async Task<Dictionary<string, string>> TranslateSentencesBatchAsync(
        IReadOnlyList<string> sentences,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Ordinal keys, because results must match the caller's sentences exactly.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (sentences.Count == 0 || string.IsNullOrWhiteSpace(apiKey))
            return result;

        // Ten sentences per request; 23 sentences become requests of 10, 10 and 3.
        foreach (var chunk in sentences.Chunk(10))
        {
            // A failed chunk is logged and skipped, so its sentences are simply missing from the
            // result.
            try
            {
                var chunkList = chunk.ToList();
                var aiResult = await CallSentenceAiAsync(chunkList, sourceLang, targetLang, apiKey, aiEndpoint, aiModel, ct);

                // AI returns JSON { "sentence": "translation" } — remap to original order
                var mapped = MapAiKeysToOriginals(aiResult, chunkList);
                // If the same sentence appears in two chunks, the later chunk's translation wins.
                foreach (var (k, v) in mapped)
                    result[k] = v;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EasyRead] Sentence batch error: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the model's object as parsed, keyed by whatever strings the model wrote; the caller
    /// realigns the keys.
    /// </summary>
    private async Task<Dictionary<string, string>> CallSentenceAiAsync(
        List<string> sentences,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? endpoint,
        string? model,
        CancellationToken ct)
    {
        // Endpoint and model fall back to fixed defaults when blank, the same as in the other
        // request methods.
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com";
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4o-mini";

        var sourceDisplay = GetLanguageDisplayName(sourceLang);
        var targetDisplay = GetLanguageDisplayName(targetLang);
        var sentencesJson = JsonSerializer.Serialize(sentences, AiJsonOptions);

        var prompt = $@"Translate these {sourceDisplay} sentences to {targetDisplay}.
Return a JSON object where keys are the EXACT original sentences (copied character-for-character, do NOT modify them) and values are the translations.
Keep translations natural and concise.

Return JSON: {{""original sentence 1"": ""translation 1"", ""original sentence 2"": ""translation 2""}}

IMPORTANT: The keys in your JSON response MUST be the exact same strings from the input array, unchanged. Do not correct, simplify, or paraphrase the source text in the keys.

Sentences: {sentencesJson}";

        // Low temperature and a JSON-object response format are requested so the reply can be
        // parsed as a single JSON object.
        var requestBody = new
        {
            model,
            temperature = 0.2,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = "You are a professional translator. Return valid JSON only." },
                new { role = "user", content = prompt }
            }
        };

        // A trailing slash on the endpoint is removed before the chat-completions path is
        // appended, so there is no double slash.
        var url = $"{endpoint!.TrimEnd('/')}/v1/chat/completions";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Content = JsonContent.Create(requestBody, options: AiJsonOptions);

        using var response = await _http.SendAsync(request, ct);
        // A non-success status throws here; TranslateSentencesBatchAsync catches it per chunk.
        response.EnsureSuccessStatusCode();

        var chatResult = await response.Content.ReadFromJsonAsync<ChatCompletionResponse>(AiJsonOptions, ct);
        // Only the first choice's message is used.
        var content = chatResult?.Choices?.FirstOrDefault()?.Message?.Content;

        if (string.IsNullOrWhiteSpace(content))
            return new Dictionary<string, string>();

        try
        {
            // Strict parse; a value that is not a string, or broken quoting, throws JsonException
            // and moves to the fallback.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(content, AiJsonOptions)
                   ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // AI returned invalid JSON (unescaped inner quotes) — fuzzy parse
            return ParseSentenceJsonFallback(content, sentences);
        }
    }

    /// <summary>
    /// Best-effort parse of sentence translation JSON that may contain unescaped inner quotes.
    /// Falls back to regex-based per-pair extraction.
    /// </summary>
    private static Dictionary<string, string> ParseSentenceJsonFallback(
        string json, List<string> originalSentences)
    {
        // Ordinal keys, so the fallback result keeps sentence keys exactly as written.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // First tries a tolerant DOM parse that accepts trailing commas and comments.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Non-string values such as numbers or nested objects are dropped.
                if (prop.Value.ValueKind == JsonValueKind.String)
                    result[prop.Name] = prop.Value.GetString()!;
            }
            // An empty result, like a parse exception, falls through to the line-by-line scan.
            if (result.Count > 0) return result;
        }
        catch { }

        // The scan expects one "key": "value" pair per line; brace lines and pairs split across
        // lines do not match.
        var lines = json.Split('\n');
        foreach (var line in lines)
        {
            // Strips the separator comma, so a line like "A": "B", becomes "A": "B".
            var trimmed = line.Trim().TrimEnd(',');
            // The lazy key group ends at the last quote that is followed by a colon and a quote,
            // and the greedy value runs to the line's last quote, so unescaped inner quotes stay
            // in both. For example, "He said "hi"": "Er sagte "hi"" yields the key He said "hi".
            var m = Regex.Match(trimmed, @"^""(.+?)""\s*:\s*""(.+)""$");
            if (m.Success)
            {
                // Only escaped quotes and \n are unescaped; any other escape sequence stays as
                // written.
                var key = m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\n", "\n");
                var val = m.Groups[2].Value.Replace("\\\"", "\"").Replace("\\n", "\n");
                // A repeated key keeps the value from its last line.
                result[key] = val;
            }
        }
        return result;
    }

    /// <summary>
    /// Map AI-returned translation keys to original input sentences.
    /// Handles cases where AI slightly modifies the source text in keys.
    /// </summary>
    internal static Dictionary<string, string> MapAiKeysToOriginals(
        Dictionary<string, string> aiResult, List<string> originals)
    {
        // Keyed by original sentences, so every key in the output is an input string.
        var mapped = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stops two AI keys from mapping to the same original; duplicate input sentences count as
        // one, because entries are compared as strings.
        var usedOriginals = new HashSet<string>(StringComparer.Ordinal);
        var unmatchedAi = new List<(string AiKey, string Translation)>();

        // AI pairs are handled in the dictionary's enumeration order, and earlier pairs claim
        // originals first.
        foreach (var (aiKey, translation) in aiResult)
        {
            // 1st pass: exact match
            var match = originals.FirstOrDefault(o => !usedOriginals.Contains(o) && o == aiKey);
            // The model may drop or add trailing punctuation or cut the sentence short. For
            // example, original "Hello there." and key "Hello there" trim to the same text, and
            // the original starts with it. A key made only of the trimmed characters becomes
            // empty, and every original starts with an empty string, so that key takes the first
            // unused original.
            if (match == null)
            {
                // 2nd pass: prefix/suffix match (AI may truncate or remove periods)
                var aiNorm = aiKey.TrimEnd('.', '!', '?', ';', ' ');
                match = originals.FirstOrDefault(o =>
                    !usedOriginals.Contains(o) &&
                    (o.StartsWith(aiNorm, StringComparison.Ordinal) || aiNorm.StartsWith(o.TrimEnd('.', '!', '?', ';', ' '), StringComparison.Ordinal)));
            }

            // Marking the original as used removes it from all later matching.
            if (match != null)
            {
                usedOriginals.Add(match);
                mapped[match] = translation;
            }
            else
            {
                // Kept for pairing by position once every key has been tried.
                unmatchedAi.Add((aiKey, translation));
            }
        }

        // 3rd pass: remaining AI pairs (unmatched keys) → remaining originals by position
        if (unmatchedAi.Count > 0)
        {
            // The i-th unmatched pair goes to the i-th still-unused original in input order. With
            // originals A, B and C, where A matched exactly, two unmatched keys go to B and C.
            // Extra items on either side are dropped.
            var remainingOriginals = originals.Where(o => !usedOriginals.Contains(o)).ToList();
            for (int i = 0; i < unmatchedAi.Count && i < remainingOriginals.Count; i++)
                mapped[remainingOriginals[i]] = unmatchedAi[i].Translation;
        }

        // Translations for originals that nothing matched are absent.
        return mapped;
    }

    // ── Segment & Translate (AI finds words + translates in one call) ──

    /// <summary>
    /// Use AI to segment any text into words and return dictionary entries.
    /// Returns cached CJK words instantly, then fires AI in background.
    /// </summary>
    public async Task<Dictionary<string, DictionaryEntry>> SegmentAndTranslateAsync(
        string text,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // Blank text returns an empty dictionary without touching the cache.
        if (string.IsNullOrWhiteSpace(text))
            return new Dictionary<string, DictionaryEntry>();

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // 1. Instant regex + cache lookup — no AI wait
        var instant = await LookupCachedCjkWordsAsync(text, sourceLang, targetLang, ct);
        // Time for the cache step only, used in the log line.
        var cacheMs = sw.ElapsedMilliseconds;

        // Check cache coverage: if ≥60% of CJK chars are covered, skip AI (page already cached)
        var cjkCount = text.Count(IsCjkChar);
        // Hits can overlap, for example a compound and its parts, so covered characters can exceed
        // cjkCount and the percentage can pass 100.
        var coveredChars = instant.Keys.Sum(w => w.Length);
        // Used only for logging; the skip test just below uses the raw counts.
        var coveragePct = cjkCount > 0 ? (double)coveredChars / cjkCount * 100 : 0;
        Console.WriteLine($"[EasyRead] CJK cache: {instant.Count} words, {coveragePct:F0}% coverage in {cacheMs}ms");

        // Skip AI entirely if 60%+ coverage — page was already AI-cached in a previous session
        if (cjkCount > 0 && coveredChars >= cjkCount * 0.6)
            return instant;

        // Reached when the text has no CJK characters or less than 60% is covered. For example,
        // 100 CJK characters with 45 covered gives 45 < 60, so AI work is considered. Without a
        // key, the caller gets only the cache hits.
        if (string.IsNullOrWhiteSpace(aiApiKey))
            return instant;

        // 2. Fire AI in background — each chunk's words are saved to the cache
        _ = Task.Run(async () =>
        {
            // The background job is not awaited and uses CancellationToken.None, so the caller's
            // token does not stop it; its results reach callers only through the cache on later
            // calls.
            try
            {
                var bgSw = System.Diagnostics.Stopwatch.StartNew();
                // Chunks of at most 500 characters, except that one sentence longer than that
                // becomes a chunk of its own.
                var chunks = SplitCjkText(text, 500);
                // All chunk requests start together; nothing limits how many run at once.
                var tasks = chunks.Select(async chunk =>
                {
                    try
                    {
                        var chunkResults = await CallCjkAiAsync(chunk, sourceLang, targetLang, aiApiKey, aiEndpoint, aiModel, CancellationToken.None);
                        if (chunkResults.Count > 0)
                            await _store.SaveAiDictBatchAsync(sourceLang, targetLang, chunkResults, CancellationToken.None);
                        // Per-chunk entry count, used only for the summary log.
                        return chunkResults.Count;
                    }
                    catch (Exception chunkEx)
                    {
                        // A failing chunk counts as zero and does not affect the other chunks.
                        Console.WriteLine($"[EasyRead] AI chunk error: {chunkEx.Message}");
                        return 0;
                    }
                }).ToList();
                // Waits for every chunk, so the summary reflects all of them.
                var results = await Task.WhenAll(tasks);

                var total = results.Sum();
                Console.WriteLine($"[EasyRead] AI background done: {total} words from {chunks.Count} chunks in {bgSw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-chunk handlers, such as errors while splitting
                // the text.
                Console.WriteLine($"[EasyRead] AI background error: {ex.Message}");
            }
        });

        // Cache hits are returned right away, before any background result exists.
        return instant;
    }

    /// <summary>
    /// Look up cached CJK segment+translate results from SQLite.
    /// Extracts CJK substrings from the text and queries the dict cache for each,
    /// returning only hits — no AI API call.
    /// </summary>
    private async Task<Dictionary<string, DictionaryEntry>> LookupCachedCjkWordsAsync(
        string text, string sourceLang, string targetLang, CancellationToken ct)
    {
        // Each CJK position contributes every run of 1 to 8 consecutive CJK characters starting
        // there; the set removes repeats. For three CJK characters ABC the candidates are A, AB,
        // ABC, B, BC and C.
        var cjkSubstrings = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < text.Length; i++)
        {
            if (IsCjkChar(text[i]))
            {
                // Caps the run at the end of the text.
                var maxLen = Math.Min(8, text.Length - i);
                for (int len = 1; len <= maxLen; len++)
                {
                    // Extension stops at the first non-CJK character; length 1 is always added
                    // because the starting character was already checked.
                    if (len > 1 && !IsCjkChar(text[i + len - 1])) break;
                    cjkSubstrings.Add(text.Substring(i, len));
                }
            }
        }

        // Text with no CJK characters makes no store query.
        if (cjkSubstrings.Count == 0)
            return new Dictionary<string, DictionaryEntry>(StringComparer.Ordinal);

        // Only substrings with cached entries come back, all from one batch query.
        return await _store.GetAiDictBatchAsync(cjkSubstrings, sourceLang, targetLang, ct);
    }

    // ── CJK helpers ──

    private static bool IsCjkChar(char ch) =>
        (ch >= '\u4E00' && ch <= '\u9FFF') ||
        (ch >= '\u3400' && ch <= '\u4DBF') ||
        (ch >= '\uF900' && ch <= '\uFAFF') ||
        (ch >= '\u3040' && ch <= '\u309F') ||
        (ch >= '\u30A0' && ch <= '\u30FF') ||
        (ch >= '\uAC00' && ch <= '\uD7AF');

    /// <summary>
    /// Split CJK text into sentences (split on 。！？；.!?; and newlines),
    /// then join them into chunks of at most maxLen characters.
    /// </summary>
    public static List<string> SplitCjkText(string text, int maxLen = 500)
    {
        // Empty text gives an empty list.
        var result = new List<string>();
        var sentences = new List<string>();
        var current = new StringBuilder();

        // Each terminator stays with its sentence, so "AB。CD" splits into "AB。" and "CD".
        foreach (var ch in text)
        {
            current.Append(ch);
            if (ch == '\n' || ch == '。' || ch == '！' || ch == '？' || ch == '；' || ch == '.' || ch == '!' || ch == '?' || ch == ';')
            {
                // Trimming drops pieces that are only whitespace, such as the second of two
                // consecutive newlines.
                var s = current.ToString().Trim();
                if (s.Length > 0) sentences.Add(s);
                current.Clear();
            }
        }
        // Keeps trailing text that has no terminator.
        if (current.Length > 0)
        {
            var s = current.ToString().Trim();
            if (s.Length > 0) sentences.Add(s);
        }

        var buf = new StringBuilder();
        foreach (var s in sentences)
        {
            // The buffer is flushed when the next sentence would push it past maxLen, unless it is
            // empty. With maxLen 10, sentences of 6 and 5 characters become two chunks because 6 +
            // 5 > 10.
            if (buf.Length + s.Length > maxLen && buf.Length > 0)
            {
                result.Add(buf.ToString());
                buf.Clear();
            }
            // Sentences in a chunk are joined by a single space.
            if (buf.Length > 0) buf.Append(' ');
            buf.Append(s);
        }
        if (buf.Length > 0) result.Add(buf.ToString());

        return result;
    }

    /// <summary>
    /// AI segments and translates a chunk of text in one call.
    /// </summary>
    private async Task<Dictionary<string, DictionaryEntry>> CallCjkAiAsync(
        string text,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? endpoint,
        string? model,
        CancellationToken ct)
    {
        // Same defaults for endpoint and model as the other request methods.
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com";
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4o-mini";

        var sourceDisplay = GetLanguageDisplayName(sourceLang);
        var targetDisplay = GetLanguageDisplayName(targetLang);

        // The prompt asks the model to segment the text itself and to copy each word in its
        // original script, so the returned words can serve as cache keys matching the page text.
        var prompt = $@"Segment this {sourceDisplay} text into words/phrases and translate each to {targetDisplay}.

Rules:
- Segment into meaningful words and phrases (词语), not individual characters
- Include ALL content words: nouns, verbs, adjectives, adverbs, idioms, names
- Also include common words that a language learner would want to know
- Only skip: punctuation, pure numbers, and single-character grammatical particles (的/了/着/过/得/地/吧/吗/呢/啊/哦/嗯/は/が/を/に/で/と/も/の)
- For multi-character words, ALWAYS return the full compound (e.g. 怀疑主义 not 怀疑+主义 separately)
- IMPORTANT: ""word"" MUST be the EXACT original text from the input, preserving the original script (traditional/simplified Chinese). Do NOT convert between scripts.
- ""hw"" is the dictionary headword — usually the same as ""word"" for CJK languages
- For each entry return: phonetic (pinyin/romaji), full definition, short first definition (1-3 words for inline display)

Return JSON: {{""entries"": [{{""word"":""準備"",""hw"":""準備"",""phonetic"":""zhǔn bèi"",""def"":""to prepare; to get ready"",""firstDef"":""to prepare""}}]}}

Text: {text}";

        var requestBody = new
        {
            model,
            temperature = 0.2,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = "You are a bilingual dictionary and text segmenter. Return valid JSON only." },
                new { role = "user", content = prompt }
            }
        };

        var url = $"{endpoint.TrimEnd('/')}/v1/chat/completions";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Content = JsonContent.Create(requestBody, options: AiJsonOptions);

        using var response = await _http.SendAsync(request, ct);
        // A non-success status throws here and is caught by the per-chunk handler in
        // SegmentAndTranslateAsync.
        response.EnsureSuccessStatusCode();

        var chatResult = await response.Content.ReadFromJsonAsync<ChatCompletionResponse>(AiJsonOptions, ct);
        var jsonResponse = chatResult?.Choices?.FirstOrDefault()?.Message?.Content;

        // An empty reply yields an empty result, so nothing is saved.
        if (string.IsNullOrWhiteSpace(jsonResponse))
            return new Dictionary<string, DictionaryEntry>(StringComparer.Ordinal);

        // Malformed JSON throws here and is likewise handled per chunk by the caller.
        var response2 = JsonSerializer.Deserialize<AiDictResponse>(jsonResponse, AiJsonOptions);
        var entries = response2?.Entries;

        if (entries == null || entries.Count == 0)
            return new Dictionary<string, DictionaryEntry>(StringComparer.Ordinal);

        // Ordinal keys, unlike the case-insensitive dictionary built by CallAiAsync.
        var result = new Dictionary<string, DictionaryEntry>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            // Entries with no word are skipped.
            if (!string.IsNullOrWhiteSpace(e.Word))
            {
                // The reference id is built from both language codes and the lowercased headword.
                // For example, source "ja", target "en" and headword "Foo" give "ai:ja:en:foo";
                // the word itself is used when the headword is missing.
                var refId = $"ai:{sourceLang}:{targetLang}:{(e.Hw ?? e.Word).ToLowerInvariant()}";
                // If the model lists a word twice, the later entry wins.
                result[e.Word] = new DictionaryEntry
                {
                    Hw = e.Hw ?? e.Word,
                    Phonetic = e.Phonetic,
                    Def = e.Def,
                    FirstDef = e.FirstDef,
                    RefId = refId
                };
            }
        }

        return result;
    }

    // ── Helpers ──

    private async Task<Dictionary<string, DictionaryEntry>> CallAiAsync(
        List<string> words,
        string sourceLang,
        string targetLang,
        string apiKey,
        string? endpoint,
        string? model,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com";
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4o-mini";

        var sourceDisplay = GetLanguageDisplayName(sourceLang);
        var targetDisplay = GetLanguageDisplayName(targetLang);
        var wordsJson = JsonSerializer.Serialize(words);

        // The prompt asks for each word to be copied exactly, so returned keys can be matched back
        // to the requested words.
        var prompt = $@"Translate these {sourceDisplay} words to {targetDisplay}.
For each word, return the phonetic transcription, a full definition,
and a short first definition suitable for inline annotation.

IMPORTANT: ""word"" MUST be the EXACT original word from the input array, character-for-character. Do NOT convert between traditional/simplified Chinese or modify the script in any way.
""hw"" is the dictionary headword — usually the same as ""word"".

Return JSON: {{""entries"": [{{""word"":""準備"",""hw"":""準備"",""phonetic"":""zhǔn bèi"",""def"":""to prepare; to get ready"",""firstDef"":""to prepare""}}]}}

Words: {wordsJson}";

        var requestBody = new
        {
            model,
            temperature = 0.2,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = "You are a bilingual dictionary. Return valid JSON only." },
                new { role = "user", content = prompt }
            }
        };

        var url = $"{endpoint!.TrimEnd('/')}/v1/chat/completions";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Content = JsonContent.Create(requestBody, options: AiJsonOptions);

        using var response = await _http.SendAsync(request, ct);
        // Failures throw to the caller, which handles them per chunk or per word.
        response.EnsureSuccessStatusCode();

        var chatResult = await response.Content.ReadFromJsonAsync<ChatCompletionResponse>(AiJsonOptions, ct);
        var content = chatResult?.Choices?.FirstOrDefault()?.Message?.Content;

        // Empty replies return an empty case-insensitive dictionary, so callers see no entries
        // rather than an error.
        if (string.IsNullOrWhiteSpace(content))
            return new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        // Malformed JSON throws JsonException to the caller.
        var response2 = JsonSerializer.Deserialize<AiDictResponse>(content, AiJsonOptions);
        var entries = response2?.Entries;

        if (entries == null || entries.Count == 0)
            return new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);

        // Case-insensitive keys let callers find words whose case the model changed.
        var result = new Dictionary<string, DictionaryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (!string.IsNullOrWhiteSpace(e.Word))
            {
                // Same reference id scheme as the CJK path, so entries from both paths with the
                // same headword share an id.
                var refId = $"ai:{sourceLang}:{targetLang}:{(e.Hw ?? e.Word).ToLowerInvariant()}";
                result[e.Word] = new DictionaryEntry
                {
                    Hw = e.Hw ?? e.Word,
                    Phonetic = e.Phonetic,
                    Def = e.Def,
                    FirstDef = e.FirstDef,
                    RefId = refId
                };
            }
        }

        return result;
    }

    /// <summary>
    /// "zh" and "zh-CN" both map to Simplified; any other code is returned unchanged.
    /// </summary>
    private static string GetLanguageDisplayName(string code) => code switch
    {
        "zh-CN" or "zh" => "Chinese (Simplified)",
        "zh-TW" => "Chinese (Traditional)",
        "ja" => "Japanese",
        "en" => "English",
        "de" => "German",
        "fr" => "French",
        "es" => "Spanish",
        "ar" => "Arabic",
        "ko" => "Korean",
        "ru" => "Russian",
        "it" => "Italian",
        "pt" => "Portuguese",
        "nl" => "Dutch",
        "sv" => "Swedish",
        "pl" => "Polish",
        "tr" => "Turkish",
        "vi" => "Vietnamese",
        "th" => "Thai",
        "hi" => "Hindi",
        _ => code
    };

    // ── JSON DTOs ──

    private sealed class ChatCompletionResponse
    {
        /// <summary>
        /// The options match JSON names case-insensitively, so "choices", "message" and "content"
        /// bind to these properties.
        /// </summary>
        public List<ChatChoice>? Choices { get; set; }
    }

    private sealed class ChatChoice
    {
        public ChatMessage? Message { get; set; }
    }

    private sealed class ChatMessage
    {
        public string? Content { get; set; }
    }

    /// <summary>
    /// Streamed events carry a partial "delta" instead of a full message.
    /// </summary>
    private sealed class StreamChunkResponse
    {
        public List<StreamChunkChoice>? Choices { get; set; }
    }

    private sealed class StreamChunkChoice
    {
        public StreamChunkDelta? Delta { get; set; }
    }

    private sealed class StreamChunkDelta
    {
        public string? Content { get; set; }
    }

    private sealed class AiDictResponse
    {
        /// <summary>
        /// Matches the "entries" array that the word and segmentation prompts ask for.
        /// </summary>
        public List<AiDictEntry>? Entries { get; set; }
    }

    /// <summary>
    /// Fields correspond to the prompt keys "word", "hw", "phonetic", "def" and "firstDef".
    /// </summary>
    private sealed class AiDictEntry
    {
        public string? Word { get; set; }
        public string? Hw { get; set; }
        public string? Phonetic { get; set; }
        public string? Def { get; set; }
        public string? FirstDef { get; set; }
    }

    // ── Streaming translation ──

    private static readonly JsonSerializerOptions AiJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Translate sentences with streaming — calls onSentenceReady for each sentence as it arrives.
    /// Useful for showing partial translations before the entire batch completes.
    /// </summary>
    public async Task<Dictionary<string, string>> TranslateSentencesStreamAsync(
        IReadOnlyList<string> sentences,
        string sourceLang,
        string targetLang,
        Func<string, string, Task>? onSentenceReady,
        string apiKey,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Nothing is sent for an empty list or a blank key.
        if (sentences.Count == 0 || string.IsNullOrWhiteSpace(apiKey))
            return result;

        // All sentences go in one streamed request, unlike the 10-sentence chunks of the batch
        // method.
        try
        {
            // The callback can fire during this call with translations already mapped to
            // originals; the returned map still carries the model's keys.
            var mapped = await CallSentenceAiStreamingAsync(
                sentences.ToList(), sourceLang, targetLang, onSentenceReady,
                apiKey, aiEndpoint, aiModel, ct);

            // Remap AI keys back to original sentence positions
            var remapped = MapAiKeysToOriginals(mapped, sentences.ToList());

            // The final remap uses its own used set, apart from the one used by the callback, so
            // in rare cases it can pair a translation with a different sentence than the callback
            // reported.
            foreach (var (k, v) in remapped)
                result[k] = v;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; other errors are logged and leave the result
            // empty, although the callback may already have delivered some pairs.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EasyRead] AI sentence translation ERROR: {ex.Message}");
        }

        return result;
    }

    private async Task<Dictionary<string, string>> CallSentenceAiStreamingAsync(
        List<string> sentences,
        string sourceLang,
        string targetLang,
        Func<string, string, Task>? onSentenceReady,
        string apiKey,
        string? endpoint,
        string? model,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com";
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4o-mini";

        var sourceDisplay = GetLanguageDisplayName(sourceLang);
        var targetDisplay = GetLanguageDisplayName(targetLang);
        var sentencesJson = JsonSerializer.Serialize(sentences, AiJsonOptions);

        var prompt = $@"Translate these {sourceDisplay} sentences to {targetDisplay}.
Return a JSON object where keys are the EXACT original sentences (copied character-for-character, do NOT modify them) and values are the translations.
Keep translations natural and concise.

Return JSON: {{""original sentence 1"": ""translation 1"", ""original sentence 2"": ""translation 2""}}

IMPORTANT: The keys in your JSON response MUST be the exact same strings from the input array, unchanged. Do not correct, simplify, or paraphrase the source text in the keys.

Sentences: {sentencesJson}";

        // stream = true makes the endpoint send the reply as server-sent events instead of one
        // body.
        var requestBody = new
        {
            model,
            temperature = 0.2,
            stream = true,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = "You are a professional translator. Return valid JSON only." },
                new { role = "user", content = prompt }
            }
        };

        var url = $"{endpoint!.TrimEnd('/')}/v1/chat/completions";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");
        request.Content = JsonContent.Create(requestBody, options: AiJsonOptions);

        // Returns once headers arrive, so the body can be read while it is still being produced.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new StringBuilder();
        // Both sets persist across all extraction attempts: processedKeys holds model keys already
        // reported, and usedOriginals holds sentences already handed to the callback.
        var processedKeys = new HashSet<string>(StringComparer.Ordinal);
        var usedOriginals = new HashSet<string>(StringComparer.Ordinal);

        // Read SSE chunks line by line
        using var reader = new StreamReader(stream);
        // Buffer length at the last extraction attempt.
        var lastBufferLength = 0;
        string? line;

        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            ct.ThrowIfCancellationRequested();
            // Only event lines starting with "data: " carry content; blank separator lines and
            // other fields are skipped.
            if (!line.StartsWith("data: ")) continue;

            // Removes the six-character "data: " prefix.
            var data = line.Substring(6).Trim();
            // The [DONE] sentinel ends the stream.
            if (data == "[DONE]") break;

            try
            {
                // A malformed event is ignored and reading continues.
                var chunk = JsonSerializer.Deserialize<StreamChunkResponse>(data, AiJsonOptions);
                var content = chunk?.Choices?.FirstOrDefault()?.Delta?.Content;
                if (content != null)
                {
                    buffer.Append(content);

                    // A new extraction attempt runs only after more than 200 new characters, which
                    // limits how often the growing buffer is re-parsed.
                    if (buffer.Length - lastBufferLength > 200)
                    {
                        // Each attempt re-parses the whole buffer; processedKeys stops pairs from
                        // being reported twice.
                        await TryExtractStreamedPairs(buffer.ToString(), processedKeys, usedOriginals, sentences, onSentenceReady);
                        lastBufferLength = buffer.Length;
                    }
                }
            }
            catch (JsonException) { }
        }

        // A final attempt picks up pairs that arrived after the last threshold crossing.
        var finalJson = buffer.ToString();
        if (!string.IsNullOrWhiteSpace(finalJson))
            await TryExtractStreamedPairs(finalJson, processedKeys, usedOriginals, sentences, onSentenceReady);

        try
        {
            // The returned map comes from the complete buffer, independent of what was sent to the
            // callback.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(finalJson, AiJsonOptions)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // AI returned invalid JSON (unescaped inner quotes) — fuzzy parse
            return ParseSentenceJsonFallback(finalJson, sentences);
        }
    }

    private async Task TryExtractStreamedPairs(
        string buffer,
        HashSet<string> processedKeys,
        HashSet<string> usedOriginals,
        List<string> originals,
        Func<string, string, Task>? onSentenceReady)
    {
        // The stream is usually a JSON object cut off mid-way, so a closing brace is appended
        // after trimming trailing whitespace and a comma, unless the buffer already ends with one.
        // This parses only when the cut falls right after a complete key/value pair. A cut inside a
        // string or after a colon throws JsonException, which is swallowed; the pair is picked up
        // on a later attempt or the final one.
        var trimmedBuffer = buffer.TrimEnd().TrimEnd(',');
        var closed = trimmedBuffer.EndsWith('}') ? trimmedBuffer : trimmedBuffer + "}";
        try
        {
            // A non-string value also throws JsonException and is ignored for this attempt.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(closed, AiJsonOptions);
            if (dict == null) return;

            foreach (var (key, value) in dict)
            {
                // Keys with empty values are not recorded, so they are checked again on later
                // attempts.
                if (processedKeys.Contains(key) || string.IsNullOrEmpty(value))
                    continue;

                processedKeys.Add(key);

                // Mapping claims an original, so it cannot be handed out again during this stream.
                var mapped = MapSingleAiKey(key, originals, usedOriginals);

                // The callback is awaited in order; an exception it throws propagates out of the
                // streaming method and is logged by TranslateSentencesStreamAsync, unless it is a
                // cancellation.
                if (onSentenceReady != null)
                    await onSentenceReady(mapped, value);
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Same exact and trimmed-prefix matching as MapAiKeysToOriginals, applied to one key at a
    /// time; it updates usedOriginals for the caller's later calls.
    /// </summary>
    internal static string MapSingleAiKey(string aiKey, List<string> originals, HashSet<string> usedOriginals)
    {
        var match = originals.FirstOrDefault(o => !usedOriginals.Contains(o) && o == aiKey);
        if (match != null)
        {
            usedOriginals.Add(match);
            return match;
        }

        // Trailing punctuation and spaces are trimmed before the prefix test in either direction.
        var aiNorm = aiKey.TrimEnd('.', '!', '?', ';', ' ');
        match = originals.FirstOrDefault(o =>
            !usedOriginals.Contains(o) &&
            (o.StartsWith(aiNorm, StringComparison.Ordinal) || aiNorm.StartsWith(o.TrimEnd('.', '!', '?', ';', ' '), StringComparison.Ordinal)));
        if (match != null)
        {
            usedOriginals.Add(match);
            return match;
        }

        // With no textual match, the next unused original in input order is taken; with originals
        // A and B and A already used, the key maps to B.
        var fallback = originals.FirstOrDefault(o => !usedOriginals.Contains(o));
        if (fallback != null)
        {
            usedOriginals.Add(fallback);
            return fallback;
        }

        // Once every original is used, the model's own key is returned, so the callback can
        // receive a string that is not one of the inputs.
        return aiKey;
    }
}
