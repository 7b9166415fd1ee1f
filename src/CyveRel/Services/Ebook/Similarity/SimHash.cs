namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Shingle-based SimHash implementation for content fingerprinting.
/// Uses word 3-grams (shingles) hashed with 64-bit FNV-1a, producing a 64-bit perceptual fingerprint.
/// </summary>
public static class SimHash
{
    /// <summary>
    /// Compute a 64-bit SimHash from text using word shingles.
    /// </summary>
    /// <param name="text">Source text (plain text only, no markup).</param>
    /// <param name="shingleSize">Shingle n-gram size (default 3 = trigrams).</param>
    /// <returns>64-bit SimHash value.</returns>
    public static long Compute(string text, int shingleSize = 3)
    {
        // Blank text maps to 0, a value a real text can also produce when every counter ends at or
        // below zero.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0L;
        }

        var tokens = Tokenize(text);
        if (tokens.Count < shingleSize)
        {
            // With too few words for one shingle, the whole raw string is hashed instead, so this
            // result depends on case and punctuation, unlike the shingle path.
            return unchecked((long)Fnv1a64(text));
        }

        var counter = new int[64];
        // n tokens give n - shingleSize + 1 overlapping shingles, so 5 words with size 3 give 3.
        for (var i = 0; i <= tokens.Count - shingleSize; i++)
        {
            // Build shingle from consecutive tokens
            var shingle = string.Join(" ", tokens.Skip(i).Take(shingleSize));
            var hash = Fnv1a64(shingle);

            // Update counter: bits set contribute +1, bits unset contribute -1
            for (var bit = 0; bit < 64; bit++)
            {
                if ((hash >> bit & 1UL) == 1UL)
                {
                    counter[bit]++;
                }
                else
                {
                    counter[bit]--;
                }
            }
        }

        // Counter positive → 1, negative → 0
        var fingerprint = 0L;
        for (var bit = 0; bit < 64; bit++)
        {
            // A counter of exactly 0, a tie, leaves the bit clear.
            if (counter[bit] > 0)
            {
                fingerprint |= 1L << bit;
            }
        }

        return fingerprint;
    }

    /// <summary>
    /// Hamming distance (bit differences) between two 64-bit SimHash fingerprints.
    /// </summary>
    public static int HammingDistance(long a, long b)
    {
        // XOR leaves a 1 where the fingerprints differ, so the count ranges from 0 to 64.
        var xor = unchecked((ulong)(a ^ b));
        return BitCount(xor);
    }

    /// <summary>
    /// Similarity score 0.0–1.0 based on Hamming distance between fingerprints.
    /// </summary>
    public static double Similarity(long a, long b)
    {
        var distance = HammingDistance(a, b);
        // A distance of 8 gives 1 - 8/64 = 0.875.
        return 1.0 - (distance / 64.0);
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var wordStart = -1;

        for (var i = 0; i < text.Length; i++)
        {
            // Words are maximal runs of letters or digits. Anything else, apostrophes and hyphens
            // included, splits them, so "don't" becomes two tokens.
            if (char.IsLetterOrDigit(text[i]))
            {
                if (wordStart < 0)
                {
                    wordStart = i;
                }
            }
            else
            {
                if (wordStart >= 0)
                {
                    tokens.Add(text[wordStart..i].ToLowerInvariant());
                    wordStart = -1;
                }
            }
        }

        // Flushes a word that runs to the very end of the text.
        if (wordStart >= 0)
        {
            tokens.Add(text[wordStart..].ToLowerInvariant());
        }

        return tokens;
    }

    private static ulong Fnv1a64(string input)
    {
        const ulong fnvOffset = 14695981039346656037;
        const ulong fnvPrime = 1099511628211;

        var hash = fnvOffset;

        foreach (var c in input)
        {
            // Each UTF-16 char is XORed in whole rather than split into bytes.
            hash ^= c;
            hash *= fnvPrime;
        }

        return hash;
    }

    private static int BitCount(ulong value)
    {
        var count = 0;
        while (value != 0)
        {
            count++;
            // Clears the lowest set bit, so the loop runs once per set bit.
            value &= value - 1;
        }

        return count;
    }
}
