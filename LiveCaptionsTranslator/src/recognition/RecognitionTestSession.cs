/*
 * Runs a one-off microphone recognition test. StartAsync builds an engine from the settings and
 * wraps the microphone in an adapter that feeds gain-adjusted frames through a channel. The
 * constructor at once starts a background loop that streams segments from the engine and remembers
 * the last final one with text. CompleteAsync stops capture and closes the channel so the engine's
 * stream ends, then waits for that loop. DisposeAsync tears everything down in a fixed order.
 */
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace LiveCaptionsTranslator.recognition;

public sealed class RecognitionTestSession : IAsyncDisposable
{
    private readonly IRecognitionEngine engine;
    private readonly MicrophoneTestAudioSource source;
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task runner;

    /// <summary>
    /// The runner starts here, before StartAsync subscribes ForwardTelemetry, so telemetry raised
    /// in that gap is not forwarded.
    /// </summary>
    private RecognitionTestSession(IRecognitionEngine engine, MicrophoneTestAudioSource source)
    {
        this.engine = engine;
        this.source = source;
        runner = Task.Run(RunAsync);
    }

    public event Action<CaptionSegment>? SegmentUpdated;
    public event Action<RecognitionTelemetry>? TelemetryChanged;
    /// <summary>
    /// Stays null if no final segment with non-blank text arrived. A later qualifying final
    /// replaces an earlier one.
    /// </summary>
    public CaptionSegment? FinalSegment { get; private set; }

    /// <summary>
    /// All work is synchronous and wrapped in a finished task. It throws InvalidOperationException
    /// when the engine reports it is unavailable, and in that case no source or session is created.
    /// </summary>
    public static Task<RecognitionTestSession> StartAsync(Setting settings)
    {
        var language = RecognitionLanguageExtensions.ParseCode(settings.SourceLanguage);
        var engine = RecognitionEngineFactory.Create(settings.RecognitionEngine, settings.ModelRoot, settings.VadSensitivity, language, settings.SentenceSilenceMs, null, settings.MaxSentenceDurationMs);
        if (!engine.IsAvailable) throw new InvalidOperationException("当前识别服务未配置或不可用。");
        var source = new MicrophoneTestAudioSource(settings.MicrophoneDeviceId);
        var session = new RecognitionTestSession(engine, source);
        engine.TelemetryChanged += session.ForwardTelemetry;
        return Task.FromResult(session);
    }

    /// <summary>
    /// Closing the source first is what lets the engine's stream end, so the runner can finish. The
    /// default wait is 12 seconds. On timeout the runner's token is cancelled and a
    /// TimeoutException is thrown instead of returning a segment. Errors from the runner pass
    /// through to the caller.
    /// </summary>
    public async Task<CaptionSegment?> CompleteAsync(TimeSpan? timeout = null)
    {
        await source.CompleteAsync();
        try { await runner.WaitAsync(timeout ?? TimeSpan.FromSeconds(12)); }
        catch (TimeoutException) { cancellation.Cancel(); throw new TimeoutException("等待云端最终识别结果超时。"); }
        return FinalSegment;
    }

    private async Task RunAsync()
    {
        // Ends when the engine stops yielding, normally after the source's channel has been
        // completed and drained.
        await foreach (var segment in engine.RecognizeAsync(source, cancellation.Token))
        {
            SegmentUpdated?.Invoke(segment);
            if (segment.IsFinal && !string.IsNullOrWhiteSpace(segment.Text)) FinalSegment = segment;
        }
    }

    private void ForwardTelemetry(RecognitionTelemetry telemetry) => TelemetryChanged?.Invoke(telemetry);

    /// <summary>
    /// Unsubscribes first so no telemetry reaches listeners during teardown. It cancels the runner
    /// and stops the microphone, then waits at most 2 seconds for the runner and swallows any error
    /// or timeout there. Only after that does it dispose the engine.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        engine.TelemetryChanged -= ForwardTelemetry;
        cancellation.Cancel();
        await source.DisposeAsync();
        try { await runner.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        await engine.DisposeAsync();
        cancellation.Dispose();
    }

    /// <summary>
    /// Adapts the microphone to the engine's capture interface and always reports 16 kHz mono. A
    /// pump task copies microphone frames, after gain processing, into a channel that the engine
    /// reads.
    /// </summary>
    private sealed class MicrophoneTestAudioSource : IAudioCaptureSource, IAsyncDisposable
    {
        private readonly audio.MicrophoneAudioCaptureSource microphone;
        /// <summary>
        /// Unbounded, so the pump never waits on a slow engine, but unread frames pile up in
        /// memory.
        /// </summary>
        private readonly Channel<ReadOnlyMemory<byte>> frames = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        private readonly CancellationTokenSource captureCancellation = new();
        private readonly Task pump;

        public MicrophoneTestAudioSource(string deviceId)
        {
            microphone = new audio.MicrophoneAudioCaptureSource(deviceId);
            pump = Task.Run(PumpAsync);
        }

        public string Name => microphone.Name;
        public int SampleRate => 16000;
        public int Channels => 1;

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var frame in frames.Reader.ReadAllAsync(cancellationToken)) yield return frame;
        }

        /// <summary>
        /// Stops microphone capture and waits for the pump before completing the writer. Frames
        /// already queued are still delivered, and only then does the reader's loop end.
        /// TryComplete is used because the pump's finally block may already have completed it.
        /// </summary>
        public async Task CompleteAsync()
        {
            captureCancellation.Cancel();
            try { await pump; } catch (OperationCanceledException) { }
            frames.Writer.TryComplete();
        }

        /// <summary>
        /// A single gain object, created once per pump, processes every frame. Cancellation ends
        /// the loop quietly, and the finally block closes the channel on any exit, including
        /// errors.
        /// </summary>
        private async Task PumpAsync()
        {
            try
            {
                var recognitionGain = new audio.RecognitionAudioGain();
                await foreach (var frame in microphone.CaptureAsync(captureCancellation.Token)) await frames.Writer.WriteAsync(recognitionGain.Process(frame));
            }
            catch (OperationCanceledException) { }
            finally { frames.Writer.TryComplete(); }
        }

        /// <summary>
        /// Unlike CompleteAsync, it disposes the microphone before awaiting the pump and ignores
        /// any pump failure.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            captureCancellation.Cancel();
            await microphone.DisposeAsync();
            try { await pump; } catch { }
            frames.Writer.TryComplete();
            captureCancellation.Dispose();
        }
    }
}
