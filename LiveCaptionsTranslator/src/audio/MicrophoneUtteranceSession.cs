/*
 * Runs a push-to-talk microphone session. PrepareAsync starts a background loop that feeds each
 * captured frame through a capture gate, which holds frames until StartAsync flushes the buffered
 * pre-roll and then lets frames pass into a single-reader channel. CaptureFramesAsync drains that
 * channel, numbering each frame and applying recognition gain while keeping the raw bytes.
 * CompleteAsync waits out an optional tail, cancels capture, waits briefly for the loop, and
 * completes the channel so the reader finishes. Interlocked flags let prepare, start and complete
 * each take effect only once.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

public sealed class MicrophoneUtteranceSession : IUtteranceRecognitionSession, IPreparableUtteranceRecognitionSession, IFiniteAudioCaptureSource, IUtteranceAudioLevelSource
{
    private readonly string deviceId;
    private readonly TimeSpan tail;
    private readonly PushToTalkCaptureGate captureGate;
    private readonly RecognitionAudioGain recognitionGain;
    /// <summary>
    /// With synchronous continuations allowed, a reader awaiting this channel may resume on the
    /// capture thread that wrote the frame.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = true
        });
    private readonly CancellationTokenSource captureCancellation = new();
    private IAudioCaptureSource? capture;
    private readonly Func<IAudioCaptureSource> captureFactory;
    private Task? captureTask;
    /// <summary>
    /// Serializes gate acceptance and channel writes with the pre-roll flush, so buffered frames
    /// reach the channel before any live frame that follows them.
    /// </summary>
    private readonly object frameSync = new();
    /// <summary>
    /// These three flags move from 0 to 1 through Interlocked.Exchange, and only the first caller
    /// to flip each one proceeds.
    /// </summary>
    private int captureStarted;
    private int utteranceStarted;
    private int completed;

    public string Id { get; }
    public IAudioCaptureSource AudioSource => this;
    public string Name { get; private set; }
    public int SampleRate => 16_000;
    public int Channels => 1;
    public event Action<int>? AudioLevelChanged;

    // The tail keeps the microphone open after key-up; a factory replaces the WASAPI microphone.
    public MicrophoneUtteranceSession(string? deviceId, TimeSpan tail, Func<IAudioCaptureSource>? captureFactory = null)
    {
        this.deviceId = deviceId?.Trim() ?? "";
        // A negative tail is clamped to zero, so CompleteAsync closes the channel at once instead
        // of calling Task.Delay with a negative span.
        this.tail = tail > TimeSpan.Zero ? tail : TimeSpan.Zero;
        captureGate = new PushToTalkCaptureGate();
        recognitionGain = new RecognitionAudioGain();
        this.captureFactory = captureFactory ?? CreateRealCapture;
        Id = "utterance-" + Guid.NewGuid().ToString("N");
        Name = "默认通信麦克风";
    }

    // Opens the push-to-talk microphone stream before the recognizer needs it. Frames stay with
    // the capture gate until the utterance starts.
    public Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        // Later calls return immediately, and the first call returns without waiting for the
        // device to open.
        if (Interlocked.Exchange(ref captureStarted, 1) != 0) return Task.CompletedTask;
        captureTask = Task.Run(async () =>
        {
            try
            {
                try
                {
                    capture = captureFactory();
                    await foreach (var pcm in capture.CaptureAsync(captureCancellation.Token))
                    {
                        Name = capture.Name;
                        lock (frameSync)
                        {
                            // A failed write means the channel is already completed, so the loop
                            // stops reading from the device.
                            if (captureGate.TryAccept(pcm, out var gatedFrame) && !channel.Writer.TryWrite(gatedFrame)) break;
                        }
                        // Level events are raised only between the start of the utterance and
                        // completion.
                        if (Volatile.Read(ref utteranceStarted) != 0 && Volatile.Read(ref completed) == 0)
                            AudioLevelChanged?.Invoke(AudioCaptureCoordinator.CalculateLevel(pcm));
                    }
                }
                catch (OperationCanceledException) when (captureCancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Completing with the exception makes the reader's ReadAllAsync rethrow it;
                    // the return skips normal completion, but the finally block still disposes the
                    // device.
                    channel.Writer.TryComplete(exception);
                    return;
                }
            }
            finally
            {
                // Clearing the field stops DisposeAsync from disposing the same capture a second
                // time.
                if (capture is not null) await capture.DisposeAsync();
                capture = null;
            }
            channel.Writer.TryComplete();
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    // StartAsync is the utterance boundary: flush the gate's buffered pre-roll into the channel.
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await PrepareAsync(cancellationToken);
        // Only the first start flushes the pre-roll; CaptureFramesAsync also calls this, so the
        // extra call does nothing.
        if (Interlocked.Exchange(ref utteranceStarted, 1) != 0) return;
        lock (frameSync)
            foreach (var preRoll in captureGate.BeginUtterance())
                if (!channel.Writer.TryWrite(preRoll)) break;
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref completed, 1) != 0) return;
        // A zero level tells listeners the meter has dropped once the key is released.
        AudioLevelChanged?.Invoke(0);

        // Keep the existing capture alive for a bounded tail.
        if (tail > TimeSpan.Zero) await Task.Delay(tail, cancellationToken);
        else lock (frameSync) channel.Writer.TryComplete();

        captureCancellation.Cancel();
        if (captureTask is not null)
        {
            try
            {
                // Waits up to two seconds for the loop to finish; on timeout the channel is still
                // completed below.
                await captureTask.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Shutdown wins; this is not a failed recognition stream.
            }
            catch (TimeoutException)
            {
            }
        }
        // Makes sure the reader ends even if the loop timed out or was never started.
        channel.Writer.TryComplete();
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in CaptureFramesAsync(AudioSourceKind.Microphone, SpeakerRole.Self, cancellationToken))
            yield return frame.Pcm;
    }

    public async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
        AudioSourceKind source = AudioSourceKind.Microphone, SpeakerRole speaker = SpeakerRole.Self,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Starting here means a consumer that only iterates still receives the pre-roll.
        await StartAsync(cancellationToken);
        long sequence = 0;
        await foreach (var pcm in channel.Reader.ReadAllAsync(cancellationToken))
        {
            // Sequence numbers begin at 1; Pcm carries the gained audio while OriginalPcm keeps
            // the captured bytes.
            yield return new AudioFrame(++sequence, DateTimeOffset.UtcNow, source, speaker, deviceId, Name,
                recognitionGain.Process(pcm), SampleRate, Channels) { OriginalPcm = pcm };
        }
    }

    public async ValueTask DisposeAsync()
    {
        captureCancellation.Cancel();
        channel.Writer.TryComplete();
        if (captureTask is not null)
        {
            // Any failure or timeout of the loop is ignored so disposal always continues.
            try { await captureTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        if (capture is not null) await capture.DisposeAsync();
        captureCancellation.Dispose();
    }
    private IAudioCaptureSource CreateRealCapture() => new MicrophoneAudioCaptureSource(deviceId, null);
}
