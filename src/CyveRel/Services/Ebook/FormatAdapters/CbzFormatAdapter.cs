/*
 * Treats a .cbz file as a ZIP archive whose image entries, filtered by extension and sorted by
 * path, are the comic's pages. GetSortedImageEntries fixes that order, and both the page list and
 * the cover use it, so unit index 0 and the cover refer to the same entry. Each unit's reference
 * is the entry's full path, which RenderContentAsync and ReadResourceAsync look up again in a
 * freshly opened archive on every call; no archive stays open between calls. Metadata is only the
 * file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// CBZ (Comic Book Archive / ZIP) format adapter. Reads image entries from the ZIP,
/// sorts them by filename, and provides them as ordered pages for the comic reader.
/// </summary>
public sealed class CbzFormatAdapter : IDocumentFormatAdapter
{
    /// <summary>
    /// Case-insensitive, so "PAGE01.JPG" counts as a page; entries with any other extension, such
    /// as an XML file, never become pages.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp"
    };
    public DocumentFormat Format => DocumentFormat.Cbz;

    public IReadOnlyList<string> SupportedExtensions => [".cbz"];

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        // CBZ has no standard metadata. Return minimal info based on filename.
        await Task.CompletedTask;

        // For example, "/comics/Vol 1.cbz" gives the title "Vol 1"; every other field is empty or
        // null.
        string title = Path.GetFileNameWithoutExtension(filePath);

        DocumentMetadata metadata = new(
            Title: title,
            Authors: Array.Empty<string>(),
            Languages: Array.Empty<string>(),
            Identifier: null,
            Subjects: Array.Empty<string>(),
            Description: null,
            PublishDate: null,
            Publishers: Array.Empty<string>(),
            Extra: null);

        return metadata;
    }

    public async Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        using ZipArchive archive = ZipFile.OpenRead(filePath);

        // The cover is the first page in sorted order; an archive with no matching images yields
        // null and writes no file.
        ZipArchiveEntry? firstImage = GetSortedImageEntries(archive).FirstOrDefault();

        if (firstImage is null)
        {
            return null;
        }

        string ext = Path.GetExtension(firstImage.FullName).ToLowerInvariant();
        if (string.IsNullOrEmpty(ext))
        {
            ext = ".jpg";
        }

        // The name starts with a hash of the path, as EPUB covers do, so books sharing an output
        // directory get separate files.
        string outputPath = EpubFormatAdapter.CoverOutputPath(outputDirectory, filePath, ext);

        await using System.IO.Stream entryStream = firstImage.Open();
        await using FileStream fileStream = File.Create(outputPath);
        // File.Create truncates any existing file at this path, so extracting again replaces the
        // earlier cover.
        await entryStream.CopyToAsync(fileStream, ct);

        return outputPath;
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        await Task.CompletedTask;

        using ZipArchive archive = ZipFile.OpenRead(filePath);

        List<ZipArchiveEntry> imageEntries = GetSortedImageEntries(archive);

        List<ContentUnit> units = new(imageEntries.Count);
        for (int i = 0; i < imageEntries.Count; i++)
        {
            ZipArchiveEntry entry = imageEntries[i];
            // A nested entry "ch1/page-01.png" gets the title "page-01", while the reference keeps
            // the full path because later lookups need it.
            string displayTitle = Path.GetFileNameWithoutExtension(entry.FullName);

            units.Add(new ContentUnit(
                i,
                entry.FullName,
                displayTitle,
                ContentUnitKind.Image));
        }

        return units;
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        // unit.Reference is the archive entry path (e.g., "page-01.jpg").
        using ZipArchive archive = ZipFile.OpenRead(filePath);

        ZipArchiveEntry? entry = archive.GetEntry(unit.Reference);
        if (entry is null)
        {
            // An unknown or stale reference returns empty Image content instead of throwing.
            return new RenderedContent(string.Empty, ContentRenderType.Image, GuessMediaType(unit.Reference));
        }

        await using System.IO.Stream stream = entry.Open();
        using System.IO.MemoryStream ms = new();
        // The whole entry is buffered in memory and then Base64-encoded, which grows it by about a
        // third: a 3 MB page becomes roughly a 4 MB string.
        await stream.CopyToAsync(ms, ct);
        byte[] bytes = ms.ToArray();
        string base64 = Convert.ToBase64String(bytes);

        string mediaType = GuessMediaType(entry.FullName);
        // The result, such as "data:image/png;base64,...", can be used directly as an image
        // source.
        string dataUri = $"data:{mediaType};base64,{base64}";

        return new RenderedContent(dataUri, ContentRenderType.Image, mediaType);
    }

    public async Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        using ZipArchive archive = ZipFile.OpenRead(filePath);

        ZipArchiveEntry? entry = archive.GetEntry(resourcePath);
        if (entry is null)
        {
            return null;
        }

        await using System.IO.Stream stream = entry.Open();
        using System.IO.MemoryStream ms = new();
        await stream.CopyToAsync(ms, ct);

        // The type comes from the requested path, which is the same path GetEntry just matched.
        string mimeType = GuessMediaType(resourcePath);
        return (ms.ToArray(), mimeType);
    }

    /// <summary>
    /// Returns image entries from the archive sorted by filename.
    /// </summary>
    private static List<ZipArchiveEntry> GetSortedImageEntries(ZipArchive archive)
    {
        // Directory entries have an empty Name and are dropped. Sorting is by full path and purely
        // textual, so "page10.jpg" comes before "page2.jpg", and pages in folder "a/" precede
        // those in "b/".
        return archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name) && ImageExtensions.Contains(Path.GetExtension(e.Name)))
            .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string GuessMediaType(string path)
    {
        // Lowercasing lets ".PNG" map to image/png; any extension outside the list gives
        // application/octet-stream.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };
    }
}
