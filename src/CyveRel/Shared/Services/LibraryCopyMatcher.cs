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

    /// <summary>
    /// True when a folder on the file's relative path is hidden (its name starts with '.'), where
    /// sync clients keep recovery copies. With requireReadableMarker that folder must also name
    /// itself one ("recover" in its name, ignoring case). The file name is never the folder.
    /// </summary>
    public static bool IsHiddenRecoveryDirectory(string? relativePath, string name, bool requireReadableMarker)
    {
        var folders = (relativePath ?? name).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries).SkipLast(1);
        return folders.Any(folder => folder.Length > 1 && folder[0] == '.' && folder != ".."
            && (!requireReadableMarker || folder.Contains("recover", StringComparison.OrdinalIgnoreCase)));
    }
}
