using System;

namespace CyveRel.Services.Ebook.SpacedRepetition;

/// <summary>Ebbinghaus 间隔重复引擎接口，计算下次复习时间和掌握等级。</summary>
public interface ISpacedRepetitionEngine
{
    /// <summary>
    /// 根据当前等级和复习动作（Pass/Fail/UnfinishedFail/Skip/Mark）计算新等级。
    /// </summary>
    int? CalcLevel(
        int? currentLevel,
        DateTime lastUpdate,
        DateTime nextReviewTime,
        SrAction action,
        int passedTimes,
        int failedTimes,
        int schemeId /* 1=Standard, 2=HalfNormal, 3=Lenient */ = 1);

    /// <summary>
    /// 根据等级变化和复习动作计算下次复习时间。
    /// pass 时：等级从无→0 时使用 10 分钟间隔，等级未升高时使用 3 天间隔，否则指数间隔。
    /// fail 时：等级重置为 0，间隔 10 分钟。
    /// mark 时：从 min 开始注册/重置，间隔同 pass。
    /// skip 时：更新为现在时间。
    /// </summary>
    DateTime CalcNextReviewTime(
        int? oldLevel,
        int? newLevel,
        SrAction action,
        DateTime oldNrt,
        int schemeId = 1);
}

/// <summary>
/// Skip only moves the review time to now. Mark registers or resets a word, and UnfinishedFail is a
/// separate action from Fail. Clear forgets the word's progress and Delete removes the word; both set
/// the review time to now.
/// </summary>
public enum SrAction { Pass, Fail, UnfinishedFail, Skip, Mark, Clear, Delete }
