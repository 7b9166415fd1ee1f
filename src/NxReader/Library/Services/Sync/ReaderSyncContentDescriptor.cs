namespace NxReader.Library.Services.Sync;

/// <summary>
/// 从 Reader 的内容提供器解析出的同步内容描述。
/// 组装了 ReaderSyncContentResolver 从 Reader 数据中抽取的 identity 和 metadata。
/// </summary>
public sealed record ReaderSyncContentDescriptor(
    string ReaderBookId,
    string Kind,
    string? Title,
    string? Author,
    string? Language,
    string? Format,
    string Source,
    string MetadataJson,
    string? NormalizedTextHash,
    IReadOnlyList<LibraryContentSignatureInput> Signatures,
    ResolvedContentBindingLocation Binding);
