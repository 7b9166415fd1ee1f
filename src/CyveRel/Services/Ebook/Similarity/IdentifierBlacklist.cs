namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Runtime identifier blacklist builder. Computes which identifiers appear under
/// 3+ distinct title+author combinations, indicating an invalid/generic identifier
/// that should not be used for matching.
/// </summary>
public static class IdentifierBlacklist
{
    /// <summary>
    /// Build a blacklist from a set of books. Identifiers appearing under
    /// <paramref name="threshold"/> (default 3) or more distinct title+author
    /// combinations are classified as generic/invalid.
    /// </summary>
    public static HashSet<string> Build(IReadOnlyList<BookDescriptor> allBooks, int threshold = 3)
    {
        var blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Track identifier → set of distinct title|author combos
        var identifierPairs = new Dictionary<string, HashSet<(string Title, string Author)>>(StringComparer.OrdinalIgnoreCase);

        foreach (var book in allBooks)
        {
            if (string.IsNullOrWhiteSpace(book.Identifier))
            {
                continue;
            }

            // Trimmed and lowercased so " 978X" and "978x" count as one identifier.
            var normalizedId = book.Identifier.Trim().ToLowerInvariant();
            var normalizedTitle = TextNormalizer.NormalizeTitle(book.Title);
            var normalizedAuthor = TextNormalizer.NormalizeAuthor(book.Author);

            if (!identifierPairs.TryGetValue(normalizedId, out var pairs))
            {
                pairs = [];
                identifierPairs[normalizedId] = pairs;
            }

            // Set semantics mean that several copies of one title and author count once, so
            // duplicates alone never blacklist an identifier. Null titles and authors normalize to
            // empty strings and share a single pair.
            pairs.Add((normalizedTitle, normalizedAuthor));
        }

        foreach (var (identifier, pairs) in identifierPairs)
        {
            // With the default of 3, an identifier seen under two distinct title/author pairs
            // stays usable; under three it is excluded.
            if (pairs.Count >= threshold)
            {
                blacklist.Add(identifier);
            }
        }

        return blacklist;
    }
}
