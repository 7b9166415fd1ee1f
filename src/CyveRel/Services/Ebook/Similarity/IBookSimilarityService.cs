/*
 * Declares lookups of similar and related books for a given book, a deduplication index, and a
 * call that resets cached results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.Similarity;

/// <summary>查找给定书籍的客户端相似版本。</summary>
public interface IBookSimilarityService
{
    /// <summary>
    /// Both identifiers are nullable, so a caller can name the book by its id, by its local-library
    /// id, or by both.
    /// </summary>
    Task<IReadOnlyList<SimilarBookMatch>> FindSimilarBooksAsync(
        string? bookId,
        int? localBookId,
        CancellationToken cancellationToken = default);

    /// <summary>查找对同一正文的其他版本、格式、附录或包含关系。</summary>
    Task<IReadOnlyList<RelatedBookMatch>> FindRelatedBooksAsync(
        string? bookId,
        int? localBookId,
        CancellationToken cancellationToken = default);

    Task<DeduplicationIndex> GetDeduplicationIndexAsync(CancellationToken cancellationToken = default);

    void InvalidateCache();
}
