using System.Text.RegularExpressions;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Provides text normalization, stop-word filtering, and word overlap scoring for similarity detection.
/// </summary>
public static partial class TextNormalizer
{
    /// <summary>
    /// Stop words compare ignoring case, and removing them lets "The Hobbit" and "Hobbit" normalize
    /// alike.
    /// </summary>
    private static readonly HashSet<string> TitleStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "of", "in", "and", "to", "for", "on", "with",
        "volume", "vol", "edition", "book", "by", "from", "at",
    };

    /// <summary>
    /// Honorifics and generational suffixes are dropped, so "Dr. John Smith Jr." reduces to "john
    /// smith".
    /// </summary>
    private static readonly HashSet<string> AuthorStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "dr", "prof", "mr", "mrs", "ms", "jr", "sr", "ii", "iii", "iv",
        "and", "the",
    };

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Drops whole (...) and [...] groups: "The Hobbit (Illustrated Edition)" normalizes to
    /// "hobbit".
    /// </summary>
    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex ParentheticalRegex();

    /// <summary>
    /// Brackets are not in this set, so they survive until ParentheticalRegex removes the groups.
    /// </summary>
    [GeneratedRegex(@"[.,;:!?]")]
    private static partial Regex PunctuationRegex();

    /// <summary>
    /// Normalize a book title: lowercase, trim, collapse whitespace, strip parenthetical/bracket content, remove stop-words.
    /// Returns empty string for null or whitespace input.
    /// </summary>
    public static string NormalizeTitle(string? title)
    {
        return NormalizeTextInternal(title, TitleStopWords);
    }

    /// <summary>
    /// Normalize an author name: lowercase, trim, collapse whitespace, strip parenthetical/bracket content,
    /// remove punctuation, remove stop-words/titles.
    /// Returns empty string for null or whitespace input.
    /// </summary>
    public static string NormalizeAuthor(string? author)
    {
        return NormalizeTextInternal(author, AuthorStopWords);
    }

    /// <summary>
    /// Compute the word overlap coefficient between two texts: |A ∩ B| / min(|A|, |B|).
    /// Returns a value between 0.0 (no overlap) and 1.0 (full overlap of the shorter text's words).
    /// </summary>
    public static double WordOverlapCoefficient(string textA, string textB)
    {
        if (string.IsNullOrWhiteSpace(textA) || string.IsNullOrWhiteSpace(textB))
        {
            return 0.0;
        }

        var wordsA = new HashSet<string>(NormalizeTokens(textA), StringComparer.OrdinalIgnoreCase);
        var wordsB = new HashSet<string>(NormalizeTokens(textB), StringComparer.OrdinalIgnoreCase);

        // Text made only of stop words passes the blank check but leaves an empty set, so this
        // guard also prevents dividing by zero.
        if (wordsA.Count == 0 || wordsB.Count == 0)
        {
            return 0.0;
        }

        // Example: {john, smith} vs {john, r, smith} share 2 words, min size 2, so 1.0.
        var intersection = wordsA.Intersect(wordsB, StringComparer.OrdinalIgnoreCase).Count();
        var minSize = Math.Min(wordsA.Count, wordsB.Count);

        return (double)intersection / minSize;
    }

    private static string NormalizeTextInternal(string? text, HashSet<string> stopWords)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Punctuation is turned into spaces before parentheticals are stripped, and whitespace is
        // collapsed last so the removals leave no double spaces.
        var result = text.Trim().ToLowerInvariant();

        // Remove punctuation
        result = PunctuationRegex().Replace(result, " ");

        // Strip parenthetical and bracketed content
        result = ParentheticalRegex().Replace(result, " ");

        // Collapse whitespace
        result = WhitespaceRegex().Replace(result, " ").Trim();

        // Remove stop-words
        var tokens = result.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !stopWords.Contains(t));

        return string.Join(" ", tokens);
    }

    private static IEnumerable<string> NormalizeTokens(string value)
    {
        var lowered = value.Trim().ToLowerInvariant();

        // Remove punctuation
        var cleaned = PunctuationRegex().Replace(lowered, " ");

        // Strip parenthetical content
        cleaned = ParentheticalRegex().Replace(cleaned, " ");

        // Split and filter
        return cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !TitleStopWords.Contains(t) && !AuthorStopWords.Contains(t));
    }
}
