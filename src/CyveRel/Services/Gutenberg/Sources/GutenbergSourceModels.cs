namespace CyveRel.Services.Gutenberg.Sources;

/// <summary>
/// One book as a catalogue source lists it.
/// </summary>
public sealed record GutenbergSourceBook(
    int GutenbergId,
    string Title,
    string? Author,
    string? Language,
    long DownloadCount,
    string Source);

/// <summary>
/// One node of a source's tree (a category, subtopic or reading list). SourceKey is the bookshelf
/// id that lists the node's books.
/// </summary>
public sealed record GutenbergSourceNode(
    string Id,
    string Name,
    string? ParentId,
    int BookCount,
    string SourceKey);
