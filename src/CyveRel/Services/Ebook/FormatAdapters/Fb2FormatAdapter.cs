/*
 * Reads FictionBook XML and maps it onto the document-format adapter interface. Every call loads
 * the whole file again. title-info supplies the metadata and the cover reference, the top-level
 * body sections become chapters, and binary elements hold the embedded images. Each element lookup
 * tries the FB2 namespace first and then the same name with no namespace, so files without the
 * namespace declaration still resolve. GetContentUnitsAsync and RenderContentAsync build the
 * section list the same way, which is what lets a unit's Index pick the matching section when it
 * is rendered.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CyveRel.Services.Ebook.FormatAdapters;

public sealed class Fb2FormatAdapter : IDocumentFormatAdapter
{
    /// <summary>
    /// Lookups pair this namespace with a plain, unqualified name as a fallback. XlinkNs plays the
    /// same role for image href attributes.
    /// </summary>
    private static readonly XNamespace Fb2Ns = "http://www.gribuser.ru/xml/fictionbook/2.0";
    private static readonly XNamespace XlinkNs = "http://www.w3.org/1999/xlink";

    public DocumentFormat Format => DocumentFormat.Fb2;
    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    public IReadOnlyList<string> SupportedExtensions => new[] { ".fb2" };
    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        var doc = await LoadDocumentAsync(filePath, ct);
        // When title-info is missing, titleInfo is null and the helpers below return null. The
        // title then falls back to the file name, so "novel.fb2" gives "novel".
        var titleInfo = doc.Descendants(Fb2Ns + "title-info").FirstOrDefault()
                     ?? doc.Descendants("title-info").FirstOrDefault();

        var title = GetElementText(titleInfo, "book-title")
                 ?? Path.GetFileNameWithoutExtension(filePath);
        // Only the first author element is used, so the Authors array holds at most one name.
        var author = ExtractAuthor(titleInfo);
        var language = GetElementText(titleInfo, "lang");
        // Value joins the text of every descendant, so any markup inside the annotation is dropped
        // from the description.
        var description = GetElementText(titleInfo, "annotation");
        // Namespaced genres come first, then unqualified ones, and blank values are removed. When
        // titleInfo is null this yields null, which becomes an empty list below.
        var subjects = titleInfo?.Elements(Fb2Ns + "genre").Concat(titleInfo.Elements("genre"))
            .Select(e => e.Value.Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .ToList();

        return new DocumentMetadata(
            Title: title,
            Authors: author is not null ? new[] { author } : Array.Empty<string>(),
            Languages: language is not null ? new[] { language } : Array.Empty<string>(),
            Identifier: null,
            Publishers: Array.Empty<string>(),
            Description: description,
            PublishDate: null,
            Subjects: subjects ?? new List<string>(),
            Extra: null);
    }

    public async Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        var doc = await LoadDocumentAsync(filePath, ct);
        var titleInfo = doc.Descendants(Fb2Ns + "title-info").FirstOrDefault()
                     ?? doc.Descendants("title-info").FirstOrDefault();
        var coverpage = titleInfo?.Element(Fb2Ns + "coverpage")
                     ?? titleInfo?.Element("coverpage");
        var image = coverpage?.Descendants(Fb2Ns + "image").FirstOrDefault()
                 ?? coverpage?.Descendants("image").FirstOrDefault();

        var href = image?.Attribute(XlinkNs + "href")?.Value
                 ?? image?.Attribute("href")?.Value;
        if (string.IsNullOrEmpty(href)) return null;

        // TrimStart removes every leading '#', so "#cover.jpg" becomes the binary id "cover.jpg".
        var binaryId = href.TrimStart('#');
        var result = FindBinary(doc, binaryId);
        if (result is null) return null;

        var (data, mimeType) = result.Value;
        // Only JPEG, PNG and GIF get their own extension. Any other content type is saved as
        // ".jpg".
        var ext = mimeType switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/gif" => ".gif",
            _ => ".jpg"
        };

        // outputDirectory must already exist, since it is not created here. WriteAllBytesAsync
        // overwrites any file with that name.
        // The name starts with a hash of the path, as EPUB covers do, so books sharing an output
        // directory get separate files.
        var outputPath = EpubFormatAdapter.CoverOutputPath(outputDirectory, filePath, ext);
        await File.WriteAllBytesAsync(outputPath, data, ct);
        return outputPath;
    }

    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        var doc = await LoadDocumentAsync(filePath, ct);
        var body = doc.Descendants(Fb2Ns + "body").FirstOrDefault()
                ?? doc.Descendants("body").FirstOrDefault();

        // With no body, one placeholder unit "section-0" is returned. Rendering that unit yields
        // empty HTML because there are no sections to index.
        if (body is null)
            return new[] { new ContentUnit(0, "section-0", "Content", ContentUnitKind.Chapter) };

        // Only direct child sections become units. Nested sections are rendered inside their
        // parent's HTML.
        var sections = body.Elements(Fb2Ns + "section").Concat(body.Elements("section")).ToList();

        if (sections.Count == 0)
            return new[] { new ContentUnit(0, "section-0", "Content", ContentUnitKind.Chapter) };

        var result = new List<ContentUnit>(sections.Count);
        for (var i = 0; i < sections.Count; i++)
        {
            // An untitled section is named from its position, so index 2 becomes "Chapter 3".
            var title = ExtractSectionTitle(sections[i]) ?? $"Chapter {i + 1}";
            result.Add(new ContentUnit(i, $"section-{i}", title, ContentUnitKind.Chapter));
        }
        return result;
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        var doc = await LoadDocumentAsync(filePath, ct);
        var body = doc.Descendants(Fb2Ns + "body").FirstOrDefault()
                ?? doc.Descendants("body").FirstOrDefault();

        if (body is null)
            return new RenderedContent(string.Empty, ContentRenderType.Html, "text/html");

        var sections = body.Elements(Fb2Ns + "section").Concat(body.Elements("section")).ToList();

        // An index that is out of range yields empty HTML rather than an exception.
        if (unit.Index < 0 || unit.Index >= sections.Count)
            return new RenderedContent(string.Empty, ContentRenderType.Html, "text/html");

        var html = ConvertSectionToHtml(sections[unit.Index]);
        return new RenderedContent(html, ContentRenderType.Html, "text/html");
    }

    public async Task<(byte[] Data, string MediaType)?> ReadResourceAsync(
        string filePath,
        string resourcePath,
        CancellationToken ct = default)
    {
        // This accepts the "#id" form that image tags in the rendered HTML carry, as well as a
        // bare id.
        var binaryId = resourcePath.TrimStart('#');
        var doc = await LoadDocumentAsync(filePath, ct);
        var result = FindBinary(doc, binaryId);
        return result is not null ? (result.Value.Item1, result.Value.Item2) : null;
    }

    /// <summary>
    /// The whole file is parsed into memory without whitespace or line information. Malformed XML
    /// throws from here to the caller.
    /// </summary>
    private static async Task<XDocument> LoadDocumentAsync(string filePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(filePath);
        return await XDocument.LoadAsync(stream, LoadOptions.None, ct);
    }

    /// <summary>
    /// Joins the first author's first and last name with a space, skipping any that are missing or
    /// blank. A last name alone gives just that name, and neither gives null. Any middle name is
    /// ignored.
    /// </summary>
    private static string? ExtractAuthor(XElement? titleInfo)
    {
        if (titleInfo is null) return null;
        var author = titleInfo.Element(Fb2Ns + "author") ?? titleInfo.Element("author");
        if (author is null) return null;

        var first = (author.Element(Fb2Ns + "first-name") ?? author.Element("first-name"))?.Value.Trim();
        var last = (author.Element(Fb2Ns + "last-name") ?? author.Element("last-name"))?.Value.Trim();
        var name = string.Join(" ", new[] { first, last }.Where(p => !string.IsNullOrEmpty(p)));
        return string.IsNullOrEmpty(name) ? null : name;
    }

    private static string? GetElementText(XElement? parent, string localName)
    {
        if (parent is null) return null;
        // Blank or whitespace-only elements are treated the same as missing ones and return null.
        var e = parent.Element(Fb2Ns + localName) ?? parent.Element(localName);
        var text = e?.Value.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Joins the trimmed text of every leaf descendant of the title. For example, a title holding
    /// the paragraphs "Part" and "One" becomes "Part One". Text placed directly in the title,
    /// outside any child element, is not collected.
    /// </summary>
    private static string? ExtractSectionTitle(XElement section)
    {
        var titleEl = section.Element(Fb2Ns + "title") ?? section.Element("title");
        if (titleEl is null) return null;
        var text = string.Join(" ", titleEl.Descendants()
            .Where(e => !e.HasElements)
            .Select(e => e.Value.Trim())
            .Where(v => !string.IsNullOrEmpty(v)));
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// The first binary whose id matches exactly (ordinal, case-sensitive) is used. A missing
    /// content-type becomes application/octet-stream. Base64 that cannot be decoded returns null
    /// instead of throwing.
    /// </summary>
    private static (byte[] Item1, string Item2)? FindBinary(XDocument doc, string id)
    {
        var binary = doc.Descendants(Fb2Ns + "binary")
            .Concat(doc.Descendants("binary"))
            .FirstOrDefault(b => string.Equals(b.Attribute("id")?.Value, id, StringComparison.Ordinal));

        if (binary is null) return null;

        var contentType = binary.Attribute("content-type")?.Value ?? "application/octet-stream";
        try
        {
            var bytes = Convert.FromBase64String(binary.Value.Trim());
            return (bytes, contentType);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each direct child of the section is converted in turn, and the result is wrapped in a single
    /// div.
    /// </summary>
    private static string ConvertSectionToHtml(XElement section)
    {
        var sb = new StringBuilder();
        sb.Append("<div>");
        foreach (var child in section.Elements())
            ConvertElementToHtml(child, sb);
        sb.Append("</div>");
        return sb.ToString();
    }

    private static void ConvertElementToHtml(XElement element, StringBuilder sb)
    {
        var localName = element.Name.LocalName;
        // The switch is on the local name only, so namespaced and unqualified elements render the
        // same way.
        switch (localName)
        {
            // Title children are converted recursively, so paragraphs inside a title become <p>
            // elements inside the <h2>.
            case "title":
                sb.Append("<h2>");
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                sb.Append("</h2>");
                break;
            case "subtitle":
                sb.Append("<h3>");
                AppendInlineContent(element, sb);
                sb.Append("</h3>");
                break;
            case "p":
                sb.Append("<p>");
                AppendInlineContent(element, sb);
                sb.Append("</p>");
                break;
            case "emphasis":
                sb.Append("<em>");
                AppendInlineContent(element, sb);
                sb.Append("</em>");
                break;
            case "strong":
                sb.Append("<strong>");
                AppendInlineContent(element, sb);
                sb.Append("</strong>");
                break;
            case "image":
                // The href is HTML-encoded but otherwise kept as it is. For example, "#img1" stays
                // "#img1", which ReadResourceAsync accepts.
                var href = element.Attribute(XlinkNs + "href")?.Value
                         ?? element.Attribute("href")?.Value;
                if (!string.IsNullOrEmpty(href))
                    sb.Append($"<img src=\"{WebUtility.HtmlEncode(href)}\" />");
                break;
            case "empty-line":
                sb.Append("<br />");
                break;
            // A nested section is flattened into its parent without a wrapper element.
            case "section":
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                break;
            case "epigraph":
                sb.Append("<blockquote>");
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                sb.Append("</blockquote>");
                break;
            case "cite":
                sb.Append("<blockquote>");
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                sb.Append("</blockquote>");
                break;
            case "poem":
                sb.Append("<div class=\"poem\">");
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                sb.Append("</div>");
                break;
            case "stanza":
                sb.Append("<div class=\"stanza\">");
                foreach (var child in element.Elements())
                    ConvertElementToHtml(child, sb);
                sb.Append("</div>");
                break;
            case "v":
                sb.Append("<p class=\"verse\">");
                AppendInlineContent(element, sb);
                sb.Append("</p>");
                break;
            // An element with no case above keeps its text and converted children but gets no tag
            // of its own.
            default:
                AppendInlineContent(element, sb);
                break;
        }
    }

    /// <summary>
    /// Walks child nodes in document order so text and inline markup stay interleaved. Text is
    /// HTML-encoded, and node types other than text and elements (such as comments) are skipped.
    /// </summary>
    private static void AppendInlineContent(XElement element, StringBuilder sb)
    {
        foreach (var node in element.Nodes())
        {
            if (node is XText text)
                sb.Append(WebUtility.HtmlEncode(text.Value));
            else if (node is XElement el)
                ConvertElementToHtml(el, sb);
        }
    }
}
