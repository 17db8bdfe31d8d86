/*
 * Contract for audio sources that stream raw byte buffers. The default CaptureFramesAsync wraps
 * each buffer in an AudioFrame stamped with a sequence number, UTC time, source kind, speaker
 * role, and the source's name, sample rate and channel count.
 */
using LiveCaptionsTranslator.models;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.contracts;

public interface IAudioCaptureSource : IAsyncDisposable
{
    string Name { get; }
    int SampleRate { get; }
    int Channels { get; }

    IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
        CancellationToken cancellationToken = default);

    async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
        AudioSourceKind source = AudioSourceKind.SystemLoopback,
        SpeakerRole speaker = SpeakerRole.Teammate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Numbering restarts at 1 on every enumeration.
        long sequence = 0;
        await foreach (var bytes in CaptureAsync(cancellationToken))
        {
            sequence++;
            yield return new(sequence, DateTimeOffset.UtcNow, source, speaker, string.Empty, Name, bytes, SampleRate, Channels);
        }
    }
}
