/*
 * Declares batch classification of uncertain page elements as noise or not, given the article
 * title and an optional domain as context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRel.Services.WebReader.Cleaning;

public interface IAiContentCleaner
{
    /// 批量判定不确定元素是否为噪音。
    /// 返回 Dictionary<cleanElementId, isNoise>。
    /// 网络不可用或 API 调用失败时，返回空字典。
    Task<IReadOnlyDictionary<int, bool>> ClassifyAsync(
        IReadOnlyList<UncertainElement> elements,
        string articleTitle,
        string? domain,
        CancellationToken ct = default);
}
