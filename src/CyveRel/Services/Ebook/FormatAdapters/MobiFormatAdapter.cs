using System.Text;

namespace CyveRel.Services.Ebook.FormatAdapters;

/// <summary>
/// MOBI format adapter: parses PalmDB headers, reads the title and language from Record 0,
/// and decompresses PalmDoc text. Rejects encrypted files and HUFF/CDIC compression.
/// </summary>
public sealed class MobiFormatAdapter : IDocumentFormatAdapter
{
    public DocumentFormat Format => DocumentFormat.Mobi;

    public IReadOnlyList<string> SupportedExtensions => new[] { ".mobi" };

    public bool SupportsBundleDetection => false;

    public async Task<DocumentMetadata> ParseMetadataAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            return await ReadMobiMetadataAsync(filePath, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fallback for invalid/non-ready files
            return FallbackMetadata(filePath);
        }
    }

    public Task<string?> ExtractCoverAsync(string filePath, string outputDirectory, CancellationToken ct = default)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<IReadOnlyList<ContentUnit>> GetContentUnitsAsync(string filePath, CancellationToken ct = default)
    {
        // Mobi has a single content unit in this implementation (we extract all text)
        return Task.FromResult<IReadOnlyList<ContentUnit>>(new[]
        {
            new ContentUnit(0, "full-content", "Full Content", ContentUnitKind.Chapter)
        });
    }

    public async Task<RenderedContent> RenderContentAsync(string filePath, ContentUnit unit, CancellationToken ct = default)
    {
        try
        {
            var content = await ReadMobiContentAsync(filePath, ct).ConfigureAwait(false);
            return new RenderedContent(content, ContentRenderType.Html, "text/html");
        }
        catch
        {
            // Fallback rendering showing file was recognized
            const string placeholder = "<div style=\"text-align:center; padding:40px; color:#666;\">\n    <p>MOBI format reading is in development.</p>\n    <p>Please convert to EPUB for the best experience.</p>\n</div>";
            return new RenderedContent(placeholder, ContentRenderType.Html, "text/html");
        }
    }

    public Task<(byte[] Data, string MediaType)?> ReadResourceAsync(string filePath, string resourcePath, CancellationToken ct = default)
    {
        return Task.FromResult<(byte[] Data, string MediaType)?>(null);
    }

    // --------------------------------------------------------------------------------------
    // Internal MOBI logic (PalmDB header parser and PalmDoc decompressor)
    // --------------------------------------------------------------------------------------

    internal static async Task<DocumentMetadata> ReadMobiMetadataAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[80];
        if (await stream.ReadAsync(header.AsMemory(0, 80), ct).ConfigureAwait(false) < 80)
        {
            return FallbackMetadata(filePath);
        }

        int nameEnd = Array.IndexOf(header, (byte)0, 0, 32);
        if (nameEnd < 0) nameEnd = 32;
        string dbName = Encoding.Latin1.GetString(header, 0, nameEnd).Trim();

        ushort numRecords = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(76));
        if (numRecords == 0)
        {
            return FallbackMetadata(filePath);
        }

        int recordListSize = numRecords * 8;
        byte[] recordList = new byte[recordListSize];
        // The PalmDB header is 78 bytes; the record list follows it directly.
        stream.Seek(78, SeekOrigin.Begin);
        if (await stream.ReadAsync(recordList.AsMemory(0, recordListSize), ct).ConfigureAwait(false) < recordListSize)
        {
            return FallbackMetadata(filePath);
        }

        uint rec0Offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(recordList.AsSpan(0));
        stream.Seek(rec0Offset, SeekOrigin.Begin);

        byte[] record0 = new byte[Math.Min(4096, stream.Length - rec0Offset)];
        int rec0Read = await stream.ReadAsync(record0.AsMemory(), ct).ConfigureAwait(false);
        if (rec0Read < 132)
        {
            return FallbackMetadata(filePath);
        }

        // Verify MOBI identifier at offset 16
        if (record0[16] != (byte)'M' || record0[17] != (byte)'O' || record0[18] != (byte)'B' || record0[19] != (byte)'I')
        {
            // Not MOBI format inside Record 0
            return new DocumentMetadata(dbName, Array.Empty<string>(), Array.Empty<string>(), null, Array.Empty<string>(), null, null, Array.Empty<string>());
        }

        uint nameOffset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record0.AsSpan(84));
        uint nameLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record0.AsSpan(88));

        string? title;
        if (nameOffset > 0 && nameLength > 0 && (nameOffset + nameLength) <= (uint)rec0Read)
        {
            title = DeclaredEncoding(record0).GetString(record0, (int)nameOffset, (int)nameLength).Trim();
        }
        else
        {
            title = dbName;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            title = Path.GetFileNameWithoutExtension(filePath);
        }

        string? language = null;
        if (rec0Read >= 96)
        {
            uint langCode = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record0.AsSpan(92));
            language = DecodeMobiLanguage(langCode);
        }

        return new DocumentMetadata(title, Array.Empty<string>(), language != null ? new[] { language } : Array.Empty<string>(), null, Array.Empty<string>(), null, null, Array.Empty<string>());
    }

    internal static DocumentMetadata FallbackMetadata(string filePath)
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

    internal static async Task<string> ReadMobiContentAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[80];
        if (await stream.ReadAsync(header.AsMemory(0, 80), ct).ConfigureAwait(false) < 80)
        {
            throw new InvalidDataException("File too small for PalmDB header.");
        }

        ushort numRecords = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(76));
        if (numRecords < 2)
        {
            throw new InvalidDataException("Not enough records in PalmDB.");
        }

        int recordListSize = numRecords * 8;
        byte[] recordList = new byte[recordListSize];
        // The PalmDB header is 78 bytes; the record list follows it directly.
        stream.Seek(78, SeekOrigin.Begin);
        if (await stream.ReadAsync(recordList.AsMemory(0, recordListSize), ct).ConfigureAwait(false) < recordListSize)
        {
            throw new InvalidDataException("Could not read record list.");
        }

        var recordOffsets = new uint[numRecords];
        for (int i = 0; i < numRecords; i++)
        {
            recordOffsets[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(recordList.AsSpan(i * 8));
        }

        int rec0Length = (int)(numRecords > 1 ? recordOffsets[1] - recordOffsets[0] : stream.Length - recordOffsets[0]);
        stream.Seek(recordOffsets[0], SeekOrigin.Begin);

        byte[] record0 = new byte[rec0Length];
        if (await stream.ReadAsync(record0.AsMemory(), ct).ConfigureAwait(false) < 16)
        {
            throw new InvalidDataException("Record 0 too small.");
        }

        // PalmDoc Compression Header inside Record 0
        ushort compressionType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(record0.AsSpan(0));
        ushort textRecordCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(record0.AsSpan(8));
        ushort encryptionType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(record0.AsSpan(14));

        if (encryptionType != 0)
        {
            throw new InvalidDataException("Encrypted MOBI files are not supported.");
        }

        if (compressionType == 0x4448) // 'DH'
        {
            throw new InvalidDataException("HUFF/CDIC compression is not supported.");
        }

        if (textRecordCount == 0)
        {
            throw new InvalidDataException("No text records found.");
        }

        // When the MOBI header (from offset 16) is at least 0xE4 bytes long, the flags at 242 tell
        // what each text record carries after its text (see TrailingEntriesLength).
        Encoding textEncoding = DeclaredEncoding(record0);
        ushort extraDataFlags = rec0Length >= 244 && System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record0.AsSpan(20)) >= 0xE4
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(record0.AsSpan(242))
            : (ushort)0;

        // A multi-byte character can run on from one text record into the next, so the records
        // are joined before the text is decoded.
        var allText = new List<byte>();
        int maxRecords = Math.Min(textRecordCount, numRecords - 1);

        for (int i = 1; i <= maxRecords; i++)
        {
            uint recStart = recordOffsets[i];
            uint recEnd = (i + 1 < numRecords) ? recordOffsets[i + 1] : (uint)stream.Length;
            int recSize = (int)(recEnd - recStart);

            if (recSize <= 0) continue;

            stream.Seek(recStart, SeekOrigin.Begin);
            byte[] recordData = new byte[recSize];
            await stream.ReadExactlyAsync(recordData.AsMemory(0, recSize), ct).ConfigureAwait(false);
            recordData = recordData[..(recSize - TrailingEntriesLength(recordData, extraDataFlags))];

            byte[] decompressed;
            if (compressionType == 2) // PalmDoc compression
            {
                decompressed = DecompressPalmDoc(recordData);
            }
            else
            {
                // Type 1 is uncompressed
                decompressed = recordData;
            }

            allText.AddRange(decompressed);
        }

        string text = textEncoding.GetString(allText.ToArray());

        // Attempt to detect HTML or XHTML
        if (text.Contains('<') && (text.Contains("</") || text.Contains("/>")))
        {
            // Fallback wrapping inside styled HTML container
            return $"<div style=\"font-family: serif; font-size: 16px; line-height: 1.8; max-width: 48em; margin: 0 auto; padding: 2em;\">{text}</div>";
        }

        // Wrap plain text inside paragraph/pre blocks
        string escaped = System.Net.WebUtility.HtmlEncode(text);
        return $"<div style=\"white-space: pre-wrap; font-family: serif; font-size: 16px; line-height: 1.8; max-width: 48em; margin: 0 auto; padding: 2em;\">{escaped}</div>";
    }

    /// <summary>
    /// The encoding that the MOBI header declares at offset 28 of record 0 for the text and the
    /// full name: 1252 (Windows Latin) or 65001 (UTF-8).
    /// </summary>
    private static Encoding DeclaredEncoding(byte[] record0)
    {
        if (record0.Length < 32 || System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(record0.AsSpan(28)) != 1252)
        {
            return Encoding.UTF8;
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// The length of what follows the text of a record. Each flag bit above bit 0 adds one entry,
    /// the lowest bit's entry last; an entry ends with its own length, itself included, written
    /// backwards 7 bits a byte, its first byte marked by the high bit. Innermost, bit 0 adds the
    /// bytes of a character that runs on into the next record, counted in the low 2 bits of the
    /// last of them, plus that byte.
    /// </summary>
    private static int TrailingEntriesLength(byte[] record, ushort flags)
    {
        int end = record.Length;
        for (int entries = flags >> 1; entries != 0; entries >>= 1)
        {
            if ((entries & 1) == 0) continue;
            int entryLength = 0;
            for (int pos = end - 1, shift = 0; pos >= 0 && shift < 28; pos--, shift += 7)
            {
                entryLength |= (record[pos] & 0x7F) << shift;
                if ((record[pos] & 0x80) != 0) break;
            }
            end -= entryLength;
        }

        if ((flags & 1) != 0 && end > 0)
        {
            end -= (record[end - 1] & 0x3) + 1;
        }

        return record.Length - end;
    }

    private static byte[] DecompressPalmDoc(byte[] compressed)
    {
        var decompressed = new List<byte>();
        int i = 0;

        while (i < compressed.Length)
        {
            byte b = compressed[i++];

            if (b == 0x00)
            {
                // Literal zero
                decompressed.Add(0x00);
            }
            else if (b >= 0x01 && b <= 0x08)
            {
                // Copy next b bytes literally
                for (int j = 0; j < b && i < compressed.Length; j++)
                {
                    decompressed.Add(compressed[i++]);
                }
            }
            else if (b >= 0xC0)
            {
                // A space followed by the character b ^ 0x80
                decompressed.Add((byte)' ');
                decompressed.Add((byte)(b ^ 0x80));
            }
            else if (b >= 0x80)
            {
                if (i >= compressed.Length) break;
                byte nextByte = compressed[i++];

                // LZ77 phrase decompression: 2 bytes -> length (3-10) and displacement (1-2047)
                // 11 bits for distance, 3 bits for length
                int rawCode = (b << 8) | nextByte;
                int distance = (rawCode >> 3) & 0x7FF;
                int length = (nextByte & 0x07) + 3;

                // Copy from the previously decompressed buffer
                for (int j = 0; j < length; j++)
                {
                    if (decompressed.Count - distance >= 0)
                    {
                        decompressed.Add(decompressed[decompressed.Count - distance]);
                    }
                    else
                    {
                        decompressed.Add((byte)' ');
                    }
                }
            }
            else if (b >= 0x09 && b <= 0x7F)
            {
                // Literal byte
                decompressed.Add(b);
            }
        }

        return decompressed.ToArray();
    }

    internal static string? DecodeMobiLanguage(uint langCode)
    {
        return (langCode & 0xFF) switch
        {
            0x09 => "en",
            0x04 => "zh",
            0x07 => "de",
            0x0C => "fr",
            0x0A => "es",
            0x10 => "it",
            0x11 => "ja",
            0x12 => "ko",
            0x16 => "pt",
            0x19 => "ru",
            0x01 => "ar",
            0x1D => "sv",
            0x13 => "nl",
            0x15 => "pl",
            0x06 => "da",
            0x0B => "fi",
            0x14 => "no",
            0x08 => "el",
            0x1F => "tr",
            0x0D => "he",
            0x1E => "th",
            0x21 => "id",
            0x02 => "bg",
            0x05 => "cs",
            0x0E => "hu",
            0x18 => "ro",
            0x1A => "hr",
            0x24 => "sl",
            0x1B => "sk",
            _ => null
        };
    }
}
