/*
 * Enums for the translation coordinator's state, the direction, errors, the provider phase, the
 * stage, the stream mode and the tone. Each enum's first member is its default: Primary,
 * TeammateToChinese, None, HttpDispatch, Idle, RealtimePreview and Natural.
 */
namespace LiveCaptionsTranslator.models;

public enum TranslationCoordinatorState
{
    Primary,
    LocalFallback,
    ProbingPrimary,
    Stopped
}

public enum TranslationDirection
{
    TeammateToChinese,
    SelfToRoomLanguage
}

public enum TranslationError
{
    None,
    Cancelled,
    CredentialsMissing,
    Network,
    Provider,
    InvalidResponse,
    RateLimited
}

/// <summary>
/// This enum is internal, so it is visible only inside this assembly.
/// </summary>
internal enum TranslationProviderPhase
{
    HttpDispatch,
    FirstContentDelta
}

public enum TranslationStage
{
    Idle,
    Preview,
    Final,
    Completed,
    Error
}

public enum TranslationStreamMode
{
    RealtimePreview,
    FinalOnly
}

public enum TranslationTone
{
    Natural,
    Polite,
    Direct
}
