namespace CyveRel.Shared.Services;

/// <summary>
/// 識別子または本文ハッシュのいずれかが一致すれば、既存書籍のコピーの可能性があると判定する。
/// </summary>
public static class LibraryCopyMatcher
{
    public static bool IsPotentialCopy(
        string? sourceIdentifier,
        string? sourceHash,
        string? candidateIdentifier,
        string? candidateHash)
    {
        // A blank source never matches, so two null identifiers do not count as copies. The
        // comparison is ordinal and case-sensitive.
        var identifierMatch = !string.IsNullOrWhiteSpace(sourceIdentifier)
            && string.Equals(sourceIdentifier, candidateIdentifier, StringComparison.Ordinal);
        var hashMatch = !string.IsNullOrWhiteSpace(sourceHash)
            && string.Equals(sourceHash, candidateHash, StringComparison.Ordinal);

        return identifierMatch || hashMatch;
    }
}
