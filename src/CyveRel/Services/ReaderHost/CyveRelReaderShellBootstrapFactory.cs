/*
 * Builds the reader shell's starting state: a reader book id, the source language, one EasyRead
 * target, the list of targets, the stored EasyRead mode and an initial scroll mode. Targets are
 * derived from the source language, native language, second language and current culture.
 */
using NextUI.Core;
using NextUI.Core.Services;
using CyveRel.Ebook.Core;
using CyveRel.Services.Ebook;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelReaderShellBootstrapFactory : IReaderShellBootstrapFactory
{
    private readonly IEbookLibraryService _libraryService;
    private readonly IAppSettingsService _appSettings;
    private readonly ILocaleState _locale;

    public CyveRelReaderShellBootstrapFactory(
        IEbookLibraryService libraryService,
        IAppSettingsService appSettings,
        ILocaleState locale)
    {
        _libraryService = libraryService;
        _appSettings = appSettings;
        _locale = locale;
    }

    public async Task<ReaderShellBootstrap> CreateAsync(
        string contentType,
        string contentId,
        int chapterIndex,
        ReaderContent content,
        BookInfo? book,
        CancellationToken ct = default)
    {
        var readerBookId = ReaderShellContentHelper.BuildReaderBookId(contentType, contentId);
        // Content without a source language is treated as English, and that default feeds every
        // language choice below.
        var sourceLanguage = string.IsNullOrWhiteSpace(content.SourceLanguage) ? "en" : content.SourceLanguage;
        var targetLanguage = LanguageDisplayHelper.ResolveTranslationLanguage(
            sourceLanguage,
            _appSettings.NativeLanguage,
            _appSettings.SecondLanguage,
            _locale.CultureName);

        // A blank resolved target falls back to zh. Otherwise the tag is normalized, keeping the
        // raw value if normalization gives null, and is then converted to an EasyRead code.
        var easyReadTargetLanguage = string.IsNullOrWhiteSpace(targetLanguage)
            ? "zh"
            : NxReader.Core.Services.ReaderShellContentHelper.GetEasyReadLangCode(
                LanguageDisplayHelper.Normalize(targetLanguage) ?? targetLanguage);

        // Each resolved language gets the same normalize-and-convert step, and duplicates are
        // dropped ignoring case, so ZH and zh count once. An empty list then receives the single
        // target, so the list is never empty.
        var targetLanguages = LanguageDisplayHelper
            .ResolveTranslationLanguages(
                sourceLanguage,
                _appSettings.NativeLanguage,
                _appSettings.SecondLanguage,
                _locale.CultureName)
            .Select(t => NxReader.Core.Services.ReaderShellContentHelper.GetEasyReadLangCode(
                LanguageDisplayHelper.Normalize(t) ?? t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (targetLanguages.Count == 0)
        {
            targetLanguages.Add(easyReadTargetLanguage);
        }

        // The mode is read by reader book id, the same key the preferences host writes with.
        var easyReadMode = await _libraryService.GetBookEasyReadModeAsync(readerBookId, ct);
        return new ReaderShellBootstrap(
            contentType,
            contentId,
            readerBookId,
            chapterIndex,
            content,
            book,
            sourceLanguage,
            easyReadTargetLanguage,
            easyReadMode,
            ReaderShellContentHelper.ResolveInitialScrollMode(contentType, contentId),
            targetLanguages);
    }
}
