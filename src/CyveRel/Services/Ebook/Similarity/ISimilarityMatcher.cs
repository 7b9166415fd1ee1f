using System.Collections.Generic;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>
/// Abstraction for a similarity matching strategy.
/// Implementations should be stateless and thread-safe.
/// 单个相似度匹配策略。实现此接口可定义精确哈希、元数据相似度、内容相似度等匹配算法。
/// </summary>
public interface ISimilarityMatcher
{
    /// <summary>
    /// Display name for this matcher (e.g. "Hash", "Identifier", "Metadata").
    /// Identifies the matcher, for example when reporting which strategy produced a match.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Execution priority — lower numbers run first (0 = highest priority).
    /// Used to order matchers relative to each other. Keep values distinct so the order is
    /// deterministic.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Find books in <paramref name="candidates"/> that are similar to <paramref name="source"/>.
    /// 给定一本书，在候选集中找出匹配项。
    /// </summary>
    IReadOnlyList<SimilarBookMatch> FindMatches(
        BookDescriptor source,
        IReadOnlyList<BookDescriptor> candidates);
}
