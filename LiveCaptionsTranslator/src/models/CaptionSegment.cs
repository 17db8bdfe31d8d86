/*
 * Holds one caption segment as an immutable record: the positional fields give its identity,
 * timing, language, text and finality, while init-only properties carry recognition, translation,
 * cost and glossary metadata. Members marked JsonIgnore hold runtime-only state such as callbacks,
 * a cancellation token and a clock, and System.Text.Json leaves them out of serialized output.
 * Unset string properties default to empty strings and list properties to empty arrays, which
 * spares readers null checks on those members.
 */
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models;

/// <summary>
/// Record equality compares every property, but lists and delegates compare by reference, so two
/// segments with equal list contents in different instances are unequal; a with-expression copies
/// those references rather than the lists.
/// </summary>
public sealed record CaptionSegment(
    string Id,
    long Revision,
    string Language,
    string Text,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    bool IsFinal)
{
    /// <summary>
    /// Nullable, so callers must check it before invoking.
    /// </summary>
    [JsonIgnore]
    internal Func<bool>? TeammateEarlyTranslationReady { get; init; }

    /// <summary>
    /// Left unset, this is CancellationToken.None, which never signals cancellation.
    /// </summary>
    [JsonIgnore]
    internal CancellationToken TeammateRecognitionLifetime { get; init; }

    [JsonIgnore]
    public CaptionInteractionClock? InteractionClock { get; init; }

    [JsonIgnore]
    public bool CostUsageRecorded { get; init; }

    [JsonIgnore]
    public string CostUsageEventId { get; init; }

    [JsonIgnore]
    internal Func<string, string, Task>? CostUsageAttribution { get; init; }

    public SpeakerRole Speaker { get; init; }

    public AudioSourceKind AudioSource { get; init; }

    public string SourceDevice { get; init; } = "";

    public ScreenChatMetadata? ChatMetadata { get; init; }

    public string InstantEngine { get; init; } = "";

    public string RefinementEngine { get; init; } = "";

    public long RecognitionLatencyMs { get; init; }

    public string ProviderRequestId { get; init; } = "";

    public string RecognitionModelId { get; init; } = "";

    public long ProviderTaskAudioMilliseconds { get; init; }

    public long BillableAudioMilliseconds { get; init; }

    public ModelTokenUsage TokenUsage { get; init; }

    /// <summary>
    /// Array.Empty returns a shared cached instance, so the default allocates nothing per segment.
    /// </summary>
    public IReadOnlyList<RecognitionWordTiming> WordTimings { get; init; } =
        Array.Empty<RecognitionWordTiming>();

    public string Emotion { get; init; } = "";

    public string ProviderSpeakerId { get; init; } = "";

    public string SessionId { get; init; } = "";

    public long GlossaryResourceVersion { get; init; }

    public string GlossaryResourceGameId { get; init; } = "";

    public string RawRecognitionText { get; init; } = "";

    public string CorrectedRecognitionText { get; init; } = "";

    public IReadOnlyList<string> AppliedNormalizationRuleIds { get; init; } =
        Array.Empty<string>();

    public IReadOnlyList<string> SkippedAmbiguousRuleIds { get; init; } =
        Array.Empty<string>();

    public IReadOnlyList<string> SupersededSegmentIds { get; init; } =
        Array.Empty<string>();

    public long ClientSegmentationLatencyMs { get; init; }

    public string TranslatedText { get; init; } = "";

    public IReadOnlyList<AudioFrame> CapturedAudioFrames { get; init; } =
        Array.Empty<AudioFrame>();

    public ModelRequestSnapshot? RecognitionRequestSnapshot { get; init; }
}
