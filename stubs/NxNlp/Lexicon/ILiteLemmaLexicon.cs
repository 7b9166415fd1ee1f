// Stand-in for NxNlp.Lexicon.ILemmaLexicon<T> and ILiteLemmaLexicon (the maker's NLP library): the
// lemma lexicon the offline dictionary looks words up in. A miss gives an empty entity, not null.
namespace NxNlp.Lexicon;

public interface ILemmaLexicon<TEntity>
{
    IReadOnlyDictionary<string, TEntity> BatchLookup(IReadOnlyList<string> words);
}

public interface ILiteLemmaLexicon : ILemmaLexicon<LiteLemmaEntity>
{
    LiteLemmaEntity LookupWithMorph(string word);
}
