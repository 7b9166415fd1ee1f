namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Categorizes how two books are related.
/// How two editions relate. The members are distinct kinds of match, and their order is not a
/// ranking the interface promises.
/// </summary>
public enum EditionLabel
{
    /// <summary>Exact/identical copy (100% confidence from hash match).</summary>
    ExactCopy,

    /// <summary>Same book, different format (e.g. EPUB vs PDF).</summary>
    DifferentFormat,

    /// <summary>Same book identified by ISBN/DOI/ASIN.</summary>
    SameIsbn,

    /// <summary>Same book, same format (title+author match).</summary>
    DifferentEdition,

    /// <summary>Content-similar based on SimHash (possible paraphrase/translation).</summary>
    ContentSimilar,
}

/// <summary>
/// The reason why two books were matched as similar.
/// Why a candidate matched, from a byte-identical file down to fuzzy content similarity.
/// </summary>
public enum SimilarityMatchReason
{
    /// <summary>No match found.</summary>
    None,

    /// <summary>ContentHash + FileSize match (byte-for-byte identical).</summary>
    ExactHash,

    /// <summary>ISBN/DOI/ASIN identifier match.</summary>
    IdentifierMatch,

    /// <summary>Title + author word overlap above threshold.</summary>
    MetadataSimilar,

    /// <summary>Content SimHash Hamming distance within threshold.</summary>
    ContentSimilar,
}

/// <summary>
/// Indicates whether the fingerprint for a book has been computed.
/// </summary>
public enum ContentIndexStatus
{
    /// <summary>Not yet attempted.</summary>
    NotIndexed,

    /// <summary>Fingerprint successfully computed and stored.</summary>
    Indexed,

    /// <summary>Fingerprinting was attempted but failed (unsupported format, rendering error, etc.).</summary>
    Failed,
}
