/*
 * Builds a document's metadata, page list and viewer markup from a PDF without a PDF parser, by
 * searching the raw bytes read as Latin-1 text. Metadata comes only from the first and last 4 KB
 * of the file, where each Info key is looked up by its first textual match. Pages are counted by
 * scanning the whole file for page objects. Rendering returns HTML that points an object element
 * at the file itself, and covers and resources are never produced.
 */
using System.Text;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// Basic PDF format adapter: extracts metadata from the document information dictionary
/// (Title, Author, Subject, Creator, Producer, CreationDate) and reports one content
/// unit per page. Renders via an object element pointing at the original PDF file,
/// which delegates to the browser's built-in PDF viewer (when available).
/// </summary>
public sealed class PdfFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Pdf;

    public IReadOnlyList<string> SupportedExtensions => new[] { ".pdf" };

    public bool SupportsBundleDetection => false;

    /// <summary>
    /// Any exception while reading or parsing gives metadata holding only the file name as title.
    /// Creator and Producer go into the trailing dictionary, and CreationDate fills the seventh
    /// argument, the PublishDate slot.
    /// </summary>
    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            byte[] bytes = await ReadHeaderAndTrailerAsync(filePath, ct).ConfigureAwait(false);
            string text = Encoding.Latin1.GetString(bytes);

            string? title = ExtractInfoValue(text, "/Title") ?? Path.GetFileNameWithoutExtension(filePath);
            string? author = ExtractInfoValue(text, "/Author");
            string? subject = ExtractInfoValue(text, "/Subject");
            string? creator = ExtractInfoValue(text, "/Creator");
            string? producer = ExtractInfoValue(text, "/Producer");
            string? creationDateRaw = ExtractInfoValue(text, "/CreationDate");

            // The dictionary is passed only when it has an entry, otherwise null.
            var identifiers = new Dictionary<string, string>();
            if (creator is not null) identifiers["Creator"] = creator;
            if (producer is not null) identifiers["Producer"] = producer;

            DateTimeOffset? modified = null;
            if (creationDateRaw is not null)
            {
                modified = TryParsePdfDate(creationDateRaw);
            }

            return new DocumentMetadata(
                title,
                author is null ? Array.Empty<string>() : new[] { author },
                Array.Empty<string>(),
                null,
                Array.Empty<string>(),
                null,
                modified,
                subject is null ? Array.Empty<string>() : new[] { subject },
                identifiers.Count > 0 ? identifiers : null);
        }
        catch
        {
            return new DocumentMetadata(
                Title: Path.GetFileNameWithoutExtension(filePath),
                Authors: Array.Empty<string>(),
                Languages: Array.Empty<string>(),
                Identifier: null,
                Publishers: Array.Empty<string>(),
                Description: null,
                PublishDate: null,
                Subjects: Array.Empty<string>());
        }
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        // Cover extraction requires a PDF rasterizer which we don't have. The browser is responsible
        // for rendering the PDF; cover extraction is therefore not supported by this adapter.
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// A count of zero becomes one page, so the list is never empty. For example, three matches
    /// give indices 0 to 2 with ids page-1 to page-3.
    /// </summary>
    public async Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        int pageCount = await CountPagesAsync(filePath, ct).ConfigureAwait(false);
        if (pageCount <= 0)
        {
            pageCount = 1;
        }

        var units = new List<ContentUnit>(pageCount);
        for (int i = 0; i < pageCount; i++)
        {
            units.Add(new ContentUnit(i, $"page-{i + 1}", $"Page {i + 1}", ContentUnitKind.Page));
        }

        return units;
    }

    /// <summary>
    /// The unit argument is not used, so every content unit renders the same whole-document markup.
    /// </summary>
    public Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        // Use an <object> element with the original PDF file URL. Chromium-based WebViews (and
        // browsers generally) render a PDF through their built-in PDF viewer when this element
        // targets a PDF MIME type. The file URI syntax is platform-specific, so let Uri.AbsoluteUri
        // produce the canonical form ('file:///tmp/x.pdf' on Linux, 'file:///C:/x.pdf' on Windows).
        string fileUri = new Uri(filePath).AbsoluteUri;
        string content = $"<div style=\"width: 100%; height: 100%; min-height: 80vh; display: flex; flex-direction: column;\">\n" +
            $"    <object data=\"{fileUri}\" type=\"application/pdf\" style=\"flex: 1; width: 100%; min-height: 80vh;\">\n" +
            "        <p style=\"padding: 2em; font-family: sans-serif;\">\n" +
            $"            PDF cannot be displayed inline. <a href=\"{fileUri}\" target=\"_blank\">Open PDF file</a>\n" +
            "        </p>\n" +
            "    </object>\n" +
            "</div>";

        return Task.FromResult(new RenderedContent(content, ContentRenderType.Html, "text/html"));
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }

    private static async Task<byte[]> ReadHeaderAndTrailerAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        long fileLength = stream.Length;

        // The trailer is read only for files over 4096 bytes. Its size is capped at the bytes past
        // the header, so the two slices never overlap: a 6000-byte file gives bytes 0 to 4095 plus
        // the last 1904.
        int headerSize = (int)Math.Min(4096L, fileLength);
        var header = new byte[headerSize];
        await stream.ReadAsync(header.AsMemory(0, headerSize), ct).ConfigureAwait(false);

        if (fileLength > 4096)
        {
            int trailerSize = (int)Math.Min(4096L, fileLength - headerSize);
            var trailer = new byte[trailerSize];
            stream.Seek(-trailerSize, SeekOrigin.End);
            await stream.ReadAsync(trailer.AsMemory(0, trailerSize), ct).ConfigureAwait(false);

            var combined = new byte[headerSize + trailerSize];
            Buffer.BlockCopy(header, 0, combined, 0, headerSize);
            Buffer.BlockCopy(trailer, 0, combined, headerSize, trailerSize);
            return combined;
        }

        return header;
    }

    private static string? ExtractInfoValue(string text, string key)
    {
        // Only the first ordinal match of the key is used. A literal string in parentheses or a
        // hex string in angle brackets is decoded. Any other value, such as an indirect reference
        // like 12 0 R, yields null.
        int idx = text.IndexOf(key, StringComparison.Ordinal);
        if (idx < 0) return null;

        int pos = idx + key.Length;
        while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\t' || text[pos] == '\r' || text[pos] == '\n'))
        {
            pos++;
        }

        if (pos >= text.Length) return null;

        char c = text[pos];
        if (c == '(')
        {
            return ExtractParenthesizedString(text, pos);
        }
        else if (c == '<')
        {
            int hexEnd = text.IndexOf('>', pos + 1);
            if (hexEnd < 0) return null;

            string hex = text[(pos + 1)..hexEnd];
            // Eight digits is the FEFF marker plus at least one UTF-16 code unit. Shorter strings
            // are decoded byte by byte.
            if (hex.StartsWith("FEFF", StringComparison.OrdinalIgnoreCase) && hex.Length >= 8)
            {
                return DecodeUtf16Hex(hex[4..]);
            }
            return DecodeHexString(hex);
        }

        return null;
    }

    /// <summary>
    /// Nesting counts the opening paren itself, so balanced inner parens are kept: (A (b) c) gives
    /// A (b) c. The escapes \n, \r, \t, \\, \( and \) are translated. Any other backslash is kept,
    /// and the characters after it are read as plain text. An empty result or an unterminated
    /// string with no text gives null, which lets the caller fall back to the file name.
    /// </summary>
    private static string? ExtractParenthesizedString(string text, int openParen)
    {
        int nesting = 0;
        var sb = new StringBuilder();

        for (int i = openParen; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '(' && (i == openParen || text[i - 1] != '\\'))
            {
                nesting++;
                if (nesting > 1) sb.Append(c);
            }
            else if (c == ')' && text[i - 1] != '\\')
            {
                nesting--;
                if (nesting == 0)
                {
                    return sb.Length > 0 ? sb.ToString() : null;
                }
                sb.Append(c);
            }
            else if (c == '\\' && i + 1 < text.Length)
            {
                char next = text[i + 1];
                switch (next)
                {
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    case '\\': sb.Append('\\'); i++; break;
                    case '(': sb.Append('('); i++; break;
                    case ')': sb.Append(')'); i++; break;
                    default: sb.Append(c); break;
                }
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Each pair of hex digits becomes one character with code 0 to 255, so 4869 gives Hi. Pairs
    /// that fail to parse are skipped, and an odd final digit is dropped.
    /// </summary>
    private static string DecodeHexString(string hex)
    {
        var sb = new StringBuilder(hex.Length / 2);
        for (int i = 0; i + 1 < hex.Length; i += 2)
        {
            if (byte.TryParse(hex.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                sb.Append((char)b);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A pair that fails to parse leaves a zero byte. Trailing NUL characters are trimmed, so
    /// 00410042 gives AB.
    /// </summary>
    private static string DecodeUtf16Hex(string hex)
    {
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i + 1 < hex.Length; i += 2)
        {
            if (byte.TryParse(hex.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                bytes[i / 2] = b;
            }
        }

        // PDF 'D:' dates are encoded as ASCII; UTF-16 here is only for Info dictionary strings.
        // Decode as big-endian UTF-16 (the '\xFE\xFF' BOM was already stripped by caller).
        return Encoding.BigEndianUnicode.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>
    /// TrimStart removes any leading run of D and colon characters. Fields that are absent default
    /// to month and day 1 and to time 00:00:00. The time-zone suffix is ignored, and the result is
    /// always at UTC offset zero.
    /// </summary>
    private static DateTimeOffset? TryParsePdfDate(string dateStr)
    {
        // PDF dates start with "D:" and look like D:YYYYMMDDHHmmSSOHH'mm'
        string trimmed = dateStr.TrimStart('D', ':');
        if (trimmed.Length < 4) return null;

        try
        {
            // Non-numeric digits or out-of-range fields throw and are caught below, which gives
            // null instead of a date.
            int year = int.Parse(trimmed[..4]);
            int month = trimmed.Length >= 6 ? int.Parse(trimmed[4..6]) : 1;
            int day = trimmed.Length >= 8 ? int.Parse(trimmed[6..8]) : 1;
            int hour = trimmed.Length >= 10 ? int.Parse(trimmed[8..10]) : 0;
            int minute = trimmed.Length >= 12 ? int.Parse(trimmed[10..12]) : 0;
            int second = trimmed.Length >= 14 ? int.Parse(trimmed[12..14]) : 0;

            return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The whole file is loaded and decoded as Latin-1, so byte offsets map one-to-one to
    /// characters.
    /// </summary>
    private static async Task<int> CountPagesAsync(string filePath, CancellationToken ct)
    {
        byte[] bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        string text = Encoding.Latin1.GetString(bytes);

        int count = 0;
        int searchIndex = 0;
        while (searchIndex < text.Length)
        {
            int idx = text.IndexOf("/Type /Page", searchIndex, StringComparison.Ordinal);
            if (idx < 0) break;

            int endIdx = idx + "/Type /Page".Length;
            // A match followed by s is a page-tree node of type Pages, not a page, so it is not
            // counted. Only this exact spacing is matched, so /Type/Page written without a space
            // adds nothing.
            bool isPluralPages = (endIdx < text.Length && text[endIdx] == 's');
            if (!isPluralPages)
            {
                count++;
            }

            // The search resumes just past the match, so overlapping text is never counted twice.
            searchIndex = endIdx;
        }

        return count;
    }
}
