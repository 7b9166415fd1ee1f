/*
 * Lists the image items in an EPUB's manifest as possible covers, ranked by size, and extracts the
 * bytes of a chosen one. ScanAsync follows container.xml to the package document, joins each image
 * href with the package folder, and finds the matching archive entry to get its size.
 * ExtractImageBytesAsync then takes a returned Href and reads that entry. Missing container or
 * package files yield an empty list rather than an exception.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace CyveRel.Services.Ebook;

/// <summary>
/// Href is the archive path after joining with the package folder. Size is the entry's uncompressed
/// length, or 0 when no entry matched.
/// </summary>
public sealed record CoverCandidate(
    string ManifestId,
    string Href,
    string MediaType,
    long Size);

public static class EpubCoverCandidateScanner
{
    /// <summary>
    /// Caps how many candidates ScanAsync returns after sorting.
    /// </summary>
    private const int MaxCandidates = 30;

    /// <summary>
    /// EPUB 内の全 manifest 画像候補を列挙。OPF の meta cover や properties="cover-image" には依存せず、
    /// Size 降順で先頭のみ返す。
    /// </summary>
    public static Task<IReadOnlyList<CoverCandidate>> ScanAsync(
        string epubPath,
        CancellationToken ct = default)
    {
        using var archive = ZipFile.OpenRead(epubPath);

        var containerEntry = archive.GetEntry("META-INF/container.xml");
        if (containerEntry is null)
            return Task.FromResult<IReadOnlyList<CoverCandidate>>(Array.Empty<CoverCandidate>());

        string opfPath;
        using (var stream = containerEntry.Open())
        {
            var container = XDocument.Load(stream);
            var rootfile = container.Descendants().FirstOrDefault(x => x.Name.LocalName == "rootfile");
            opfPath = rootfile?.Attribute("full-path")?.Value ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(opfPath))
            return Task.FromResult<IReadOnlyList<CoverCandidate>>(Array.Empty<CoverCandidate>());

        var opfEntry = archive.GetEntry(NormalizePath(opfPath));
        if (opfEntry is null)
            return Task.FromResult<IReadOnlyList<CoverCandidate>>(Array.Empty<CoverCandidate>());

        var opfDir = GetDirectoryName(opfPath);

        XDocument opfDoc;
        using (var stream = opfEntry.Open())
        {
            opfDoc = XDocument.Load(stream);
        }

        // Only items whose media-type starts with "image/" qualify, whatever their id or role, so
        // icons and illustrations are listed alongside any cover.
        var candidates = opfDoc.Descendants()
            .Where(x => x.Name.LocalName == "item")
            .Select(x => new
            {
                Id = x.Attribute("id")?.Value ?? string.Empty,
                Href = x.Attribute("href")?.Value ?? string.Empty,
                MediaType = x.Attribute("media-type")?.Value ?? string.Empty
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Id)
                        && !string.IsNullOrWhiteSpace(x.Href)
                        && x.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            .Select(x =>
            {
                var fullHref = CombinePath(opfDir, x.Href);
                // Entry names are compared case-insensitively, so an href that differs from the
                // stored name only in letter case still finds its size.
                var entry = archive.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName, fullHref, StringComparison.OrdinalIgnoreCase));
                var size = entry?.Length ?? 0L;
                return new CoverCandidate(x.Id, fullHref, x.MediaType, size);
            })
            .OrderByDescending(x => x.Size)
            .Take(MaxCandidates)
            .ToList();

        return Task.FromResult<IReadOnlyList<CoverCandidate>>(candidates);
    }

    /// <summary>
    /// href must be an archive path as in CoverCandidate.Href. Returns null when no entry matches;
    /// otherwise the whole entry is copied into memory.
    /// </summary>
    public static async Task<byte[]?> ExtractImageBytesAsync(
        string epubPath,
        string href,
        CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(epubPath);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);

        var entry = archive.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName, href, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return null;

        using var stream = entry.Open();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    private static string NormalizePath(string path) => path.Replace('\\', '/');

    private static string GetDirectoryName(string path)
    {
        var normalized = NormalizePath(path);
        var index = normalized.LastIndexOf('/');
        return index >= 0 ? normalized[..index] : string.Empty;
    }

    /// <summary>
    /// Joins folder and href as given, without resolving "." or ".." segments. For example, "OEBPS"
    /// and "Images/c.jpg" give "OEBPS/Images/c.jpg".
    /// </summary>
    private static string CombinePath(string folder, string relative)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return NormalizePath(relative);
        if (relative.StartsWith('/'))
            return NormalizePath(relative[1..]);
        return folder + "/" + NormalizePath(relative);
    }
}
