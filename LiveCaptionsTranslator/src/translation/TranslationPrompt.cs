using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// The system and user messages a chat-style provider sends. They come from the request's composed
/// prompt; a request built without one is composed here from the default profile of its direction.
/// </summary>
public static class TranslationPrompt
{
    public static string BuildSystemPrompt(TranslationRequest request) => Composed(request).SystemPrompt;

    public static string BuildUserPrompt(TranslationRequest request) => Composed(request).UserPrompt;

    private static ComposedTranslationPrompt Composed(TranslationRequest request) =>
        request.ComposedPrompt ?? TranslationPromptComposer.Compose(
            request,
            TranslationPromptCatalog.NormalizeOrDefault(null, request.Direction == TranslationDirection.SelfToRoomLanguage));
}
