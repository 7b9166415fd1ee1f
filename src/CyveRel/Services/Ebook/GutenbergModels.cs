/*
 * Immutable records and enums describing Gutenberg books with optional localized text, catalog
 * nodes that may name a parent id, a timestamped catalog snapshot grouping books under string
 * keys, and the outcome of installing a book.
 */
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook;

public sealed record GutenbergLocalizedText(
    string? DefaultValue,
    IReadOnlyDictionary<string, string>? Values,
    GutenbergTranslationState State);

/// <summary>
/// Only the first six values are required; format URLs, subjects, bookshelves and localized texts
/// default to null, not empty, so readers must check.
/// </summary>
public sealed record GutenbergBook(
    int GutenbergId,
    string Title,
    string Author,
    string Language,
    string EpubDownloadUrl,
    string Source,
    long DownloadCount = 0,
    IReadOnlyDictionary<string, string>? FormatUrls = null,
    IReadOnlyList<string>? Subjects = null,
    IReadOnlyList<string>? Bookshelves = null,
    GutenbergLocalizedText? LocalizedTitle = null,
    GutenbergLocalizedText? LocalizedAuthor = null);

public sealed record GutenbergCatalogNode(
    string Id,
    string Name,
    GutenbergNodeType NodeType,
    string? ParentId = null,
    int BookCount = 0,
    string? SourceKey = null);

public sealed record GutenbergCatalogSnapshot(
    DateTimeOffset LastRefreshedAt,
    IReadOnlyList<GutenbergCatalogNode> Nodes,
    IReadOnlyDictionary<string, IReadOnlyList<GutenbergBook>> NodeBooks)
{
    /// <summary>
    /// A single instance created once, whose MinValue timestamp is earlier than any real refresh
    /// time.
    /// </summary>
    public static GutenbergCatalogSnapshot Empty { get; } = new(
        DateTimeOffset.MinValue,
        Array.Empty<GutenbergCatalogNode>(),
        new Dictionary<string, IReadOnlyList<GutenbergBook>>());
}

/// <summary>
/// Book defaults to null, so a result needs only a flag and message.
/// </summary>
public sealed record GutenbergInstallResult(
    bool Success,
    string Message,
    BookRecord? Book = null);

public enum GutenbergNodeType
{
    Root,
    TopRanking,
    CategoryGroup,
    Category,
    Subtopic,
    ReadingListGroup,
    ReadingList
}

public enum GutenbergTranslationState
{
    Original,
    MachineTranslated,
    Reviewed
}
