using System.Collections.Generic;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// 单个相似度匹配策略。实现此接口可定义精确哈希、元数据相似度、内容相似度等匹配算法。
/// </summary>
public interface ISimilarityMatcher
{
    /// <summary>
    /// Identifies the matcher, for example when reporting which strategy produced a match.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Used to order matchers relative to each other. Keep values distinct so the order is
    /// deterministic.
    /// </summary>
    int Priority { get; }

    /// <summary>给定一本书，在候选集中找出匹配项。</summary>
    IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates);
}

/// <summary>
/// Why a candidate matched, from a byte-identical file down to fuzzy content similarity.
/// </summary>
public enum SimilarityMatchReason
{
    ExactHash,
    IdentifierMatch,
    MetadataSimilar,
    ContentSimilar
}
