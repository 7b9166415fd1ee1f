namespace CyveRel.Ebook.Core;

using System.Text.Json.Serialization;

/// <summary>
/// 服務端查詢單字後回傳給前端的結果。
/// </summary>
public sealed class EasyReadWordResult
{
    /// <summary>詞條名稱。</summary>
    [JsonPropertyName("hw")]
    public string Hw { get; set; } = "";

    /// <summary>音標。</summary>
    [JsonPropertyName("phonetic")]
    public string? Phonetic { get; set; }

    /// <summary>釋義。</summary>
    [JsonPropertyName("def")]
    public string? Def { get; set; }

    /// <summary>第一個釋義。</summary>
    [JsonPropertyName("firstDef")]
    public string? FirstDef { get; set; }

    /// <summary>對應的 KRANK 核心詞彙 Key。</summary>
    [JsonPropertyName("krankKey")]
    public string? KrankKey { get; set; }

    /// <summary>英檢等級。</summary>
    [JsonPropertyName("level")]
    public int? Level { get; set; }

    /// <summary>辭典歸一化 Key。</summary>
    [JsonPropertyName("refId")]
    public string? RefId { get; set; }

    /// <summary>是否為專有名詞。</summary>
    [JsonPropertyName("isPropNoun")]
    public bool IsPropNoun { get; set; }

    /// <summary>詞頻排名。</summary>
    [JsonPropertyName("freqRank")]
    public int FreqRank { get; set; }
}
