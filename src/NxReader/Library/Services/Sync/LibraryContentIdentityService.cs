using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;
using CyveRel.Services.WebReader;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// Gives each book, document and web article one content id shared across devices, matched through
/// its content signatures.
/// </summary>
public sealed class LibraryContentIdentityService : ILibraryContentIdentityService
{
    public Task<ResolvedLibraryContentIdentity> ResolveAsync(
        LibraryContentIdentityRequest request,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public Task<ResolvedLibraryContentIdentity> ResolveBookAsync(
        BookRecord book,
        LocalBookInfo? localInfo = null,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public Task<ResolvedLibraryContentIdentity> ResolveWebArticleAsync(
        WebArticle article,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string? ComputeNormalizedTextHash(string? html) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string GetBookKind(DocumentFormat format) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string NormalizeSimple(string? value) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string? BuildMetadataTriplet(string? title, string? author, string? language) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string CreateBookMetadataJson(BookRecord book) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string CreateWebArticleMetadataJson(WebArticle article) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");

    public static string BuildSignatureRowId(string contentId, string type, string value) =>
        throw new NotSupportedException("Pending: Library sync: projection, the sync engine and materialization");
}
