// Stand-in for JalvaTia.Core.Services.EpubExtractionHelper (the maker's content library): unzips an
// EPUB once under a cache root, so its images, fonts and styles can be served from a URL prefix.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTia.Core.Services;

public static class EpubExtractionHelper
{
    private const string DoneMarker = ".extracted";
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Returns the folder the EPUB is unzipped in, cacheRoot/{key}, unzipping it on the first call
    /// only. The key changes with the file's path, size and last write time. Returns null when the
    /// file is missing or is no zip.
    /// </summary>
    public static async Task<string?> EnsureExtractedAsync(string epubPath, string cacheRoot)
    {
        if (!File.Exists(epubPath)) return null;
        var dir = Path.Combine(cacheRoot, ComputeKey(epubPath));
        var marker = Path.Combine(dir, DoneMarker);
        if (File.Exists(marker)) return dir;

        await Gate.WaitAsync();
        try
        {
            if (File.Exists(marker)) return dir;
            // A folder without the marker is left from an unzip that did not finish.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            ZipFile.ExtractToDirectory(epubPath, dir);
            await File.WriteAllTextAsync(marker, epubPath);
            return dir;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The URL of the folder that holds the chapter inside the unzipped EPUB, ending in "/":
    /// "{urlPrefix}/{key}/{chapter folder}/". chapterHref is the chapter's path in the archive.
    /// Returns null when the file is missing.
    /// </summary>
    public static string? ComputeBaseUrl(string urlPrefix, string epubPath, string chapterHref)
    {
        if (!File.Exists(epubPath)) return null;
        var href = chapterHref.Replace('\\', '/');
        var folders = href.Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1);
        var folderPath = string.Concat(folders.Select(f => Uri.EscapeDataString(f) + "/"));
        return $"{urlPrefix.TrimEnd('/')}/{ComputeKey(epubPath)}/{folderPath}";
    }

    private static string ComputeKey(string epubPath)
    {
        var info = new FileInfo(epubPath);
        var raw = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }
}
