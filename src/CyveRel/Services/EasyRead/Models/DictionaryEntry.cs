namespace CyveRel.Services.EasyRead.Models;

/// <summary>
/// One dictionary hit from an EasyRead provider. The AI dictionary cache stores every field.
/// </summary>
public sealed class DictionaryEntry
{
    /// <summary>Headword.</summary>
    public string Hw { get; set; } = "";

    public string? Phonetic { get; set; }

    /// <summary>Full definition text.</summary>
    public string? Def { get; set; }

    public string? FirstDef { get; set; }

    /// <summary>Dictionary key, also the word-learning key.</summary>
    public string? RefId { get; set; }

    public bool IsPropNoun { get; set; }

    public int FreqRank { get; set; }
}
