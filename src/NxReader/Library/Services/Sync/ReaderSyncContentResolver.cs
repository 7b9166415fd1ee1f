/*
 * Turns a Reader book id into a sync content descriptor and, in reverse, picks the Reader book id
 * for a synced content item. DescribeAsync loads the book and its first chapter from
 * IBookContentProvider, then builds signatures, a metadata JSON snapshot and a binding location
 * under the reader_content provider. ResolveReaderBookIdAsync gathers candidate ids from
 * reader_content bindings and the item's metadata JSON, describes each in turn and returns the
 * first whose descriptor passes MatchesBinding. The readerBookId field written into the metadata
 * JSON is the same field read back by TryGetReaderBookIdFromMetadata.
 */
using System.Text.Json;
using CyveRel.Services.Ebook.FormatAdapters;
using NxReader.Core.Contracts;

namespace NxReader.Library.Services.Sync;

/// <summary>
/// 从 Reader 书籍数据桥接出统一的 Sync 内容描述。
/// </summary>
public sealed class ReaderSyncContentResolver : IReaderSyncContentResolver
{
    /// <summary>
    /// Written as the provider of each binding location that DescribeAsync returns, and used to
    /// filter bindings when resolving, so both directions agree.
    /// </summary>
    public const string Provider = "reader_content";

    private readonly IServiceProvider _services;

    public ReaderSyncContentResolver(IServiceProvider services)
    {
        _services = services;
    }

    public async Task<ReaderSyncContentDescriptor?> DescribeAsync(string readerBookId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(readerBookId))
        {
            return null;
        }

        // 1. 拿到 IBookContentProvider 并加载书籍元信息（标题、作者、语言、章节数）
        var provider = _services.GetService(typeof(IBookContentProvider)) as IBookContentProvider;
        if (provider == null)
        {
            return null;
        }

        var book = await provider.GetBookAsync(readerBookId, cancellationToken).ConfigureAwait(false);
        if (book == null)
        {
            return null;
        }

        // 2. 尝试从首章内容计算 normalized text hash（用于内容去重/跨设备匹配）
        var firstChapterIndex = book.Chapters.Count > 0 ? book.Chapters[0].Index : 0;
        var firstChapterHtml = await provider.GetChapterHtmlAsync(readerBookId, firstChapterIndex, cancellationToken).ConfigureAwait(false);
        var normalizedTextHash = LibraryContentIdentityService.ComputeNormalizedTextHash(firstChapterHtml);

        // 3. 根据 URI/扩展名检测文件格式
        var detectedFormat = FormatConversions.DetectFormat(readerBookId);
        // Unknown formats give a null Format, which also appears as null in the metadata JSON.
        var formatText = detectedFormat == DocumentFormat.Unknown ? null : detectedFormat.ToString();
        var kind = LibraryContentIdentityService.GetBookKind(detectedFormat);

        // 4. 构建多信号签名列表（text hash、URI、metadata triplet）
        var signatures = new List<LibraryContentSignatureInput>();
        if (!string.IsNullOrWhiteSpace(normalizedTextHash))
        {
            // Weights are 90, 60 and 10 for the text hash, path and metadata triplet, and only the
            // text hash gets true as the last argument. Each signature is added only when its
            // value is non-blank.
            signatures.Add(new LibraryContentSignatureInput("normalized_text_hash", normalizedTextHash, 90, true));
        }

        var normalizedUri = LibraryContentIdentityService.NormalizeSimple(readerBookId);
        if (!string.IsNullOrWhiteSpace(normalizedUri))
        {
            signatures.Add(new LibraryContentSignatureInput("provider_relative_path", normalizedUri, 60, false));
        }

        var metadataTriplet = LibraryContentIdentityService.BuildMetadataTriplet(book.Title, book.Author, book.Language);
        if (!string.IsNullOrWhiteSpace(metadataTriplet))
        {
            signatures.Add(new LibraryContentSignatureInput("metadata_triplet", metadataTriplet, 10, false));
        }

        // 5. 序列化一套包含 reader 元信息的快照 JSON，下游广泛消化
        var metadataJson = JsonSerializer.Serialize(new
        {
            readerBookId,
            title = book.Title,
            author = book.Author,
            language = book.Language,
            format = formatText,
            chapterCount = book.Chapters.Count
        });

        // Source is fixed to "reader", and the binding location repeats readerBookId in both its
        // second and third arguments.
        return new ReaderSyncContentDescriptor(
            readerBookId,
            kind,
            book.Title,
            book.Author,
            book.Language,
            formatText,
            "reader",
            metadataJson,
            normalizedTextHash,
            signatures,
            new ResolvedContentBindingLocation(Provider, readerBookId, readerBookId));
    }

    public async Task<string?> ResolveReaderBookIdAsync(
        IReadOnlyList<ContentBindingSyncEntity> bindings,
        LibraryContentItemEntity contentItem,
        CancellationToken cancellationToken = default)
    {
        // 快速跳过：既无候选绑定又没有本地 metadata 引用时直接返回
        if (bindings.Count == 0 &&
            string.IsNullOrWhiteSpace(TryGetReaderBookIdFromMetadata(contentItem)))
        {
            return null;
        }

        // 从所有候选来源收集 ReaderBookId：binding 的 ProviderItemId/RelativePath + 本地 metadata
        var candidates = bindings
            .Where(binding => string.Equals(binding.Provider, Provider, StringComparison.Ordinal))
            .SelectMany(binding => new[] { binding.ProviderItemId, binding.RelativePath })
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Append(TryGetReaderBookIdFromMetadata(contentItem))
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // 逐个候选通过内容提供器获取 descriptor，并用 normalized text hash 精确匹配 binding
        foreach (var candidate in candidates)
        {
            // Candidates keep binding order, with ProviderItemId before RelativePath and the
            // metadata id last, and Distinct keeps the first occurrence. For example,
            // ProviderItemId a.epub, RelativePath a.epub and metadata b.epub give a.epub, then
            // b.epub.
            cancellationToken.ThrowIfCancellationRequested();
            // Each attempt loads the book and its first chapter again, so the cost grows with the
            // number of candidates.
            var descriptor = await DescribeAsync(candidate, cancellationToken).ConfigureAwait(false);
            if (descriptor != null && MatchesBinding(descriptor, bindings, contentItem))
            {
                return descriptor.ReaderBookId;
            }
        }

        return null;
    }

    private static bool MatchesBinding(
        ReaderSyncContentDescriptor descriptor,
        IReadOnlyList<ContentBindingSyncEntity> bindings,
        LibraryContentItemEntity contentItem)
    {
        // 匹配策略：优先用 normalized text hash 精确匹配 binding 的 ExactHash，退化到 identity 字段匹配
        var matchesCurrentBinding = bindings.Any(binding =>
            string.Equals(binding.Provider, Provider, StringComparison.Ordinal)
            && ((!string.IsNullOrWhiteSpace(binding.ExactHash)
                 && !string.IsNullOrWhiteSpace(descriptor.NormalizedTextHash)
                 && string.Equals(
                     LibraryContentIdentityService.NormalizeSimple(binding.ExactHash),
                     LibraryContentIdentityService.NormalizeSimple(descriptor.NormalizedTextHash),
                     StringComparison.Ordinal))
                || string.Equals(binding.ProviderItemId, descriptor.ReaderBookId, StringComparison.Ordinal)
                || string.Equals(binding.RelativePath, descriptor.ReaderBookId, StringComparison.Ordinal)));

        // Hashes are compared after NormalizeSimple on both sides. Every candidate comes from a
        // reader_content binding's ProviderItemId or RelativePath, or from the metadata id checked
        // below. So any candidate whose book loads is accepted by one of these checks.
        if (matchesCurrentBinding)
        {
            return true;
        }

        // 兜底：跨设备场景下 binding 可能还不存在，退而求其次用本地 metadata 的 ReaderBookId 判断是否相同
        return string.Equals(
            TryGetReaderBookIdFromMetadata(contentItem),
            descriptor.ReaderBookId,
            StringComparison.Ordinal);
    }

    private static string? TryGetReaderBookIdFromMetadata(LibraryContentItemEntity? contentItem)
    {
        // 从 LibraryContentItem 的 MetadataJson 中安全提取 readerBookId 字段（允许 null/无效 JSON）
        if (contentItem == null || string.IsNullOrWhiteSpace(contentItem.MetadataJson))
        {
            return null;
        }

        try
        {
            // Invalid JSON throws from Parse, and the empty catch turns that into null, as happens
            // for a missing or non-string readerBookId.
            using var document = JsonDocument.Parse(contentItem.MetadataJson);
            if (document.RootElement.TryGetProperty("readerBookId", out var readerBookIdElement)
                && readerBookIdElement.ValueKind == JsonValueKind.String)
            {
                return readerBookIdElement.GetString();
            }
        }
        catch
        {
        }

        return null;
    }
}
