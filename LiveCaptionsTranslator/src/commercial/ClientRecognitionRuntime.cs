/*
 * Immutable record of a client's speech recognition settings, such as channel, transport,
 * language, sample rate and segmentation options.
 */
namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Only the first five values are required; the rest have defaults, such as semantic segmentation
/// with 1000 ms of sentence silence.
/// </summary>
public sealed record ClientRecognitionRuntime(
    string Channel,
    string Transport,
    string Language,
    int SampleRate,
    bool StreamResults,
    bool Heartbeat = false,
    string SegmentationMode = "semantic",
    int SentenceSilenceMs = 1000,
    bool LongSentenceProtection = true,
    int MaxSentenceDurationMs = 19000,
    double NoiseThreshold = 0.0,
    string ModelId = "",
    string? VocabularyId = null,
    string ContextPrompt = "",
    string GameContextPrompt = "",
    string VadSensitivity = "standard",
    int LocalTaskFinishSilenceMs = 3000,
    bool ClientSubtitleTimeSegmentationEnabled = false,
    int ClientSubtitleSilenceMs = 400);
