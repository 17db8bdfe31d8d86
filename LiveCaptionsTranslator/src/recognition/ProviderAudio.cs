/*
 * Decides locally whether audio frames contain speech and converts 32-bit float audio to 16-bit
 * PCM. The observer rates each frame as audible by comparing its RMS with a sensitivity threshold.
 * It confirms speech after enough unbroken audible audio and ends speech after enough continuous
 * quiet, returning running totals in an observation record. Callers can override that state
 * through ReArmAfterForcedBoundary or ResumeSpeaking. The converter clamps samples and can
 * linearly resample before converting.
 */
using System;
using System.Runtime.InteropServices;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public sealed class LocalSpeechActivityObserver {
    public const string StrictSensitivity = "strict";
    public const string SensitiveSensitivity = "sensitive";
    public const string StandardSensitivity = "standard";

    readonly TimeSpan confirmation;
    readonly TimeSpan endSilence;
    readonly double audibleRms;
    TimeSpan capturedAudio;
    TimeSpan audibleAudio;
    TimeSpan candidateAudio;
    TimeSpan quietAudio;
    bool speaking;
    int completedUtterances;
    DateTimeOffset? candidateStartedAt;
    DateTimeOffset? speechStartedAt;

    public LocalSpeechActivityObserver(string sensitivity = StandardSensitivity, TimeSpan? confirmation = null, TimeSpan? endSilence = null) {
        this.confirmation = confirmation ?? TimeSpan.FromMilliseconds(80);
        this.endSilence = endSilence ?? TimeSpan.FromMilliseconds(1000);
        if (this.confirmation <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(confirmation));
        if (this.endSilence <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(endSilence));
        // Any unrecognized sensitivity string falls back to the standard threshold.
        audibleRms = sensitivity switch {
            StrictSensitivity => 0.004,
            SensitiveSensitivity => 0.0008,
            _ => 0.002
        };
    }

    /// <summary>
    /// Event flags are always false here; Observe overlays the per-frame values.
    /// </summary>
    public LocalSpeechActivityObservation Snapshot => new(false, false, false, speaking, capturedAudio, audibleAudio, completedUtterances, speechStartedAt);

    public LocalSpeechActivityObservation Observe(AudioFrame frame) {
        var duration = frame.Duration;
        capturedAudio += duration;
        var audible = HasAudibleSignal(frame.Pcm);
        var started = false;
        var ended = false;
        // With 20 ms frames and the default 80 ms confirmation, four consecutive audible frames
        // start speech, dated from the first of them. While speaking, each audible frame resets
        // the quiet count, so ending needs a full second of unbroken quiet, e.g. 50 quiet 20 ms
        // frames.
        if (audible) {
            audibleAudio += duration;
            quietAudio = TimeSpan.Zero;
            if (!speaking) {
                if (candidateAudio == TimeSpan.Zero)
                    candidateStartedAt = frame.CapturedAt;
                candidateAudio += duration;
                if (candidateAudio >= confirmation) {
                    speaking = true;
                    speechStartedAt = candidateStartedAt;
                    candidateAudio = TimeSpan.Zero;
                    started = true;
                }
            }
        } else if (speaking) {
            quietAudio += duration;
            if (quietAudio >= endSilence) {
                speaking = false;
                quietAudio = TimeSpan.Zero;
                completedUtterances++;
                ended = true;
            }
        } else {
            // A quiet frame before confirmation throws away the candidate, so short bursts
            // separated by quiet never add up to a start.
            candidateAudio = TimeSpan.Zero;
            candidateStartedAt = null;
        }
        return Snapshot with { IsAudible = audible, SpeechStarted = started, SpeechEnded = ended };
    }

    /// <summary>
    /// Ends speaking without counting a completed utterance or raising SpeechEnded; running totals
    /// are kept.
    /// </summary>
    public void ReArmAfterForcedBoundary() {
        candidateStartedAt = null;
        speechStartedAt = null;
        speaking = false;
        candidateAudio = TimeSpan.Zero;
        quietAudio = TimeSpan.Zero;
    }

    /// <summary>
    /// Enters speaking without a SpeechStarted event and leaves speechStartedAt as it was.
    /// </summary>
    public void ResumeSpeaking() {
        speaking = true;
        candidateAudio = TimeSpan.Zero;
        quietAudio = TimeSpan.Zero;
    }

    /// <summary>
    /// Reads the bytes as 32-bit floats in platform byte order, ignoring trailing bytes that do not
    /// fill a float. Samples all at 0.003 give an RMS of 0.003: audible at standard, not at strict.
    /// </summary>
    bool HasAudibleSignal(ReadOnlyMemory<byte> pcm) {
        var samples = MemoryMarshal.Cast<byte, float>(pcm.Span);
        if (samples.Length == 0)
            return false;
        double sum = 0;
        foreach (var value in samples)
            sum += value * value;
        return Math.Sqrt(sum / samples.Length) >= audibleRms;
    }
}

public readonly record struct LocalSpeechActivityObservation(bool IsAudible, bool SpeechStarted, bool SpeechEnded, bool IsSpeaking, TimeSpan CapturedAudio, TimeSpan AudibleAudio,
                                                             int CompletedUtterances, DateTimeOffset? SpeechStartedAt = null);

public static class PcmAudioConverter {
    /// <summary>
    /// Clamps to [-1, 1] and scales by 32767 with default rounding; exactly -1 maps to -32768. For
    /// example, 0.5 becomes 16383.5 and rounds to 16384.
    /// </summary>
    public static byte[] Float32ToPcm16(ReadOnlyMemory<byte> input) {
        var source = MemoryMarshal.Cast<byte, float>(input.Span);
        var output = new byte[source.Length * 2];
        var destination = MemoryMarshal.Cast<byte, short>(output.AsSpan());
        for (var index = 0; index < source.Length; index++) {
            var value = Math.Clamp(source[index], -1f, 1f);
            destination[index] = value <= -1f ? short.MinValue : (short)Math.Round(value * short.MaxValue);
        }
        return output;
    }

    /// <summary>
    /// Non-positive or equal rates skip resampling. Output length is the rounded rate ratio, at
    /// least one: 480 samples at 48000 to 16000 give 160, each read at index times 479/159 and
    /// linearly interpolated, so the first and last samples line up with the source ends.
    /// </summary>
    public static byte[] Float32ResampleToPcm16(ReadOnlyMemory<byte> input, int sourceRate, int targetRate) {
        if (sourceRate <= 0 || targetRate <= 0 || sourceRate == targetRate)
            return Float32ToPcm16(input);
        var source = MemoryMarshal.Cast<byte, float>(input.Span);
        if (source.Length == 0)
            return [];
        var resampled = new byte[Math.Max(1, (int)Math.Round(source.Length * (double)targetRate / sourceRate)) * sizeof(float)];
        var output = MemoryMarshal.Cast<byte, float>(resampled.AsSpan());
        // When either side has a single sample the scale is zero and every output copies the first
        // source sample.
        var scale = source.Length > 1 && output.Length > 1 ? (double)(source.Length - 1) / (output.Length - 1) : 0;
        for (var index = 0; index < output.Length; index++) {
            var position = index * scale;
            var lower = Math.Min((int)position, source.Length - 1);
            var upper = Math.Min(lower + 1, source.Length - 1);
            var fraction = (float)(position - lower);
            output[index] = source[lower] + (source[upper] - source[lower]) * fraction;
        }
        return Float32ToPcm16(resampled);
    }
}
