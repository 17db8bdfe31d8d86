namespace LiveCaptionsTranslator.commercial;

// Typed client-side view of the backend translation runtime.
public sealed record ClientTranslationRuntime(
    string Channel,
    string SourceLanguage,
    string TargetLanguage,
    bool StreamFinalResponse,
    bool PreviewInterimTranslations,
    int ContextCount,
    bool IncludeSourceContext,
    bool IncludeTranslationContext,
    bool IncludeGameContext,
    int TimeoutSeconds,
    string ModelId = "",
    bool EnableThinking = false,
    double Temperature = 0.0,
    ClientPromptModuleRuntime? Prompts = null,
    string TranslationStylePrompt = "");
