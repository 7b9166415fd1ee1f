/*
 * Looks up a word's dictionary entry for the reader. It picks a source and target language from
 * the request and app settings, resolves the AI profile named "dictionary", calls the EasyRead
 * dictionary service with both, and copies the answer into the reader's result type.
 * ResolveDefinitionLangPair chooses the languages, using ResolvePreferredTargetLanguage and
 * NormalizeEasyReadLanguage. A null from the service ends the lookup with null.
 */
using NextUI.Core;
using NextUI.Core.Services;
using CyveRel.Ebook.Core;
using CyveRel.Services.EasyRead;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;

namespace CyveRel.Services.ReaderHost;

public sealed class CyveRelDictionaryPlugin : IReaderDictionaryPlugin
{
    private readonly IEasyReadDictService _dictionary;
    private readonly IAiWorkflowProfileResolver _aiWorkflowProfileResolver;
    private readonly IAppSettingsService _appSettings;
    private readonly ILocaleState _locale;

    public CyveRelDictionaryPlugin(
        IEasyReadDictService dictionary,
        IAiWorkflowProfileResolver aiWorkflowProfileResolver,
        IAppSettingsService appSettings,
        ILocaleState locale)
    {
        _dictionary = dictionary;
        _aiWorkflowProfileResolver = aiWorkflowProfileResolver;
        _appSettings = appSettings;
        _locale = locale;
    }

    public async Task<ReaderDictionaryLookupResult?> LookupAsync(ReaderDictionaryLookupRequest request, CancellationToken ct = default)
    {
        // A blank word returns null before any language or profile work, so no dictionary call is
        // made for it.
        if (string.IsNullOrWhiteSpace(request.Word))
        {
            return null;
        }

        var (sourceLanguage, targetLanguage) = ResolveDefinitionLangPair(request);

        // Nothing is cached by this plugin; each lookup asks the resolver for the profile again.
        var profile = _aiWorkflowProfileResolver.Resolve("dictionary");
        var result = await _dictionary.GetWordAsync(
            request.Word,
            sourceLanguage,
            targetLanguage,
            profile.ApiKey,
            profile.Endpoint,
            profile.ModelId,
            ct);
        if (result is null)
        {
            return null;
        }

        return new ReaderDictionaryLookupResult
        {
            Headword = result.Hw,
            Phonetic = result.Phonetic,
            Definition = result.Def,
            FirstDefinition = result.FirstDef,
            KrankKey = result.KrankKey,
            Level = result.Level,
            ReferenceId = result.RefId,
            IsProperNoun = result.IsPropNoun,
            FrequencyRank = result.FreqRank
        };
    }

    /// <summary>
    /// An explicit target wins outright, and the request's source language is kept with it. With no
    /// word language, the target comes from ResolvePreferredTargetLanguage. Otherwise the word's
    /// own language becomes the source, and the target is the first of native language, second
    /// language and preferred target that is not in the word's language family. Example: word
    /// language fr with native zh gives (fr, zh). If every candidate shares the word's family, en
    /// falls back to (en, zh) and any other language x to (x, en).
    /// </summary>
    private (string Source, string Target) ResolveDefinitionLangPair(ReaderDictionaryLookupRequest request)
    {
        var source = NormalizeEasyReadLanguage(request.SourceLanguage) ?? "en";
        var explicitTarget = NormalizeEasyReadLanguage(request.TargetLanguage);
        if (!string.IsNullOrWhiteSpace(explicitTarget))
        {
            return (source, explicitTarget);
        }

        if (string.IsNullOrWhiteSpace(request.WordLanguage))
        {
            return (source, ResolvePreferredTargetLanguage(source));
        }

        var wordLang = NormalizeEasyReadLanguage(request.WordLanguage) ?? source;
        var candidates = new[]
        {
            _appSettings.NativeLanguage,
            _appSettings.SecondLanguage,
            ResolvePreferredTargetLanguage(source)
        };

        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && !LanguageDisplayHelper.IsSameLanguageFamily(wordLang, candidate))
            {
                return (wordLang, NormalizeEasyReadLanguage(candidate) ?? "en");
            }
        }

        return wordLang == "en" ? (wordLang, "zh") : (wordLang, "en");
    }

    private string ResolvePreferredTargetLanguage(string sourceLanguage)
    {
        var resolved = NormalizeEasyReadLanguage(LanguageDisplayHelper.ResolveTranslationLanguage(
            sourceLanguage,
            _appSettings.NativeLanguage,
            _appSettings.SecondLanguage,
            _locale.CultureName));
        // When the helper resolves nothing, en sources default to zh and every other source to en.
        return resolved ?? (sourceLanguage == "en" ? "zh" : "en");
    }

    private static string? NormalizeEasyReadLanguage(string? rawLanguage)
    {
        var normalized = LanguageDisplayHelper.Normalize(rawLanguage);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        // Tags starting with zh- are returned whole, so zh-TW and zh-CN stay distinct. Other tags
        // go through GetPrimarySubtag, and blank results are returned unchanged.
        if (normalized.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        return LanguageDisplayHelper.GetPrimarySubtag(normalized);
    }
}
