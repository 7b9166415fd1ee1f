/*
 * Produces a bilingual chapter digest by sending a chapter's plain text to a chat-completions
 * endpoint and storing the parsed result. GetDigestAsync only reads from the SQLite store.
 * GenerateDigestAsync does not check for an existing digest: it always builds a prompt, calls the
 * AI and saves a new digest through the same store. HTML is stripped and cut to a fixed length
 * before sending, the prompt requests a JSON object, and fields missing from the reply become
 * empty strings or lists.
 */
using CyveRel.Ebook.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace CyveRel.Services.Ebook;

/// <summary>
/// 章节摘要服务实现：调用 AI (OpenAI 兼容接口) 生成双语摘要，缓存到 SQLite 中。
/// </summary>
public sealed partial class ChapterDigestService : IChapterDigestService
{
    /// <summary>
    /// This is compared against string Length, so it caps UTF-16 characters of the stripped text
    /// rather than encoded bytes.
    /// </summary>
    private const int MaxChapterTextBytes = 1048576;
    private readonly HttpClient _http;
    private readonly SqliteLibraryIndexStore _store;

    /// <summary>
    /// Case-insensitive names let the camelCase reply fields bind to the PascalCase DTO properties.
    /// WhenWritingNull drops null properties from the outgoing request.
    /// </summary>
    private static readonly JsonSerializerOptions AiJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Only the first choice's message content is ever read from the completion reply.
    /// </summary>
    private sealed class ChatCompletionResponse
    {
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
    /// This mirrors the JSON shape the prompt asks for. Every member is nullable because the model
    /// may omit any field.
    /// </summary>
    private sealed class DigestAiResponse
    {
        public string? SummaryPrimary { get; set; }
        public string? SummarySecondary { get; set; }
        public List<string>? KeywordsPrimary { get; set; }
        public List<string>? KeywordsSecondary { get; set; }
        public List<DigestQAItem>? QaPrimary { get; set; }
        public List<DigestQAItem>? QaSecondary { get; set; }
    }

    private sealed class DigestQAItem
    {
        public string? Question { get; set; }
        public string? Answer { get; set; }
    }

    public ChapterDigestService(HttpClient http, SqliteLibraryIndexStore store)
    {
        _http = http;
        _store = store;
    }

    public Task<ChapterDigest?> GetDigestAsync(string bookId, int chapterIndex, CancellationToken ct = default) =>
        _store.GetChapterDigestAsync(bookId, chapterIndex, ct);

    public async Task<ChapterDigest?> GenerateDigestAsync(
        string bookId,
        int chapterIndex,
        string chapterText,
        string primaryLanguage,
        string secondaryLanguage,
        string apiKey,
        string? endpoint = null,
        string? model = null,
        CancellationToken ct = default)
    {
        // This check runs before defaults or any network work, so a missing key fails without
        // sending a request.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("AI API key is not configured.");

        // A blank endpoint or model falls back to built-in defaults. The endpoint is treated as a
        // base address, and "/v1/chat/completions" is appended to it later.
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com";
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4o-mini";

        // Stripping happens before the cut, so the limit applies to visible text. For example,
        // 1,200,000 characters left after stripping are cut to the first 1,048,576.
        var plainText = HtmlToPlainText(chapterText);
        if (plainText.Length > MaxChapterTextBytes)
            plainText = plainText[..MaxChapterTextBytes];

        // Unknown codes pass through unchanged, so "pt-BR" appears in the prompt as "pt-BR".
        var primaryLangName = GetLanguageDisplayName(primaryLanguage);
        var secondaryLangName = GetLanguageDisplayName(secondaryLanguage);

        // The request asks for a bare JSON object so the message content can be deserialized
        // directly. The low temperature keeps repeated runs close to each other.
        var request = new
        {
            model,
            temperature = 0.3,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = "You are a bilingual book chapter analyst. Produce structured analysis in valid JSON only." },
                new { role = "user", content = $$"""
                    Analyze this book chapter in two languages:
                    - Primary: {{primaryLangName}}
                    - Secondary: {{secondaryLangName}}

                    Return JSON:
                    {
                      "summaryPrimary": "150-300 word summary in primary language",
                      "summarySecondary": "150-300 word summary in secondary language",
                      "keywordsPrimary": ["up to 5 keywords in primary"],
                      "keywordsSecondary": ["up to 5 keywords in secondary"],
                      "qaPrimary": [{"question":"...","answer":"..."}, ...up to 5],
                      "qaSecondary": [{"question":"...","answer":"..."}, ...up to 5]
                    }

                    Chapter text:
                    ---
                    {{plainText}}
                    ---
                    """ }
            }
        };

        // TrimEnd avoids a double slash when the configured endpoint ends in '/'.
        var url = endpoint.TrimEnd('/') + "/v1/chat/completions";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The header is set on this request only, so the shared HttpClient's default headers stay
        // untouched.
        req.Headers.Add("Authorization", $"Bearer {apiKey}");
        req.Content = JsonContent.Create(request, options: AiJsonOptions);

        using var resp = await _http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException before the body is read.
        resp.EnsureSuccessStatusCode();

        var chatResponse = await resp.Content.ReadFromJsonAsync<ChatCompletionResponse>(AiJsonOptions, ct);
        // The null-conditional chain turns a missing choice, message or content into null, which
        // is reported as an empty response.
        var messageContent = chatResponse?.Choices?.FirstOrDefault()?.Message?.Content;
        if (string.IsNullOrWhiteSpace(messageContent))
            throw new InvalidOperationException("AI returned empty response.");

        // The message content is itself JSON text and is parsed a second time. Malformed text
        // throws JsonException, and a literal null reaches the explicit exception.
        var dtoJson = JsonSerializer.Deserialize<DigestAiResponse>(messageContent, AiJsonOptions)
            ?? throw new InvalidOperationException("Failed to parse AI response JSON.");

        // Each call gets a fresh random id and a UTC timestamp, even for a chapter that already
        // has a digest.
        var digest = new ChapterDigest(
            Id: Guid.NewGuid().ToString("N"),
            BookId: bookId,
            ChapterIndex: chapterIndex,
            PrimaryLanguage: primaryLanguage,
            SecondaryLanguage: secondaryLanguage,
            SummaryPrimary: dtoJson.SummaryPrimary ?? "",
            SummarySecondary: dtoJson.SummarySecondary ?? "",
            KeywordsPrimary: dtoJson.KeywordsPrimary ?? new(),
            KeywordsSecondary: dtoJson.KeywordsSecondary ?? new(),
            QaPrimary: (dtoJson.QaPrimary ?? []).Select(q => new ChapterDigestQA(q.Question ?? "", q.Answer ?? "")).ToList(),
            QaSecondary: (dtoJson.QaSecondary ?? []).Select(q => new ChapterDigestQA(q.Question ?? "", q.Answer ?? "")).ToList(),
            CreatedAt: DateTimeOffset.UtcNow);

        // The digest is saved before it is returned. If saving throws, the caller gets no digest
        // even though the AI call succeeded.
        await _store.SaveChapterDigestAsync(digest, ct);
        return digest;
    }

    private static string HtmlToPlainText(string html)
    {
        // Tags become spaces so words on either side don't merge. Entities are decoded afterwards,
        // so an encoded "&lt;b&gt;" survives as text instead of being stripped.
        var text = StripHtmlTags().Replace(html, " ");
        text = System.Net.WebUtility.HtmlDecode(text);
        text = CollapseWhitespace().Replace(text, " ").Trim();
        return text;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "zh-cn" does not match "zh-CN" and falls through to
    /// the raw code.
    /// </summary>
    private static string GetLanguageDisplayName(string code) => code switch
    {
        "zh-CN" or "zh" => "Chinese (Simplified)",
        "zh-TW" => "Chinese (Traditional)",
        "ja-JP" or "ja" => "Japanese",
        "en-US" or "en-GB" or "en" => "English",
        "de-DE" or "de" => "German",
        "fr-FR" or "fr" => "French",
        "es-ES" or "es" => "Spanish",
        "ar" => "Arabic",
        "ko-KR" or "ko" => "Korean",
        "ru-RU" or "ru" => "Russian",
        _ => code
    };

    /// <summary>
    /// This matches from '&lt;' to the next '&gt;'. A lone '&lt;' with no closing '&gt;' stays in
    /// the text.
    /// </summary>
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex StripHtmlTags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex CollapseWhitespace();
}
