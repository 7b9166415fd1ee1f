// Stand-in for NxReader.Blazor.Services.EpubHtmlExtractor (the maker's reader shell): reads the
// styles of one EPUB chapter, its linked style sheets and its <style> blocks, from the archive.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace NxReader.Blazor.Services;

public sealed partial class EpubHtmlExtractor
{
    /// <summary>
    /// The chapter's CSS, linked sheets first in document order, then its style blocks; null when
    /// the chapter is not in the archive or has no styles. chapterHref is its full archive path.
    /// </summary>
    public async Task<string?> ExtractChapterCssAsync(Stream epubStream, string chapterHref, CancellationToken cancellationToken)
    {
        using var archive = new ZipArchive(epubStream, ZipArchiveMode.Read, leaveOpen: true);
        var chapterPath = chapterHref.Replace('\\', '/').TrimStart('/');
        var chapter = archive.GetEntry(chapterPath);
        if (chapter is null) return null;

        var html = await ReadEntryAsync(chapter, cancellationToken);
        var folder = chapterPath.Contains('/') ? chapterPath[..(chapterPath.LastIndexOf('/') + 1)] : "";
        var css = new StringBuilder();
        foreach (Match link in LinkRegex().Matches(html))
        {
            if (!link.Value.Contains("stylesheet", StringComparison.OrdinalIgnoreCase)) continue;
            var href = Uri.UnescapeDataString(link.Groups["href"].Value.Split('#', '?')[0]);
            var sheet = archive.GetEntry(ResolvePath(folder, href));
            if (sheet is not null) css.AppendLine(await ReadEntryAsync(sheet, cancellationToken));
        }

        foreach (Match style in StyleRegex().Matches(html))
            css.AppendLine(style.Groups["css"].Value);

        return css.Length == 0 ? null : css.ToString();
    }

    private static string ResolvePath(string folder, string href)
    {
        var parts = new List<string>();
        foreach (var part in (folder + href).Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part is not ("" or ".")) parts.Add(part);
        }

        return string.Join('/', parts);
    }

    private static async Task<string> ReadEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(entry.Open());
        return await reader.ReadToEndAsync(cancellationToken);
    }

    [GeneratedRegex(@"<link\b[^>]*\bhref\s*=\s*[""'](?<href>[^""']+)[""'][^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRegex();

    [GeneratedRegex(@"<style\b[^>]*>(?<css>.*?)</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyleRegex();
}
