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
            buffer[offset + i] = (float)(PeakGain * Envelope(time) * Math.Sin(Phase(time)));
            position++;
        }
        return available;
    }

    private double Phase(double time) =>
        2 * Math.PI * (startFrequency * time + (endFrequency - startFrequency) * time * time / (2 * Duration.TotalSeconds));

    private static double Envelope(double time)
    {
        // Raised-cosine fade in over 140 ms and out over 200 ms, avoiding clicks at the edges.
        var amount = Math.Clamp(Math.Min(time / AttackSeconds, (Duration.TotalSeconds - time) / ReleaseSeconds), 0, 1);
        return 0.5 - 0.5 * Math.Cos(Math.PI * amount);
    }
}
