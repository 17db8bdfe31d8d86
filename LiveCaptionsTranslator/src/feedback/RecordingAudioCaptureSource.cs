/*
 * Wraps another audio source and passes its frames through unchanged. It also keeps each frame in
 * an in-memory list so callers can later fetch the frames in a time window. A lock guards the list
 * because capture and snapshot calls may run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.feedback;

public sealed class RecordingAudioCaptureSource(IAudioCaptureSource inner) : IFiniteAudioCaptureSource, ICaptionAudioSnapshotProvider
{
    private readonly IAudioCaptureSource _inner = inner;
    private readonly object _sync = new();
    private readonly List<AudioFrame> _frames = new();

    public string Name => _inner.Name;
    public int SampleRate => _inner.SampleRate;
    public int Channels => _inner.Channels;

    public async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
        AudioSourceKind source = AudioSourceKind.Microphone,
        SpeakerRole speaker = SpeakerRole.Self,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (AudioFrame frame in _inner.CaptureFramesAsync(source, speaker, cancellationToken))
        {
            // The frame is stored before it is yielded, so a snapshot taken while the consumer
            // handles this frame already includes it.
            lock (_sync) _frames.Add(frame);
            yield return frame;
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The source is fixed to microphone and self, and the call goes through CaptureFramesAsync
        // so raw-byte consumers are recorded too.
        await foreach (AudioFrame frame in CaptureFramesAsync(AudioSourceKind.Microphone, SpeakerRole.Self, cancellationToken))
            yield return frame.Pcm;
    }

    public IReadOnlyList<AudioFrame> Snapshot(DateTimeOffset startedAt, DateTimeOffset endedAt)
    {
        lock (_sync)
        {
            // This is an overlap test. A frame at 10.0s lasting 0.5s ends at 10.5s, so a window
            // starting at 10.4s includes it.
            return _frames.Where(frame => frame.CapturedAt + frame.Duration >= startedAt && frame.CapturedAt <= endedAt).ToArray();
        }
    }

    public IReadOnlyList<AudioFrame> SnapshotAll()
    {
        // Returns a copy, so callers can enumerate it while capture keeps adding frames.
        lock (_sync) return _frames.ToArray();
    }

    /// <summary>
    /// The wrapped source is not disposed here.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
