/*
 * Declares the web reader's service over saved articles and collections. It covers saving
 * extracted articles or bookmark-only entries, URL-based lookup and deletion, marking articles as
 * read, embedding images for offline use, and managing collections. Its lookup and collection
 * methods have the same signatures as the matching IWebArticleStore members. It adds an
 * ArticlesChanged event for listeners.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.WebReader;

public interface IWebReaderService
{
    Task InitializeAsync(CancellationToken ct = default);

    // 文章保存
    Task<WebArticle> SaveArticleFromExtractedAsync(string url, string title,
        string contentHtml, string? author, string? siteName, string? excerpt,
        string? language, string? publishedTime, CancellationToken ct = default);

    // 文章查询
    Task<WebArticle?> GetArticleAsync(string articleId, CancellationToken ct = default);
    Task<IReadOnlyList<WebArticle>> ListArticlesAsync(CancellationToken ct = default);
    Task DeleteArticleAsync(string articleId, CancellationToken ct = default);

    // URL 去重
    Task<bool> ArticleExistsByUrlAsync(string url, CancellationToken ct = default);
    Task<WebArticle?> GetArticleByUrlAsync(string url, CancellationToken ct = default);
    /// <summary>
    /// Deletes by URL; IWebArticleStore has no such method and deletes only by article id.
    /// </summary>
    Task DeleteArticleByUrlAsync(string url, CancellationToken ct = default);

    // 阅读状态
    Task MarkAsReadAsync(string articleId, CancellationToken ct = default);

    // 保存书签
    Task<WebArticle> SaveBookmarkAsync(string url, string title, string? siteName,
        CancellationToken ct = default);

    // 离线图片
    Task<string> EmbedImagesAsBase64Async(string html, string baseUrl,
        CancellationToken ct = default);

    // 合集管理
    Task<WebCollection> CreateCollectionAsync(string name, string? color, CancellationToken ct = default);
    Task<IReadOnlyList<WebCollection>> ListCollectionsAsync(CancellationToken ct = default);
    Task DeleteCollectionAsync(string collectionId, CancellationToken ct = default);
    /// <summary>
    /// Changes only the name and color and returns nothing, unlike CreateCollectionAsync, which
    /// returns the new collection.
    /// </summary>
    Task UpdateCollectionAsync(string collectionId, string name, string? color, CancellationToken ct = default);

    // 文章-合集
    Task AddToCollectionAsync(string collectionId, string articleId, CancellationToken ct = default);
    Task RemoveFromCollectionAsync(string collectionId, string articleId, CancellationToken ct = default);
    Task<IReadOnlyList<WebArticle>> GetCollectionArticlesAsync(string collectionId, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetArticleCollectionIdsAsync(string articleId, CancellationToken ct = default);

    /// <summary>
    /// The event carries no payload, so a listener learns only that something changed and must
    /// query again for the details.
    /// </summary>
    event Action ArticlesChanged;
}
