using System;
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models;

/// <summary>Current translation stage and last provider telemetry.</summary>
public sealed record TranslationTelemetry(
    string Provider,
    TranslationStage Stage,
    string Model,
    long LatencyMs = 0,
    string Error = "")
{
    /// <summary>
    /// Shared instance with empty provider and model, zero latency and no error, used as the
    /// resting state.
    /// </summary>
    public static TranslationTelemetry Idle { get; } = new(string.Empty, TranslationStage.Idle, string.Empty);
}

/// <summary>
/// Represents the complete result of a single translation request.
/// </summary>
/// <param name="SegmentId">The caption segment identifier.</param>
/// <param name="SourceRevision">The source text revision associated with this segment.</param>
/// <param name="SourceText">The exact source text submitted to the translation provider.</param>
/// <param name="TranslatedText">The translated text returned by the provider.</param>
/// <param name="Provider">The provider name used for translation.</param>
/// <param name="IsFinal">True when translation is complete, false when this is a partial result.</param>
/// <param name="IsSourceFinal">True when the source segment is complete.</param>
/// <param name="Direction">The direction of the result.</param>
/// <param name="Latency">The time needed for translation.</param>
/// <param name="Error">The error that occurred during translation, if any.</param>
/// <param name="ErrorMessage">The error message that occurred during translation, if any.</param>
/// <param name="SessionId">Session identifier.</param>
/// <param name="RecordId">Record identifier within the session.</param>
/// <param name="PronunciationText">Optional pronunciation reading.</param>
/// <param name="SpeechText">Text submitted to text-to-speech.</param>
/// <param name="Model">Model identifier used for translation.</param>
/// <param name="ProviderRequestId">Provider request id when available.</param>
/// <param name="InputCharacters">Input character count.</param>
/// <param name="OutputCharacters">Output character count.</param>
/// <param name="InputTokens">Input token count.</param>
/// <param name="OutputTokens">Output token count.</param>
/// <param name="CachedInputTokens">Cached input token count.</param>
/// <param name="UsageObserved">Whether provider usage was observed.</param>
/// <param name="RequestSnapshot">Snapshot of the request settings that produced this result.</param>
/// <param name="AudioSource">The audio source of this caption.</param>
/// <param name="TranslationReadyForSpeech">Whether the translation is ready for speech, if known.</param>
public sealed record TranslationUpdate(
    string SegmentId,
    long SourceRevision,
    string SourceText,
    string TranslatedText,
    string Provider,
    bool IsFinal,
    bool IsSourceFinal,
    TranslationDirection Direction,
    TimeSpan Latency,
    TranslationError Error = TranslationError.None,
    string? ErrorMessage = null,
    string SessionId = "",
    long RecordId = 0,
    string PronunciationText = "",
    string SpeechText = "",
    string Model = "",
    string? ProviderRequestId = null,
    long InputCharacters = 0,
    long OutputCharacters = 0,
    long InputTokens = 0,
    long OutputTokens = 0,
    long CachedInputTokens = 0,
    bool UsageObserved = false,
    ModelRequestSnapshot? RequestSnapshot = null,
    AudioSourceKind AudioSource = AudioSourceKind.Unknown,
    bool? TranslationReadyForSpeech = null)
{
    /// <summary>Whether usage for cost was recorded for this result.</summary>
    [JsonIgnore]
    public bool CostUsageRecorded { get; init; }
    /// <summary>Interaction clock of the caption.</summary>
    [JsonIgnore]
    public CaptionInteractionClock? InteractionClock { get; init; }

    /// <summary>
    /// A result with no error but blank or whitespace-only text still counts as unsuccessful.
    /// </summary>
    public bool IsSuccess => Error == TranslationError.None && !string.IsNullOrWhiteSpace(TranslatedText);

    /// <summary>
    /// The key combines session and segment, so equal SegmentIds from different sessions give
    /// distinct keys.
    /// </summary>
    public string LiveKey => ChatRecordIdentity.LiveKey(SessionId, SegmentId);
}
