/*
 * Streams captions from a cloud WebSocket recognizer by running a reconnecting session loop on a
 * background task that writes segments into a channel, which RecognizeAsync yields to the caller.
 * Subclasses supply RunSessionAsync, which does the socket work with the protected send and
 * receive helpers and reports state through the Publish helpers. Throwing
 * RecognitionSessionRotationException from a session starts the next one at once without counting
 * a failure. Failures on continuous sources are retried with a growing delay, while finite sources
 * end after one session or one failure. Frames from an AudioCaptureCoordinator are filtered across
 * reconnects by a shared last-forwarded sequence number.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Shared lifecycle for WebSocket recognition services.
/// </summary>
public abstract class CloudStreamingRecognitionEngine : IRecognitionEngine
{
    private readonly string languageCode;
    private bool disposed;
    /// <summary>
    /// Highest coordinator frame sequence already sent, kept across sessions so a new session skips
    /// frames an earlier one forwarded; it starts at 0, so a coordinator frame must have a sequence
    /// above 0 to pass the first check.
    /// </summary>
    private long lastForwardedAudioSequence;

    public abstract string Name { get; }
    public abstract string Id { get; }
    public abstract bool IsAvailable { get; }

    protected CloudStreamingRecognitionEngine(RecognitionLanguage language)
        : this(language.ToCode())
    {
    }

    protected CloudStreamingRecognitionEngine(string languageCode)
    {
        // A null, empty or whitespace-only code becomes "auto"; any other is trimmed and
        // lowercased, so " EN " becomes "en".
        this.languageCode = string.IsNullOrWhiteSpace(languageCode)
            ? "auto"
            : languageCode.Trim().ToLowerInvariant();
    }

    protected string SelectedLanguageCode => languageCode;

    /// <summary>
    /// Built anew on each read, so IsAvailable is read at that moment; the language set is fixed
    /// and compared without regard to case.
    /// </summary>
    public RecognitionEngineDescriptor Descriptor => new(
        Id,
        Name,
        RecognitionEngineLocation.Cloud,
        RecognitionProcessingMode.Streaming,
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ja", "en", "zh" },
        SupportsHotwords: true,
        IsAvailable);

    public event Action<RecognitionTelemetry>? TelemetryChanged;

    public async IAsyncEnumerable<CaptionSegment> RecognizeAsync(
        IAudioCaptureSource? audioSource = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, these checks run when enumeration starts, not when
        // RecognizeAsync is called.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!IsAvailable)
        {
            throw new InvalidOperationException($"{Name}凭据尚未配置。");
        }

        if (audioSource is null)
        {
            throw new InvalidOperationException("云端识别需要声音采集源。");
        }

        // Unbounded, so the loop never waits on a slow consumer; the loop task is the only writer
        // and this iterator the only reader.
        Channel<CaptionSegment> output = Channel.CreateUnbounded<CaptionSegment>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        });
        // The loop runs on its own task with CancellationToken.None so it always starts and can
        // reach its finally block, which completes the channel. A token linked to the caller's is
        // passed inside to stop it, so it also stops when the consumer stops enumerating.
        using CancellationTokenSource loopCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task loop = Task.Run(() => RunReconnectLoopAsync(audioSource, output.Writer, loopCancellation.Token), CancellationToken.None);
        try
        {
            // Reading with the caller's token makes cancellation end enumeration with
            // OperationCanceledException, after which the finally block stops the loop.
            IAsyncEnumerator<CaptionSegment> enumerator = output.Reader.ReadAllAsync(cancellationToken).GetAsyncEnumerator();
            try
            {
                while (await enumerator.MoveNextAsync())
                {
                    yield return enumerator.Current;
                }
            }
            finally
            {
                await enumerator.DisposeAsync();
            }
        }
        finally
        {
            // Awaiting the loop after the reader stops surfaces session exceptions to the caller.
            // Cancellation caused by the caller's token or by the consumer stopping is swallowed.
            loopCancellation.Cancel();
            try { await loop; }
            catch (OperationCanceledException) when (loopCancellation.IsCancellationRequested) { }
        }
    }

    private async Task RunReconnectLoopAsync(
        IAudioCaptureSource audioSource,
        ChannelWriter<CaptionSegment> output,
        CancellationToken cancellationToken)
    {
        // Counts consecutive failed attempts for the backoff delay; only a rotation resets it.
        int failures = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    DiagnosticLog.Info("cloud-asr", $"连接识别服务；服务={Name}；语言={LanguageCode}；设备={audioSource.Name}");
                    Publish(new RecognitionTelemetry(
                        RecognitionRunState.Loading,
                        audioSource.Name,
                        0,
                        0,
                        $"正在连接{Name}（{LanguageDisplayName()}）……",
                        string.Empty,
                        0,
                        0,
                        0,
                        0,
                        RecognitionChannel.Teammate));
                    await RunSessionAsync(audioSource, output, cancellationToken);
                    // A finite source ends the loop after one completed session.
                    if (audioSource is IFiniteAudioCaptureSource)
                    {
                        return;
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // A session on a continuous source that returns without cancellation is turned
                    // into an error, so it is logged and retried like any other failure.
                    throw new IOException("云端连接意外结束。");
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (RecognitionSessionRotationException rotation)
                {
                    // The rotation may arrive after cancellation was requested; stopping here
                    // avoids starting a new session.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // No delay follows a rotation, so the next session connects at once.
                    failures = 0;
                    DiagnosticLog.Info("cloud-asr", $"识别句段已结束，立即开始下一任务；服务={Name}；原因={rotation.Message}");
                    Publish(new RecognitionTelemetry(RecognitionRunState.Loading, audioSource.Name, 0, 0, "上一句话已进入历史，正在衔接下一句话……", string.Empty, 0, 0, 0, 0, RecognitionChannel.Teammate));
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Finite sources never retry: the failure is reported as Listening and the
                    // loop ends without passing the exception on.
                    if (audioSource is IFiniteAudioCaptureSource)
                    {
                        DiagnosticLog.Warning("cloud-asr",
                            $"有限按键识别失败，已丢弃本句且不重连；" +
                            $"服务={Name}；语言={LanguageCode}；" +
                            $"原因={exception.GetType().Name}");
                        // Drop the current press and let the outer listening loop wait for the next key.
                        Publish(new RecognitionTelemetry(RecognitionRunState.Listening, audioSource.Name, 0, 0,
                            IsEmptyAudioFailure(exception) ? "本次按键未检测到有效麦克风音频，请重新按住发言键。" : "本句识别失败，已跳过并等待下一次发言。", string.Empty, 0, 0, 0, 0, RecognitionChannel.Teammate));
                        return;
                    }
                    failures++;
                    DiagnosticLog.Error("cloud-asr", $"云端连接失败；服务={Name}；语言={LanguageCode}；重试次数={failures}", exception);
                    // The first failure shows the exception message and later ones the attempt
                    // count; the eighth field gets failures minus one, so 0 on the first failure
                    // and 2 on the third.
                    Publish(new RecognitionTelemetry(
                        RecognitionRunState.Loading,
                        audioSource.Name,
                        0,
                        0,
                        failures == 1 ? $"云端连接中断，正在重连：{exception.Message}" : $"第 {failures} 次重连中；这段语音可能漏识别。",
                        exception.Message,
                        0,
                        Math.Max(0, failures - 1),
                        0,
                        0,
                        RecognitionChannel.Teammate));
                    // Waits 500 ms times the failure count, capped at 5000 ms: 1 gives 500, 3
                    // gives 1500, 10 or more gives 5000. Cancellation during the wait throws from
                    // inside the catch block, leaves the loop, still runs the finally, and is
                    // swallowed by RecognizeAsync.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5000, 500 * failures)), cancellationToken);
                }
            }
        }
        finally
        {
            // Completes without an exception so the reader ends normally; session errors reach the
            // caller by awaiting the loop task instead.
            output.TryComplete();
        }
    }

    private static bool IsEmptyAudioFailure(Exception exception)
    {
        // True only for an IOException whose message equals "EmptyAudio" or contains "empty
        // audio", ignoring case.
        return exception is IOException && (exception.Message.Equals("EmptyAudio", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("empty audio", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Should return when the session ends and throw RecognitionSessionRotationException to hand
    /// over to a fresh session immediately.
    /// </summary>
    protected abstract Task RunSessionAsync(IAudioCaptureSource audioSource, ChannelWriter<CaptionSegment> output, CancellationToken cancellationToken);

    protected void PublishListening(string deviceName, string? message = null)
    {
        Publish(new RecognitionTelemetry(
            RecognitionRunState.Listening,
            deviceName,
            0,
            0,
            message ?? $"{Name}已连接，正在监听{LanguageDisplayName()}语音",
            string.Empty,
            0,
            0,
            0,
            0,
            RecognitionChannel.Teammate));
    }

    protected void PublishRecognizing(string deviceName, long sequence, TimeSpan latency)
    {
        // Negative latency is clamped to 0 for the integer field, and the cast drops the fraction,
        // so 12.9 ms becomes 12.
        Publish(new RecognitionTelemetry(
            RecognitionRunState.Recognizing,
            deviceName,
            0,
            0,
            $"{Name}正在识别，云端延迟 {latency.TotalMilliseconds:F0} 毫秒",
            string.Empty,
            sequence,
            0,
            (int)Math.Max(0, latency.TotalMilliseconds),
            0,
            RecognitionChannel.Teammate));
    }

    protected string LanguageCode => languageCode;

    protected string LanguageDisplayName() => RecognitionLanguageCatalog.DisplayName(languageCode);

    protected bool ShouldForwardAudioFrame(IAudioCaptureSource source, AudioFrame frame)
    {
        // Frames from other sources always pass; coordinator frames pass only if newer than the
        // mark, so with a mark of 41, frame 41 is skipped and 42 is sent.
        return source is not AudioCaptureCoordinator || frame.Sequence > Interlocked.Read(ref lastForwardedAudioSequence);
    }

    protected void MarkAudioFrameForwarded(IAudioCaptureSource source, AudioFrame frame)
    {
        if (source is AudioCaptureCoordinator)
        {
            // Keeps the larger value, so an older frame marked late does not move the mark back: a
            // mark of 50 stays 50 after frame 48.
            Interlocked.Exchange(ref lastForwardedAudioSequence, Math.Max(frame.Sequence, Interlocked.Read(ref lastForwardedAudioSequence)));
        }
    }

    protected static async Task SendTextAsync(ClientWebSocket socket, string json, CancellationToken cancellationToken)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    protected static async Task SendBinaryAsync(ClientWebSocket socket, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        await socket.SendAsync(bytes, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
    }

    protected static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // A message longer than the 16 KiB buffer arrives in several receives, which are gathered
        // in the stream until EndOfMessage.
        byte[] buffer = new byte[16 * 1024];
        await using MemoryStream stream = new();
        while (true)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Null signals a closed connection, so callers can end the session instead of
                // parsing text.
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Binary frames are dropped and reading continues until a text message completes.
                continue;
            }
            await stream.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken);
            if (result.EndOfMessage)
            {
                break;
            }
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Negative offsets clamp to the session start: -20 gives the start itself, 1500 gives the
    /// start plus 1.5 seconds.
    /// </summary>
    protected static DateTimeOffset TimestampFromMilliseconds(DateTimeOffset sessionStartedAt, long milliseconds)
        => sessionStartedAt + TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));

    protected void Publish(RecognitionTelemetry telemetry)
    {
        // Handlers run synchronously on the publishing thread, which is the loop task or the
        // session's own task.
        TelemetryChanged?.Invoke(telemetry);
    }

    public virtual ValueTask DisposeAsync()
    {
        // Only sets the flag, so later enumerations throw ObjectDisposedException; loops already
        // running are not stopped here.
        disposed = true;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Thrown by a session to end it cleanly; the reconnect loop resets its failure count and starts
/// the next session without delay.
/// </summary>
internal sealed class RecognitionSessionRotationException : Exception
{
    public RecognitionSessionRotationException(string reason) : base(reason)
    {
    }
}
