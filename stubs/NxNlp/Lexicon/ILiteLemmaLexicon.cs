// Stand-in for NxNlp.Lexicon.ILemmaLexicon<T> and ILiteLemmaLexicon (the maker's NLP library): the
// lemma lexicon the offline dictionary looks words up in. A miss gives an empty entity, not null.
// The maker's lexicon data can't be had: this one reads the English WordNet database that Debian's
// wordnet-base package installs (/usr/share/wordnet, or NXNLP_WORDNET_DIR); without it every word
// is a miss. It has no phonetics; the frequency rank comes from WordNet's tagged sense counts.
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
    private static readonly string[] PartsOfSpeech = ["noun", "verb", "adj", "adv"];

    // WordNet's detachment rules (suffix, replacement) per part of speech.
    private static readonly Dictionary<string, (string Suffix, string Ending)[]> Rules = new()
    {
        ["noun"] = [("s", ""), ("ses", "s"), ("xes", "x"), ("zes", "z"), ("ches", "ch"), ("shes", "sh"), ("men", "man"), ("ies", "y")],
        ["verb"] = [("s", ""), ("ies", "y"), ("es", "e"), ("es", ""), ("ed", "e"), ("ed", ""), ("ing", "e"), ("ing", "")],
        ["adj"] = [("er", ""), ("est", ""), ("er", "e"), ("est", "e")],
        ["adv"] = [],
    };

    private readonly string _dir;
    private readonly Lazy<Database> _db;

    public LiteLemmaLexicon() : this(Environment.GetEnvironmentVariable("NXNLP_WORDNET_DIR") ?? "/usr/share/wordnet") { }

    public LiteLemmaLexicon(string dir)
    {
        _dir = dir;
        _db = new Lazy<Database>(Load);
    }

    public IReadOnlyDictionary<string, LiteLemmaEntity> BatchLookup(IReadOnlyList<string> words)
    {
        var result = new Dictionary<string, LiteLemmaEntity>();
        foreach (var word in words)
        {
            var entity = Lookup(Normalize(word));
            if (!entity.IsEmpty) result[word] = entity;
        }
        return result;
    }

    public LiteLemmaEntity LookupWithMorph(string word)
    {
        var key = Normalize(word);
        var exact = Lookup(key);
        if (!exact.IsEmpty) return exact;

        var db = _db.Value;
        foreach (var pos in PartsOfSpeech)
        {
            if (db.Exceptions[pos].TryGetValue(key, out var bases))
                foreach (var b in bases)
                    if (db.Index.ContainsKey(b)) return Lookup(b, pos);
            foreach (var (suffix, ending) in Rules[pos])
            {
                if (key.Length <= suffix.Length || !key.EndsWith(suffix, StringComparison.Ordinal)) continue;
                var candidate = key[..^suffix.Length] + ending;
                if (db.Index.TryGetValue(candidate, out var senses) && senses.ContainsKey(pos))
                    return Lookup(candidate, pos);
            }
        }
        return LiteLemmaEntity.Empty;
    }

    private static string Normalize(string word) => word.Trim().ToLowerInvariant().Replace(' ', '_');

    /// <summary>
    /// The lemma's senses, those of the part of speech its inflected form was found as first.
    /// </summary>
    private LiteLemmaEntity Lookup(string key, string? firstPos = null)
    {
        var db = _db.Value;
        if (!db.Index.TryGetValue(key, out var senses)) return LiteLemmaEntity.Empty;

        var defs = new List<string>();
        string? display = null;
        // A proper noun is a lemma known only as a noun, written capitalized in all its senses.
        var properNoun = senses.Count == 1 && senses.ContainsKey("noun");
        foreach (var pos in PartsOfSpeech.OrderBy(p => p != firstPos))
        {
            if (!senses.TryGetValue(pos, out var offsets)) continue;
            using var reader = new StreamReader(File.OpenRead(Path.Combine(_dir, "data." + pos)));
            foreach (var offset in offsets)
            {
                var (form, gloss) = ReadSynset(reader, offset, key);
                if (pos == "noun")
                {
                    properNoun &= form.Length > 0 && char.IsUpper(form[0]);
                    display ??= form;
                }
                defs.Add(gloss);
            }
        }

        var title = (properNoun ? display! : key).Replace('_', ' ');
        return new LiteLemmaEntity
        {
            Key = key.Replace('_', ' '),
            DisplayTitle = title,
            Defs = defs,
            Def = string.Join("; ", defs.Take(5)),
            IsProperNoun = properNoun,
            FreqRank = db.FreqRank.GetValueOrDefault(key),
        };
    }

    /// <summary>
    /// Reads the synset line at a byte offset of a data file: the word form as written there and
    /// the definition part of its gloss.
    /// </summary>
    private static (string Form, string Gloss) ReadSynset(StreamReader reader, long offset, string key)
    {
        reader.BaseStream.Seek(offset, SeekOrigin.Begin);
        reader.DiscardBufferedData();
        var line = reader.ReadLine() ?? "";
        var bar = line.IndexOf(" | ", StringComparison.Ordinal);
        var fields = (bar < 0 ? line : line[..bar]).Split(' ');
        var count = Convert.ToInt32(fields[3], 16);
        var form = Enumerable.Range(0, count).Select(i => fields[4 + 2 * i])
            .FirstOrDefault(w => string.Equals(StripMarker(w), key, StringComparison.OrdinalIgnoreCase)) ?? key;
        var gloss = bar < 0 ? "" : line[(bar + 3)..].Trim();
        var example = gloss.IndexOf("; \"", StringComparison.Ordinal);
        return (StripMarker(form), example < 0 ? gloss : gloss[..example]);
    }

    private static string StripMarker(string word)
    {
        var paren = word.IndexOf('(');
        return paren < 0 ? word : word[..paren];
    }

    private Database Load()
    {
        var index = new Dictionary<string, Dictionary<string, long[]>>();
        var counts = new Dictionary<string, int>();
        var exceptions = PartsOfSpeech.ToDictionary(p => p, _ => new Dictionary<string, string[]>());
        if (!Directory.Exists(_dir)) return new Database(index, exceptions, []);

        foreach (var pos in PartsOfSpeech)
        {
            foreach (var line in File.ReadLines(Path.Combine(_dir, "index." + pos)))
            {
                if (line.StartsWith(' ')) continue;
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var synsetCount = int.Parse(f[2]);
                var pointerCount = int.Parse(f[3]);
                var tagged = int.Parse(f[5 + pointerCount]);
                var offsets = f.Skip(6 + pointerCount).Take(synsetCount).Select(long.Parse).ToArray();
                if (!index.TryGetValue(f[0], out var senses)) index[f[0]] = senses = new();
                senses[pos] = offsets;
                counts[f[0]] = counts.GetValueOrDefault(f[0]) + tagged;
            }
            var exc = Path.Combine(_dir, pos + ".exc");
            if (!File.Exists(exc)) continue;
            foreach (var line in File.ReadLines(exc))
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length > 1) exceptions[pos][f[0]] = f[1..];
            }
        }

        // Rank 1 is the lemma with the most tagged senses; untagged lemmas have no rank (0).
        var rank = counts.Where(c => c.Value > 0).OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
            .Select((c, i) => (c.Key, Rank: i + 1)).ToDictionary(c => c.Key, c => c.Rank);
        return new Database(index, exceptions, rank);
    }

    private sealed record Database(
        Dictionary<string, Dictionary<string, long[]>> Index,
        Dictionary<string, Dictionary<string, string[]>> Exceptions,
        Dictionary<string, int> FreqRank);
}
