/*
 * Defines the local library's book formats, browse grouping dimensions, storage provider id
 * strings and scan run states; every enum member has an explicit number.
 */
namespace CyveRel.Services.LocalLibrary;

public enum LocalBookFormat
{
    /// <summary>
    /// Unknown is 0, which is the enum's default value.
    /// </summary>
    Unknown = 0,
    Epub = 1,
    Mobi = 2,
    Azw = 3,
    Azw3 = 4,
    Pdf = 5,
    Txt = 6,
    Markdown = 7,
    Fb2 = 8,
    Cbz = 9,
    Cbr = 10,
    Djvu = 11,
    Docx = 12,
    Rtf = 13,
    Chm = 14
}

public enum BrowseDimension
{
    Author = 0,
    Publisher = 1,
    Language = 2,
    Subject = 3
}

/// <summary>
/// Holds constant string identifiers for file storage providers, from the local file system to
/// cloud drives and Android documents.
/// </summary>
public static class LocalLibraryProviderIds
{
    public const string LocalFileSystem = "local_fs";
    public const string ICloudDrive = "icloud_drive";
    public const string GoogleDrive = "google_drive";
    public const string OneDrive = "onedrive";
    public const string AndroidDocuments = "android_documents";
}

public enum ScanRunState
{
    Idle = 0,
    Running = 1,
    Cancelled = 2,
    Completed = 3,
    Failed = 4,
    Paused = 5
}
