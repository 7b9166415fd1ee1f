// Stand-in for an OpenAI-compatible chat endpoint (POST /v1/chat/completions). No model runs here:
// each answer is built from the request itself, in the JSON shape the app's caller asks for —
// dictionary entries for the words sent (a gloss naming the word and the target language), a
// "translation" per sentence sent (the sentence marked with the target language), also streamed,
// CJK text cut into two-character segments, and a chapter digest made of the chapter's own first
// sentences and most frequent words, and noise decisions for web article blocks (noise when the
// block's hint or text names related links, promotion, newsletters or sign-up).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.Servers;

public static partial class ChatServer
{
    public static void MapChat(this WebApplication app) =>
        app.MapPost("/v1/chat/completions", async (HttpContext http) =>
        {
            // Any key after "Bearer " is accepted in this stub, whereas the OpenAI endpoint
            // answers 401 to a key it does not recognise.
            if (!http.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return Results.Unauthorized();
            // Only messages and stream are read from the body in this stub; the model and the
            // sampling options, which the OpenAI endpoint acts on, are ignored.
            var body = (await JsonNode.ParseAsync(http.Request.Body))!;
            var messages = body["messages"]!.AsArray();
            var system = (string?)messages[0]?["content"] ?? "";
            var user = (string?)messages[^1]?["content"] ?? "";
            var target = TargetLanguage().Match(user) is { Success: true } m ? m.Groups[1].Value : "target language";

            JsonNode? answer =
                system.Contains("text segmenter") ? Entries(Segments(After(user, "Text: ")), target)
                : system.Contains("bilingual dictionary") ? Entries(JsonSerializer.Deserialize<string[]>(After(user, "Words: "))!, target)
                : system.Contains("translator") ? Sentences(JsonSerializer.Deserialize<string[]>(After(user, "Sentences: "))!, target)
                : system.Contains("chapter analyst") ? Digest(user)
                : system.Contains("clean web articles") ? NoiseDecisions(After(user, "Blocks:"))
                : null;
            // A prompt that none of the five system-message tests recognise gets 400 in this stub,
            // while the OpenAI endpoint answers any prompt.
            if (answer is null) return Results.BadRequest("unknown request");

            var content = answer.ToJsonString();
            // The reply carries only id, object and choices, without the model, created and usage
            // fields of an OpenAI chat completion.
            if ((bool?)body["stream"] != true)
                return Results.Json(new { id = "chatcmpl-standin", @object = "chat.completion",
                    choices = new[] { new { index = 0, message = new { role = "assistant", content } } } });

            http.Response.ContentType = "text/event-stream";
            foreach (var piece in content.Chunk(40))
            {
                // Each chunk carries only choices, without the id, object
                // ("chat.completion.chunk") and model fields that OpenAI's streamed chunks carry.
                var chunk = new { choices = new[] { new { index = 0, delta = new { content = new string(piece) } } } };
                await http.Response.WriteAsync($"data: {JsonSerializer.Serialize(chunk)}\n\n");
                await http.Response.Body.FlushAsync();
            }
            await http.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });

    private static string After(string text, string marker)
    {
        var at = text.LastIndexOf(marker, StringComparison.Ordinal);
        return at < 0 ? "" : text[(at + marker.Length)..].Trim();
    }

    private static JsonNode Entries(IEnumerable<string> words, string target) => new JsonObject
    {
        ["entries"] = new JsonArray(words.Distinct().Select(w => (JsonNode)new JsonObject
        {
            ["word"] = w,
            ["hw"] = w,
            ["phonetic"] = null,
            ["def"] = $"{w} ({target})",
            ["firstDef"] = $"{w} ({target})",
        }).ToArray()),
    };

    private static JsonNode Sentences(IEnumerable<string> sentences, string target)
    {
        var result = new JsonObject();
        foreach (var s in sentences.Distinct()) result[s] = $"[{target}] {s}";
        return result;
    }

    /// <summary>
    /// Letter runs of the text; CJK runs cut into two-character segments.
    /// </summary>
    private static IEnumerable<string> Segments(string text) =>
        Words().Matches(text).SelectMany(m => Cjk().IsMatch(m.Value)
            ? m.Value.Chunk(2).Select(c => new string(c)).Where(s => s.Length > 1)
            : [m.Value]);

    private static JsonNode Digest(string prompt)
    {
        var start = prompt.IndexOf("---", StringComparison.Ordinal);
        var end = prompt.LastIndexOf("---", StringComparison.Ordinal);
        var text = start >= 0 && end > start ? prompt[(start + 3)..end].Trim() : "";
        var sentences = SentenceEnds().Split(text).Where(s => s.Trim().Length > 0).Select(s => s.Trim()).ToList();
        var summary = string.Join(" ", sentences.Take(3));
        var keywords = Words().Matches(text).Select(m => m.Value.ToLowerInvariant()).Where(w => w.Length >= 5)
            .GroupBy(w => w).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(5).Select(g => (JsonNode)g.Key).ToArray();
        JsonArray Qa() => new(sentences.Take(3).Select((s, i) => (JsonNode)new JsonObject
        {
            ["question"] = $"What does sentence {i + 1} of the chapter say?",
            ["answer"] = s,
        }).ToArray());
        return new JsonObject
        {
            ["summaryPrimary"] = summary,
            ["summarySecondary"] = summary,
            ["keywordsPrimary"] = new JsonArray(keywords.Select(k => k!.DeepClone()).ToArray()),
            ["keywordsSecondary"] = new JsonArray(keywords),
            ["qaPrimary"] = Qa(),
            ["qaSecondary"] = Qa(),
        };
    }

    private static JsonNode NoiseDecisions(string blocks) => new JsonObject
    {
        ["decisions"] = new JsonArray(BlockLine().Matches(blocks).Select(m => (JsonNode)new JsonObject
        {
            ["id"] = int.Parse(m.Groups[1].Value),
            ["noise"] = NoiseWords().IsMatch(m.Groups[2].Value),
        }).ToArray()),
    };

    [GeneratedRegex(@"^(\d+)\. (.*)$", RegexOptions.Multiline)]
    private static partial Regex BlockLine();

    [GeneratedRegex(@"related|promo|newsletter|subscribe|sign[- ]?up|sponsor", RegexOptions.IgnoreCase)]
    private static partial Regex NoiseWords();

    [GeneratedRegex(@" to (.+?)\.\s")]
    private static partial Regex TargetLanguage();

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex Words();

    [GeneratedRegex(@"[\u3040-\u30ff\u3400-\u9fff]")]
    private static partial Regex Cjk();

    [GeneratedRegex(@"(?<=[.!?。！？])\s*")]
    private static partial Regex SentenceEnds();
}
