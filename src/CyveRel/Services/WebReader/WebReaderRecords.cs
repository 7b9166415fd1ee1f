/*
 * Immutable records for saved web articles, named collections, the id pairs that file an article
 * into a collection, and the result of readability extraction.
 */
using System;

namespace CyveRel.Services.WebReader;

/// <summary>
/// Unified web article metadata.
/// </summary>
public sealed record WebArticle(
    string Id,
    string Url,
    string Title,
    string Author,
    string SiteName,
    string Excerpt,
    string Language,
    string PublishedTime,
    DateTimeOffset SavedAt,
    string ContentHtml,
    DateTimeOffset? LastReadAt = null
);

public sealed record WebCollection(
    string Id,
    string Name,
    string Color,
    DateTimeOffset CreatedAt
);

/// <summary>
/// Links a collection to an article by their ids only, so one article can sit in several
/// collections.
/// </summary>
public sealed record WebCollectionArticle(
    string CollectionId,
    string ArticleId,
    DateTimeOffset AddedAt
);

/// <summary>
/// Small result model used by the Readability service boundary.
/// </summary>
public sealed record ReadabilityResult(
    bool IsReadable,
    string Error,
    string Title,
    string Content,
    string TextContent,
    string Excerpt,
    string Byline,
    string SiteName,
    string Lang,
    string PublishedTime,
    int Length,
    string Dir
);
