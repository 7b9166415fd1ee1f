// Stand-in for NxNlp.LiteLemmaEntity (the maker's NLP library): one entry of the lite English
// lexicon. Surface only until the lexicon is filled.
namespace NxNlp;

public sealed class LiteLemmaEntity
{
    public bool IsEmpty { get; init; }
    public string Key { get; init; } = "";
    public string? DisplayTitle { get; init; }
    public string? PhoneticA { get; init; }
    public string? Def { get; init; }
    public bool IsProperNoun { get; init; }
    public int FreqRank { get; init; }

    public IReadOnlyList<string> GetDefs() =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public string? GetRefId() =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");
}
