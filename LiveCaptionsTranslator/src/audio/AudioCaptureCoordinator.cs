using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Keeps one capture source open for a whole recognition session, so engine restarts never reopen
/// the device. Every reader gets each frame; sequence numbers keep rising when a failed source is
/// reopened, which lets an engine skip audio it already sent. Recent frames stay in a retention
/// ring for caption feedback.
/// </summary>
public sealed class AudioCaptureCoordinator : IAudioCaptureSource, ICaptionAudioSnapshotProvider
{
    /// <summary>
    /// Audio kept after a caption's end when its frames are taken from the ring.
    /// </summary>
    public static readonly TimeSpan DefaultTailPadding = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan DefaultRetention = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TelemetryInterval = TimeSpan.FromMilliseconds(100);
    // Same voice threshold the self lane uses for its live gauge.
    private const int VoiceLevelThreshold = 8;

    private readonly Func<IAudioCaptureSource> factory;
    private readonly TimeSpan retention;
    private readonly AudioSourceKind sourceKind;
    private readonly SpeakerRole speaker;
    private readonly bool reopenOnFailure;
    private readonly object sync = new();
    private readonly List<Channel<AudioFrame>> subscribers = new();
    private readonly LinkedList<AudioFrame> retained = new();
    private CancellationTokenSource? lifetime;
    private Task? pump;
    private long sequence;
    private int reopenCount;
    private int peakLevel;
    private DateTimeOffset lastTelemetryAt;
    private bool completed;
    private Exception? failure;
    private bool disposed;

    /// <summary>
    /// A null retention keeps the default 30 seconds. With reopenOnFailure off, the first failure
    /// or end of the source ends every reader.
    /// </summary>
    public AudioCaptureCoordinator(
        Func<IAudioCaptureSource> factory,
        TimeSpan? retention,
        AudioSourceKind sourceKind,
        SpeakerRole speaker,
        bool reopenOnFailure)
    {
        this.factory = factory;
        this.retention = retention is { } value && value > TimeSpan.Zero ? value : DefaultRetention;
        this.sourceKind = sourceKind;
        this.speaker = speaker;
        this.reopenOnFailure = reopenOnFailure;
    }

    public string Name { get; private set; } = "";
    public int SampleRate { get; private set; } = 16000;
    public int Channels { get; private set; } = 1;
    public event Action<RecognitionTelemetry>? TelemetryChanged;
    public event Action<int>? DiagnosticSubscriberRegistered;

    /// <summary>
    /// The first source is created here, so a bad device or key setting fails the start itself;
    /// later failures are reopened in the background.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (pump is not null)
            return Task.CompletedTask;
        var source = factory();
        Name = source.Name;
        SampleRate = source.SampleRate;
        Channels = source.Channels;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = lifetime.Token;
        pump = Task.Run(() => PumpAsync(source, token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task PumpAsync(IAudioCaptureSource? source, CancellationToken token)
    {
        var failures = 0;
        Exception? fault = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    source ??= factory();
                    await foreach (var frame in source.CaptureFramesAsync(sourceKind, speaker, token).ConfigureAwait(false))
                    {
                        failures = 0;
                        Name = source.Name;
                        Publish(frame with { Sequence = Interlocked.Increment(ref sequence) });
                    }
                    token.ThrowIfCancellationRequested();
                    if (!reopenOnFailure)
                        return;
                    // A source that ends by itself, such as after a default-device change, is
                    // reopened like a failed one.
                    DiagnosticLog.Info("audio", $"声音采集已结束，正在重新打开；设备={Name}");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception) when (reopenOnFailure)
                {
                    failures++;
                    DiagnosticLog.Warning("audio", $"声音采集中断，正在重新打开；设备={Name}；次数={failures}；原因={exception.Message}");
                    PublishTelemetry(RecognitionRunState.Loading, 0, "声音采集中断，正在重新打开设备：" + exception.Message, exception.Message);
                }
                finally
                {
                    if (source is not null)
                        await DisposeQuietlyAsync(source).ConfigureAwait(false);
                    source = null;
                }
                reopenCount++;
                // The wait grows by 500 ms per consecutive failure up to 5 s.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5000, 500 * Math.Max(1, failures))), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            fault = exception;
        }
        finally
        {
            if (source is not null)
                await DisposeQuietlyAsync(source).ConfigureAwait(false);
            CompleteSubscribers(fault);
        }
    }

    private void Publish(AudioFrame frame)
    {
        Channel<AudioFrame>[] readers;
        lock (sync)
        {
            retained.AddLast(frame);
            // A frame stays while any part of it is inside the retention window.
            var oldest = frame.CapturedAt - retention;
            while (retained.First is { } first && first.Value.CapturedAt + first.Value.Duration < oldest)
                retained.RemoveFirst();
            readers = subscribers.ToArray();
        }
        foreach (var reader in readers)
            reader.Writer.TryWrite(frame);

        // Levels are reported at most every 100 ms, carrying the loudest frame since the last one.
        peakLevel = Math.Max(peakLevel, CalculateLevel(frame.Pcm));
        if (frame.CapturedAt - lastTelemetryAt < TelemetryInterval)
            return;
        lastTelemetryAt = frame.CapturedAt;
        var level = peakLevel;
        peakLevel = 0;
        PublishTelemetry(RecognitionRunState.Listening, level,
            speaker == SpeakerRole.Self ? "麦克风采集中" : "电脑声音采集中", "", frame.Sequence);
    }

    private void PublishTelemetry(RecognitionRunState state, int level, string message, string error, long lastSequence = 0)
    {
        TelemetryChanged?.Invoke(new RecognitionTelemetry(
            state,
            Name,
            level >= VoiceLevelThreshold ? level : 0,
            level,
            message,
            error,
            lastSequence == 0 ? Interlocked.Read(ref sequence) : lastSequence,
            0,
            0,
            reopenCount,
            speaker == SpeakerRole.Self ? RecognitionChannel.Self : RecognitionChannel.Teammate));
    }

    private void CompleteSubscribers(Exception? fault)
    {
        Channel<AudioFrame>[] readers;
        lock (sync)
        {
            completed = true;
            failure = fault;
            readers = subscribers.ToArray();
            subscribers.Clear();
        }
        foreach (var reader in readers)
            reader.Writer.TryComplete(fault);
    }

    /// <summary>
    /// Each reader sees only frames captured after it subscribed. The arguments are ignored; frames
    /// carry the coordinator's own source kind and speaker.
    /// </summary>
    public async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
        AudioSourceKind source = AudioSourceKind.SystemLoopback,
        SpeakerRole speaker = SpeakerRole.Teammate,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var reader = Channel.CreateUnbounded<AudioFrame>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        int count;
        lock (sync)
        {
            // A reader that arrives after capture ended sees that end at once.
            if (completed)
                reader.Writer.TryComplete(failure);
            else
                subscribers.Add(reader);
            count = subscribers.Count;
        }
        DiagnosticSubscriberRegistered?.Invoke(count);
        try
        {
            await foreach (var frame in reader.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return frame;
        }
        finally
        {
            lock (sync)
                subscribers.Remove(reader);
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in CaptureFramesAsync(sourceKind, speaker, cancellationToken).ConfigureAwait(false))
            yield return frame.Pcm;
    }

    /// <summary>
    /// Frames that overlap the range at all are returned, oldest first.
    /// </summary>
    public IReadOnlyList<AudioFrame> Snapshot(DateTimeOffset startedAt, DateTimeOffset endedAt)
    {
        lock (sync)
            return retained.Where(frame => frame.CapturedAt + frame.Duration >= startedAt && frame.CapturedAt <= endedAt).ToArray();
    }

    public IReadOnlyList<AudioFrame> SnapshotAll()
    {
        lock (sync)
            return retained.ToArray();
    }

    /// <summary>
    /// Maps the RMS of 32-bit float samples onto 0..100 over -60..0 dBFS, so silence and a noise
    /// floor below -60 dBFS give 0 and a full-scale sine gives 95.
    /// </summary>
    public static int CalculateLevel(ReadOnlyMemory<byte> pcm)
    {
        var samples = MemoryMarshal.Cast<byte, float>(pcm.Span);
        if (samples.Length == 0)
            return 0;
        double energy = 0;
        foreach (var sample in samples)
        {
            if (float.IsFinite(sample))
                energy += (double)sample * sample;
        }
        var rms = Math.Sqrt(energy / samples.Length);
        if (rms <= 0)
            return 0;
        var decibels = 20 * Math.Log10(rms);
        return (int)Math.Round(Math.Clamp((decibels + 60) * 100 / 60, 0, 100));
    }

    private static async Task DisposeQuietlyAsync(IAudioCaptureSource source)
    {
        try { await source.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            DiagnosticLog.Warning("audio", "释放声音采集源失败，已忽略：" + exception.GetType().Name);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;
        disposed = true;
        lifetime?.Cancel();
        if (pump is not null)
        {
            try { await pump.ConfigureAwait(false); }
            catch { }
        }
        lifetime?.Dispose();
        CompleteSubscribers(null);
        lock (sync)
            retained.Clear();
    }
}
