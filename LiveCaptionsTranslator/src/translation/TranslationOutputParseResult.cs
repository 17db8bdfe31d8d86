/*
 * Carries the parsed output pieces plus flags for structured parsing, warnings and completeness.
 */
namespace LiveCaptionsTranslator.translation;

public sealed record TranslationOutputParseResult(
    string Translation,
    string Pronunciation,
    string SpeechText,
    bool ParsedStructuredOutput,
    bool ParseWarning,
    string FinalOriginal = "",
    bool TranslationComplete = false);
