/*
 * Contract for dictionary lookup providers, with single-word, batch and end-to-end
 * segment-and-translate modes keyed by a source and target language. A caller can pick among
 * providers with CanHandle and Priority. Every method accepts optional AI key, endpoint and model
 * values, and a provider may ignore them, as NxNlpDictionaryProvider does.
 */
using CyveRel.Ebook.Core;
using CyveRel.Services.EasyRead.Models;

namespace CyveRel.Services.EasyRead;

/// <summary>
/// 詞典查詢 Provider 介面。支援批次與單字兩種查詢模式。
/// </summary>
public interface IEasyReadDictionaryProvider
{
    /// <summary>
    /// 批次查詢多個單字。
    /// </summary>
    Task<Dictionary<string, DictionaryEntry>> BatchLookupAsync(
        IReadOnlyList<string> words,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default);

    /// <summary>
    /// 單一單字查詢。
    /// </summary>
    Task<DictionaryEntry?> LookupAsync(
        string word,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default);

    /// <summary>
    /// 端到端模式：傳入原文全文，自動分詞/標註/查詢，
    /// 回傳鍵為原文中出現的原形（raw form）。
    /// 預設實作回傳空結果，由支援此模式的 provider 覆寫。
    /// </summary>
    Task<Dictionary<string, DictionaryEntry>> SegmentAndTranslateAsync(
        string text,
        string sourceLang,
        string targetLang,
        string? aiApiKey = null,
        string? aiEndpoint = null,
        string? aiModel = null,
        CancellationToken ct = default)
    {
        // This default returns a new empty dictionary, so a provider that does not override it
        // yields no entries instead of failing; callers cannot tell an unsupported mode from no
        // matches.
        return Task.FromResult(new Dictionary<string, DictionaryEntry>());
    }

    /// <summary>
    /// 此 provider 是否能處理指定語言對。
    /// </summary>
    bool CanHandle(string sourceLang, string targetLang);

    /// <summary>
    /// 優先順序，數字越大越優先。
    /// </summary>
    int Priority { get; }
}
