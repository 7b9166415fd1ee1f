/*
 * Immutable records carry scan progress, scan issues, browse groups and a book with its copies,
 * while static lists sort local book formats into ebook and document categories.
 */
namespace CyveRel.Services.LocalLibrary;

/// <summary>
/// Metadata, chapter and hash values are nullable, so callers must handle a book lacking any of
/// them.
/// </summary>
public sealed record LocalBookInfo(
    LocalIndexedBook Book,
    string? MetadataJson,
    string? ChaptersJson,
    string? ContentHash,
    IReadOnlyList<LocalBookCopy> Copies);

/// <summary>
/// Counters for one scan run, stamped with the time they were last updated.
/// </summary>
public sealed record LocalScanStatus(
    ScanRunState State,
    int TotalFiles,
    int SupportedFiles,
    int UnsupportedFiles,
    int InaccessibleDirectories,
    int ProcessedFiles,
    int ImportedBooks,
    int SkippedFiles,
    int FailedFiles,
    string? CurrentFile,
    string? LastError,
    string? Message,
    DateTimeOffset UpdatedAt);

public sealed record LocalScanIssue(
    long Id,
    string Kind,
    string Path,
    string Message,
    DateTimeOffset CreatedAt);

public sealed record BrowseGroup(
    string Value,
    int BookCount);

public static class LocalBookFormatCategories
{
    /// <summary>
    /// No format here appears in any of the document lists.
    /// </summary>
    public static readonly IReadOnlyList<LocalBookFormat> EbookFormats =
        [LocalBookFormat.Epub, LocalBookFormat.Mobi, LocalBookFormat.Azw, LocalBookFormat.Azw3, LocalBookFormat.Fb2, LocalBookFormat.Cbz, LocalBookFormat.Cbr];

    /// <summary>
    /// Holds PdfFormats followed by OtherDocumentFormats in the same order, so edit these lists
    /// together to keep them in step.
    /// </summary>
    public static readonly IReadOnlyList<LocalBookFormat> DocumentFormats =
        [LocalBookFormat.Pdf, LocalBookFormat.Txt, LocalBookFormat.Markdown, LocalBookFormat.Djvu, LocalBookFormat.Docx, LocalBookFormat.Rtf, LocalBookFormat.Chm];

    public static readonly IReadOnlyList<LocalBookFormat> PdfFormats =
        [LocalBookFormat.Pdf];

    public static readonly IReadOnlyList<LocalBookFormat> OtherDocumentFormats =
        [LocalBookFormat.Txt, LocalBookFormat.Markdown, LocalBookFormat.Djvu, LocalBookFormat.Docx, LocalBookFormat.Rtf, LocalBookFormat.Chm];
}
