using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Applies low-latency voice-only gain to Float32 recognition PCM before it is sent to a recognizer.
/// Share Mode is unchanged, so other applications keep the microphone's original global level.
/// </summary>
public sealed class RecognitionAudioGain
{
    public const double MaximumGainDb = 12;
    public const float PeakCeiling = 0.95f;
    private const int SampleRate = 16000;
    private const int WindowSamples = 160; // 10 ms at 16 kHz: low gain latency.
    private double gain = 1;
    private int speechHoldSamples;
    private int normalVoiceHoldSamples;
    private static readonly double MaximumGain = Math.Pow(10, MaximumGainDb / 20);

    public double CurrentGainDb => 20 * Math.Log10(Math.Max(gain, 1e-9));

    public byte[] Process(ReadOnlyMemory<byte> pcm)
    {
        // Microphone capture is already 16 kHz Float32 in practice. Keeping
        // the adjusted bytes as Float32 preserves noise-reduction ratios and
        // avoids a needless 32-bit-to-16-bit requantization before recognition.
        if (pcm.Length % sizeof(float) != 0)
            throw new ArgumentException("Recognition PCM must be Float32.", nameof(pcm));

        var input = MemoryMarshal.Cast<byte, float>(pcm.Span);
        var result = new byte[pcm.Length];
        var output = MemoryMarshal.Cast<byte, float>(result.AsSpan());

        // Gain is decided per 10 ms window and then smoothed sample by sample, so changes lag by
        // about one window.
        for (var offset = 0; offset < input.Length; offset += WindowSamples)
        {
            var count = Math.Min(WindowSamples, input.Length - offset);
            double energy = 0;
            double peak = 0;
            var crossings = 0;
            float previous = 0;
            for (var i = 0; i < count; i++)
            {
                // Replace NaN/Infinity with silence before analysis.
                var sample = float.IsFinite(input[offset + i]) ? input[offset + i] : 0;
                energy += (double)sample * sample;
                peak = Math.Max(peak, Math.Abs(sample));
                if (i > 0 && sample >= 0 != previous >= 0) crossings++;
                previous = sample;
            }

            var rms = Math.Sqrt(energy / Math.Max(1, count));
            // Ordinary-level speech (RMS >= 0.006) keeps gain at or below unity for the following
            // half second, 8000 samples.
            normalVoiceHoldSamples = rms >= 0.006 ? SampleRate / 2 : Math.Max(0, normalVoiceHoldSamples - count);
            var crossingRate = crossings / (double)Math.Max(1, count);
            var peakToRms = peak / Math.Max(rms, 1e-9);
            // Quiet but voice-like: low energy, a moderate zero-crossing rate,
            // and restrained transient peaks.
            var quietVoice = rms >= 0.0005 && crossingRate is >= .003 and <= .350 && peakToRms < 8.0;
            // Quiet-voice detection is held for 12 windows, 1920 samples or 120 ms, keeping the
            // current gain across short pauses.
            if (quietVoice) speechHoldSamples = WindowSamples * 12; else speechHoldSamples = Math.Max(0, speechHoldSamples - count);
            // Quiet voice is boosted towards an RMS of 0.025, e.g. RMS 0.005 asks for 5x, which is
            // capped at MaximumGain, about 3.98x for 12 dB.
            var target = quietVoice ? Math.Clamp(0.025 / rms, 1.0, MaximumGain)
                       : speechHoldSamples > 0 && rms >= 0.0005 ? gain
                       : 1.0;
            // The ceiling keeps the window's peak at PeakCeiling, e.g. a peak of 0.5 allows at
            // most 1.9x.
            var ceiling = peak > 0 ? PeakCeiling / peak : MaximumGain;
            if (normalVoiceHoldSamples > 0) ceiling = Math.Min(ceiling, 1);
            // Noise-like (many crossings) or transient (peak >= 8x RMS) windows are never boosted.
            if (crossingRate > 0.45 || peakToRms >= 8) ceiling = Math.Min(ceiling, 1);
            target = Math.Min(target, ceiling);
            // Drop to the ceiling at once, then move towards the target:
            // 20 ms when rising, 80 ms when falling.
            gain = Math.Min(gain, ceiling);
            // One-pole smoothing per sample: time constants of 320 samples rising and 1280 samples
            // falling.
            var coefficient = 1 - Math.Exp(-1.0 / (SampleRate * (target > gain ? 0.020 : 0.080)));
            for (var i = 0; i < count; i++)
            {
                gain += (target - gain) * coefficient;
                var sample = float.IsFinite(input[offset + i]) ? input[offset + i] : 0;
                // The hard clamp keeps the output inside ±0.95 even while the gain is still
                // settling.
                output[offset + i] = (float)Math.Clamp(sample * gain, -PeakCeiling, PeakCeiling);
            }
        }

        return result;
    }
}
