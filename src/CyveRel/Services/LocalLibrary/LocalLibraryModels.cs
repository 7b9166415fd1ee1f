namespace CyveRel.Services.LocalLibrary;

/// <summary>
/// Indexed row representing one EPUB / TXT file found under a configured root directory.
/// </summary>
public sealed record LocalIndexedBook(
    int Id,
    int? RootId,
    string RootPath,
    string RelativePath,
    string FilePath,
    LocalBookFormat Format,
    string Title,
    string Author,
    string Language,
    string Identifier,
    string CoverHref,
    string CoverImagePath,
    string ParseStatus,
    long FileSize,
    DateTimeOffset LastModifiedAt,
    DateTimeOffset LastScannedAt,
    long? SimHash = null,
    string? ContentHash = null,
    IReadOnlyList<string>? Authors = null,
    IReadOnlyList<string>? Languages = null,
    IReadOnlyList<string>? Publishers = null,
    IReadOnlyList<string>? Subjects = null,
    string? ProviderItemId = null);

/// <summary>
/// One physically present copy of a logically unique publication.
/// </summary>
public sealed record LocalBookCopy(
    int Id,
    int? RootId,
    string RootPath,
    string RelativePath,
    string FilePath,
    string Identifier,
    string ContentHash,
    string? ProviderItemId = null);
