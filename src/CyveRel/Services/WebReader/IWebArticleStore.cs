/*
 * Declares persistence for saved web articles, named collections and the many-to-many links
 * between them, with lookup by article id or by URL. Articles and collections are both addressed
 * by string ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.WebReader;

public interface IWebArticleStore
{
    Task InitializeAsync(CancellationToken ct = default);

    Task SaveArticleAsync(WebArticle article, CancellationToken ct = default);
    Task<WebArticle?> GetArticleAsync(string articleId, CancellationToken ct = default);
    Task<IReadOnlyList<WebArticle>> ListArticlesAsync(CancellationToken ct = default);
    Task DeleteArticleAsync(string articleId, CancellationToken ct = default);

    /// <summary>
    /// URL lookup comes in two forms: an existence check here, and a fetch below that may return
    /// null.
    /// </summary>
    Task<bool> ArticleExistsByUrlAsync(string url, CancellationToken ct = default);
    Task<WebArticle?> GetArticleByUrlAsync(string url, CancellationToken ct = default);
    /// <summary>
    /// The caller passes in the read time; the method does not take it from a clock.
    /// </summary>
    Task UpdateLastReadAtAsync(string articleId, DateTimeOffset time, CancellationToken ct = default);

    // 合集管理
    Task SaveCollectionAsync(WebCollection collection, CancellationToken ct = default);
    Task<IReadOnlyList<WebCollection>> ListCollectionsAsync(CancellationToken ct = default);
    Task DeleteCollectionAsync(string collectionId, CancellationToken ct = default);
    /// <summary>
    /// A collection is updated by id with a new name and an optional color, not by saving a whole
    /// WebCollection.
    /// </summary>
    Task UpdateCollectionAsync(string collectionId, string name, string? color, CancellationToken ct = default);

    // 文章-合集关系
    Task AddToCollectionAsync(string collectionId, string articleId, CancellationToken ct = default);
    Task RemoveFromCollectionAsync(string collectionId, string articleId, CancellationToken ct = default);
    Task<IReadOnlyList<WebArticle>> GetCollectionArticlesAsync(string collectionId, CancellationToken ct = default);
    /// <summary>
    /// Reverse lookup: returns the ids of every collection that contains the article.
    /// </summary>
    Task<IReadOnlyList<string>> GetArticleCollectionIdsAsync(string articleId, CancellationToken ct = default);
}
