/*
 * Converts between the reader's chapter and content-unit records, picks a default unit kind for
 * each document format, and maps library formats or file extensions onto DocumentFormat. A unit
 * and a chapter share Index, Title and the reference string (Reference on a unit, Href on a
 * chapter). BookChapter has no kind, so converting back takes the kind from a parameter, which
 * DefaultContentUnitKind can supply. Every mapping is a pure switch with no shared state.
 */
using System.Collections.Generic;
using System.Linq;

using CyveRel.Ebook.Core;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// Cross-representation converters between chapters, content units and formats.
public static class FormatConversions
{
    /// <summary>
    /// Reference fills the chapter's second argument, the one ToContentUnit reads back as Href, and
    /// the unit's kind is dropped.
    /// </summary>
    public static BookChapter ToBookChapter(this ContentUnit unit)
        => new(unit.Index, unit.Reference, unit.Title);

    public static ContentUnit ToContentUnit(
        this BookChapter chapter,
        ContentUnitKind kind = ContentUnitKind.Chapter)
        => new(chapter.Index, chapter.Href, chapter.Title, kind);

    /// <summary>
    /// ToList builds a new list, so the result does not follow later changes to the source list. An
    /// empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<BookChapter> ToBookChapters(
        this IReadOnlyList<ContentUnit> units)
        => units.Select(u => u.ToBookChapter()).ToList();

    public static IReadOnlyList<ContentUnit> ToContentUnits(
        this IReadOnlyList<BookChapter> chapters,
        ContentUnitKind kind = ContentUnitKind.Chapter)
        => chapters.Select(c => c.ToContentUnit(kind)).ToList();

    /// <summary>
    /// Any format not listed, such as Epub or Unknown, falls through to Chapter, while Pdf yields
    /// Page.
    /// </summary>
    public static ContentUnitKind DefaultContentUnitKind(this DocumentFormat format)
        => format switch
        {
            DocumentFormat.Pdf or DocumentFormat.Djvu => ContentUnitKind.Page,
            DocumentFormat.Cbz or DocumentFormat.Cbr => ContentUnitKind.Image,
            DocumentFormat.Txt => ContentUnitKind.Section,
            _ => ContentUnitKind.Chapter,
        };

    /// Map a <see cref="LocalBookFormat"/> to the reader's <see cref="DocumentFormat"/>.
    public static DocumentFormat FromLocalBookFormat(LocalBookFormat local)
        => local switch
        {
            LocalBookFormat.Epub     => DocumentFormat.Epub,
            LocalBookFormat.Mobi     => DocumentFormat.Mobi,
            LocalBookFormat.Azw      => DocumentFormat.Azw,
            LocalBookFormat.Azw3     => DocumentFormat.Azw3,
            LocalBookFormat.Pdf      => DocumentFormat.Pdf,
            LocalBookFormat.Txt      => DocumentFormat.Txt,
            LocalBookFormat.Markdown => DocumentFormat.Markdown,
            LocalBookFormat.Fb2      => DocumentFormat.Fb2,
            LocalBookFormat.Cbz      => DocumentFormat.Cbz,
            LocalBookFormat.Cbr      => DocumentFormat.Cbr,
            LocalBookFormat.Djvu     => DocumentFormat.Djvu,
            LocalBookFormat.Docx     => DocumentFormat.Docx,
            LocalBookFormat.Rtf      => DocumentFormat.Rtf,
            LocalBookFormat.Chm      => DocumentFormat.Chm,
            _                        => DocumentFormat.Unknown,
        };

    /// <summary>
    /// Only the extension after the last dot is matched, after lowercasing, so "Book.EPUB" gives
    /// Epub and "book.tar.gz" gives Unknown. A path with no extension yields an empty string and so
    /// Unknown. Four markup extensions all map to Html.
    /// </summary>
    public static DocumentFormat DetectFormat(string filePath)
    {
        return System.IO.Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".epub" => DocumentFormat.Epub,
            ".mobi" => DocumentFormat.Mobi,
            ".azw" => DocumentFormat.Azw,
            ".azw3" => DocumentFormat.Azw3,
            ".pdf" => DocumentFormat.Pdf,
            ".txt" => DocumentFormat.Txt,
            ".md" or ".markdown" => DocumentFormat.Markdown,
            ".fb2" => DocumentFormat.Fb2,
            ".cbz" => DocumentFormat.Cbz,
            ".cbr" => DocumentFormat.Cbr,
            ".djvu" => DocumentFormat.Djvu,
            ".docx" => DocumentFormat.Docx,
            ".rtf" => DocumentFormat.Rtf,
            ".chm" => DocumentFormat.Chm,
            ".html" or ".htm" or ".xml" or ".xhtml" => DocumentFormat.Html,
            _ => DocumentFormat.Unknown,
        };
    }
}
