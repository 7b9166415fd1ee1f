// Stand-in for NxNlp.LiteLemmaEntity (the maker's NLP library): one entry of the lite English
// lexicon, here filled from WordNet (see LiteLemmaLexicon).
namespace NxNlp;

public sealed class LiteLemmaEntity
{
    public static readonly LiteLemmaEntity Empty = new() { IsEmpty = true };

    public bool IsEmpty { get; init; }
    public string Key { get; init; } = "";
    public string? DisplayTitle { get; init; }
    public string? PhoneticA { get; init; }
    public string? Def { get; init; }
    public bool IsProperNoun { get; init; }
    public int FreqRank { get; init; }
    public IReadOnlyList<string> Defs { get; init; } = [];

    public IReadOnlyList<string> GetDefs() => Defs;

    public string? GetRefId() => IsEmpty ? null : Key;
}
