using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AngleSharp.Html.Parser;
using NextUI.Core.Services;

namespace CyveRel.Services.WebReader.Cleaning;

/// <summary>
/// Asks the AI endpoint which doubtful elements of an article are noise.
/// </summary>
public sealed class AiContentCleaner : IAiContentCleaner
{
    private const string WorkflowId = "web-reader-cleaning";

    private readonly HttpClient _http;
    private readonly IAiWorkflowProfileResolver _profiles;

    public AiContentCleaner(HttpClient http, IAiWorkflowProfileResolver profiles)
    {
        _http = http;
        _profiles = profiles;
    }

    /// <summary>
    /// One request for all elements; the keys are the elements' indexes. Without an API key, or on
    /// any failure, the map is empty.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, bool>> ClassifyAsync(
        IReadOnlyList<UncertainElement> elements,
        string articleTitle,
        string? domain,
        CancellationToken ct = default)
    {
        var decisions = new Dictionary<int, bool>();
        try
        {
            var profile = _profiles.Resolve(WorkflowId);
            // These checks come before any parsing or request, so an empty list or a missing key
            // costs no network call.
            if (string.IsNullOrWhiteSpace(profile.ApiKey) || elements.Count == 0)
                return decisions;

            // A blank endpoint or model in the profile falls back to these defaults.
            var endpoint = string.IsNullOrWhiteSpace(profile.Endpoint) ? "https://api.openai.com" : profile.Endpoint;
            var model = string.IsNullOrWhiteSpace(profile.ModelId) ? "gpt-4o-mini" : profile.ModelId;

            var parser = new HtmlParser();
            var list = new StringBuilder();
            for (var i = 0; i < elements.Count; i++)
            {
                // The "<body>" prefix makes the fragment parse as body content, so only its text
                // reaches the prompt.
                var text = parser.ParseDocument("<body>" + elements[i].ElementHtml).Body!.TextContent.Trim();
                // Each block is capped at 400 characters, so a 1,000-character block sends only
                // its first 400.
                if (text.Length > 400) text = text[..400];
                // The number before each line is the element's index, which the model returns as
                // "id" and which becomes the map key.
                list.AppendLine($"{i}. [{elements[i].Hint}] {text}");
            }

            // Doubled braces and quotes in this verbatim string produce literal JSON braces and
            // quote marks.
            var prompt = $@"A web article titled ""{articleTitle}"" from {domain ?? "an unknown site"} holds these blocks.
For each, decide whether it is noise (navigation, promotion, related links, sign-up boxes) or part of the article.

Return JSON: {{""decisions"": [{{""id"": 0, ""noise"": true}}]}}

Blocks:
{list}";

            var body = new
            {
                model,
                temperature = 0,
                response_format = new { type = "json_object" },
                messages = new object[]
                {
                    new { role = "system", content = "You clean web articles for offline reading. Return valid JSON only." },
                    new { role = "user", content = prompt }
                }
            };

            // Trimming the slash gives one separator whether or not the endpoint ends in "/".
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{endpoint.TrimEnd('/')}/v1/chat/completions");
            request.Headers.Add("Authorization", $"Bearer {profile.ApiKey}");
            request.Content = JsonContent.Create(body);

            using var response = await _http.SendAsync(request, ct);
            // A non-success status throws, and the catch turns it into an empty map.
            response.EnsureSuccessStatusCode();

            using var chat = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var content = chat.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            // A null content parses as "{}". GetProperty("decisions") then throws, which also ends
            // in an empty map.
            using var answer = JsonDocument.Parse(content ?? "{}");
            foreach (var item in answer.RootElement.GetProperty("decisions").EnumerateArray())
            {
                var id = item.GetProperty("id").GetInt32();
                // Ids outside the list are ignored. For a repeated id, the last answer wins.
                if (id >= 0 && id < elements.Count)
                    decisions[id] = item.GetProperty("noise").GetBoolean();
            }
            return decisions;
        }
        catch
        {
            // This is a new map, so decisions read before a failure are dropped. Cancellation is
            // caught here as well.
            return new Dictionary<int, bool>();
        }
    }
}
