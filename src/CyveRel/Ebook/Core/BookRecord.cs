/*
 * Immutable records for an imported book, its chapter list, and a saved reading position;
 * ReadingPosition refers to a book by BookId and to a chapter by ChapterIndex.
 */
using CyveRel.Services.Ebook.FormatAdapters;

namespace CyveRel.Ebook.Core;

/// <summary>
/// Parameters after Chapters are optional, so callers may leave them out; Format then falls back to
/// Epub.
/// </summary>
public sealed record BookRecord(
    string Id,
    string FilePath,
    string Title,
    string Author,
    string Language,
    string Identifier,
    string CoverHref,
    DateTimeOffset ImportedAt,
    DateTimeOffset? LastOpenedAt,
    IReadOnlyList<BookChapter> Chapters,
    string? ParentBookId = null,
    DocumentFormat Format = DocumentFormat.Epub,
    string? CoverImagePath = null,
    IReadOnlyList<string>? Authors = null,
    IReadOnlyList<string>? Languages = null,
    IReadOnlyList<string>? Publishers = null,
    IReadOnlyList<string>? Subjects = null);

public sealed record BookChapter(int Index, string Href, string Title);

public sealed record ReadingPosition(
    string BookId,
    int ChapterIndex,
    string? Cfi,
    DateTimeOffset UpdatedAt);
