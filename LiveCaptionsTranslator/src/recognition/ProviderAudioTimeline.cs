/*
 * Places audio frames forwarded to a recognition provider on a local capture clock and turns
 * provider results into latency measurements. Observe accepts frames in rising sequence order and
 * updates the first capture time, the last frame end and the total forwarded duration under one
 * lock. Measure reads the same state to choose an anchor time and subtracts it from the result's
 * arrival time. A result measured before any frame is observed reports no forwarded audio.
 */
using System;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Lifts a provider's relative end time onto a local capture timeline.
/// Only frames actually forwarded to the provider advance the timeline.
/// </summary>
public readonly record struct ProviderLatencyMeasurement(
    bool IsKnown,
    long? LatencyMilliseconds,
    ProviderLatencyAnchor Source,
    DateTimeOffset? AudioEndedAt,
    string Reason)
{
    /// <summary>
    /// An unknown measurement carries only a reason code, with latency and audio end left null.
    /// </summary>
    public static ProviderLatencyMeasurement Unknown(string reason) => new(
        false, null, ProviderLatencyAnchor.Unknown, null, reason);
}

public sealed class ProviderAudioTimeline
{
    private readonly object sync = new();
    private DateTimeOffset? firstFrameCapturedAt;
    private DateTimeOffset? lastFrameEndedAt;
    private long forwardedAudioTicks;
    private long lastSequence;

    public DateTimeOffset? FirstFrameCapturedAt
    {
        get
        {
            lock (sync)
            {
                return firstFrameCapturedAt;
            }
        }
    }

    public DateTimeOffset? LastFrameEndedAt
    {
        get
        {
            lock (sync)
            {
                return lastFrameEndedAt;
            }
        }
    }

    public TimeSpan ForwardedAudioDuration
    {
        get
        {
            lock (sync)
            {
                return TimeSpan.FromTicks(Math.Max(0, forwardedAudioTicks));
            }
        }
    }

    /// <summary>
    /// Records a native frame only after it has been accepted for streaming.
    /// </summary>
    public void Observe(AudioFrame frame)
    {
        lock (sync)
        {
            // Drops malformed frames and out-of-order or repeated sequences, but the order check
            // only starts once an accepted frame had a sequence above zero.
            if (frame.SampleRate <= 0
                || frame.Channels <= 0
                || frame.Pcm.IsEmpty
                || frame.Duration <= TimeSpan.Zero
                || (lastSequence > 0 && frame.Sequence <= lastSequence))
            {
                return;
            }

            // Only the first accepted frame sets the start, and provider offsets are counted from
            // it.
            firstFrameCapturedAt ??= frame.CapturedAt;
            forwardedAudioTicks += frame.Duration.Ticks;
            // The end comes from the latest frame's capture time, so capture gaps show here but
            // not in the summed duration.
            lastFrameEndedAt = frame.CapturedAt + frame.Duration;
            lastSequence = frame.Sequence;
        }
    }

    /// <summary>
    /// Measures a result against forwarded audio only. A provider
    /// timestamp beyond forwarded duration is treated as an out-of-domain
    /// result and degrades to the last audible frame, or failing that the
    /// last forwarded frame.
    /// </summary>
    public ProviderLatencyMeasurement Measure(
        DateTimeOffset resultReceivedAt,
        long? providerEndMilliseconds,
        DateTimeOffset? lastAudibleFrameEndedAt = null)
    {
        lock (sync)
        {
            if (!firstFrameCapturedAt.HasValue || !lastFrameEndedAt.HasValue)
            {
                return ProviderLatencyMeasurement.Unknown("no_forwarded_audio");
            }

            // Rounding up keeps a provider end at the fractional limit in range: 1500.2 ms
            // forwarded gives 1501, so an end of 1501 is accepted.
            var forwardedMilliseconds = (long)Math.Ceiling(
                TimeSpan.FromTicks(Math.Max(0, forwardedAudioTicks)).TotalMilliseconds);
            DateTimeOffset anchor;
            ProviderLatencyAnchor source;
            string reason;
            if (providerEndMilliseconds is >= 0
                && providerEndMilliseconds is long providerEnd
                && providerEnd <= forwardedMilliseconds)
            {
                // Treats forwarded audio as contiguous from the first frame: a first capture at
                // 10:00:00.000 and an end of 1200 give an anchor of 10:00:01.200.
                anchor = firstFrameCapturedAt.Value.AddMilliseconds(providerEndMilliseconds.Value);
                source = ProviderLatencyAnchor.ProviderEnd;
                reason = "provider_end";
            }
            else if (lastAudibleFrameEndedAt is { } lastAudible
                && lastAudible >= firstFrameCapturedAt.Value
                && lastAudible <= resultReceivedAt)
            {
                // The last audible frame is used only when it lies between the first capture and
                // the result's arrival.
                anchor = lastAudible;
                source = ProviderLatencyAnchor.LastAudibleFrame;
                reason = providerEndMilliseconds is >= 0
                    ? "provider_end_out_of_range_last_audible"
                    : "provider_end_missing_last_audible";
            }
            else
            {
                anchor = lastFrameEndedAt.Value;
                source = ProviderLatencyAnchor.LastForwardedFrame;
                reason = providerEndMilliseconds is null
                    ? "provider_end_missing"
                    : "provider_end_out_of_range";
            }

            // An anchor later than the arrival, which can happen when capture gaps push a provider
            // offset forward, yields unknown rather than a negative latency.
            if (anchor > resultReceivedAt)
            {
                return ProviderLatencyMeasurement.Unknown("audio_anchor_after_result");
            }

            // The latency is truncated to whole milliseconds.
            return new ProviderLatencyMeasurement(
                true,
                Math.Max(0, (long)(resultReceivedAt - anchor).TotalMilliseconds),
                source,
                anchor,
                reason);
        }
    }
}
