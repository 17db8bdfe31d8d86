/*
 * Immutable captured audio chunk whose Pcm bytes are read as 32-bit floats to derive sample count
 * and duration.
 */
namespace LiveCaptionsTranslator.models;

public sealed record AudioFrame(
    long Sequence,
    DateTimeOffset CapturedAt,
    AudioSourceKind Source,
    SpeakerRole Speaker,
    string DeviceId,
    string DeviceName,
    ReadOnlyMemory<byte> Pcm,
    int SampleRate = 16000,
    int Channels = 1)
{
    public ReadOnlyMemory<byte>? OriginalPcm { get; init; }

    public ReadOnlyMemory<byte> SourcePcm => OriginalPcm ?? Pcm;

    /// <summary>
    /// Example: 6400 bytes in stereo gives 6400/4/2 = 800 frames, or 50 ms at 16000 Hz.
    /// </summary>
    public int SampleCount => Pcm.Length / sizeof(float) / Math.Max(Channels, 1);

    public TimeSpan Duration => SampleRate > 0
        ? TimeSpan.FromSeconds((double)SampleCount / SampleRate)
        : TimeSpan.Zero;
}
