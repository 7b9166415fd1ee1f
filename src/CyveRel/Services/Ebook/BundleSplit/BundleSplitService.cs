/*
 * Splits an EPUB that bundles several books into separate EPUB files, imports each one as a
 * library book and links it to the original as its parent. Detection first resolves a file and
 * checks that its format adapter allows bundle detection. It then parses the file and passes it to
 * the composite detector, whose sub-book chapter ranges are later handed back to the split.
 * Splitting writes one archive per sub-book into a folder for that parent: it slices the spine,
 * gathers each chapter and the resources it references, picks a cover, and writes a new package
 * file, nav document and copied files. After import, the index is rewritten with the parent links,
 * and the library and similarity caches are invalidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.Ebook.Similarity;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.BundleSplit;

public sealed class BundleSplitService : IBundleSplitService
{
    private readonly ILocalLibraryService _localLibrary;
    private readonly IEpubParser _parser;
    private readonly IEbookLibraryService _ebookLibrary;
    private readonly ILibraryIndexStore _indexStore;
    private readonly CompositeBundleDetector _detector;
    private readonly IDocumentFormatRegistry _formats;
    private readonly IBookSimilarityService _similarity;

    public BundleSplitService(
        ILocalLibraryService localLibrary,
        IEpubParser parser,
        IEbookLibraryService ebookLibrary,
        ILibraryIndexStore indexStore,
        CompositeBundleDetector detector,
        IDocumentFormatRegistry formats,
        IBookSimilarityService similarity)
    {
        _localLibrary = localLibrary;
        _parser = parser;
        _ebookLibrary = ebookLibrary;
        _indexStore = indexStore;
        _detector = detector;
        _formats = formats;
        _similarity = similarity;
    }

    /// <summary>
    /// Looks up the local book and delegates to the path overload with its file path; a missing
    /// record yields a failed result instead of an exception.
    /// </summary>
    public async Task<BundleDetectionResult> DetectBundleAsync(int localBookId, CancellationToken ct = default)
    {
        var book = await _localLibrary.GetBookInfoAsync(localBookId, ct);
        if (book is null)
            return new BundleDetectionResult(false, "Book not found.", Array.Empty<DetectedSubBook>());

        return await DetectBundleAsync(book.Book.FilePath, ct);
    }

    public async Task<BundleDetectionResult> DetectBundleAsync(string filePath, CancellationToken ct = default)
    {
        // A blank path and a path to a nonexistent file both return the same "File not found"
        // failure before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return new BundleDetectionResult(false, "File not found.", Array.Empty<DetectedSubBook>());

        // Only formats whose adapter supports it (EPUB) are parsed for bundles.
        if (_formats.GetAdapter(filePath) is not { SupportsBundleDetection: true })
            return new BundleDetectionResult(false, "Format does not support bundle detection.", Array.Empty<DetectedSubBook>());

        // Parsing happens only after the adapter check, so files in other formats never reach the
        // parser or the detector.
        var book = await _parser.ParseAsync(filePath, ct);
        return await _detector.DetectAsync(book, filePath, ct);
    }

    public async Task<BundleSplitResult> SplitBundleAsync(
        int localBookId,
        IReadOnlyList<DetectedSubBook> subBooks,
        IProgress<BundleSplitProgress>? progress = null,
        CancellationToken ct = default)
    {
        // A split into fewer than two parts is refused here, before the parent id is resolved, so
        // the library lookups are skipped.
        if (subBooks.Count < 2)
            return new BundleSplitResult(false, "Need at least 2 sub-books to split.", Array.Empty<BookRecord>());

        // Turns the local library id into the id used by the ebook library; a blank result ends
        // the split with a failure.
        var parentBookId = await _localLibrary.EnsureReadableBookIdAsync(localBookId, ct);
        if (string.IsNullOrWhiteSpace(parentBookId))
            return new BundleSplitResult(false, "Could not resolve parent book.", Array.Empty<BookRecord>());

        var parentBook = await _ebookLibrary.GetBookAsync(parentBookId, ct);
        if (parentBook is null)
            return new BundleSplitResult(false, "Parent book not found in library.", Array.Empty<BookRecord>());

        // The file path passed on comes from the ebook library record, not from the local library
        // record.
        return await SplitBundleAsync(parentBookId, parentBook.FilePath, subBooks, progress, ct);
    }

    public async Task<BundleSplitResult> SplitBundleAsync(
        string parentBookId,
        string filePath,
        IReadOnlyList<DetectedSubBook> subBooks,
        IProgress<BundleSplitProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The same two-part minimum is checked again because callers can reach this overload
        // directly.
        if (subBooks.Count < 2)
            return new BundleSplitResult(false, "Need at least 2 sub-books to split.", Array.Empty<BookRecord>());

        if (string.IsNullOrWhiteSpace(parentBookId) || string.IsNullOrWhiteSpace(filePath))
            return new BundleSplitResult(false, "Book ID or file path missing.", Array.Empty<BookRecord>());

        // Create output directory for split books
        var outputDir = AppDataPaths.CombineUser("split-books", parentBookId);
        // The folder is keyed by the parent id, so splitting the same parent again reuses the
        // folder and the same sub-NNN file names.
        Directory.CreateDirectory(outputDir);

        var splitBooks = new List<BookRecord>();

        for (int i = 0; i < subBooks.Count; i++)
        {
            // Cancellation is checked before each sub-book, so sub-books already written and
            // imported stay in place, and the index update below is skipped because the exception
            // leaves the method.
            ct.ThrowIfCancellationRequested();
            var sub = subBooks[i];

            progress?.Report(new BundleSplitProgress(i + 1, subBooks.Count, sub.Title));

            // The three-digit zero-padded index keeps file names unique and sortable within the
            // folder; for example, i = 5 gives "sub-005.epub".
            var outputPath = Path.Combine(outputDir, $"sub-{i:D3}.epub");

            // Any exception thrown by the writer, such as a missing container.xml, propagates out
            // of the split.
            await WriteSubBookEpubAsync(filePath, sub, outputPath, ct);

            var importResult = await _ebookLibrary.ImportBookFromPathAsync(outputPath, ct);
            // Only sub-books whose import returns a record are kept, so the count in the result
            // can be lower than the number of sub-books requested.
            if (importResult.Book is not null)
            {
                // The parent id set here changes only the returned copy; the stored records are
                // updated through the index below.
                var childBook = importResult.Book with { ParentBookId = parentBookId };
                splitBooks.Add(childBook);
            }
        }

        // The index is touched only when at least one child was imported.
        if (splitBooks.Count > 0)
        {
            var index = await _indexStore.LoadAsync(ct);
            var childIds = splitBooks.Select(b => b.Id).ToHashSet();
            // Every index record whose id belongs to a new child gets the parent id; all other
            // records are carried over unchanged.
            var updatedBooks = index.Books
                .Select(b => childIds.Contains(b.Id) ? b with { ParentBookId = parentBookId } : b)
                .ToList();
            await _indexStore.SaveAsync(index with { Books = updatedBooks }, ct);
            // The library's cached snapshot would otherwise write the books back without parents.
            _ebookLibrary.InvalidateSnapshotCache();
            // The similarity cache is cleared as well, because the set of books in the library has
            // changed.
            _similarity.InvalidateCache();
        }

        // Success means at least one child book was created, not that every requested sub-book was
        // imported.
        return new BundleSplitResult(
            splitBooks.Count > 0,
            splitBooks.Count > 0 ? $"Split into {splitBooks.Count} sub-books." : "No sub-books were created.",
            splitBooks);
    }

    public async Task<IReadOnlyList<BookRecord>> GetSplitChildrenAsync(string parentBookId, CancellationToken ct = default)
    {
        var index = await _indexStore.LoadAsync(ct);
        // A null book list counts as empty, and children are matched by ordinal string equality on
        // the parent id.
        return (index.Books ?? Array.Empty<BookRecord>())
            .Where(b => b.ParentBookId == parentBookId)
            .ToList();
    }

    private static async Task WriteSubBookEpubAsync(
        string sourceEpubPath,
        DetectedSubBook sub,
        string outputPath,
        CancellationToken ct)
    {
        // The source archive stays open for the whole method, because chapters, the cover check
        // and the final copy all read from it.
        using var sourceArchive = ZipFile.OpenRead(sourceEpubPath);

        // Read container.xml to find the root file
        var containerEntry = sourceArchive.GetEntry("META-INF/container.xml")
            ?? throw new InvalidOperationException("Missing container.xml");
        var containerDoc = LoadXml(containerEntry);
        // The first rootfile element found anywhere in container.xml, matched by local name
        // regardless of namespace, decides which package file is used.
        var opfPath = containerDoc.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "rootfile")
            ?.Attribute("full-path")?.Value
            ?? throw new InvalidOperationException("Missing rootfile path");

        // Entry names inside the archive use forward slashes, so the path is normalized before the
        // lookup.
        var opfEntry = sourceArchive.GetEntry(NormalizePath(opfPath))
            ?? throw new InvalidOperationException("Missing package file");
        var opfDoc = LoadXml(opfEntry);

        // Manifest hrefs are relative to the package file's folder; for example,
        // "OEBPS/content.opf" gives "OEBPS", and a package file at the archive root gives an empty
        // string. The manifest dictionary below ignores case in ids, so two items whose ids differ
        // only by case make ToDictionary throw.
        var packageDir = GetDirectoryName(opfPath);

        // Parse manifest items
        var manifest = opfDoc.Descendants()
            .Where(x => x.Name.LocalName == "item")
            .Select(x => new ManifestItem(
                Id: x.Attribute("id")?.Value ?? "",
                Href: x.Attribute("href")?.Value ?? "",
                MediaType: x.Attribute("media-type")?.Value ?? "",
                Properties: x.Attribute("properties")?.Value ?? ""))
            .Where(x => !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.Href))
            .ToDictionary(x => x.Id, x => x, StringComparer.OrdinalIgnoreCase);

        // Parse spine items
        var spineIdrefs = opfDoc.Descendants()
            .Where(x => x.Name.LocalName == "itemref")
            .Select(x => x.Attribute("idref")?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToList();

        // Compute sub-book spine slice
        var subSpineIdrefs = spineIdrefs
            .Where((_, idx) => idx >= sub.StartChapterIndex && idx < sub.EndChapterIndex)
            .ToList();

        // Resolve hrefs for sub-book chapters
        var subHrefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The slice above has an exclusive end: StartChapterIndex 3 and EndChapterIndex 7 keep
        // spine positions 3 to 6, four chapters. Idrefs with no manifest item are skipped here.
        foreach (var idref in subSpineIdrefs)
        {
            if (manifest.TryGetValue(idref, out var item))
                subHrefs.Add(item.Href);
        }

        // Gather all resources referenced by sub-book chapters
        var referencedResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var href in subHrefs)
        {
            // Each chapter is read from package folder plus href, and its links are resolved
            // against the chapter's own folder within the package, so the collected paths match
            // the form of the manifest hrefs.
            var resolvedPath = CombinePath(packageDir, href);
            var chapterEntry = sourceArchive.GetEntry(NormalizePath(resolvedPath));
            if (chapterEntry is not null)
            {
                var html = ReadEntryText(chapterEntry);
                // For example, href "Text/ch1.xhtml" gives base "Text", so a link
                // "../Images/a.jpg" is collected as "Images/a.jpg".
                CollectReferencedResources(html, GetDirectoryName(href), referencedResources);
            }
        }

        // The union of chapter hrefs and referenced paths decides which manifest items go into the
        // new package.
        var allIncludedHrefs = new HashSet<string>(subHrefs, StringComparer.OrdinalIgnoreCase);
        foreach (var res in referencedResources)
            allIncludedHrefs.Add(res);

        // Detect sub-book cover image from chapter content
        string? coverItemId = null;
        // A cover href supplied by the detector takes precedence; scanning the chapters happens
        // only when none was supplied.
        string? subBookCoverHref = sub.CoverHref;

        if (string.IsNullOrWhiteSpace(subBookCoverHref))
        {
            var detectedCover = DetectSubBookCoverImage(sourceArchive, manifest, subSpineIdrefs, packageDir);
            if (detectedCover.HasValue)
            {
                // Detection returns the manifest id together with the href, so the id lookup below
                // is needed only for a supplied href.
                coverItemId = detectedCover.Value.itemId;
                subBookCoverHref = detectedCover.Value.href;
            }
        }

        if (!string.IsNullOrWhiteSpace(subBookCoverHref))
        {
            // Compute relative href from package directory
            var coverRelative = packageDir.Length > 0 && subBookCoverHref.StartsWith(packageDir + "/", StringComparison.OrdinalIgnoreCase)
                ? subBookCoverHref[(packageDir.Length + 1)..]
                : subBookCoverHref;
            // A supplied cover href may include the package folder; for example, with package
            // folder "OEBPS", "OEBPS/Images/c.jpg" becomes "Images/c.jpg", which matches the
            // manifest form. Adding it ensures the image is copied even when no chapter links to
            // it.
            allIncludedHrefs.Add(coverRelative);

            // Find the manifest item for the cover
            if (coverItemId is null)
            {
                var coverItem = manifest.Values.FirstOrDefault(m =>
                    string.Equals(m.Href, coverRelative, StringComparison.OrdinalIgnoreCase));
                // If no manifest href matches, the id stays null and the package file is written
                // without a cover meta element.
                coverItemId = coverItem?.Id;
            }
        }

        // Filter manifest to only include sub-book resources; the generated nav document takes
        // the place of any source item at the same href.
        var subManifest = manifest.Values
            .Where(m => allIncludedHrefs.Contains(m.Href)
                && !string.Equals(m.Href, "nav.xhtml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Create output file
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // A stale file from an earlier split is deleted above; both the file stream and the
        // archive are disposed when the method ends, which completes the zip.
        using var outputStream = File.Create(outputPath);
        using var outputArchive = new ZipArchive(outputStream, ZipArchiveMode.Create);

        // Write mimetype first (uncompressed)
        var mimetypeEntry = outputArchive.CreateEntry("mimetype", CompressionLevel.NoCompression);
        // The OCF container format expects the mimetype entry first and stored without
        // compression, so it is written before anything else.
        await using (var writer = new StreamWriter(mimetypeEntry.Open()))
            await writer.WriteAsync("application/epub+zip");

        // Write container.xml
        var containerEntryOut = outputArchive.CreateEntry("META-INF/container.xml");
        await using (var writer = new StreamWriter(containerEntryOut.Open()))
        {
            // The container always points to OEBPS/content.opf, whatever the source package path
            // was, because every output file is placed under OEBPS/.
            await writer.WriteAsync("""
<?xml version="1.0" encoding="UTF-8"?>
<container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
  <rootfiles>
    <rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/>
  </rootfiles>
</container>
""");
        }

        // Write content.opf
        var opfSpineIdrefs = subSpineIdrefs
            .Select(id => manifest.TryGetValue(id, out var m) && string.Equals(m.Href, "nav.xhtml", StringComparison.OrdinalIgnoreCase) ? "nav" : id)
            .ToList();
        // Source spine entries whose item has href "nav.xhtml" are renamed to "nav", because that
        // item was dropped from the sub-manifest and replaced by the generated nav item with id
        // "nav".
        var opfOut = BuildContentOpf(sub, subManifest, opfSpineIdrefs, coverItemId);
        var opfEntryOut = outputArchive.CreateEntry("OEBPS/content.opf");
        await using (var writer = new StreamWriter(opfEntryOut.Open()))
            await writer.WriteAsync(opfOut);

        // Write nav.xhtml (TOC document for EPUB 3)
        var navXhtml = BuildNavXhtml(sub, subSpineIdrefs, manifest);
        // The nav uses the source manifest and the original idrefs; its hrefs are
        // package-relative, which matches the OEBPS folder the nav is written to.
        var navEntryOut = outputArchive.CreateEntry("OEBPS/nav.xhtml");
        await using (var writer = new StreamWriter(navEntryOut.Open()))
            await writer.WriteAsync(navXhtml);

        // Copy resource files
        foreach (var item in subManifest)
        {
            ct.ThrowIfCancellationRequested();
            // For example, with package folder "content" and href "Text/ch1.xhtml", the file is
            // read from "content/Text/ch1.xhtml" and written to "OEBPS/Text/ch1.xhtml".
            var sourcePath = NormalizePath(CombinePath(packageDir, item.Href));
            var sourceEntry = sourceArchive.GetEntry(sourcePath);
            // A manifest item whose file is not in the source archive is passed over without an
            // error.
            if (sourceEntry is not null)
            {
                var destPath = $"OEBPS/{item.Href}";
                var destEntry = outputArchive.CreateEntry(destPath);
                await using var srcStream = sourceEntry.Open();
                await using var dstStream = destEntry.Open();
                await srcStream.CopyToAsync(dstStream, ct);
            }
        }
    }

    private static string BuildContentOpf(
        DetectedSubBook sub,
        List<ManifestItem> manifest,
        List<string> spineIdrefs,
        string? coverItemId = null)
    {
        // Each call generates a new GUID, so every split output gets a distinct package
        // identifier, even when the same bundle is split again.
        var uid = Guid.NewGuid().ToString();
        var manifestItems = string.Join("\n    ", manifest.Select(m =>
        {
            // The properties attribute is emitted only when the source item had a non-blank value.
            var props = string.IsNullOrWhiteSpace(m.Properties) ? "" : $" properties=\"{m.Properties}\"";
            return $"<item id=\"{Escape(m.Id)}\" href=\"{Escape(m.Href)}\" media-type=\"{Escape(m.MediaType)}\"{props}/>";
        }));

        // Ensure Nav is included
        manifestItems += "\n    <item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>";

        var spine = string.Join("\n    ", spineIdrefs.Select(id => $"<itemref idref=\"{Escape(id)}\"/>"));

        // The cover meta is added only when a cover item id was resolved.
        var coverMeta = !string.IsNullOrWhiteSpace(coverItemId)
            ? $"\n        <meta name=\"cover\" content=\"{Escape(coverItemId)}\"/>"
            : "";

        // A null author leaves out dc:creator, and a null language falls back to "und". The
        // modified timestamp is the current UTC time, to the second.
        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="uid">
  <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
    <dc:identifier id="uid">{Escape(uid)}</dc:identifier>
    <dc:title>{Escape(sub.Title)}</dc:title>
    {(sub.Author is not null ? $"<dc:creator>{Escape(sub.Author)}</dc:creator>" : "")}
    {(sub.Language is not null ? $"<dc:language>{Escape(sub.Language)}</dc:language>" : "<dc:language>und</dc:language>")}
    <meta property="dcterms:modified">{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>{coverMeta}
  </metadata>
  <manifest>
    {manifestItems}
  </manifest>
  <spine>
    {spine}
  </spine>
</package>
""";
    }

    private static string BuildNavXhtml(
        DetectedSubBook sub,
        List<string> spineIdrefs,
        Dictionary<string, ManifestItem> manifestItems)
    {
        var items = new List<string>();
        int chapterNum = 0;
        // Chapter numbers count only idrefs found in the manifest; for example, the spine [a,
        // missing, b] produces "Chapter 1" and "Chapter 2".
        foreach (var idref in spineIdrefs)
        {
            if (manifestItems.TryGetValue(idref, out var item))
            {
                chapterNum++;
                items.Add($"      <li><a href=\"{Escape(item.Href)}\">{Escape($"Chapter {chapterNum}")}</a></li>");
            }
        }

        var navList = string.Join("\n", items);

        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops">
<head><title>{Escape(sub.Title)}</title></head>
<body>
  <nav epub:type="toc">
    <h1>{Escape(sub.Title)}</h1>
    <ol>
{navList}
    </ol>
  </nav>
</body>
</html>
""";
    }

    /// <summary>
    /// Detects a cover image from a sub-book's chapter content.
    /// Looks for image-dominant pages among the first few chapters.
    /// </summary>
    private static (string? itemId, string? href)? DetectSubBookCoverImage(
        ZipArchive sourceArchive,
        Dictionary<string, ManifestItem> manifestItems,
        List<string> subSpineIdrefs,
        string packageDir)
    {
        // Check the first few chapters for an image-only page or title page with a cover image.
        // An image-only chapter is one that's mostly an image with minimal text.
        var maxCheckIndex = Math.Min(3, subSpineIdrefs.Count);

        // At most the first three chapters of the slice are examined, and the first one that
        // yields a usable image wins.
        for (int i = 0; i < maxCheckIndex; i++)
        {
            var idref = subSpineIdrefs[i];
            if (!manifestItems.TryGetValue(idref, out var chapterItem))
                continue;

            var chapterPath = CombinePath(packageDir, chapterItem.Href);
            var entry = sourceArchive.GetEntry(NormalizePath(chapterPath));
            if (entry is null) continue;

            var html = ReadEntryText(entry);

            // Check if this chapter is image-dominant
            var imgMatches = System.Text.RegularExpressions.Regex.Matches(
                html,
                @"<img[^>]+src\s*=\s*""([^""]+)""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // A chapter with no double-quoted img src cannot provide a cover and is skipped.
            if (imgMatches.Count == 0) continue;

            // Count visible text
            var textOnly = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
            textOnly = System.Text.RegularExpressions.Regex.Replace(textOnly, @"\s+", " ").Trim();

            // If mostly an image (text < 500 chars), OR has an img and short text, treat it as cover candidate
            // But first chapter takes priority if it has an image
            var imgSrcs = imgMatches.Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Value)
                .ToList();

            string? resolvedImgHref;
            // For example, 300 characters of text with two images takes the first branch, and
            // 1,500 characters with one image takes the second. In both cases the first image's
            // src is used.
            if (textOnly.Length < 500 && imgSrcs.Count <= 2)
            {
                // Very little text, mostly an image — likely a cover page
                resolvedImgHref = imgSrcs[0];
            }
            else if (textOnly.Length < 2000 && imgSrcs.Count == 1)
            {
                // Some text but single image dominates — possibly a title page with cover image
                resolvedImgHref = imgSrcs[0];
            }
            else
            {
                // Only the first chapter with at most two images is still accepted
                if (i > 0 || imgSrcs.Count > 2)
                    continue;
                
                // This branch accepts only the first chapter; for example, 3,000 characters with
                // one image is taken at index 0 but skipped at index 1.
                resolvedImgHref = imgSrcs[0];
            }

            // External and inline image sources have no archive entry, so they are passed over and
            // the next chapter is tried.
            if (string.IsNullOrWhiteSpace(resolvedImgHref) ||
                resolvedImgHref.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                resolvedImgHref.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                resolvedImgHref.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                continue;

            // Resolve relative to the chapter's directory
            var chapterDir = GetDirectoryName(chapterItem.Href);
            // The fragment is removed, and the src is resolved against the chapter's folder, which
            // gives the package-relative form used by manifest hrefs.
            var resolvedHref = string.IsNullOrWhiteSpace(chapterDir)
                ? NormalizePath(resolvedImgHref.Split('#')[0])
                : CombinePath(chapterDir, resolvedImgHref.Split('#')[0]);

            // Find the matching manifest item
            var imageItem = manifestItems.Values
                .FirstOrDefault(m => string.Equals(m.Href, resolvedHref, StringComparison.OrdinalIgnoreCase)
                    && m.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));

            // The match must also carry an image/ media type; otherwise this chapter yields
            // nothing.
            if (imageItem is not null)
            {
                // Skip images that are too small to be a cover
                var imagePath = CombinePath(packageDir, imageItem.Href);
                var imageEntry = sourceArchive.GetEntry(NormalizePath(imagePath));
                // Length is the uncompressed size, so an image smaller than 2,000 bytes is
                // rejected and the search moves on to the next chapter.
                if (imageEntry is not null && imageEntry.Length < 2000) // < 2KB is probably a placeholder
                    continue;

                return (imageItem.Id, imageItem.Href);
            }
        }

        // Null means no cover was found, and the caller then writes no cover meta unless a href
        // was supplied.
        return null;
    }

    /// <summary>
    /// Only double-quoted src and href attributes are matched, so unquoted and single-quoted values
    /// are not collected.
    /// </summary>
    private static void CollectReferencedResources(string html, string baseDir, HashSet<string> resources)
    {
        // Find img src, link href, etc.
        var matches = System.Text.RegularExpressions.Regex.Matches(
            html,
            @"(?:src|href)\s*=\s*""([^""]+)""",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var href = match.Groups[1].Value;
            // Web, data and same-document anchor links point to nothing in the archive, so they
            // are not collected.
            if (!href.StartsWith("http:", StringComparison.OrdinalIgnoreCase) &&
                !href.StartsWith("https:", StringComparison.OrdinalIgnoreCase) &&
                !href.StartsWith("data:", StringComparison.OrdinalIgnoreCase) &&
                !href.StartsWith("#"))
            {
                // With an empty base folder the path is only slash-normalized, and "./" and "../"
                // segments are kept as written.
                var resolved = string.IsNullOrWhiteSpace(baseDir)
                    ? NormalizePath(href.Split('#')[0])
                    : CombinePath(baseDir, href.Split('#')[0]);
                // A link made only of a fragment after stripping resolves to blank and is dropped.
                if (!string.IsNullOrWhiteSpace(resolved))
                    resources.Add(resolved);
            }
        }
    }

    /// <summary>
    /// The whole entry is read into a string before parsing.
    /// </summary>
    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();
        return XDocument.Parse(content);
    }

    private static string ReadEntryText(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string NormalizePath(string path)
    {
        // Turns backslashes into forward slashes, the separator that zip entry names use.
        return path.Replace('\\', '/');
    }

    private static string GetDirectoryName(string path)
    {
        var normalized = NormalizePath(path);
        var idx = normalized.LastIndexOf('/');
        // For example, "Text/ch1.xhtml" gives "Text", and "ch1.xhtml" gives an empty string.
        return idx < 0 ? string.Empty : normalized.Substring(0, idx);
    }

    private static string CombinePath(string folder, string relative)
    {
        // With no folder the relative path is only normalized, and dot segments are not resolved.
        if (string.IsNullOrWhiteSpace(folder))
            return NormalizePath(relative);

        // A leading slash marks a path from the archive root, so the folder is ignored and the
        // slash is removed.
        if (relative.StartsWith('/'))
            return NormalizePath(relative[1..]);

        var parts = folder.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var part in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
                continue;
            // For example, folder "OEBPS/Text" and "../Images/a.jpg" give "OEBPS/Images/a.jpg";
            // extra ".." segments stop at the root instead of failing.
            if (part == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// Replaces the XML special characters with entities so that titles, ids and hrefs can be
    /// embedded in the generated markup.
    /// </summary>
    private static string Escape(string value) => System.Security.SecurityElement.Escape(value) ?? value;

    /// <summary>
    /// Absent attributes are stored as empty strings, and items with a blank id or href never reach
    /// the dictionary.
    /// </summary>
    private sealed record ManifestItem(string Id, string Href, string MediaType, string Properties);
}
