// Stand-in for NxNlp.Lexicon.ILemmaLexicon<T> and ILiteLemmaLexicon (the maker's NLP library): the
// lemma lexicon the offline dictionary looks words up in. A miss gives an empty entity, not null.
// The lexicon itself is pending until EasyRead lands.
namespace NxNlp.Lexicon;

public interface ILemmaLexicon<TEntity>
{
    IReadOnlyDictionary<string, TEntity> BatchLookup(IReadOnlyList<string> words);
}

public interface ILiteLemmaLexicon : ILemmaLexicon<LiteLemmaEntity>
{
    LiteLemmaEntity LookupWithMorph(string word);
}

public sealed class LiteLemmaLexicon : ILiteLemmaLexicon
{
    public LiteLemmaEntity LookupWithMorph(string word) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");

    public IReadOnlyDictionary<string, LiteLemmaEntity> BatchLookup(IReadOnlyList<string> words) =>
        throw new NotSupportedException("Pending: EasyRead: dictionary, translation, word learning, wordbook and digests");
}
