/*
 * Records describing files found under a library root, plus the directory problems met while
 * listing them.
 */
namespace CyveRel.Services.LocalLibrary;

public sealed record LocalLibraryEnumeratedFile(
    string RelativePath,
    string DisplayPath,
    long Size,
    DateTimeOffset LastModifiedAt,
    string? NativePath = null,
    string? ProviderItemId = null)
{
    /// <summary>
    /// Taken from the relative path, so "music/a.mp3" gives "a.mp3".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(RelativePath);
}

public sealed record LocalLibraryEnumerationIssue(
    string DirectoryPath,
    string Message);
