/*
 * Produces a 300×450 SVG cover from a book's title and id and caches it as a file. Background and
 * border colors come from the SHA-256 of the id. FormatTitle picks a font size, and WrapText
 * splits the title into lines, each emitted as an escaped, centered text element. The cache file
 * name depends only on the id, so once a file exists it is returned as is, even if the title has
 * changed since.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyveRel.Services.Ebook;

/// <summary>
/// 書籍タイトルと bookId を情報源とした決定論的 SVG フォールバック表紙生成器。
/// 同一 (title, bookId) ペアに対しては常に同じ出力を返す。
/// EPUB 埋め込みカバーが利用不可の場合に使用する。
///
/// 設計方針:
/// - SHA256(bookId) の先頭バイトを色相・彩度・明度に使い、書籍ごとに固有の色を生成する
/// - タイトルを文字数に応じて 1〜3 行にワードラップして SVG <text> 要素に配置する。
///   （1行20文字以下なら24px、21〜40文字なら18px2行、41文字以上なら14px3行）
/// - フォント: 'Segoe UI', 'Helvetica Neue', Arial, sans-serif の順で指定する
/// </summary>
public static class FallbackCoverGenerator
{
    /// <summary>
    /// SVG 文字列を生成し、キャッシュディレクトリに保存してファイルパスを返す。
    /// </summary>
    public static async Task<string> GenerateAndSaveAsync(string title, string bookId, string cacheDir)
    {
        // キャッシュキー: SHA256(bookId + "|fallback-cover") の hex + ".svg"
        var keyInput = bookId + "|fallback-cover";
        var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(keyInput));
        var keyHex = Convert.ToHexString(keyBytes).ToLowerInvariant();
        // The name is the 64 lowercase hex digits of the hash followed by .svg, inside cacheDir.
        var outputPath = Path.Combine(cacheDir, $"{keyHex}.svg");

        // 既にキャッシュにあればそれを返す
        if (File.Exists(outputPath))
        {
            return outputPath;
        }

        // Reached only on a cache miss; the title is used only from here on.
        var svg = GenerateSvg(title, bookId);

        // The directory is created only when a file is written; File.Exists simply returns false
        // when the directory is missing.
        Directory.CreateDirectory(cacheDir);
        await File.WriteAllTextAsync(outputPath, svg, Encoding.UTF8);

        return outputPath;
    }

    /// <summary>
    /// SVG 文字列を生成する（テスト可能な純粋関数）。
    /// </summary>
    internal static string GenerateSvg(string title, string bookId)
    {
        // bookId の SHA256 先頭2バイトで色相（0-359度）
        var bookIdBytes = SHA256.HashData(Encoding.UTF8.GetBytes(bookId));
        // Reads the first two hash bytes as a big-endian number from 0 to 65535 and folds it onto
        // the color wheel; for example, bytes 0x01 and 0x2C give 300, so the hue is 300.
        var hue = (bookIdBytes[0] << 8 | bookIdBytes[1]) % 360;

        var saturation = 40 + (bookIdBytes[2] % 20); // 40-59%
        var lightness = 35 + (bookIdBytes[3] % 15);  // 35-49%

        var baseColor = $"hsl({hue}, {saturation}%, {lightness}%)";
        // The border uses the same hue and saturation, 15 points lighter and capped at 70; a
        // lightness of 40 gives 55.
        var topColor = $"hsl({hue}, {saturation}%, {Math.Min(lightness + 15, 70)}%)";

        // タイトルのフォーマット
        var (lines, fontSize) = FormatTitle(title);

        // SVG 中央揃えのテキスト要素を生成
        var textElements = new StringBuilder();
        const int pageWidth = 300;
        const int pageHeight = 450;
        const int textCenterX = pageWidth / 2;
        const int textCenterY = 195;
        const int lineHeight = 8;
        var totalTextHeight = lines.Count * (fontSize + lineHeight);
        // Vertical layout uses integer math. For two 18px lines the block height is 2 × (18 + 8) =
        // 52, so the first baseline is 195 − 26 + 18 = 187 and the second is 213.
        var textStartY = textCenterY - (totalTextHeight / 2) + fontSize;

        foreach (var line in lines)
        {
            textElements.AppendLine($"    <text x=\"{textCenterX}\" y=\"{textStartY}\" text-anchor=\"middle\" fill=\"white\" font-family=\"'Segoe UI', 'Helvetica Neue', Arial, sans-serif\" font-size=\"{fontSize}\" font-weight=\"600\">{EscapeXml(line)}</text>");
            textStartY += fontSize + lineHeight;
        }

        // In this raw string the $$ prefix makes single braces literal and double braces
        // interpolate; the common leading indentation, up to the closing quotes, is removed.
        return $$"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{{pageWidth}}" height="{{pageHeight}}" viewBox="0 0 {{pageWidth}} {{pageHeight}}">
              <rect width="{{pageWidth}}" height="{{pageHeight}}" rx="8" ry="8" fill="{{baseColor}}"/>
              <rect x="12" y="12" width="{{pageWidth - 24}}" height="{{pageHeight - 24}}" rx="4" ry="4" fill="none" stroke="{{topColor}}" stroke-width="1.5" opacity="0.6"/>
            {{textElements}}
            </svg>
            """;
    }

    /// <summary>
    /// タイトルを行に分割し、フォントサイズを決定する。
    /// </summary>
    private static (List<string> lines, int fontSize) FormatTitle(string title)
    {
        // 空白をトリムし、先頭・末尾の空白を除去
        title = title.Trim();

        // Length counts UTF-16 code units of the trimmed title, so a title of 20 units or fewer
        // becomes a single 24px line.
        if (title.Length <= 20)
        {
            return ([title], 24);
        }

        if (title.Length <= 40)
        {
            // A title of 21 to 40 units with no spaces still comes back from WrapText as one line,
            // now at 18px.
            return (WrapText(title, 2), 18);
        }

        // 41文字以上は3行。最大3行に切り詰め、超過分は「...」を末尾に追加
        var lines = WrapText(title, 3);

        if (lines.Count > 3)
        {
            lines = lines.Take(3).ToList();

            // 3行目の末尾に ... を追加して文字数調整
            var lastLine = lines[2];
            if (lastLine.Length > 3)
            {
                lines[2] = lastLine[..^3] + "...";
            }
            else
            {
                lines[2] = "...";
            }
        }

        return (lines, 14);
    }

    /// <summary>
    /// テキストを最大行数に収まるようにワードラップする。
    /// 日本語文字（漢字・ひらがな・カタカナ）はアルファベットのようにスペースで区切られないため、
    /// スペースを含まないテキストは分割せず1行のまま返す。
    /// </summary>
    private static List<string> WrapText(string text, int maxLines)
    {
        // 半角スペースでスプリットし、空のトークンを除いて取得
        var words = text.Split([' '], StringSplitOptions.RemoveEmptyEntries);

        // スペース区切りの語が1つ以下かどうかを判定
        var hasJapanese = words.Length <= 1;

        // Split only breaks on the ASCII space, so text separated by tabs or other whitespace is
        // also treated as a single word here.
        if (hasJapanese)
        {
            // スペースなしテキスト（純 CJK など）は分割せず1行として返す
            return [text];
        }

        // The target length per line is the total length divided by the line count, rounded up; a
        // 30-character title over 2 lines aims for 15.
        var targetLength = (int)Math.Ceiling((double)text.Length / maxLines);
        var results = new List<string>();
        var current = new StringBuilder();

        foreach (var word in words)
        {
            // Starts a new line when the next word would push past the target, but only while
            // fewer than maxLines − 1 lines are finished; later words all go on the last line,
            // which can therefore exceed the target. For The Quick Brown Fox Jumps Over with
            // target 15, adding Fox would make 19, giving The Quick Brown and Fox Jumps Over.
            if (current.Length > 0 && current.Length + 1 + word.Length > targetLength && results.Count < maxLines - 1)
            {
                results.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0)
                current.Append(' ');
            current.Append(word);
        }

        if (current.Length > 0)
            results.Add(current.ToString());

        return results;
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities, so title
    /// characters do not end the text element or start new markup.
    /// </summary>
    private static string EscapeXml(string value) =>
        System.Security.SecurityElement.Escape(value) ?? value;
}
