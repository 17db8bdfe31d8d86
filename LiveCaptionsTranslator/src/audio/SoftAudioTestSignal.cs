using NAudio.Wave;

namespace LiveCaptionsTranslator.audio;

internal readonly record struct AudioTestSignalMatch(bool Found, float Amplitude, double Confidence);

/// <summary>
/// A barely audible chirp for detecting a real microphone/cable path during
/// a settings test. It deliberately avoids a continuous tone: steady hum and
/// HVAC/fan noise would otherwise become indistinguishable inside a window.
/// </summary>
internal sealed class SoftAudioTestSignal : ISampleProvider
{
    public const double PeakGain = 0.006;
    public const double MaximumFrequency = 640;
    public const double AttackSeconds = 0.14;
    public const double ReleaseSeconds = 0.20;
    public const float MinimumDetectedAmplitude = 0.00015f;
    /// <summary>Recordings handed to Match are 16 kHz mono.</summary>
    public const int MatchSampleRate = 16000;
    /// <summary>Noise alone stays far below this normalized correlation with the chirp.</summary>
    public const double MinimumMatchConfidence = 0.3;
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(650);
    private readonly int sampleRate;
    private readonly double startFrequency;
    private readonly double endFrequency;
    private int position;

    /// <param name="sampleRate">Output sample rate in Hz.</param>
    /// <param name="seed">Varies the sweep's start and end frequencies.</param>
    public SoftAudioTestSignal(int sampleRate = 48000, int seed = 0)
    {
        this.sampleRate = sampleRate;
        // Seed picks the start in 360–400 Hz and the end in 580–640 Hz, staying within
        // MaximumFrequency.
        startFrequency = 360 + (uint)seed % 41;
        endFrequency = 580 + ((uint)seed / 41 % 61);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
    }

    public static SoftAudioTestSignal Create() => new(seed: Random.Shared.Next());

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Stereo output, so frames times two: at 48 kHz, 31200 frames make 62400 floats, after
        // which Read returns 0.
        var total = (int)(sampleRate * Duration.TotalSeconds) * 2;
        var available = Math.Min(count, total - position);
        for (var i = 0; i < available; i++)
        {
            // Both channels of a frame share one time value, since position counts interleaved
            // samples.
            var time = (position / 2) / (double)sampleRate;
            buffer[offset + i] = (float)Sample(time);
            position++;
        }
        return available;
    }

    /// <summary>
    /// Looks for this signal's chirp in a 16 kHz mono recording, the format the test captures
    /// convert to. The chirp is slid over every offset; Confidence is the best normalized
    /// correlation and Amplitude the chirp's peak as heard at that offset.
    /// </summary>
    public AudioTestSignalMatch Match(float[] samples, CancellationToken cancellationToken = default)
    {
        var reference = new float[(int)(MatchSampleRate * Duration.TotalSeconds)];
        double referenceEnergy = 0;
        for (var i = 0; i < reference.Length; i++)
        {
            reference[i] = (float)Sample(i / (double)MatchSampleRate);
            referenceEnergy += reference[i] * (double)reference[i];
        }
        if (samples.Length < reference.Length)
            return new AudioTestSignalMatch(false, 0f, 0);

        // The window's energy is kept as a running sum, so each offset costs one dot product.
        double windowEnergy = 0;
        for (var i = 0; i < reference.Length; i++)
            windowEnergy += samples[i] * (double)samples[i];
        double bestConfidence = 0, bestScale = 0;
        for (var offset = 0; offset + reference.Length <= samples.Length; offset++)
        {
            if (offset % 1024 == 0) cancellationToken.ThrowIfCancellationRequested();
            if (offset > 0)
            {
                double leaving = samples[offset - 1], entering = samples[offset + reference.Length - 1];
                windowEnergy = Math.Max(0, windowEnergy - leaving * leaving + entering * entering);
            }
            double dot = 0;
            for (var i = 0; i < reference.Length; i++)
                dot += samples[offset + i] * reference[i];
            if (windowEnergy <= 0) continue;
            // A phase-inverted path still carries the chirp, so the sign is ignored.
            var confidence = Math.Abs(dot) / Math.Sqrt(windowEnergy * referenceEnergy);
            if (confidence > bestConfidence)
            {
                bestConfidence = confidence;
                bestScale = Math.Abs(dot) / referenceEnergy;
            }
        }

        var amplitude = (float)(bestScale * PeakGain);
        return new AudioTestSignalMatch(
            bestConfidence >= MinimumMatchConfidence && amplitude >= MinimumDetectedAmplitude,
            amplitude,
            bestConfidence);
    }

    /// <summary>The chirp at a time from its start: what Read plays and what Match looks for.</summary>
    private double Sample(double time) => PeakGain * Envelope(time) * Math.Sin(Phase(time));

    private double Phase(double time) =>
        2 * Math.PI * (startFrequency * time + (endFrequency - startFrequency) * time * time / (2 * Duration.TotalSeconds));

    private static double Envelope(double time)
    {
        // Raised-cosine fade in over 140 ms and out over 200 ms, avoiding clicks at the edges.
        var amount = Math.Clamp(Math.Min(time / AttackSeconds, (Duration.TotalSeconds - time) / ReleaseSeconds), 0, 1);
        return 0.5 - 0.5 * Math.Cos(Math.PI * amount);
    }
}
