/*
 * Splits a live speech-recognition stream into utterances by pairing provider caption revisions
 * with captured audio frames. TrackRecognition keeps the latest non-final caption as pending.
 * ObserveFrame measures the loudness of each frame and, after a long enough silence or an
 * over-long utterance, turns pending into a synthetic final that is also kept as a fallback. Once
 * such a boundary is requested, frames are ignored until the provider sends a final caption. All
 * state is guarded by one lock, so the caption path and the audio path may run on different
 * threads.
 */
using System.Runtime.InteropServices;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public sealed class StreamingUtteranceBoundary
{
    private readonly TimeSpan silence;
    private readonly TimeSpan maximumDuration;
    private readonly bool longSentenceProtection;
    private readonly double audibleRms;
    private readonly object sync = new();

    /// <summary>
    /// Latest non-final caption of the utterance in progress; null when nothing is open or right
    /// after a boundary handed it off as a fallback.
    /// </summary>
    private CaptionSegment? pending;
    private DateTimeOffset? speechStartedAt;
    private DateTimeOffset? lastAudibleAt;
    private DateTimeOffset? lastObservedAt;
    private bool boundaryRequested;
    /// <summary>
    /// Synthetic final built when a boundary is requested; TakeFallbackFinal hands it out once, and
    /// it is refreshed while the provider keeps revising after the boundary.
    /// </summary>
    private CaptionSegment? boundaryFallback;
    private string boundaryReason = "";

    public StreamingUtteranceBoundary(
        int silenceMilliseconds,
        int maximumDurationMilliseconds,
        string sensitivity = "standard",
        bool longSentenceProtection = true)
    {
        // Out-of-range settings are clamped rather than rejected: a silence of 50 ms becomes 200
        // ms, and a maximum of 60000 ms becomes 30000 ms.
        silence = TimeSpan.FromMilliseconds(Math.Clamp(silenceMilliseconds, 200, 6000));
        maximumDuration = TimeSpan.FromMilliseconds(
            Math.Clamp(maximumDurationMilliseconds, 3000, 30000));
        this.longSentenceProtection = longSentenceProtection;
        // Thresholds are RMS levels of float samples, and any unrecognised sensitivity string gets
        // 0.002; a lower threshold lets quieter sound count as speech.
        audibleRms = sensitivity switch
        {
            "strict" => 0.004,
            "sensitive" => 0.0008,
            _ => 0.002
        };
    }

    public bool BoundaryRequested
    {
        get { lock (sync) return boundaryRequested; }
    }

    public string BoundaryReason
    {
        get { lock (sync) return boundaryReason; }
    }

    public DateTimeOffset? LastAudibleFrameEndedAt
    {
        get { lock (sync) return lastAudibleAt; }
    }

    internal bool HasRecentQuietAudio()
    {
        lock (sync)
        {
            // True only when the last observed frame ended at least 80 ms after the last audible
            // frame, and that observation is no older than 300 ms by UtcNow, so frame timestamps
            // must be on the UTC wall clock for this to hold.
            return lastAudibleAt is { } audible
                && lastObservedAt is { } observed
                && observed - audible >= TimeSpan.FromMilliseconds(80)
                && DateTimeOffset.UtcNow - observed <= TimeSpan.FromMilliseconds(300);
        }
    }

    public BoundaryRecognitionUpdate TrackRecognition(CaptionSegment segment)
    {
        lock (sync)
        {
            if (boundaryRequested)
            {
                // RequestBoundary set pending to null, so the first caption after a boundary
                // passes through unchanged; later non-final revisions are stabilized against it.
                var boundarySegment = StabilizeLargeRollback(pending, segment);
                // Only a provider final ends boundary mode; until then ObserveFrame returns null
                // for every frame.
                if (boundarySegment.IsFinal)
                {
                    pending = null;
                    boundaryFallback = null;
                    boundaryRequested = false;
                    ResetSpeechState();
                }
                else
                {
                    pending = boundarySegment;
                    // Keeps the fallback in step with the newest text, so a later
                    // TakeFallbackFinal returns the latest revision marked final.
                    boundaryFallback = MakeFinal(boundarySegment, boundarySegment.EndedAt);
                }

                // No preceding final here, because the earlier utterance was already closed by the
                // fallback that RequestBoundary returned.
                return new BoundaryRecognitionUpdate(null, boundarySegment);
            }

            CaptionSegment? precedingFinal = null;

            // If an STT cloud stream stops before the audio scheduler has observed the
            // silence boundary, or VAD is unavailable, the next SegmentId still means
            // the previous physical utterance is complete. Publish it once as final and
            // start a fresh pending segment. Never reuse the previous segment's state
            // after a short commit pause: doing so can collapse two different utterances
            // and their revision stream into a single subtitle.
            if (pending is { } previous && !previous.Id.Equals(segment.Id, StringComparison.Ordinal))
            {
                // The closing time is the later of the old end and the new start, so a new segment
                // that starts early never moves the closed utterance's end backwards.
                precedingFinal = MakeFinal(
                    previous,
                    MaxTimestamp(previous.EndedAt, segment.StartedAt));
                ResetSpeechState();
            }

            // After a segment switch, pending still holds the old Id, so StabilizeLargeRollback
            // returns the incoming caption unchanged.
            var stabilized = StabilizeLargeRollback(pending, segment);
            if (stabilized.IsFinal)
            {
                pending = null;
                ResetSpeechState();
            }
            else
            {
                pending = stabilized;
            }
            return new BoundaryRecognitionUpdate(precedingFinal, stabilized);
        }
    }

    public CaptionSegment? ObserveFrame(
        AudioFrame frame,
        bool allowSilenceBoundary = true,
        bool allowMaximumBoundary = true,
        bool? allowBoundary = null)
    {
        // A non-null allowBoundary overrides both specific flags.
        if (allowBoundary is { } shared)
        {
            allowSilenceBoundary = shared;
            allowMaximumBoundary = shared;
        }

        lock (sync)
        {
            if (boundaryRequested) return null;

            var frameEnd = frame.CapturedAt + frame.Duration;
            lastObservedAt = frameEnd;
            if (HasAudibleSignal(frame.Pcm))
            {
                // ??= keeps the start of the first audible frame, so maximum duration is measured
                // from the onset of speech.
                speechStartedAt ??= frame.CapturedAt;
                lastAudibleAt = frameEnd;
            }

            // A boundary needs both an open caption and audible speech since the last reset.
            if (pending is null || speechStartedAt is null) return null;

            // The maximum-duration check runs first, so when both limits are met the
            // maximum-duration reason is recorded.
            if (allowMaximumBoundary && longSentenceProtection &&
                frameEnd - speechStartedAt.Value >= maximumDuration)
                return RequestBoundary(frameEnd, "达到最长单句时间");

            // Example: with an 800 ms silence and the last audible frame ending at 10.0 s, a quiet
            // frame ending at 10.8 s requests a boundary.
            if (allowSilenceBoundary &&
                lastAudibleAt is { } lastSpeech &&
                frameEnd - lastSpeech >= silence)
                return RequestBoundary(frameEnd, "检测到静音停顿");

            return null;
        }
    }

    /// <summary>
    /// Callers already hold the lock; sets boundary mode, and returns the fallback final for
    /// pending, or null if nothing is open.
    /// </summary>
    private CaptionSegment? RequestBoundary(DateTimeOffset endedAt, string reason)
    {
        if (pending is null) return null;

        boundaryRequested = true;
        boundaryReason = reason;
        var fallback = MakeFinal(
            pending,
            MaxTimestamp(pending.EndedAt, endedAt));
        boundaryFallback = fallback;
        pending = null;
        return fallback;
    }

    /// <summary>
    /// Returns the stored fallback once and clears it, so a second call returns null.
    /// </summary>
    public CaptionSegment? TakeFallbackFinal()
    {
        lock (sync)
        {
            var fallback = boundaryFallback;
            boundaryFallback = null;
            return fallback;
        }
    }

    private bool HasAudibleSignal(ReadOnlyMemory<byte> pcm)
    {
        // Reads the bytes as 32-bit floats; trailing bytes that do not fill a whole float are
        // dropped by Cast, and an empty frame never counts as audible.
        var samples = MemoryMarshal.Cast<byte, float>(pcm.Span);
        if (samples.Length == 0) return false;

        double sumOfSquares = 0;
        foreach (var sample in samples)
            sumOfSquares += sample * sample;

        return Math.Sqrt(sumOfSquares / samples.Length) >= audibleRms;
    }

    /// <summary>
    /// Raising the revision by one makes the synthetic final rank above the last revision it
    /// replaces.
    /// </summary>
    private static CaptionSegment MakeFinal(
        CaptionSegment segment,
        DateTimeOffset endedAt) =>
        segment with {
            Revision = segment.Revision + 1,
            EndedAt = endedAt,
            IsFinal = true
        };

    // Streaming recognition can occasionally replace a complete running caption
    // with a much shorter replay that starts at the beginning of the utterance.
    // Treat that as a provider glitch: keep the larger text while accepting the
    // normal rewrites that extend or slightly refine the same utterance.
    private static CaptionSegment StabilizeLargeRollback(
        CaptionSegment? previous,
        CaptionSegment incoming)
    {
        // Incoming is kept unless it has the same Id, previous has at least 6 characters, and
        // incoming has at most 60% of previous's length; with previous at 20 characters, 12 keeps
        // the old text while 13 is accepted.
        if (previous is null ||
            !previous.Id.Equals(incoming.Id, StringComparison.Ordinal) ||
            previous.Text.Length < 6 ||
            incoming.Text.Length * 10 > previous.Text.Length * 6)
        {
            return incoming;
        }

        return incoming with { Text = previous.Text, StartedAt = previous.StartedAt };
    }

    private static DateTimeOffset MaxTimestamp(DateTimeOffset first, DateTimeOffset second) =>
        first >= second ? first : second;

    /// <summary>
    /// Leaves pending untouched; callers clear or replace it themselves.
    /// </summary>
    private void ResetSpeechState()
    {
        speechStartedAt = null;
        lastAudibleAt = null;
        lastObservedAt = null;
    }
}

public readonly record struct BoundaryRecognitionUpdate(
    CaptionSegment? PrecedingFinal,
    CaptionSegment? IncomingSegment)
{
    public bool EmitIncoming => IncomingSegment is not null;
}
