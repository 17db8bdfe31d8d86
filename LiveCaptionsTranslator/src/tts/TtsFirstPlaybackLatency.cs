/*
 * Keeps the first-playback latency recorded for each sentence key, so later telemetry for the same
 * key reuses that value and is never marked first again. Records without a key pass through
 * unchanged, and one lock serializes every lookup and insert.
 */
using LiveCaptionsTranslator.models;
using System.Collections.Generic;
using System.Linq;

namespace LiveCaptionsTranslator.tts;

internal sealed class TtsFirstPlaybackLatency
{
    private readonly Dictionary<string, long> firstBySentence = [];
    private readonly object sync = new();

    public TtsTelemetry Apply(TtsTelemetry value)
    {
        if (string.IsNullOrWhiteSpace(value.LiveKey))
        {
            return value;
        }
        lock (sync)
        {
            if (firstBySentence.TryGetValue(value.LiveKey, out var latency))
            {
                return value with
                {
                    LatencyMs = latency,
                    IsFirstPlaybackLatency = false
                };
            }
            // For an unrecorded key, only a positive first-playback latency is stored; anything
            // else is reported as zero and not first.
            if (!value.IsFirstPlaybackLatency || value.LatencyMs <= 0)
            {
                return value with
                {
                    LatencyMs = 0,
                    IsFirstPlaybackLatency = false
                };
            }
            // Holds the map at 256 keys by evicting whichever key enumerates first.
            if (firstBySentence.Count >= 256)
            {
                firstBySentence.Remove(firstBySentence.Keys.First());
            }
            firstBySentence.Add(value.LiveKey, value.LatencyMs);
            return value;
        }
    }
}
