/*
 * Immutable record that holds the separate prompt texts for a client prompt module, along with
 * tone and pronunciation settings.
 */
namespace LiveCaptionsTranslator.commercial;

public sealed record ClientPromptModuleRuntime(
    string BasePrompt,
    string GamePrompt,
    string LanguagePrompt,
    string TerminologyPrompt,
    string ContextPrompt,
    string OutputPrompt,
    string Tone,
    string TonePrompt,
    string Pronunciation,
    string PronunciationPrompt,
    string? SourceLanguagePrompt = "",
    string? CommonBasePrompt = null);
