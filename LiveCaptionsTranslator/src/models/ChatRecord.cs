/*
 * Two immutable records describing a captured speech segment: ChatRecord holds its identity,
 * timestamps, languages, source and translated text, engine names, latencies and error state, and
 * ChatProcessingDurations lists per-stage timings. ChatRecord exposes chat metadata only through
 * its optional processing trace.
 */
namespace LiveCaptionsTranslator.models;

/// <summary>
/// The five required properties must be set in the object initializer or compilation fails; changed
/// copies are made with `with` expressions.
/// </summary>
public sealed record ChatRecord
{
    public long Id { get; init; }
    public required string SessionId { get; init; }
    public required string SegmentId { get; init; }
    public long Revision { get; init; }
    /// <summary>
    /// A record is final unless the initializer sets this to false.
    /// </summary>
    public bool IsFinal { get; init; } = true;
    public required DateTimeOffset TimestampUtc { get; init; }
    public required DateTimeOffset TimestampLocal { get; init; }
    public ChatSpeaker Speaker { get; init; }
    public string AudioSource { get; init; } = "";
    public string SourceDevice { get; init; } = "";
    public string SourceProcess { get; init; } = "";
    /// <summary>
    /// Unset languages read as "unknown" rather than an empty string.
    /// </summary>
    public string Language { get; init; } = "unknown";
    public string TargetLanguage { get; init; } = "unknown";
    public TranslationDirection TranslationDirection { get; init; }
    public required string SourceText { get; init; }
    public string TranslatedText { get; init; } = "";
    public string PronunciationText { get; init; } = "";
    public string InstantEngine { get; init; } = "";
    public string RefinementEngine { get; init; } = "";
    public string TranslationProvider { get; init; } = "";
    public long RecognitionLatencyMs { get; init; }
    public long TranslationLatencyMs { get; init; }
    public long TtsLatencyMs { get; init; }
    /// <summary>
    /// Defaults to an empty array, so it is non-null when left unset.
    /// </summary>
    public IReadOnlyList<RecognitionWordTiming> WordTimings { get; init; } = Array.Empty<RecognitionWordTiming>();
    public string Emotion { get; init; } = "";
    public string ProviderSpeakerId { get; init; } = "";
    public string GlossaryProfile { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public bool UsedLocalFallback { get; init; }
    public ChatProcessingTrace? ProcessingTrace { get; init; }
    /// <summary>
    /// Computed on each read with no backing field; null whenever ProcessingTrace is null.
    /// </summary>
    public ScreenChatMetadata? ChatMetadata => ProcessingTrace?.ChatMetadata;
    public ChatTranslationStatus TranslationStatus { get; init; }
}

public sealed record ChatProcessingDurations
{
    /// <summary>
    /// Nullable durations use null for "not measured", which keeps them apart from a real 0 ms;
    /// non-nullable ones default to 0.
    /// </summary>
    public long? SpeechToFirstTranslationMs { get; init; }
    public long? KeyReleaseToFirstPlaybackMs { get; init; }
    public long AsrMs { get; init; }
    public long? OcrMs { get; init; }
    public long ClientSegmentationMs { get; init; }
    public long LlmFirstResponseMs { get; init; }
    public long LlmCompletionMs { get; init; }
    public long TtsGenerationMs { get; init; }
    public long TtsPlaybackMs { get; init; }
}
