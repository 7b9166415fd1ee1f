/*
 * Defines two translation AI modes: Auto, which is the zero default, and Custom.
 */
namespace CyveRel.Services.Translation;

public enum TranslationAiMode
{
    Auto = 0,
    Custom = 1
}
