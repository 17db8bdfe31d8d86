/*
 * Immutable records for text normalization switches and recognition status. Omitted telemetry
 * fields fall back to empty strings, zero counters and the Teammate channel.
 */
namespace LiveCaptionsTranslator.models;

public sealed record RecognitionNormalizationOptions(
    bool CorrectMisrecognitions,
    bool NormalizePreferredNames,
    bool ArabicNumbers);

public sealed record RecognitionTelemetry(
    RecognitionRunState State,
    string DeviceName = "",
    int VoiceLevel = 0,
    int InputLevel = 0,
    string Message = "",
    string Error = "",
    long LastAudioSequence = 0,
    long MissingAudioFrames = 0,
    int CloudLatencyMs = 0,
    int ReconnectCount = 0,
    RecognitionChannel Channel = RecognitionChannel.Teammate)
{
    /// <summary>
    /// One instance is created once and shared. Because records are immutable, callers make changed
    /// copies with a with expression.
    /// </summary>
    public static RecognitionTelemetry Stopped { get; } = new(
        RecognitionRunState.Stopped,
        Message: "识别已停止");
}
