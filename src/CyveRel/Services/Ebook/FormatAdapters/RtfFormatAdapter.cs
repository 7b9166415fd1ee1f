/*
 * Serves RTF files as one readable unit, without cover or embedded resources. Metadata comes from
 * the {\info group in the first 16 KB. The file name stands in for a missing title, or for all
 * metadata when the header is not RTF or reading fails. Rendering reads the whole file, keeps only
 * body text with its line breaks, HTML-encodes it and wraps it in a pre-wrap block. Two character
 * scanners share the same escape rules: a simple one for info values and a group-aware one for the
 * body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;

namespace CyveRel.Services.Ebook.FormatAdapters;

public sealed class RtfFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Rtf;

    public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".rtf" };

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // The value is at most 16384, so the int cast holds. An info group lying beyond this
            // window is not found, leaving only the file-name title.
            var bytesToRead = (int)Math.Min(16 * 1024, fileInfo.Length);
            var buffer = new byte[bytesToRead];

            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var read = await fs.ReadAsync(buffer.AsMemory(0, bytesToRead), ct);
            // Latin-1 maps every byte to exactly one char, so decoding cannot fail and offsets in
            // the text match byte offsets.
            var headerText = Encoding.Latin1.GetString(buffer, 0, read);

            if (!headerText.StartsWith("{\\rtf", StringComparison.Ordinal))
                return FallbackMetadata(filePath);

            var title = ExtractInfoField(headerText, "title")
                ?? Path.GetFileNameWithoutExtension(filePath);
            var author = ExtractInfoField(headerText, "author");
            var subject = ExtractInfoField(headerText, "subject");
            var manager = ExtractInfoField(headerText, "company");
            var description = ExtractInfoField(headerText, "doccomm");

            var subjects = subject != null ? new[] { subject } : Array.Empty<string>();

            return new DocumentMetadata(
                title,
                author != null ? new[] { author } : Array.Empty<string>(),
                Array.Empty<string>(),
                null,
                manager != null ? new[] { manager } : Array.Empty<string>(),
                description,
                null,
                subjects,
                null);
        }
        catch
        {
            // Any exception, including cancellation, yields file-name-only metadata instead of
            // propagating.
            return FallbackMetadata(filePath);
        }
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        // The document is never split, and RenderContentAsync ignores which unit it is given.
        return Task.FromResult<IReadOnlyList<ContentUnit>>(new[] { new ContentUnit(0, "full-content", "Full Content", ContentUnitKind.Chapter) });
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        try
        {
            var rtfContent = await File.ReadAllTextAsync(filePath, ct);
            // Encoding after stripping makes escaped braces and any <, > or & in the text display
            // literally. The pre-wrap style keeps the newlines produced for \par and \line.
            var htmlContent = WebUtility.HtmlEncode(StripRtfControlWords(rtfContent));
            var wrappedHtml = $"<div style=\"white-space: pre-wrap; font-family: serif; font-size: 16px; line-height: 1.8; max-width: 48em; margin: 0 auto; padding: 2em;\">{htmlContent}</div>";
            return new RenderedContent(wrappedHtml, ContentRenderType.Html, "text/html");
        }
        catch
        {
            return new RenderedContent("Failed to read RTF content.", ContentRenderType.PlainText, "text/plain");
        }
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }

    /// <summary>
    /// Example: in "{\info{\title My Book}{\author A}}" the info block runs to just before the
    /// final brace. The text after "{\title" up to its closing brace is " My Book", and stripping
    /// and trimming give "My Book". Only the first {\info and the first matching field in it are
    /// read; an empty value becomes null.
    /// </summary>
    private static string? ExtractInfoField(string rtfText, string fieldName)
    {
        const string infoKeyword = "{\\info";
        var infoStart = rtfText.IndexOf(infoKeyword, StringComparison.OrdinalIgnoreCase);
        if (infoStart < 0) return null;

        var infoEnd = FindMatchingBrace(rtfText, infoStart);
        if (infoEnd < 0) return null;

        var infoBlock = rtfText[infoStart..infoEnd];
        var fieldKeyword = "{\\" + fieldName;
        var fieldStart = infoBlock.IndexOf(fieldKeyword, StringComparison.OrdinalIgnoreCase);
        if (fieldStart < 0) return null;

        var fieldEnd = FindMatchingBrace(infoBlock, fieldStart);
        if (fieldEnd < 0) return null;

        var value = infoBlock[(fieldStart + fieldKeyword.Length)..fieldEnd];
        value = StripRtfInline(value).Trim();
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Counts depth from openBracePos, treating a brace right after a backslash as an escaped
    /// literal. Returns the index of the closing '}', or -1 if that position is not '{' or the
    /// group never closes. Example: in "{a\}{b}}" depth goes 1, 2, 1, 0, returning 7.
    /// </summary>
    private static int FindMatchingBrace(string text, int openBracePos)
    {
        if (openBracePos >= text.Length || text[openBracePos] != '{') return -1;
        var depth = 0;
        for (var i = openBracePos; i < text.Length; i++)
        {
            if (text[i] == '{' && (i == 0 || text[i - 1] != '\\')) depth++;
            else if (text[i] == '}' && (i == 0 || text[i - 1] != '\\'))
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Example: "Caf\'e9 \b Bar" becomes "Café Bar". The hex escape is read as one byte and cast to
    /// char (U+00E9), and the space after it is text. "\b " disappears together with its delimiting
    /// space. Bare braces are dropped.
    /// </summary>
    private static string StripRtfInline(string rtf)
    {
        var result = new StringBuilder();
        var i = 0;
        while (i < rtf.Length)
        {
            if (rtf[i] == '\\')
            {
                i++;
                if (i >= rtf.Length) break;
                if (rtf[i] is '\\' or '{' or '}')
                {
                    result.Append(rtf[i]);
                    i++;
                    continue;
                }
                if (rtf[i] == '\'')
                {
                    if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var hexVal))
                    {
                        result.Append((char)hexVal);
                        i += 3;
                        continue;
                    }
                    i++;
                    continue;
                }
                while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                // A control symbol such as \~ has no letters to skip, so its character is appended
                // as text on the next pass.
                if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    if (rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                }
                if (i < rtf.Length && rtf[i] == ' ') i++;
            }
            else if (rtf[i] is '{' or '}')
            {
                i++;
            }
            else
            {
                result.Append(rtf[i]);
                i++;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Depth counts every brace. When a group opens with \* or one of the listed destinations,
    /// everything up to the brace that closes it is skipped, nested groups included. Elsewhere the
    /// escapes match StripRtfInline, \par and \line become newlines and \tab becomes a tab.
    /// </summary>
    private static string StripRtfControlWords(string rtf)
    {
        var result = new StringBuilder();
        var i = 0;
        var skipDepth = 0;
        var skipping = false;
        var skipStartDepth = 0;

        while (i < rtf.Length)
        {
            if (rtf[i] == '{')
            {
                skipDepth++;
                i++;
                // The keyword is only inspected here: i still points at the backslash, so in a
                // group that is not skipped the control word is handled by the backslash branch.
                if (i < rtf.Length && rtf[i] == '\\')
                {
                    var kwStart = i + 1;
                    var kwEnd = kwStart;
                    while (kwEnd < rtf.Length && char.IsLetter(rtf[kwEnd])) kwEnd++;
                    var kw = rtf[kwStart..kwEnd];
                    // "{\*" opens an ignorable destination (\*\themedata, \*\datastore, ...).
                    if (kwStart < rtf.Length && rtf[kwStart] == '*') kw = "*";
                    if (kw is "*" or "info" or "fonttbl" or "headerl" or "headerr" or "footerl" or "footerr"
                        or "fldinst" or "colortbl" or "footnote" or "stylesheet" or "pict" or "object"
                        or "header" or "footer" or "field" or "datafield" or "themedata" or "datastore"
                        or "colorschememapping" or "latentstyles")
                    {
                        // Only the outermost skipped group sets the start depth. Example:
                        // "{\fonttbl{\f0 Arial;}}" starts skipping at depth 1. The inner group
                        // rises to 2 and back to 1, and the final brace drops depth to 0, ending
                        // the skip.
                        if (!skipping) skipStartDepth = skipDepth;
                        skipping = true;
                    }
                }
            }
            else if (rtf[i] == '}')
            {
                skipDepth--;
                if (skipping && skipDepth < skipStartDepth)
                    skipping = false;
                i++;
            }
            else if (skipping)
            {
                i++;
            }
            else if (rtf[i] == '\\')
            {
                i++;
                if (i >= rtf.Length) break;
                if (rtf[i] is '\\' or '{' or '}')
                {
                    result.Append(rtf[i]);
                    i++;
                    continue;
                }
                if (rtf[i] == '\'')
                {
                    if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var hexVal))
                    {
                        result.Append((char)hexVal);
                        i += 3;
                    }
                    else
                    {
                        i++;
                    }
                    continue;
                }
                var wordStart = i;
                while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                var word = rtf[wordStart..i];

                var paramStart = i;
                if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    if (rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                }

                // \uN is a UTF-16 unit (negative above 32767), followed by one fallback character
                // for readers without Unicode, which is skipped.
                if (word == "u" && int.TryParse(rtf.AsSpan(paramStart, i - paramStart), out var unit))
                {
                    result.Append((char)(unit < 0 ? unit + 65536 : unit));
                    if (i < rtf.Length && rtf[i] == ' ') i++;
                    if (i + 1 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '\'') i += 4;
                    else if (i < rtf.Length && rtf[i] is not ('\\' or '{' or '}')) i++;
                    continue;
                }

                switch (word)
                {
                    case "par":
                    case "line":
                        result.AppendLine();
                        break;
                    case "tab":
                        result.Append('\t');
                        break;
                }

                if (i < rtf.Length && rtf[i] == ' ')
                    i++;
            }
            else if (rtf[i] is '\r' or '\n')
            {
                // Line breaks in the source are layout only; text line breaks come from \par and
                // \line.
                i++;
            }
            else
            {
                result.Append(rtf[i]);
                i++;
            }
        }

        return result.ToString().Trim();
    }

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
}
