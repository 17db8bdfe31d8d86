using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Keeps a tiny pre-key window so a button click is not chopped off while the
/// warmed capture stream waits for the just-opened translator socket.
/// </summary>
public sealed class PushToTalkAudioPrebuffer
{
    private readonly int maximumBytes;
    private readonly Queue<byte[]> frames = new();
    private int bufferedBytes;

    public PushToTalkAudioPrebuffer(TimeSpan duration, int sampleRate = 16000, int channels = 1)
        => maximumBytes = Math.Max(sizeof(float), (int)Math.Ceiling(duration.TotalSeconds * sampleRate * channels * sizeof(float)));

    public int BufferedBytes => bufferedBytes;

    public void Append(ReadOnlyMemory<byte> pcm)
    {
        if (!IsLikelyVoice(pcm)) return;
        // The frame is copied because the caller's memory may be reused after Append returns.
        var copy = pcm.ToArray();
        frames.Enqueue(copy);
        bufferedBytes += copy.Length;
        // Oldest frames are dropped until the total fits, so only the most recent window before
        // the press is kept.
        while (bufferedBytes > maximumBytes && frames.TryDequeue(out var removed))
            bufferedBytes -= removed.Length;
    }

    public IReadOnlyList<ReadOnlyMemory<byte>> Take()
    {
        var result = frames.Select(frame => (ReadOnlyMemory<byte>)frame).ToArray();
        frames.Clear();
        bufferedBytes = 0;
        return result;
    }

    /// <summary>
    /// Rejects low-amplitude and overwhelmingly high-frequency/noise-like
    /// frames before they enter the pre-speech socket buffer. This keeps silence
    /// and stationary keyboard/hardware noise from becoming a phantom ASR
    /// utterance while preserving vowel and low-frequency voice content.
    /// </summary>
    private static bool IsLikelyVoice(ReadOnlyMemory<byte> pcm)
    {
        // Assumes 32-bit float samples; a trailing partial sample is ignored by the cast.
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.Span);
        if (samples.Length < 16) return false;

        double energy = 0;
        double peak = 0;
        int signChanges = 0;
        float previous = samples[0];
        foreach (float sample in samples)
        {
            energy += sample * sample;
            peak = Math.Max(peak, Math.Abs(sample));
            if ((sample >= 0f) != (previous >= 0f)) signChanges++;
            previous = sample;
        }

        double rms = Math.Sqrt(energy / samples.Length);
        double zeroCrossingRate = (double)signChanges / samples.Length;
        double crestFactor = peak / Math.Max(rms, 1e-9);
        // Quiet frames (RMS below 0.0005), sign-flip rates outside 0.3% to 45%, and spiky frames
        // whose peak exceeds eight times RMS are all rejected.
        return rms >= 0.0005 && zeroCrossingRate >= 0.003 && zeroCrossingRate <= 0.45 && crestFactor < 8.0;
    }
}

/// <summary>
/// Owns the narrow capture window between held push-to-talk and the translator
/// sending a real utterance. Warming frames are buffered, not forwarded; silence,
/// failed dialog sends and abandoned sockets are safe because no one else can
/// drain the started gate.
/// </summary>
public sealed class PushToTalkCaptureGate
{
    private readonly PushToTalkAudioPrebuffer prebuffer;
    private int utteranceStarted;

    public PushToTalkCaptureGate(TimeSpan? prebufferDuration = null)
        => prebuffer = new(prebufferDuration ?? TimeSpan.FromMilliseconds(400));

    /// <summary>
    /// Atomically opens the utterance and returns only frames that arrived
    /// before it. Normal RMS gating may then apply after this boundary.
    /// </summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> BeginUtterance()
    {
        // Once set, the flag is never cleared, so each gate serves one utterance; later frames
        // bypass the prebuffer entirely.
        Interlocked.Exchange(ref utteranceStarted, 1);
        return prebuffer.Take();
    }

    public bool TryAccept(ReadOnlyMemory<byte> frame, out ReadOnlyMemory<byte> accepted)
    {
        // Until the utterance starts, frames are only buffered and nothing is forwarded to the
        // caller.
        if (Volatile.Read(ref utteranceStarted) == 0)
        {
            prebuffer.Append(frame);
            accepted = default;
            return false;
        }

        accepted = frame;
        return true;
    }
}
