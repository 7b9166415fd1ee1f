/*
 * Declares synchronous resolution of the translation AI profile to use.
 */
namespace CyveRel.Services.Translation;

public interface ITranslationAiProfileResolver
{
    TranslationAiProfile Resolve();
}
