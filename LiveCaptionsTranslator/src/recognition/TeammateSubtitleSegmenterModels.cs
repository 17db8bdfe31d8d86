/*
 * Holds the settings and output record of the teammate subtitle segmenter, with checks on the
 * settings.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public sealed record TeammateSubtitleSegmenterOptions(
    string SessionId,
    bool Enabled = true,
    int SilenceThresholdMs = 400,
    float SilenceAmplitude = 0.01f)
{
    /// <summary>
    /// Throws if the session id is blank, the silence threshold is outside 200–2000 ms, or the
    /// amplitude is outside 0–1.
    /// </summary>
    public TeammateSubtitleSegmenterOptions Validate()
    {
        if (string.IsNullOrWhiteSpace(SessionId)) throw new ArgumentException("SessionId is required.");
        if (SilenceThresholdMs is < 200 or > 2000)
            throw new ArgumentOutOfRangeException(nameof(SilenceThresholdMs));
        if (SilenceAmplitude is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(SilenceAmplitude));
        return this;
    }
}

public sealed record TeammateSubtitleSegment(
    string Id,
    string ParentId,
    long Revision,
    string Text,
    long AudioStartMs,
    long AudioEndMs,
    bool IsFinal,
    long SegmentationLatencyMs = 0);
