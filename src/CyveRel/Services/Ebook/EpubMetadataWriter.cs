/*
 * Rewrites title, creator, language and the cover meta in an EPUB's package (OPF) file without
 * unpacking the EPUB. The archive is opened in update mode, and META-INF/container.xml gives the
 * OPF path. The whole OPF is loaded into an XDocument, edited in memory, then written back as a
 * replacement entry with the same name. Each value is applied only when it is non-null, and
 * existing elements are found by local name whatever their namespace. Changes reach disk when the
 * archive is disposed at the end of the method.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace CyveRel.Services.Ebook;

/// <summary>
/// OPF メタデータ(title, creator, language, cover meta)を書き戻す。
/// 既存の EPUB を Update モードで開き、OPF をその場で書き換える。
/// </summary>
public static class EpubMetadataWriter
{
    /// <summary>
    /// EPUB ファイルの OPF メタデータを書き戻す。
    /// </summary>
    /// <param name="epubPath">EPUB ファイルの絶対パス</param>
    /// <param name="title">Dc:title に設定する値。null は変更しない。</param>
    /// <param name="author">Dc:creator に設定する値。null は変更しない。</param>
    /// <param name="language">Dc:language に設定する値。null は変更しない。</param>
    /// <param name="coverItemId">meta name="cover" の content に設定する manifest item の id。null は変更しない。</param>
    /// <param name="ct">キャンセルトークン</param>
    public static async Task WriteMetadataAsync(
        string epubPath,
        string? title,
        string? author,
        string? language,
        string? coverItemId,
        CancellationToken ct = default)
    {
        // EPUB(ZIP)を開いて書き込みモード
        using var archive = ZipFile.Open(epubPath, ZipArchiveMode.Update);

        // META-INF/container.xml を読んで OPF パスを取得
        var containerEntry = archive.GetEntry("META-INF/container.xml")
            ?? throw new InvalidOperationException("Invalid EPUB: missing META-INF/container.xml.");

        // Takes the full-path of the first rootfile element found anywhere in container.xml,
        // matched by local name; any further rootfiles are ignored.
        string opfPath;
        using (var containerStream = containerEntry.Open())
        {
            var containerDoc = XDocument.Load(containerStream);
            var rootFile = containerDoc.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "rootfile")
                ?.Attribute("full-path")?.Value
                ?? throw new InvalidOperationException("Invalid EPUB: missing package rootfile.");
            opfPath = rootFile;
        }

        // OPF を読み込み
        var opfEntry = archive.GetEntry(NormalizePath(opfPath))
            ?? throw new InvalidOperationException($"Invalid EPUB: missing package file '{opfPath}'.");

        XDocument opfDoc;
        // The OPF stream is read completely and closed here, before the same entry is deleted and
        // replaced further down.
        using (var opfStream = opfEntry.Open())
        {
            opfDoc = XDocument.Load(opfStream);
        }

        // Uses the first metadata element anywhere in the OPF, matched by local name, so a
        // prefixed opf:metadata also qualifies.
        var metadataElement = opfDoc.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "metadata")
            ?? throw new InvalidOperationException("Invalid EPUB: missing metadata element.");

        var dcNs = XNamespace.Get("http://purl.org/dc/elements/1.1/");

        // Null skips the field, while an empty string still writes an empty value.
        if (title is not null)
            SetOrCreateElement(metadataElement, dcNs, "title", title);

        if (author is not null)
            SetOrCreateElement(metadataElement, dcNs, "creator", author);

        if (language is not null)
            SetOrCreateElement(metadataElement, dcNs, "language", language);

        if (coverItemId is not null)
        {
            // 既存の meta[name="cover"] を探して content を更新する。
            // 存在しなければ新規作成する。
            var existingCoverMeta = metadataElement.Elements()
                .FirstOrDefault(x => x.Name.LocalName == "meta" && x.Attribute("name")?.Value == "cover");

            if (existingCoverMeta is not null)
            {
                existingCoverMeta.SetAttributeValue("content", coverItemId);
            }
            else
            {
                // A new cover meta takes the namespace of the root element, normally the OPF
                // package namespace rather than Dublin Core; if the root has no namespace, the
                // meta is created unqualified.
                var opfNs = opfDoc.Root?.Name.Namespace ?? XNamespace.None;
                metadataElement.Add(new XElement(opfNs + "meta",
                    new XAttribute("name", "cover"),
                    new XAttribute("content", coverItemId)));
            }
        }

        // 既存の OPF エントリを削除し、新しいエントリとして書き直す
        ct.ThrowIfCancellationRequested();
        // Cancellation is checked only up to here; once the old entry is deleted, the rewrite runs
        // to the end.
        opfEntry.Delete();

        // The entry is recreated under the normalized name, so an OPF path written as
        // OEBPS\content.opf is stored as OEBPS/content.opf.
        var newEntry = archive.CreateEntry(NormalizePath(opfPath), CompressionLevel.Optimal);
        using var writeStream = newEntry.Open();
        // Using declarations are disposed in reverse order, so writeStream is closed before the
        // archive and the entry's content is complete when the archive writes itself out.
        await Task.Run(() => opfDoc.Save(writeStream));
    }

    /// <summary>
    /// Matches the first direct child with this local name in any namespace; only that one is
    /// updated, and any later duplicates stay as they were.
    /// </summary>
    private static void SetOrCreateElement(XElement parent, XNamespace ns, string localName, string value)
    {
        var existing = parent.Elements()
            .FirstOrDefault(x => x.Name.LocalName == localName);

        if (existing is not null)
        {
            // Setting Value replaces all content of the element, including any child elements,
            // with a single text node.
            existing.Value = value;
        }
        else
        {
            // dc: プレフィックス付きで新規作成
            parent.Add(new XElement(ns + localName, value));
        }
    }

    private static string NormalizePath(string path)
    {
        // Only backslashes change, for example OEBPS\content.opf becomes OEBPS/content.opf; case
        // and any leading separator are kept.
        return path.Replace('\\', '/');
    }
}
