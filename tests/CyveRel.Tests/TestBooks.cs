/*
 * Builds small sample books on disk for tests, in every format listed in Formats, by writing text
 * straight to a file or by packing entries into a ZIP. Write picks the layout from the extension
 * and places the title, author and text in that format's own metadata and body. EPUBs go through
 * Epub, which adds the fixed mimetype and container entries. MOBI-family books go through Mobi,
 * which lays out a PalmDB file with hand-encoded PalmDoc records. SpineEpub builds multi-chapter
 * EPUBs with nested navigation on top of Epub.
 */
using System.IO.Compression;
using System.Text;

namespace CyveRel.Tests;

/// <summary>
/// Small real books of each self-contained format, made in code. Each holds the given text in its
/// first chapter (or page).
/// </summary>
public static class TestBooks
{
    /// <summary>
    /// Every entry has a matching case in Write; any other extension makes Write throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static readonly string[] Formats = ["epub", "txt", "html", "md", "fb2", "docx", "cbz", "rtf", "mobi", "azw", "azw3", "pdf", "djvu"];

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call names a fresh folder;
        // nothing here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "cyverel-books-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes a book "{title}.{ext}" into the folder and returns its path.
    /// </summary>
    public static string Write(string folder, string ext, string title, string author, string text)
    {
        // The title becomes the file name, so it must be valid in a path. Writing the same title
        // and extension twice overwrites plain-file formats but throws for ZIP formats, because
        // Zip opens the file in Create mode.
        var path = Path.Combine(folder, $"{title}.{ext}");
        switch (ext)
        {
            // The package marks cover.png as the cover through the meta element and lists only
            // c1.xhtml in the spine, so the text is the sole chapter.
            case "epub": Epub(path, $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>{title}</dc:title><dc:creator>{author}</dc:creator><dc:language>en</dc:language><dc:subject>Tests</dc:subject><meta name="cover" content="cover"/></metadata><manifest><item id="cover" href="cover.png" media-type="image/png"/><item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/></manifest><spine><itemref idref="c1"/></spine></package>""",
                ("cover.png", Png), ("c1.xhtml", Bytes($$"""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>One</title><style>p { color: teal; }</style></head><body><h1>One</h1><p>{{text}}</p></body></html>"""))); break;
            case "txt": File.WriteAllText(path, text); break;
            case "html": File.WriteAllText(path, $"<html><head><title>{title}</title><meta name=\"author\" content=\"{author}\"></head><body><p>{text}</p></body></html>"); break;
            case "md": File.WriteAllText(path, $"# {title}\n\n{text}\n"); break;
            case "fb2": File.WriteAllText(path, $"""<?xml version="1.0" encoding="utf-8"?><FictionBook xmlns="http://www.gribuser.ru/xml/fictionbook/2.0" xmlns:l="http://www.w3.org/1999/xlink"><description><title-info><author><first-name>{author}</first-name></author><book-title>{title}</book-title><coverpage><image l:href="#c.png"/></coverpage><lang>en</lang></title-info></description><body><section><title><p>One</p></title><p>{text}</p></section></body><binary id="c.png" content-type="image/png">{Convert.ToBase64String(Png)}</binary></FictionBook>"""); break;
            // The paragraph holding the text comes before the Heading1 paragraph "One", which is
            // followed by "More".
            case "docx": Zip(path,
                ("word/document.xml", Bytes($"""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p><w:p><w:pPr><w:pStyle w:val="Heading1"/></w:pPr><w:r><w:t>One</w:t></w:r></w:p><w:p><w:r><w:t>More</w:t></w:r></w:p></w:body></w:document>""")),
                ("docProps/core.xml", Bytes($"""<cp:coreProperties xmlns:cp="http://schemas.openxmlformats.org/package/2006/metadata/core-properties" xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>{title}</dc:title><dc:creator>{author}</dc:creator></cp:coreProperties>"""))); break;
            case "cbz": Zip(path, ("page-1.png", Png), ("page-2.png", Png)); break;
            case "rtf": File.WriteAllText(path, $@"{{\rtf1\ansi{{\fonttbl{{\f0 Times;}}}}{{\info{{\title {title}}}{{\author {author}}}}}{{\*\themedata 504b0304}}\f0 {text} \u25991?\par}}"); break;
            // Both extensions get the same UTF-8 MOBI. The appended space and multi-byte character
            // make the last character span the record boundary in Mobi.
            case "mobi" or "azw3": File.WriteAllBytes(path, Mobi(title, Bytes(text + " 文"), 65001)); break;
            case "azw": File.WriteAllBytes(path, Mobi(title, [.. Bytes(text + " "), 0x97], 1252)); break; // 0x97: "—" in 1252
            case "pdf": File.WriteAllText(path, $"%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n3 0 obj << /Type /Page /Parent 2 0 R >> endobj\n4 0 obj << /Title ({title}) /Author ({author}) >> endobj\ntrailer << /Root 1 0 R /Info 4 0 R >>\n%%EOF\n"); break;
            // An IFF-style FORM chunk whose big-endian length 12 covers "DJVU" and "INFO" (4 bytes
            // each) plus the INFO chunk's 4-byte length of zero; no text is stored.
            case "djvu": File.WriteAllBytes(path, [.. "AT&TFORM"u8, 0, 0, 0, 12, .. "DJVUINFO"u8, 0, 0, 0, 0]); break;
            default: throw new ArgumentOutOfRangeException(nameof(ext));
        }
        return path;
    }

    /// <summary>
    /// Writes an EPUB: the mimetype, the container pointing at OEBPS/content.opf, that package
    /// document and the given files under OEBPS/. Returns the path.
    /// </summary>
    public static string Epub(string path, string opf, params (string Name, byte[] Data)[] files)
    {
        // The mimetype entry is written first and the container second, then the package document
        // and the caller's files. Each caller name gets the OEBPS/ prefix, matching the path in
        // Container.
        Zip(path, [("mimetype", Bytes("application/epub+zip")), ("META-INF/container.xml", Bytes(Container)),
            ("OEBPS/content.opf", Bytes(opf)), .. files.Select(f => ("OEBPS/" + f.Name, f.Data))]);
        return path;
    }

    /// <summary>
    /// Encodes each text file as UTF-8 and defers to the byte overload.
    /// </summary>
    public static string Epub(string path, string opf, params (string Name, string Text)[] files) =>
        Epub(path, opf, files.Select(f => (f.Name, Bytes(f.Text))).ToArray());

    /// <summary>
    /// Writes an EPUB 3 with the given spine: (file, nav title, body) entries; a null body makes an
    /// SVG spine item. Nav and NCX nest every entry under the "Book …" entry before it.
    /// </summary>
    public static string SpineEpub(string folder, string name, string title, string? author, string identifier,
        params (string File, string? Title, string? Body)[] spine)
    {
        var files = new List<(string Name, string Text)>();
        var manifest = new StringBuilder("<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>");
        var itemrefs = new StringBuilder();
        var nav = new StringBuilder();
        var ncx = new StringBuilder();
        // Becomes true once any "Book " entry is seen. A volume leaves its nav li and ol, and its
        // NCX navPoint, unclosed so that the following chapters nest inside it until the next
        // volume or the end of the loop closes them.
        var open = false;
        foreach (var (file, chapterTitle, body) in spine)
        {
            // The file name without its extension serves as both manifest id and itemref, so two
            // files sharing a base name give the same id.
            var id = Path.GetFileNameWithoutExtension(file);
            manifest.Append($"<item id=\"{id}\" href=\"{file}\" media-type=\"{(body is null ? "image/svg+xml" : "application/xhtml+xml")}\"/>");
            itemrefs.Append($"<itemref idref=\"{id}\"/>");
            files.Add((file, body is null
                ? """<svg xmlns="http://www.w3.org/2000/svg" width="10" height="10"/>"""
                : $"<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{chapterTitle}</title></head><body><p>{body}</p></body></html>"));
            // An entry with a null title stays in the manifest and spine but gets no nav or NCX
            // entry.
            if (chapterTitle is null) continue;
            var isVolume = chapterTitle.StartsWith("Book ");
            if (isVolume && open) { nav.Append("</ol></li>"); ncx.Append("</navPoint>"); }
            // For Book 1, Ch 1, Book 2, Ch 2 the nav reads <li>Book 1<ol><li>Ch
            // 1</li></ol></li><li>Book 2<ol><li>Ch 2</li></ol></li>. Book 1 is closed when Book 2
            // arrives, and Book 2 is closed after the loop. Entries before the first volume stay
            // top-level.
            nav.Append($"<li><a href=\"{file}\">{chapterTitle}</a>{(isVolume ? "<ol>" : "</li>")}");
            ncx.Append($"<navPoint id=\"n{id}\"><navLabel><text>{chapterTitle}</text></navLabel><content src=\"{file}\"/>{(isVolume ? "" : "</navPoint>")}");
            open |= isVolume;
        }
        if (open) { nav.Append("</ol></li>"); ncx.Append("</navPoint>"); }
        var creator = author is null ? "" : $"<dc:creator>{author}</dc:creator>";
        // nav.xhtml and toc.ncx are declared in the manifest from the start but are kept out of
        // the spine.
        files.Add(("nav.xhtml", $"""<?xml version="1.0"?><html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><body><nav epub:type="toc"><ol>{nav}</ol></nav></body></html>"""));
        files.Add(("toc.ncx", $"""<?xml version="1.0"?><ncx xmlns="http://www.daisy.org/z3986/2005/ncx/" version="2005-1"><navMap>{ncx}</navMap></ncx>"""));
        // The identifier's id matches unique-identifier, and the spine's toc attribute points at
        // the ncx manifest item.
        return Epub(Path.Combine(folder, name), $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="uid"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:identifier id="uid">{identifier}</dc:identifier><dc:title>{title}</dc:title>{creator}<dc:language>en</dc:language></metadata><manifest>{manifest}</manifest><spine toc="ncx">{itemrefs}</spine></package>""", [.. files]);
    }

    /// <summary>
    /// A PalmDB MOBI, its title and text in code page 65001 (UTF-8) or 1252, with two
    /// PalmDoc-compressed text records, split inside the last character. Each ' x' pair is stored
    /// as the one byte 'x' ^ 0x80 and a byte above 0x7F behind 0x01, as PalmDoc does. After its
    /// text each record holds the bytes of a character running on into the next record, then one
    /// more trailing entry.
    /// </summary>
    private static byte[] Mobi(string title, byte[] bytes, int codePage)
    {
        // The first record gets every byte but the last, and the second record gets only the last
        // byte. With UTF-8 text the last character takes more than one byte, so it is cut between
        // the two records.
        var split = bytes.Length - 1;
        // This is record one's run-on entry. For UTF-8 it holds bytes[split], the byte that record
        // two starts with, followed by the closing byte 0x01. For 1252 the last character is a
        // single byte, so nothing runs on and only 0x00 is written.
        byte[] overlap = codePage == 1252 ? [0x00] : [bytes[split], 0x01];
        // Both records end with the same extra two-byte trailing entry, placed after record one's
        // run-on entry or after record two's empty 0x00 entry.
        byte[][] records = [[.. Compress(bytes[..split]), .. overlap, 0xEE, 0x82], [.. Compress(bytes[split..]), 0x00, 0xEE, 0x82]];

        // The encoding matches the code page written at offset 28; for ASCII titles Latin1 and
        // 1252 give the same bytes.
        var name = codePage == 1252 ? Encoding.Latin1.GetBytes(title) : Encoding.UTF8.GetBytes(title);
        // 248 is 16 bytes of PalmDoc header plus the 232-byte MOBI header, so the full name sits
        // right after the MOBI header, at the offset written at 84.
        var record0 = new byte[248 + name.Length];
        BigEndian(record0, 0, 2, 2);                         // PalmDoc compression
        // This is the uncompressed text length. The records hold compressed bytes plus trailing
        // entries, so their own lengths differ from it.
        BigEndian(record0, 4, bytes.Length, 4);
        BigEndian(record0, 8, records.Length, 2);
        BigEndian(record0, 10, 4096, 2);
        "MOBI"u8.CopyTo(record0.AsSpan(16));
        BigEndian(record0, 20, 232, 4);                      // MOBI header length
        BigEndian(record0, 28, codePage, 4);
        BigEndian(record0, 84, 248, 4);                      // full name offset and length
        BigEndian(record0, 88, name.Length, 4);
        BigEndian(record0, 92, 0x09, 4);                     // English
        BigEndian(record0, 242, 3, 2);                       // run-on character and one entry
        name.CopyTo(record0, 248);

        // A 78-byte PalmDB header, one 8-byte entry for each of the three records and two padding
        // bytes, 104 bytes in all.
        var header = new byte[78 + 3 * 8 + 2];
        Encoding.ASCII.GetBytes("TestBook").CopyTo(header, 0);
        "BOOKMOBI"u8.CopyTo(header.AsSpan(60));
        BigEndian(header, 76, 3, 2);
        // Each record entry starts with its 4-byte offset and leaves its other four bytes zero.
        // With a one-byte UTF-8 title, record0 is 249 bytes long, so the offsets are 104, 353, and
        // 353 plus record one's length.
        BigEndian(header, 78, header.Length, 4);
        BigEndian(header, 86, header.Length + record0.Length, 4);
        BigEndian(header, 94, header.Length + record0.Length + records[0].Length, 4);
        return [.. header, .. record0, .. records[0], .. records[1]];
    }

    /// <summary>
    /// Encodes PalmDoc without back-references. For example, " a" (0x20 0x61) becomes the single
    /// byte 0xE1, and a lone 0x97 becomes 0x01 0x97. A space followed by a byte outside 0x40–0x7F,
    /// or a space at the end, stays a plain 0x20.
    /// </summary>
    private static byte[] Compress(byte[] plain)
    {
        var compressed = new List<byte>();
        for (var i = 0; i < plain.Length; i++)
        {
            // The ++i consumes the byte after the space so that it is not emitted again.
            if (plain[i] == ' ' && i + 1 < plain.Length && plain[i + 1] is >= 0x40 and < 0x80)
                compressed.Add((byte)(plain[++i] ^ 0x80));
            else if (plain[i] >= 0x80)
                compressed.AddRange([0x01, plain[i]]);
            else
                compressed.Add(plain[i]);
        }
        return [.. compressed];
    }

    /// <summary>
    /// Writes the low size bytes of value, most significant first, and drops any higher bits; for
    /// example, 4096 with size 2 becomes 0x10 0x00.
    /// </summary>
    private static void BigEndian(byte[] target, int offset, int value, int size)
    {
        for (var i = 0; i < size; i++)
            target[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
    }

    private static void Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        // Create mode makes a new file and throws if one already exists at path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // Each entry stream is disposed before the next entry is created, because Create mode
            // allows only one entry to be open for writing at a time.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    /// <summary>
    /// The rootfile path must match the OEBPS/content.opf entry that Epub writes.
    /// </summary>
    private const string Container =
        """<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>""";

    /// <summary>
    /// GetBytes emits no byte-order mark, so EPUB and ZIP entries start directly with their
    /// content.
    /// </summary>
    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// A 1×1 PNG.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
}
