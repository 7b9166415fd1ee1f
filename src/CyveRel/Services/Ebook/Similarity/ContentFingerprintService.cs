/*
 * Produces a 64-bit SimHash of a book's opening text, or null when none can be made. Formats in a
 * fixed set are rejected before any file access; otherwise the registry picks an adapter by file
 * path and up to five of its content units are rendered in order. Each rendering has its tags
 * replaced by spaces, is dropped if it is an adapter's placeholder notice, and is otherwise
 * appended until the text reaches 51,200 characters. Any exception, including cancellation thrown
 * inside the adapter, becomes null.
 */
using System.Text;
using System.Text.RegularExpressions;
using CyveRel.Services.Ebook.FormatAdapters;
using CyveRel.Services.LocalLibrary;

namespace CyveRel.Services.Ebook.Similarity;

public sealed partial class ContentFingerprintService(IDocumentFormatRegistry registry) : IContentFingerprintService
{
    private static readonly HashSet<LocalBookFormat> UnsupportedFormats =
    [
        LocalBookFormat.Pdf,
        LocalBookFormat.Chm,
        LocalBookFormat.Djvu,
        LocalBookFormat.Cbz,
        LocalBookFormat.Cbr,
    ];

    private const int MaxTextLength = 51200; // 50KB max
    private const int MaxChapters = 5; // read up to first 5 chapters

    [GeneratedRegex("<[^>]+>", RegexOptions.Compiled)]
    private static partial Regex HtmlTagRegex();

    /// <summary>
    /// The notices adapters render in place of content they could not read ("in development",
    /// "Failed to render", "Chapter not found."); such a unit is not the book's text.
    /// </summary>
    [GeneratedRegex(@"^\s*([\w() ]{1,20} format (reading|support) is in development\.|Failed to (render|read) \S+ content\.|(Chapter|Document content|Document body) not found\.)", RegexOptions.IgnoreCase)]
    private static partial Regex PlaceholderRegex();

    public async Task<long?> ComputeSimHashAsync(
        string filePath,
        LocalBookFormat format,
        CancellationToken ct = default)
    {
        if (UnsupportedFormats.Contains(format))
        {
            return null;
        }

        try
        {
            var adapter = registry.GetAdapter(filePath);
            if (adapter is null)
            {
                return null;
            }

            var units = await adapter.GetContentUnitsAsync(filePath, ct);
            if (units.Count == 0)
            {
                return null;
            }

            var textBuilder = new StringBuilder();
            // Placeholder units still use up one of the five slots, so a book whose first five
            // units include three notices is fingerprinted from the other two only.
            var chaptersToRead = Math.Min(units.Count, MaxChapters);

            for (var i = 0; i < chaptersToRead; i++)
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                var rendered = await adapter.RenderContentAsync(filePath, units[i], ct);
                var plainText = StripHtml(rendered.Content);
                if (PlaceholderRegex().IsMatch(plainText))
                {
                    continue;
                }

                textBuilder.Append(plainText);
                textBuilder.Append(' ');

                // Early exit once we have enough text
                if (textBuilder.Length >= MaxTextLength)
                {
                    break;
                }
            }

            // The limit counts characters and is checked only after a whole unit is appended, so
            // 50,000 characters plus a 3,000-character unit reach 53,000 and are cut back to
            // 51,200 here.
            var text = textBuilder.Length > MaxTextLength
                ? textBuilder.ToString(0, MaxTextLength)
                : textBuilder.ToString();

            // When every read unit was empty or a placeholder, the builder holds only spaces;
            // returning null keeps SimHash.Compute's 0 for blank text from being stored as a
            // fingerprint.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return SimHash.Compute(text);
        }
        catch
        {
            // Best-effort — don't propagate fingerprinting failures
            return null;
        }
    }

    private static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Tags become spaces rather than nothing, so "end</p><p>Next" still yields the separate
        // words "end" and "Next".
        return HtmlTagRegex().Replace(html, " ");
    }
}
