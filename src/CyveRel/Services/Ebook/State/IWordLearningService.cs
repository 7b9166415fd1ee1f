/*
 * Declares two services. One keeps per-word learning entries keyed by a reference id, and its
 * action methods take an SrAction and a scheme id from the spaced-repetition engine. The other is
 * a global wordbook keyed by the word text itself.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook.SpacedRepetition;

namespace CyveRel.Services.Ebook.State;

/// <summary>生词学习服务接口。整合间隔重复引擎与数据库持久化。</summary>
public interface IWordLearningService
{
    /// <summary>获取生词学习条目。</summary>
    Task<WordLearningEntry?> GetAsync(string refId, CancellationToken ct = default);

    /// <summary>批量获取生词学习条目。</summary>
    Task<IReadOnlyList<WordLearningEntry>> GetBatchAsync(IEnumerable<string> refIds, CancellationToken ct = default);

    /// <summary>保存生词学习条目（upsert）。</summary>
    Task SaveAsync(WordLearningEntry entry, CancellationToken ct = default);

    /// <summary>应用复习动作，自动计算新级别、下次复习时间，保存后返回更新后的条目。</summary>
    Task<WordLearningEntry> ApplyActionAsync(
        string refId, SrAction action, int passedTimes = 0, int failedTimes = 0,
        string? bookId = null, int schemeId = 1, CancellationToken ct = default);

    /// <summary>将生词标记到目标等级（自动选择 Mark 或 Pass）。</summary>
    Task<WordLearningEntry> MarkAsync(
        string refId, int? targetLevel, string? bookId = null, int schemeId = 1, CancellationToken ct = default);
}

/// <summary>全局生词本服务接口。</summary>
public interface IWordbookService
{
    /// <summary>
    /// The wordbook is addressed by the word string itself, not by the reference id that the
    /// learning entries use.
    /// </summary>
    Task<bool> ContainsAsync(string word, CancellationToken ct = default);
    /// <summary>
    /// bookId is optional; ContainsAsync and RemoveAsync take only the word, so no book id is
    /// needed to find or remove an entry.
    /// </summary>
    Task AddAsync(string word, string? bookId = null, CancellationToken ct = default);
    Task RemoveAsync(string word, CancellationToken ct = default);
    Task<IReadOnlyList<WordbookEntry>> GetAllAsync(CancellationToken ct = default);
}
