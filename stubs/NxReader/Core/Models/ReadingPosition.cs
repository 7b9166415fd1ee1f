// Stand-in for NxReader.Core.Models.ReadingPosition and BookmarkEntry (the maker's reader engine):
// where a reader stands in a book, and one saved bookmark.
namespace NxReader.Core.Models;

/// <summary>
/// ContentVersion is the BookInfo.ContentVersion the position was taken in; null when unknown.
/// </summary>
public sealed record ReadingPosition(
    string BookId,
    int ChapterIndex,
    string? Cfi,
    DateTimeOffset UpdatedAt,
    string? ContentVersion);

public sealed record BookmarkEntry(
    string Id,
    string BookId,
    int ChapterIndex,
    string? Cfi,
    string? Note,
    DateTimeOffset CreatedAt);
