/*
 * Reads a .docx file as a zip archive. It takes metadata from the core properties part and builds
 * a list of content units from heading paragraphs in word/document.xml. It renders one unit at a
 * time as HTML and returns raw package entries as resources. Each public call reopens the archive
 * by path and keeps no state, so a unit is found again only by its index. ExtractHeadingsAsync and
 * SplitByHeadings must apply the same heading test, so that unit i is titled by the i-th non-blank
 * heading and rendered from section i. Public methods that read the archive catch any failure and
 * return a fallback value instead of throwing.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// DOCX (WordprocessingML) format adapter. Parses OOXML metadata from
/// <c>docProps/core.xml</c>, walks <c>word/document.xml</c> paragraphs
/// grouped by heading styles into ContentUnits, and renders HTML.
/// </summary>
public sealed class DocxFormatAdapter : IDocumentFormatAdapter
{
    /// <summary>
    /// Lookups below match an element only when both its namespace and its local name agree, so an
    /// element with the right name in another namespace is ignored.
    /// </summary>
    private static readonly XNamespace DcNs = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace DcTermsNs = "http://purl.org/dc/terms/";
    private static readonly XNamespace CpNs = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace WNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public DocumentFormat Format => DocumentFormat.Docx;

    public IReadOnlyList<string> SupportedExtensions => [".docx"];

    public bool SupportsBundleDetection => false;

    /// <summary>
    /// Reads only docProps/core.xml. A missing part, a missing root or any exception yields
    /// FallbackMetadata, whose only content is the file name used as the title.
    /// </summary>
    public async Task<DocumentMetadata> ParseMetadataAsync(
        string filePath,
        CancellationToken ct = default)
    {
        try
        {
            using var archive = ZipFile.OpenRead(filePath);

            var coreEntry = archive.GetEntry("docProps/core.xml");
            if (coreEntry == null)
                return FallbackMetadata(filePath);

            await using var stream = coreEntry.Open();
            var doc = await XDocument.LoadAsync(stream, LoadOptions.None, ct);

            var root = doc.Root;
            if (root == null)
                return FallbackMetadata(filePath);

            // An absent element gives null. A present but empty element gives an empty string, and
            // only the title is then replaced.
            string? title = root.Element(DcNs + "title")?.Value?.Trim();
            string? creator = root.Element(DcNs + "creator")?.Value?.Trim();
            string? description = root.Element(DcNs + "description")?.Value?.Trim();
            string? language = root.Element(DcNs + "language")?.Value?.Trim();
            string? subject = root.Element(DcNs + "subject")?.Value?.Trim();
            string? modified = root.Element(DcTermsNs + "modified")?.Value?.Trim();
            string? category = root.Element(CpNs + "category")?.Value?.Trim();
            string? keywords = root.Element(CpNs + "keywords")?.Value?.Trim();

            if (string.IsNullOrWhiteSpace(title))
                title = Path.GetFileNameWithoutExtension(filePath);

            DateTimeOffset? pubDate = null;
            // The modified timestamp serves as the publication date. Text that does not parse
            // leaves it null without failing the call.
            if (modified != null && DateTimeOffset.TryParse(
                modified, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsedDate))
            {
                pubDate = parsedDate;
            }

            // Tags are ordered subject, category, then keywords split on commas or semicolons. For
            // example, "a; b,,c" adds "a", "b" and "c". Duplicates are kept.
            var tags = new List<string>();
            if (!string.IsNullOrWhiteSpace(subject))
                tags.Add(subject);
            if (!string.IsNullOrWhiteSpace(category))
                tags.Add(category);
            if (!string.IsNullOrWhiteSpace(keywords))
            {
                foreach (var kw in keywords.Split(',', ';'))
                {
                    var trimmed = kw.Trim();
                    if (trimmed.Length > 0)
                        tags.Add(trimmed);
                }
            }

            // Creator and language each become a one-element array when present and an empty array
            // otherwise.
            return new DocumentMetadata(
                title,
                creator != null ? new[] { creator } : Array.Empty<string>(),
                language != null ? [language] : Array.Empty<string>(),
                null,
                Array.Empty<string>(),
                description,
                pubDate,
                tags,
                null);
        }
        catch
        {
            return FallbackMetadata(filePath);
        }
    }

    /// <summary>
    /// Does not open the file and always completes with null.
    /// </summary>
    public Task<string?> ExtractCoverAsync(
        string filePath,
        string outputDirectory,
        CancellationToken ct = default)
    {
        return Task.FromResult<string?>(null);
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(
        string filePath,
        CancellationToken ct = default)
    {
        try
        {
            var headings = await ExtractHeadingsAsync(filePath, ct);

            // With no headings, one unit at index 0 is returned. SplitByHeadings then yields a
            // single section holding every paragraph, so this unit renders the whole document.
            if (headings.Count == 0)
            {
                return
                [
                    new ContentUnit(0, "section-0", "Full Content", ContentUnitKind.Chapter)
                ];
            }

            var units = new List<ContentUnit>(headings.Count);
            for (var i = 0; i < headings.Count; i++)
            {
                // RenderContentAsync uses only the index, so units must keep the same order as the
                // sections produced by SplitByHeadings.
                units.Add(new ContentUnit(i, $"section-{i}", headings[i], ContentUnitKind.Chapter));
            }

            return units;
        }
        catch
        {
            return
            [
                new ContentUnit(0, "section-0", "Full Content", ContentUnitKind.Chapter)
            ];
        }
    }

    public async Task<RenderedContent> RenderContentAsync(
        string filePath,
        ContentUnit unit,
        CancellationToken ct = default)
    {
        try
        {
            var html = await RenderSectionAsync(filePath, unit.Index, ct);
            return new RenderedContent(html, ContentRenderType.Html, "text/html");
        }
        catch
        {
            // Any failure while reading or parsing becomes this placeholder HTML, not an
            // exception.
            return new RenderedContent(
                "<p>Failed to render DOCX content.</p>",
                ContentRenderType.Html,
                "text/html");
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already-completed task; the cancellation token is not
    /// checked.
    /// </summary>
    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(
        string filePath,
        string resourcePath,
        CancellationToken ct = default)
    {
        try
        {
            using var archive = ZipFile.OpenRead(filePath);

            // Zip entry names use forward slashes, so backslashes are converted before lookup.
            var normalized = resourcePath.Replace('\\', '/');
            // Tries the path as given, then under word/. For example, media/image1.png can resolve
            // to word/media/image1.png.
            var entry = archive.GetEntry(normalized)
                        ?? archive.GetEntry("word/" + normalized);
            if (entry == null)
                return Task.FromResult<(byte[], string)?>(null);

            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);

            var bytes = ms.ToArray();
            // The media type comes only from the extension of the requested path, not from the
            // bytes.
            var mediaType = GuessMediaType(normalized);
            return Task.FromResult<(byte[], string)?>((bytes, mediaType));
        }
        catch
        {
            return Task.FromResult<(byte[], string)?>(null);
        }
    }

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    private static async Task<List<string>> ExtractHeadingsAsync(
        string filePath,
        CancellationToken ct)
    {
        // Only direct w:p children of w:body are examined, so paragraphs nested inside other
        // elements such as tables are never treated as headings.
        using var archive = ZipFile.OpenRead(filePath);

        var docEntry = archive.GetEntry("word/document.xml");
        if (docEntry == null)
            return new List<string>();

        await using var stream = docEntry.Open();
        var doc = await XDocument.LoadAsync(stream, LoadOptions.None, ct);

        var body = doc.Root?.Element(WNs + "body");
        if (body == null)
            return new List<string>();

        var headings = new List<string>();
        foreach (var para in body.Elements(WNs + "p"))
        {
            // The style identifier is read from pPr/pStyle/@w:val. A paragraph without it is never
            // a heading.
            var styleName = para.Element(WNs + "pPr")?
                .Element(WNs + "pStyle")?
                .Attribute(WNs + "val")?.Value;

            if (styleName != null && IsHeadingStyle(styleName))
            {
                var text = GetParagraphText(para);
                // Whitespace-only headings are skipped. SplitByHeadings skips the same ones, so
                // unit numbering stays aligned with sections.
                if (!string.IsNullOrWhiteSpace(text))
                    headings.Add(text);
            }
        }

        return headings;
    }

    /// <summary>
    /// Uses a case-insensitive prefix test for "Heading", so "Heading1" and "heading2" both count.
    /// "Title" and "Subtitle" must match exactly.
    /// </summary>
    private static bool IsHeadingStyle(string style)
    {
        return style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ||
               style.Equals("Title", StringComparison.OrdinalIgnoreCase) ||
               style.Equals("Subtitle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reparses the whole document on every call, then selects one section by index.
    /// </summary>
    private static async Task<string> RenderSectionAsync(
        string filePath,
        int sectionIndex,
        CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(filePath);

        var docEntry = archive.GetEntry("word/document.xml");
        if (docEntry == null)
            return "<p>Document content not found.</p>";

        await using var stream = docEntry.Open();
        var doc = await XDocument.LoadAsync(stream, LoadOptions.None, ct);

        var body = doc.Root?.Element(WNs + "body");
        if (body == null)
            return "<p>Document body not found.</p>";

        var paragraphs = body.Elements(WNs + "p").ToList();

        // Split into sections at heading paragraphs.
        var sections = SplitByHeadings(paragraphs);
        // An index outside the section list, negative ones included, renders every paragraph
        // instead of failing.
        var paragraphsToRender = sectionIndex >= 0 && sectionIndex < sections.Count
            ? sections[sectionIndex]
            : paragraphs;

        var sb = new StringBuilder();
        foreach (var para in paragraphsToRender)
            sb.Append(ConvertParagraphToHtml(para));

        // Paragraphs with no run text produce empty strings, so a section of only such paragraphs
        // gets this message.
        return sb.Length > 0
            ? sb.ToString()
            : "<p>No content in this section.</p>";
    }

    /// <summary>
    /// Splits a list of paragraphs into sections, where each new heading
    /// style paragraph begins a new section.
    /// </summary>
    private static List<List<XElement>> SplitByHeadings(List<XElement> paragraphs)
    {
        var sections = new List<List<XElement>>();
        var current = new List<XElement>();
        // Example: [intro, heading A, p1, heading B, p2] becomes [[intro, A, p1], [B, p2]]. The
        // first heading does not flush the intro, because started is still false.
        var started = false;

        foreach (var para in paragraphs)
        {
            var styleName = para.Element(WNs + "pPr")?
                .Element(WNs + "pStyle")?
                .Attribute(WNs + "val")?.Value;

            // Blank headings are not listed as units (ExtractHeadingsAsync), so they split nothing
            // either, and unit i stays section i.
            if (styleName != null && IsHeadingStyle(styleName) && !string.IsNullOrWhiteSpace(GetParagraphText(para)))
            {
                // Flush current section and start a new one.
                if (started && current.Count > 0)
                    sections.Add(current);

                // The heading paragraph opens its own section, so each rendered section starts
                // with its heading; text before the first heading stays at the top of the first.
                current = started ? [para] : [.. current, para];
                started = true;
            }
            else
            {
                // Non-heading paragraphs, blank headings included, join the section currently
                // being built.
                current.Add(para);
            }
        }

        // Flushes the last section. With no headings, current already holds every paragraph here.
        if (current.Count > 0)
            sections.Add(current);

        // If no headings were found, return all paragraphs in one section.
        if (sections.Count == 0 && paragraphs.Count > 0)
            sections.Add(paragraphs);

        return sections;
    }

    /// <summary>
    /// Converts a WordprocessingML paragraph element into an HTML string.
    /// </summary>
    private static string ConvertParagraphToHtml(XElement para)
    {
        // Get paragraph style to choose heading tag level.
        var pStyle = para.Element(WNs + "pPr")?
            .Element(WNs + "pStyle")?.Attribute(WNs + "val")?.Value;

        var sb = new StringBuilder();

        // Only direct w:r children are read; runs nested in other elements of the paragraph are
        // skipped.
        foreach (var run in para.Elements(WNs + "r"))
        {
            var rPr = run.Element(WNs + "rPr");
            // The mere presence of the element marks the formatting; its attributes are not read.
            var isBold = rPr?.Element(WNs + "b") != null;
            var isItalic = rPr?.Element(WNs + "i") != null;
            var isUnderline = rPr?.Element(WNs + "u") != null;

            var text = GetRunText(run);
            if (string.IsNullOrEmpty(text))
                continue;

            // Encoding happens before the tags are added, so the tags stay markup. A bold italic
            // run "x" becomes <em><strong>x</strong></em>, and underline wraps outermost.
            text = WebUtility.HtmlEncode(text);

            if (isBold)
                text = $"<strong>{text}</strong>";
            if (isItalic)
                text = $"<em>{text}</em>";
            if (isUnderline)
                text = $"<u>{text}</u>";

            sb.Append(text);
        }

        // A paragraph with no text yields nothing, so empty headings leave no empty tag.
        if (sb.Length == 0)
            return string.Empty;

        // Wrap based on paragraph style.
        if (pStyle != null)
        {
            // The generic "Heading" prefix is tested last so Heading1 to Heading3 get their own
            // tags; other Heading styles become h4. Subtitle is not matched here and renders as a
            // paragraph, although it still starts a section.
            if (pStyle.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase))
                return $"<h1>{sb}</h1>\n";
            if (pStyle.StartsWith("Heading2", StringComparison.OrdinalIgnoreCase))
                return $"<h2>{sb}</h2>\n";
            if (pStyle.StartsWith("Heading3", StringComparison.OrdinalIgnoreCase))
                return $"<h3>{sb}</h3>\n";
            if (pStyle.StartsWith("Heading", StringComparison.OrdinalIgnoreCase))
                return $"<h4>{sb}</h4>\n";
            if (pStyle.Equals("Title", StringComparison.OrdinalIgnoreCase))
                return $"<h1>{sb}</h1>\n";
        }

        return $"<p>{sb}</p>\n";
    }

    /// <summary>
    /// Concatenates text from all <c>w:t</c> elements in a run,
    /// converting <c>w:br</c> to newlines.
    /// </summary>
    private static string GetRunText(XElement run)
    {
        // Other run children, such as tabs, add nothing to the text.
        var sb = new StringBuilder();
        foreach (var child in run.Elements())
        {
            if (child.Name == WNs + "t")
                sb.Append(child.Value);
            else if (child.Name == WNs + "br")
                sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the plain text of a paragraph, concatenating all run
    /// text without formatting.
    /// </summary>
    private static string GetParagraphText(XElement para)
    {
        // Unlike GetRunText, line breaks are ignored. The result is trimmed, so a heading of only
        // spaces counts as blank.
        var sb = new StringBuilder();
        foreach (var run in para.Elements(WNs + "r"))
        {
            foreach (var t in run.Elements(WNs + "t"))
                sb.Append(t.Value);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Used whenever core properties cannot be read. Every list is empty and every optional value
    /// is null.
    /// </summary>
    private static DocumentMetadata FallbackMetadata(string filePath)
    {
        return new DocumentMetadata(
            Path.GetFileNameWithoutExtension(filePath),
            Array.Empty<string>(),
            Array.Empty<string>(),
            null,
            Array.Empty<string>(),
            null,
            null,
            Array.Empty<string>(),
            null);
    }

    /// <summary>
    /// Guesses the MIME type for a resource path based on its extension.
    /// </summary>
    private static string GuessMediaType(string path)
    {
        // The extension is lower-cased, so ".PNG" maps like ".png". Unknown or missing extensions
        // give application/octet-stream.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            ".emf" => "image/x-emf",
            ".wmf" => "image/x-wmf",
            ".tif" or ".tiff" => "image/tiff",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream",
        };
    }
}
