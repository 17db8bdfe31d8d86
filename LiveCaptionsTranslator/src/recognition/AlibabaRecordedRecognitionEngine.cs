/*
 * Turns captured float32 PCM audio into caption segments by sending whole utterances to Alibaba
 * DashScope recording (non-streaming) recognition. RecognizeAsync either buffers frames itself and
 * flushes them on a size limit or at end of stream, or, for the teammate channel with the
 * qwen-audio flash model, runs a capture task that seals utterances into a bounded queue drained
 * by three worker tasks. Each utterance goes through TranscribeUtteranceAsync, which wraps
 * TranscribeAsync. TranscribeAsync loads credentials, builds a 16 kHz mono 16-bit WAV, opens a
 * usage attempt and picks one of four HTTP transports by model id or catalog transport. Varied
 * JSON shapes are parsed into a RecordedResult, which becomes a CaptionSegment carrying an
 * increasing revision number.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Linq;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// 阿里 Fun-ASR 与 Paraformer 的 DashScope 录音转写实现。
/// 队友通道使用非流式 VAD 分段：将流转为录音识别 API，
/// 但继续复用与实时引擎相同的系统声音采集、重采样和静音检测。
/// </summary>
public sealed class AlibabaRecordedRecognitionEngine : IRecognitionEngine, IAsyncDisposable
{
    // 由应用注入；为一次录音识别请求捕获实际提交的 WAV 字节，
    // 使音频诊断与真实队列/上传链路共享同一份实际提交字节。
    internal static readonly AsyncLocal<Action<byte[]>?> SubmittedAudioObserver = new();
    /// <summary>
    /// Diagnostic callback for this async flow. Observe checks it for null and swallows anything it
    /// throws, so a failing observer never breaks recognition; worker tasks started with Task.Run
    /// inherit the value from the flow that started them.
    /// </summary>
    internal static readonly AsyncLocal<Action<RecordedRecognitionObservation>?> DiagnosticObserver = new();

    private readonly AlibabaRecognitionOptions options;
    private readonly AlibabaAsrModelDescriptor model;
    private readonly CloudRecognitionCredentialStore credentialStore;
    /// <summary>
    /// When set, this replaces credentialStore for loading credentials and makes IsAvailable return
    /// true without any other check.
    /// </summary>
    private readonly Func<string, string, CancellationToken,
        Task<AlibabaRecognitionCredentials?>>? resolveCredential;
    private readonly HttpClient client;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so DisposeAsync never disposes
    /// a client supplied by the caller.
    /// </summary>
    private readonly bool ownsClient;
    /// <summary>
    /// Read only at the start of RecognizeAsync; enumerations already running are not stopped when
    /// it is set.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Shared by concurrent teammate workers and bumped with Interlocked.Increment, so each segment
    /// gets a distinct, increasing revision.
    /// </summary>
    private long revision;

    public AlibabaRecordedRecognitionEngine(
        AlibabaRecognitionOptions options,
        CloudRecognitionCredentialStore? credentialStore = null,
        HttpClient? client = null)
    {
        this.options = options;
        // Unknown ids are handled inside the catalog; a realtime model is refused here because
        // this engine only makes one request per finished utterance.
        model = AlibabaAsrModelCatalog.Get(options.ModelId);
        if (model.IsRealtime)
            throw new ArgumentException($"“{model.DisplayName}”不是录音识别模型。",
                nameof(options));

        this.credentialStore = credentialStore ?? new CloudRecognitionCredentialStore();
        // The timeout only applies to a client built here and is clamped to 1..120 seconds, so 0
        // becomes 1 s and 300 becomes 120 s.
        this.client = client ?? ClientNetwork.CreateRecognitionHttpClient(
            TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 1, 120)));
        ownsClient = client is null;
    }

    /// <summary>
    /// Passes a null store, so the public constructor still creates a default store, but
    /// credentials are then taken from resolveCredential in TranscribeAsync.
    /// </summary>
    internal AlibabaRecordedRecognitionEngine(
        AlibabaRecognitionOptions options,
        Func<string, string, CancellationToken, Task<AlibabaRecognitionCredentials?>>? resolveCredential,
        HttpClient client)
        : this(options, (CloudRecognitionCredentialStore?)null, client)
    {
        this.resolveCredential = resolveCredential;
    }

    public string Name => $"阿里云 {model.DisplayName}";
    /// <summary>
    /// Checked in order: an injected resolver, then an enabled commercial client with a non-blank
    /// runtime id, and finally a valid stored Alibaba credential for this model and purpose.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (resolveCredential is not null)
                return true;
            if (CommercialClient.Instance.Enabled
                && !string.IsNullOrWhiteSpace(CommercialClient.Instance.ActiveRuntimeId))
                return true;
            return credentialStore.LoadAlibaba(model.Id, CredentialPurpose)?.IsValid == true;
        }
    }

    /// <summary>
    /// Any channel other than "self" (compared case-insensitively), including "teammate" or an
    /// empty string, maps to the teammate credential purpose.
    /// </summary>
    private string CredentialPurpose =>
        options.Channel.Equals("self", StringComparison.OrdinalIgnoreCase)
            ? "self_asr" : "teammate_asr";
    /// <summary>
    /// Built fresh on each read, so IsAvailable, and possibly a credential store load, is evaluated
    /// every time Descriptor is accessed.
    /// </summary>
    public RecognitionEngineDescriptor Descriptor => new(
        "alibaba-streaming", Name, RecognitionEngineLocation.Cloud,
        RecognitionProcessingMode.Utterance, model.SupportedLanguages,
        model.SupportsHotwords, IsAvailable);

    public event Action<RecognitionTelemetry>? TelemetryChanged;

    public async IAsyncEnumerable<CaptionSegment> RecognizeAsync(
        IAudioCaptureSource? audioSource = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Checks run before the first frame is read and surface on the caller's first
        // MoveNextAsync, since the method is an async iterator.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!IsAvailable)
            throw new InvalidOperationException("请填写程序目录中的运行环境.json。");
        if (audioSource is null)
            throw new InvalidOperationException("录音识别需要麦克风声音源。");

        // Only this model on the teammate channel uses the queued capture-and-worker pipeline;
        // every other combination falls through to the single-buffer loop below.
        if (model.Id == "qwen-audio-3.1-asr-flash" && options.Channel.Equals("teammate", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var segment in RecognizeContinuousTeammateAsync(audioSource, cancellationToken))
                yield return segment;
            yield break;
        }

        TelemetryChanged?.Invoke(new RecognitionTelemetry(
            RecognitionRunState.Listening, audioSource.Name, 0, 0,
            $"{Name}已就绪；按住发言键说话，松开后提交。", "", 0, 0, 0, 0, RecognitionChannel.Teammate));
        // Holds raw float32 PCM bytes for the current segment; it is cleared after each flush and
        // reused.
        using var pcm = new MemoryStream();
        bool speaking = false;
        DateTimeOffset started = DateTimeOffset.UtcNow;
        DateTimeOffset lastVoiced = started;
        DateTimeOffset segmentEnd = default;
        // Placeholder values that the first captured frame overwrites, since each frame copies its
        // own source, speaker, device and sequence.
        var source = AudioSourceKind.Microphone;
        var speaker = SpeakerRole.Self;
        string deviceName = audioSource.Name;
        long lastSequence = 0;
        await foreach (var frame in audioSource.CaptureFramesAsync(
            AudioSourceKind.SystemLoopback, SpeakerRole.Teammate, cancellationToken))
        {
            // Stops the loop promptly between frames, before the frame is appended or sent.
            cancellationToken.ThrowIfCancellationRequested();
            source = frame.Source;
            speaker = frame.Speaker;
            deviceName = frame.DeviceName;
            lastSequence = frame.Sequence;
            // Tracks the end time of the newest frame, so a flushed segment spans from the first
            // voiced frame to the last frame written.
            segmentEnd = frame.CapturedAt + frame.Duration;
            bool silent = IsSilent(frame.Pcm);
            // Only leading silence is skipped; once speaking starts, silent frames are still
            // appended, so this loop cuts segments on size and end of stream rather than on
            // pauses.
            if (!speaking)
            {
                if (silent) continue;
                speaking = true;
                started = frame.CapturedAt;
            }
            pcm.Write(frame.Pcm.Span);
            // 64000 bytes is one second of 16 kHz float32 audio (16000 samples × 4 bytes), and the
            // limit is clamped to 3..30 s; for example MaxSentenceDurationMs 10000 flushes at
            // 640000 bytes and 0 flushes at 192000 bytes.
            if (pcm.Length >= 64000L * Math.Clamp(options.MaxSentenceDurationMs, 3000, 30000) / 1000L)
            {
                var bytes = pcm.ToArray();
                pcm.SetLength(0);
                // Resetting speaking means the next segment starts at the next non-silent frame
                // and takes a new start time.
                speaking = false;
                var segment = await TranscribeUtteranceAsync(
                    bytes, started, segmentEnd, source, speaker, deviceName, lastSequence,
                    cancellationToken);
                // A null segment means no text was found, so nothing is yielded and capture
                // continues.
                if (segment is not null) yield return segment;
            }
        }
        // Reached only when the capture stream ends on its own; cancellation throws out of the
        // loop before this flush.
        if (speaking && pcm.Length > 0)
        {
            var segment = await TranscribeUtteranceAsync(
                pcm.ToArray(), started, segmentEnd, source, speaker, deviceName, lastSequence,
                cancellationToken);
            if (segment is not null) yield return segment;
        }
    }

    /// <summary>
    /// 队友语音必须持续采集，但录音识别一次只提交一个整句；因此采集和识别分别
    /// 由独立任务推进：采集任务只切分语音并放入容量 4 的队列，
    /// 3 个识别工作器可并发处理相邻语句。容量有界能承载快速相邻发言，
    /// 同时继续禁止旧语音无限堆积。
    /// </summary>
    private async IAsyncEnumerable<CaptionSegment> RecognizeContinuousTeammateAsync(
        IAudioCaptureSource audioSource,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        TelemetryChanged?.Invoke(new RecognitionTelemetry(
            RecognitionRunState.Listening, audioSource.Name, 0, 0,
            $"{Name}已就绪；检测到队友语音结束后提交。", "", 0, 0, 0, 0,
            RecognitionChannel.Teammate));
        // Capacity comes from the queue policy; there is one writer (the capture task) and several
        // readers (the workers). FullMode Wait never blocks here, because the capture side uses
        // TryWrite and drops the new utterance when the queue is full.
        var queue = Channel.CreateBounded<DemandDrivenUtterance>(
            new BoundedChannelOptions(DemandDrivenRealtimeQueuePolicy.MaximumQueuedUtterances)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        // Unbounded because only finished segments land here; the three workers write into it and
        // this iterator is its only reader.
        var results = Channel.CreateUnbounded<CaptionSegment>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        // Cancelled in the finally block below, so capture and workers stop when the consumer
        // stops enumerating, even if the caller's token is never cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var captureTask = CaptureTeammateUtterancesAsync(
            audioSource, queue.Writer, linked.Token);
        // Three workers pull from the shared queue and finish independently, so segments can be
        // yielded in a different order from the order the utterances were spoken.
        var workers = Enumerable.Range(0, 3)
            .Select(_ => Task.Run(async () =>
            {
                await foreach (var utterance in queue.Reader.ReadAllAsync(linked.Token))
                {
                    // Utterances that waited too long are dropped and reported as detected but not
                    // submitted, so recognition does not fall further behind live speech.
                    if (DemandDrivenRealtimeQueuePolicy.IsTooOld(utterance, DateTimeOffset.UtcNow))
                    {
                        DiagnosticLog.Info("recognition",
                            "队友非流式语音已过期，丢弃排队录音。");
                        ObserveUtterance(utterance, "detected_not_submitted", "queue_expired");
                        continue;
                    }
                    var frames = utterance.Frames;
                    if (frames.Count == 0) continue;
                    using var pcm = new MemoryStream();
                    // Frames are concatenated in capture order into one float32 buffer for a
                    // single request.
                    foreach (var frame in frames) pcm.Write(frame.Pcm.Span);
                    var first = frames[0];
                    var last = frames[^1];
                    // The seal-to-processing figure is now minus the end of the last frame,
                    // clamped at 0; e.g. a last frame ending 350 ms ago logs 350ms.
                    DiagnosticLog.Info(
                        "asr-boundary",
                        $"通道=teammate；提交原因={utterance.SealReason}；" +
                        $"录音时长={frames.Sum(frame => frame.Duration.TotalMilliseconds):F0}ms；" +
                        $"断句阈值={options.SentenceSilenceMs}ms；" +
                        $"封口至处理={Math.Max(0, (DateTimeOffset.UtcNow - last.CapturedAt - last.Duration).TotalMilliseconds):F0}ms");
                    try
                    {
                        // The segment spans from the first frame's start to the last frame's end,
                        // while source, speaker, device and sequence come from the last frame.
                        var segment = await TranscribeUtteranceAsync(
                            pcm.ToArray(), first.CapturedAt, last.CapturedAt + last.Duration,
                            last.Source, last.Speaker, last.DeviceName, last.Sequence,
                            linked.Token);
                        // The utterance's InteractionClock is copied onto the segment with a
                        // non-destructive with expression.
                        if (segment is not null)
                            await results.Writer.WriteAsync(segment with
                            {
                                InteractionClock = utterance.InteractionClock
                            }, linked.Token);
                    }
                    catch (OperationCanceledException) when (linked.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info("recognition",
                            $"队友非流式单句识别失败，继续接收下一句：{ex.GetType().Name}: {ex.Message}");
                        TelemetryChanged?.Invoke(new RecognitionTelemetry(
                            RecognitionRunState.Listening, first.DeviceName, 0, 0,
                            "这一句识别失败，正在继续监听。", "", 0, 0, 0, 0,
                            RecognitionChannel.Teammate));
                    }
                }
            }, linked.Token))
            .ToArray();
        // Completes the results channel only after capture and all workers have finished, so the
        // reader loop ends exactly when no more segments can arrive; if awaiting either throws,
        // the exception completes the channel and the reader loop rethrows it.
        async Task CompleteResultsAsync()
        {
            try
            {
                await captureTask;
                await Task.WhenAll(workers);
                results.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                results.Writer.TryComplete(ex);
            }
        }
        // Started before the reader loop so that completion runs concurrently with yielding.
        var finish = CompleteResultsAsync();
        try
        {
            // Reads with the caller's token, not the linked one, so consumer cancellation ends
            // this loop directly.
            await foreach (var segment in results.Reader.ReadAllAsync(cancellationToken))
                yield return segment;
            await finish;
        }
        finally
        {
            // Runs on normal end, on a fault, and when the consumer disposes the enumerator early;
            // cancelling first lets the awaits below finish instead of hanging on a live capture.
            linked.Cancel();
            // Cancellation is expected here after linked.Cancel and is swallowed; any other
            // exception propagates.
            try { await captureTask; }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            try { await finish; }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        }
    }

    private async Task CaptureTeammateUtterancesAsync(
        IAudioCaptureSource source,
        ChannelWriter<DemandDrivenUtterance> writer,
        CancellationToken cancellationToken)
    {
        // End-of-sentence silence is clamped to 200..2000 ms and the forced maximum length to
        // 3..30 s; for example SentenceSilenceMs 100 becomes 200 ms.
        var buffer = new DemandDrivenUtteranceBuffer(
                options.VadSensitivity,
                endSilence: TimeSpan.FromMilliseconds(Math.Clamp(options.SentenceSilenceMs, 200, 2000)),
                maximumUtteranceDuration: TimeSpan.FromMilliseconds(Math.Clamp(options.MaxSentenceDurationMs, 3000, 30000)),
                enableMaximumBoundary: true);
            try
            {
                await foreach (var frame in source.CaptureFramesAsync(
                    AudioSourceKind.SystemLoopback, SpeakerRole.Teammate, cancellationToken))
                {
                    // Each frame updates the voice detector; a non-null Sealed value means an
                    // utterance was just closed by silence or by the length limit.
                    var result = buffer.Observe(frame);
                    // The observation record is built only when an observer is attached, so the
                    // per-frame diagnostics cost nothing otherwise.
                    if (DiagnosticObserver.Value is not null)
                        Observe(new RecordedRecognitionObservation(
                            "window", "", frame.Sequence, frame.CapturedAt,
                            frame.CapturedAt + frame.Duration, DateTimeOffset.UtcNow,
                            result.Speech.IsSpeaking ? "speech" : "not_detected",
                            "", "", 0, result.Speech.IsAudible));
                    if (result.Sealed is { } sealedUtterance)
                    {
                        ObserveUtterance(sealedUtterance, "detected", sealedUtterance.SealReason);
                        // TryWrite never waits, so capture keeps pace with live audio; when the
                        // queue is full, the newest utterance is dropped and reported as
                        // queue_full.
                        if (!writer.TryWrite(sealedUtterance))
                        {
                            DiagnosticLog.Info("recognition", "队友非流式识别队列已满，丢弃新录音以避免延迟堆积。");
                            ObserveUtterance(sealedUtterance, "detected_not_submitted", "queue_full");
                        }
                    }
                    if (DiagnosticObserver.Value is not null)
                        Observe(new RecordedRecognitionObservation(
                            "capture_watermark", "", frame.Sequence, frame.CapturedAt,
                            frame.CapturedAt + frame.Duration, DateTimeOffset.UtcNow,
                            result.Speech.IsSpeaking ? "speaking" : "quiet",
                            "", "", 0, result.Speech.IsAudible));
                }
                // Flushes any speech still open when the frame stream ends, and queues it with the
                // same drop rule.
                var final = buffer.CompleteInput();
                if (final is not null)
                {
                    ObserveUtterance(final, "detected", final.SealReason);
                    if (!writer.TryWrite(final))
                    {
                        DiagnosticLog.Info("recognition", "队友非流式识别队列已满，丢弃新录音以避免延迟堆积。");
                        ObserveUtterance(final, "detected_not_submitted", "queue_full");
                    }
                }
                // Completing the writer ends the workers' ReadAllAsync loops once the queue
                // drains.
                writer.TryComplete();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // On cancellation, the open utterance is only reported as not submitted and the
                // writer is completed normally rather than with an error.
                var final = buffer.CompleteInput();
                if (final is not null) ObserveUtterance(final, "detected_not_submitted", "capture_cancelled");
                writer.TryComplete();
            }
            catch (Exception ex) { writer.TryComplete(ex); }
    }

    /// <summary>
    /// Records only exception type names and HTTP status codes, never messages, walking at most
    /// four levels of InnerException; e.g. an HttpRequestException with status 503 wrapping an
    /// IOException gives "HttpRequestException(HTTP 503) -&gt; IOException".
    /// </summary>
    private static string SafeFailureReason(Exception error)
    {
        var parts = new List<string>();
        for (Exception? item = error; item is not null && parts.Count < 4; item = item.InnerException)
            parts.Add(item is HttpRequestException { StatusCode: { } status }
                ? $"{item.GetType().Name}(HTTP {(int)status})"
                : item.GetType().Name);
        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Does nothing without an observer or frames; otherwise it reports the span from the first
    /// frame's start to the last frame's end under the last frame's sequence.
    /// </summary>
    private static void ObserveUtterance(
        DemandDrivenUtterance utterance, string kind, string reason)
    {
        if (DiagnosticObserver.Value is null || utterance.Frames.Count == 0) return;
        var first = utterance.Frames[0];
        var last = utterance.Frames[^1];
        Observe(new RecordedRecognitionObservation(
            kind, "", last.Sequence, first.CapturedAt, last.CapturedAt + last.Duration,
            DateTimeOffset.UtcNow, reason));
    }

    /// <summary>
    /// The empty catch keeps observer exceptions out of the capture and recognition paths.
    /// </summary>
    private static void Observe(RecordedRecognitionObservation observation)
    {
        try { DiagnosticObserver.Value?.Invoke(observation); }
        catch { }
    }

    /// <summary>
    /// Lets other pipeline stages publish into the same observer for this flow; it is a no-op when
    /// no observer is attached.
    /// </summary>
    internal static void ObservePipelineDiagnostic(
        string kind, DateTimeOffset audioStart = default, DateTimeOffset audioEnd = default, long sequence = 0,
        string eventId = "", string requestId = "", int subscriberCount = 0, int expectedConsumers = 0)
    {
        if (DiagnosticObserver.Value is null) return;
        Observe(new RecordedRecognitionObservation(
            kind, "", sequence, audioStart, audioEnd, DateTimeOffset.UtcNow, "",
            eventId, requestId, 0, false, null, "", subscriberCount, expectedConsumers));
    }

    /// <summary>
    /// Wraps one request with diagnostics and telemetry. It returns null when the provider reports
    /// no words or returns blank text, returns a segment on success, and rethrows every other
    /// failure after recording it.
    /// </summary>
    private async Task<CaptionSegment?> TranscribeUtteranceAsync(
        byte[] floatPcm, DateTimeOffset startedAt, DateTimeOffset endedAt,
        AudioSourceKind source, SpeakerRole speaker, string deviceName, long lastSequence,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // Every later observation for this request is derived from this record with a with
        // expression, so they all share its generated id, sequence and audio span.
        var diagnostic = new RecordedRecognitionObservation(
            "request_preparing", Guid.NewGuid().ToString("N"), lastSequence, startedAt, endedAt,
            DateTimeOffset.UtcNow, "", "", "", 0, false, null, "", 0, 0);
        Observe(diagnostic);
        TelemetryChanged?.Invoke(new RecognitionTelemetry(
            RecognitionRunState.Recognizing, deviceName, 0, 0,
            $"正在提交给{Name}……", "", lastSequence, 0, 0, 0, RecognitionChannel.Teammate));

        // Elapsed milliseconds are capped at int.MaxValue before the cast, so a very long request
        // cannot overflow the telemetry field.
        void ReportFinished(string message) => TelemetryChanged?.Invoke(new RecognitionTelemetry(
            RecognitionRunState.Listening, deviceName, 0, 0, message, "", lastSequence, 0,
            (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds), 0, RecognitionChannel.Teammate));

        RecordedResult result;
        try
        {
            result = await TranscribeAsync(floatPcm, cancellationToken, diagnostic);
        }
        catch (IOException ex) when (IsNoSpeechResult(ex.Message))
        {
            Observe(diagnostic with
            {
                Kind = "no_text",
                ObservedAt = DateTimeOffset.UtcNow,
                Reason = "provider_no_words",
                ElapsedMs = stopwatch.ElapsedMilliseconds
            });
            ReportFinished("音频已提交成功，但这一段没有识别到人声文字。");
            return null;
        }
        catch (OperationCanceledException)
        {
            Observe(diagnostic with
            {
                Kind = "response_unknown",
                ObservedAt = DateTimeOffset.UtcNow,
                Reason = "request_cancelled_before_terminal_response",
                ElapsedMs = stopwatch.ElapsedMilliseconds
            });
            throw;
        }
        catch (Exception ex)
        {
            // HttpRequestException is recorded as response_unknown and every other exception as
            // request_failed; the reason field carries only type names and status codes.
            Observe(diagnostic with
            {
                Kind = ex is HttpRequestException ? "response_unknown" : "request_failed",
                ObservedAt = DateTimeOffset.UtcNow,
                Reason = SafeFailureReason(ex),
                ElapsedMs = stopwatch.ElapsedMilliseconds
            });
            throw;
        }

        // Whitespace-only text is treated the same as no text: recorded as empty_text and returned
        // as null.
        if (string.IsNullOrWhiteSpace(result.Text))
        {
            Observe(diagnostic with
            {
                Kind = "no_text",
                ObservedAt = DateTimeOffset.UtcNow,
                Reason = "empty_text",
                ProviderRequestId = result.RequestId,
                ElapsedMs = stopwatch.ElapsedMilliseconds
            });
            ReportFinished("这一段没有识别到有效文字。");
            return null;
        }

        // The segment is always final. Language falls back from the provider's value to the
        // configured code, with "auto" mapped to "und"; e.g. a blank result language and
        // LanguageCode "auto" give "und", while "zh" gives "zh".
        var segment = new CaptionSegment(
            $"alibaba-recorded-{Guid.NewGuid():N}",
            Interlocked.Increment(ref revision),
            string.IsNullOrWhiteSpace(result.Language)
                ? options.LanguageCode == "auto" ? "und" : options.LanguageCode
                : result.Language,
            result.Text.Trim(), startedAt, endedAt, true)
        {
            Speaker = speaker,
            AudioSource = source,
            SourceDevice = deviceName,
            InstantEngine = Name,
            RecognitionLatencyMs = stopwatch.ElapsedMilliseconds,
            ProviderRequestId = result.RequestId,
            RecognitionModelId = options.ModelId,
            TokenUsage = result.TokenUsage,
            CostUsageRecorded = result.CostUsageEventId is not null,
            CostUsageEventId = result.CostUsageEventId,
            CostUsageAttribution = result.CostUsageAttribution,
            WordTimings = options.WordTimestampsEnabled
                ? result.WordTimings ?? Array.Empty<RecognitionWordTiming>()
                : Array.Empty<RecognitionWordTiming>(),
            Emotion = options.EmotionEnabled ? result.Emotion : "",
            ProviderSpeakerId = result.SpeakerId,
            RecognitionRequestSnapshot = result.RequestSnapshot
        };
        Observe(diagnostic with
        {
            Kind = "text_returned",
            ObservedAt = DateTimeOffset.UtcNow,
            SegmentId = segment.Id,
            ProviderRequestId = result.RequestId,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            Text = segment.Text
        });
        ReportFinished($"{Name}识别完成，用时 {stopwatch.ElapsedMilliseconds} 毫秒。");
        return segment;
    }

    /// <summary>
    /// Case-insensitive substring checks against a provider error code and two phrases; any message
    /// containing one counts as "no speech".
    /// </summary>
    private static bool IsNoSpeechResult(string message) =>
        message.Contains("ASR_RESPONSE_HAVE_NO_WORDS", StringComparison.OrdinalIgnoreCase)
        || message.Contains("no words", StringComparison.OrdinalIgnoreCase)
        || message.Contains("没有可识别", StringComparison.OrdinalIgnoreCase);

    private async Task<RecordedResult> TranscribeAsync(
        byte[] floatPcm, CancellationToken cancellationToken,
        RecordedRecognitionObservation? diagnostic = null)
    {
        var preparation = Stopwatch.StartNew();
        // The usage recorder is captured before the first await, while the caller's ambient
        // context is still in place.
        var usageRecorder = UsageAttempt.CaptureRecorder();
        // A null credential result from either source becomes an InvalidOperationException before
        // any audio is prepared.
        var credentials = await (resolveCredential is null
            ? credentialStore.LoadAlibabaAsync(model.Id, CredentialPurpose, cancellationToken)
            : resolveCredential(model.Id, CredentialPurpose, cancellationToken))
            ?? throw new InvalidOperationException("请填写程序目录中的运行环境.json。");
        var credentialMs = preparation.ElapsedMilliseconds;
        var wav = BuildWave(floatPcm);
        // The observer receives exactly the WAV bytes that are then submitted, before any upload
        // starts.
        SubmittedAudioObserver.Value?.Invoke(wav);
        if (diagnostic is not null)
            Observe(diagnostic.Value with { Kind = "submitted", ObservedAt = DateTimeOffset.UtcNow, Wav = wav });
        // Three stopwatch marks split the log below into credential time, audio preparation and
        // request time.
        var submittedMs = preparation.ElapsedMilliseconds;
        // The audio amount is floatPcm.Length / 64, rounded, which is milliseconds of audio at 64
        // bytes per ms; e.g. 320000 bytes gives 5000. The attempt is disposed when this method
        // exits, after its fields are filled in below.
        await using var attempt = await UsageAttempt.BeginAsync("asr", model.Id,
            AlibabaEndpointResolver.Api(credentials,
                "/api/v1/services/aigc/multimodal-generation/generation", RouteSelector(credentials)),
            new UsageContext(null, null, options.Channel), 0,
            (long)Math.Round(floatPcm.Length / 64d), usageRecorder, true);
        // Two model ids use the multimodal path, which also receives the attempt so it can record
        // tokens straight from the raw response; all other models are routed by catalog transport,
        // defaulting to the async file task.
        var result = model.Id.Equals(
            "fun-asr-flash-2026-06-15",
            StringComparison.OrdinalIgnoreCase)
            || model.Id.Equals("qwen-audio-3.1-asr-flash", StringComparison.OrdinalIgnoreCase)
            ? await TranscribeFunFlashAsync(credentials, wav, cancellationToken, attempt)
            : model.Transport switch
        {
            AlibabaAsrTransport.OpenAiAudio =>
                await TranscribeOpenAiAudioAsync(credentials, wav, cancellationToken),
            AlibabaAsrTransport.OmniHttp =>
                await TranscribeOmniAsync(credentials, wav, cancellationToken),
            _ => await TranscribeRecordedTaskAsync(credentials, wav, cancellationToken)
        };
        attempt.Tokens = result.TokenUsage;
        // Usage counts as complete when tokens were observed, or for any model other than
        // qwen-audio, which reports character usage instead whenever text came back.
        attempt.UsageComplete = result.TokenUsage.Observed
            || model.Id != "qwen-audio-3.1-asr-flash";
        attempt.CharacterUsageObserved = model.Id != "qwen-audio-3.1-asr-flash"
            && !string.IsNullOrWhiteSpace(result.Text);
        attempt.RequestId = result.RequestId;
        // Success depends only on non-blank text; a thrown exception skips these assignments
        // entirely.
        attempt.Success = !string.IsNullOrWhiteSpace(result.Text);
        attempt.ErrorCode = "no_text";
        attempt.OutputCharacters = result.Text.Length;
        // The usage event id is always attached, but the attribution callback only when the
        // attempt reports it is covered.
        result = result with
        {
            CostUsageEventId = attempt.EventId,
            CostUsageAttribution = attempt.Covered ? attempt.AttachAsync : null
        };
        // The upstream figure comes from a response header and is logged as "unknown" when absent,
        // which is always the case on paths that do not read it.
        DiagnosticLog.Info("asr-timing",
            $"通道={options.Channel}；模型={model.Id}；授权准备={credentialMs}ms；" +
            $"音频准备={submittedMs - credentialMs}ms；请求至完成={preparation.ElapsedMilliseconds - submittedMs}ms；" +
            $"供应商网关上游={result.ProviderServiceMs?.ToString() ?? "unknown"}ms；请求ID={result.RequestId}");

        return result;
    }

    private async Task<RecordedResult> TranscribeFunFlashAsync(
        AlibabaRecognitionCredentials credentials, byte[] wav,
        CancellationToken cancellationToken, UsageAttempt attempt)
    {
        // 与 Qwen Flash 一致，官方推荐使用 data URL，避免远程 URL 拉取失败。
        var dataUrl = "data:audio/wav;base64," + Convert.ToBase64String(wav);
        var content = new List<object>();
        // Uses the trimmed ContextPrompt, cut to its first 400 characters; e.g. a 450-character
        // prompt keeps 400. A null or blank prompt adds no text message.
        var hotwordText = options.ContextPrompt?.Trim() is { Length: > 0 } context
            && context.Length > 400 ? context[..400] : options.ContextPrompt?.Trim();
        if (!string.IsNullOrEmpty(hotwordText))
            content.Add(new
            {
                role = "user",
                content = new[] { new { type = "input_text", text = hotwordText } }
            });
        // The audio always comes last, as an inline base64 data URL in its own user message.
        content.Add(new
        {
            role = "user",
            content = new[]
            {
                new { type = "input_audio", input_audio = new { data = dataUrl } }
            }
        });
        using var request = new HttpRequestMessage(HttpMethod.Post,
            AlibabaEndpointResolver.Api(credentials,
                "/api/v1/services/aigc/multimodal-generation/generation", RouteSelector(credentials)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        // Turning server-sent events off makes the reply one JSON body, which is read whole below.
        request.Headers.TryAddWithoutValidation("X-DashScope-SSE", "disable");
        var payload = new
        {
            model = model.Id,
            input = new { messages = content },
            parameters = BuildMultimodalParameters()
        };
        request.Content = JsonContent.Create(payload);
        // The snapshot holds the full serialized request body, including the base64 audio.
        var requestSnapshot = ModelRequestSnapshot.Capture("asr", "recorded-multimodal-http",
            await request.Content.ReadAsStringAsync(cancellationToken), "", "", 0, "segment");
        using var response = await client.SendAsync(request, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // Token usage and request id are read before the status check, so failed responses still
        // report usage; a body that is not JSON is skipped here and handled by the error path
        // below.
        try
        {
            using (var usageDocument = JsonDocument.Parse(responseJson))
            {
                attempt.Tokens = ModelTokenUsage.Read(usageDocument.RootElement);
                attempt.UsageComplete = attempt.Tokens.Observed;
                if (usageDocument.RootElement.TryGetProperty(
                    "request_id", out var usageRequestId))
                    attempt.RequestId = usageRequestId.GetString();
            }
        }
        catch (JsonException) { }
        // The IOException message comes from ReadProviderError and is what IsNoSpeechResult
        // inspects upstream.
        if (!response.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(responseJson, response.StatusCode));
        using var document = JsonDocument.Parse(responseJson);
        // A successful response without an "output" object throws KeyNotFoundException from
        // GetProperty.
        var output = document.RootElement.GetProperty("output");
        var text = "";
        // Text is looked up in order: output.output.sentence.text, output.text,
        // output.sentence.text, and then the first choice's message content, each tried only while
        // text is still blank.
        if (output.TryGetProperty("output", out var inner)
            && inner.TryGetProperty("sentence", out var sentence)
            && sentence.TryGetProperty("text", out var value))
            text = value.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(text) && output.TryGetProperty("text", out var directText))
            text = directText.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(text)
            && output.TryGetProperty("sentence", out var directSentence)
            && directSentence.TryGetProperty("text", out var directValue))
            text = directValue.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(text) && output.TryGetProperty("choices", out var choices))
        {
            // Content may be a plain string or an array of parts; for an array, the "text" of each
            // part that has one is concatenated with no separator.
            var messageContent = choices[0].GetProperty("message").GetProperty("content");
            text = messageContent.ValueKind == JsonValueKind.String
                ? messageContent.GetString() ?? ""
                : string.Concat(messageContent.EnumerateArray()
                    .Where(item => item.TryGetProperty("text", out _))
                    .Select(item => item.GetProperty("text").GetString()));
        }
        text = text.Trim();
        // This path reads no language from the response; it reports the configured code, or an
        // empty string for "auto".
        string language = options.LanguageCode == "auto" ? "" : options.LanguageCode;
        return new RecordedResult(text, language, null, "", "",
            document.RootElement.TryGetProperty("request_id", out var requestId)
                ? requestId.GetString() ?? "" : "",
            requestSnapshot, ModelTokenUsage.Read(document.RootElement),
            ReadUpstreamServiceMilliseconds(response));
    }

    /// <summary>
    /// Reads the first x-envoy-upstream-service-time value; a missing, non-numeric or negative
    /// value gives null.
    /// </summary>
    internal static long? ReadUpstreamServiceMilliseconds(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues(
            "x-envoy-upstream-service-time", out var values)
            || !long.TryParse(values.FirstOrDefault(), out var milliseconds)
            || milliseconds < 0)
            return null;
        return milliseconds;
    }

    private Dictionary<string, object?> BuildMultimodalParameters()
    {
        // Format and sample rate match the WAV built by BuildWave; the rate is sent as a string.
        var parameters = new Dictionary<string, object?>
        {
            ["format"] = "wav",
            ["sample_rate"] = "16000"
        };
        // Language hints are sent only for the qwen-audio model and only for an explicit,
        // non-blank language other than "auto".
        if (model.Id == "qwen-audio-3.1-asr-flash"
            && options.LanguageCode != "auto"
            && !string.IsNullOrWhiteSpace(options.LanguageCode))
            parameters["language_hints"] = new[] { options.LanguageCode };
        // The vocabulary id is added only when the catalog says the model supports hotwords, and
        // it is trimmed first.
        if (model.SupportsHotwords && !string.IsNullOrWhiteSpace(options.VocabularyId))
            parameters["vocabulary_id"] = options.VocabularyId.Trim();
        return parameters;
    }

    private async Task<RecordedResult> TranscribeOpenAiAudioAsync(
        AlibabaRecognitionCredentials credentials, byte[] wav, CancellationToken cancellationToken)
    {
        var dataUrl = "data:audio/wav;base64," + Convert.ToBase64String(wav);
        var messages = new List<object>();
        // The context prompt becomes a system message only for models flagged as supporting it.
        if (model.SupportsContextPrompt && !string.IsNullOrWhiteSpace(options.ContextPrompt))
            messages.Add(new { role = "system", content = options.ContextPrompt });
        messages.Add(new
        {
            role = "user",
            content = new[]
            {
                new { type = "input_audio", input_audio = new { data = dataUrl } }
            }
        });
        var payload = new
        {
            model = model.Id,
            messages,
            stream = false,
            asr_options = new
            {
                language = options.LanguageCode == "auto" ? null : options.LanguageCode,
                enable_itn = options.InverseTextNormalizationEnabled
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post,
            AlibabaEndpointResolver.Compatible(credentials, "chat/completions", RouteSelector(credentials)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        request.Content = JsonContent.Create(payload, options: new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
        var requestSnapshot = ModelRequestSnapshot.Capture("asr", "recorded-openai-audio-http",
            await request.Content.ReadAsStringAsync(cancellationToken), "", "", 0, "segment");
        using var response = await client.SendAsync(request, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(responseJson, response.StatusCode));
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        // Throws if the response has no "choices" array or it is empty; content that is present
        // must be a string for GetString to succeed.
        var message = root.GetProperty("choices")[0].GetProperty("message");
        var text = message.TryGetProperty("content", out var contentElement)
            ? contentElement.GetString() ?? "" : "";
        // Language comes from the first annotation that carries one; word timings, emotion
        // (emotion before emo_tag) and speaker id are searched anywhere inside the message.
        var language = ReadAnnotationLanguage(message);
        // OmniASR 的情感/说话人与词级时间戳位于兼容响应的逐词 annotations 中。
        return new RecordedResult(
            text,
            language,
            AlibabaStreamingRecognitionEngine.ReadWordTimings(message),
            ReadFirstNestedString(message, "emotion", "emo_tag"),
            ReadFirstNestedString(message, "speaker_id"),
            "",
            requestSnapshot);
    }

    private async Task<RecordedResult> TranscribeOmniAsync(
        AlibabaRecognitionCredentials credentials, byte[] wav, CancellationToken cancellationToken)
    {
        var dataUrl = "data:audio/wav;base64," + Convert.ToBase64String(wav);
        // The language wording and the optional scene hint are appended to a fixed instruction
        // that asks the model for verbatim transcription only.
        var language = options.LanguageCode == "auto" ? "自动判断音频语言" : $"音频语言按 {options.LanguageCode} 处理";
        var hotwords = string.IsNullOrWhiteSpace(options.ContextPrompt)
            ? "" : $"。场景提示：{options.ContextPrompt.Trim()}";
        var prompt = "你是严格的语音转写引擎。只输出音频中实际说出的原话，不要翻译、解释、回答、总结，也不要添加任何前后缀。" + language + hotwords;
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model.Id,
            ["messages"] = new object[]
            {
                new { role = "system", content = prompt },
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_audio", input_audio = new { data = dataUrl, format = "wav" } }
                    }
                }
            },
            ["modalities"] = new[] { "text" },
            ["stream"] = true
        };
        // Qwen3-Omni-Flash 支持关闭思考阶段，可避免短语音先输出内部草稿并
        // 干扰纯文本解析；Qwen3.5-Omni-Plus 没有该独立开关。
        if (model.Id == "qwen3-omni-flash")
            payload["enable_thinking"] = false;
        // Streaming is turned on in the payload, so the response is read as server-sent events
        // below.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            AlibabaEndpointResolver.Compatible(credentials, "chat/completions", RouteSelector(credentials)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        request.Content = JsonContent.Create(payload);
        var requestSnapshot = ModelRequestSnapshot.Capture("asr", "recorded-omni-http",
            await request.Content.ReadAsStringAsync(cancellationToken), "", "", 0, "segment");
        // ResponseHeadersRead returns once headers arrive, so the streamed body can be read line
        // by line as it comes in.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(await response.Content.ReadAsStringAsync(cancellationToken), response.StatusCode));
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var result = new StringBuilder();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null) break;
            // Only "data:" lines are used; blank lines and other event fields are skipped.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
            // Removes the five-character "data:" prefix and trims the rest; "[DONE]" ends the
            // stream before the reader reaches end of file.
            var data = line[5..].Trim();
            if (data == "[DONE]") break;
            // Malformed chunks, and chunks without a string delta.content, are skipped so that one
            // bad event does not lose the whole transcript.
            try
            {
                using var document = JsonDocument.Parse(data);
                if (!document.RootElement.TryGetProperty("choices", out var choices)
                    || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0) continue;
                var choice = choices[0];
                if (!choice.TryGetProperty("delta", out var delta) || !delta.TryGetProperty("content", out var content)
                    || content.ValueKind != JsonValueKind.String) continue;
                result.Append(content.GetString());
            }
            catch (JsonException) { }
        }
        var text = result.ToString().Trim();
        // This message contains none of the markers IsNoSpeechResult looks for, so
        // TranscribeUtteranceAsync treats an empty stream as a failure, not as an empty result.
        if (text.Length == 0) throw new IOException("阿里 Qwen3.5-Omni 没有返回转写文字。");
        return new RecordedResult(text, options.LanguageCode == "auto" ? "" : options.LanguageCode,
            RequestSnapshot: requestSnapshot);
    }

    private async Task<RecordedResult> TranscribeRecordedTaskAsync(
        AlibabaRecognitionCredentials credentials, byte[] wav, CancellationToken cancellationToken)
    {
        // The WAV is uploaded first; the task submitted below refers to it only by the returned
        // address.
        var fileUrl = await UploadTemporaryAsync(credentials, wav, cancellationToken);
        // Qwen3 文件转写使用单值 file_url；Paraformer / Fun-ASR 文件转写使用根级 file_urls。
        object input = model.Id.StartsWith("qwen3-asr-flash-filetrans", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, object?> { ["file_url"] = fileUrl }
            : new Dictionary<string, object?> { ["file_urls"] = new[] { fileUrl } };
        var parameters = BuildRecordedTaskParameters();
        using var submit = new HttpRequestMessage(HttpMethod.Post,
            AlibabaEndpointResolver.Api(credentials,
                "/api/v1/services/audio/asr/transcription", RouteSelector(credentials)));
        submit.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        // The async header makes the submit call return a task id immediately instead of the
        // transcript.
        submit.Headers.TryAddWithoutValidation("X-DashScope-Async", "enable");
        submit.Headers.TryAddWithoutValidation("X-DashScope-OssResourceResolve", "enable");
        submit.Content = JsonContent.Create(new { model = model.Id, input, parameters });
        var requestSnapshot = ModelRequestSnapshot.Capture("asr", "recorded-async-submit",
            await submit.Content.ReadAsStringAsync(cancellationToken), "", "", 0, "segment");
        using var submitResponse = await client.SendAsync(submit, cancellationToken);
        var submitJson = await submitResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!submitResponse.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(submitJson, submitResponse.StatusCode));
        using var submitDocument = JsonDocument.Parse(submitJson);
        var taskId = submitDocument.RootElement.GetProperty("output").GetProperty("task_id").GetString();
        if (string.IsNullOrWhiteSpace(taskId)) throw new IOException("阿里云没有返回录音识别任务编号。");

        // Polls at most 100 times with a 300 ms delay before each query, so it waits at least 30
        // seconds in total before giving up with TimeoutException.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Task.Delay(300, cancellationToken);
            using var query = new HttpRequestMessage(HttpMethod.Get,
                AlibabaEndpointResolver.Api(credentials, $"/api/v1/tasks/{taskId}", RouteSelector(credentials)));
            query.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
            query.Headers.TryAddWithoutValidation("X-DashScope-OssResourceResolve", "enable");
            using var queryResponse = await client.SendAsync(query, cancellationToken);
            var queryJson = await queryResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!queryResponse.IsSuccessStatusCode)
                throw new IOException(ReadProviderError(queryJson, queryResponse.StatusCode));
            using var queryDocument = JsonDocument.Parse(queryJson);
            var output = queryDocument.RootElement.GetProperty("output");
            var status = output.TryGetProperty("task_status", out var statusElement)
                ? statusElement.GetString() ?? "" : "";
            // PENDING and RUNNING keep polling; every other status, including a missing one, is
            // terminal.
            if (status is "PENDING" or "RUNNING") continue;
            if (status != "SUCCEEDED")
            {
                // For a failed task, the provider's message is used when present, otherwise a
                // generic failure text.
                var message = output.TryGetProperty("message", out var messageElement)
                    ? messageElement.GetString() : null;
                throw new IOException(message ?? "阿里录音识别任务失败。");
            }
            // A SUCCEEDED task either links to a result file or carries the transcript inline;
            // both paths tag the result with the task id and the submit snapshot.
            var transcriptionUrl = FindTranscriptionUrl(output);
            // Qwen inline result stores the transcript object directly in output.
            if (string.IsNullOrWhiteSpace(transcriptionUrl))
                return ReadInlineRecordedResult(output) with
                {
                    RequestId = taskId,
                    RequestSnapshot = requestSnapshot
                };
            return await DownloadTranscriptionAsync(
                credentials, transcriptionUrl, cancellationToken) with
                {
                    RequestId = taskId,
                    RequestSnapshot = requestSnapshot
                };
        }
        throw new TimeoutException("阿里录音识别等待结果超时。");
    }

    /// <summary>
    /// 根据模型目录构造附加请求体字段。未声明支持的模型不会附带该字段，
    /// 避免同一 DashScope 端点收到不兼容参数。
    /// </summary>
    public IReadOnlyDictionary<string, object?> BuildRecordedTaskParameters()
    {
        // channel_id is always sent; every other field is added only when the catalog says the
        // model supports it, so the shared endpoint never receives a field the model does not
        // declare.
        var parameters = new Dictionary<string, object?> { ["channel_id"] = new[] { 0 } };
        if (model.SupportsItn) parameters["enable_itn"] = options.InverseTextNormalizationEnabled;
        if (model.SupportsWordTimestamps)
            parameters["enable_words"] = options.WordTimestampsEnabled;
        // A null policy result becomes an empty list, so no language_hints field is sent.
        var languageHints = AlibabaLanguageHintsPolicy.Resolve(options.LanguageCode) ?? [];
        if (model.Id.StartsWith("qwen3-asr-flash-filetrans", StringComparison.OrdinalIgnoreCase))
        {
            // Qwen3 文件转写提供单值 language；旧 Paraformer/FunASR 继续使用数组提示。
            if (options.LanguageCode != "auto") parameters["language"] = options.LanguageCode;
        }
        else if (languageHints.Count > 0)
        {
            parameters["language_hints"] = languageHints;
        }
        if (model.SupportsSpeakerDiarization)
        {
            parameters["diarization_enabled"] = options.SpeakerDiarizationEnabled;
            // The speaker count is sent only when diarization is on and the count is 2..100; e.g.
            // 1 or 101 is omitted and the service picks the count itself.
            if (options.SpeakerDiarizationEnabled && options.SpeakerCount is >= 2 and <= 100)
                parameters["speaker_count"] = options.SpeakerCount;
        }
        if (model.SupportsDisfluencyRemoval)
            parameters["disfluency_removal_enabled"] = options.DisfluencyRemovalEnabled;
        if (model.SupportsHotwords && !string.IsNullOrWhiteSpace(options.VocabularyId))
            parameters["vocabulary_id"] = options.VocabularyId.Trim();
        return parameters;
    }

    private async Task<string> UploadTemporaryAsync(
        AlibabaRecognitionCredentials credentials, byte[] wav, CancellationToken cancellationToken)
    {
        // The commercial route posts the raw WAV bytes to a dedicated upload endpoint and uses the
        // "url" field it returns as the file address.
        if (AlibabaEndpointResolver.IsCommercial(credentials))
        {
            using var commercialRequest = new HttpRequestMessage(HttpMethod.Post,
                AlibabaEndpointResolver.RecordedUpload(credentials, RouteSelector(credentials)));
            commercialRequest.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", credentials.ApiKey);
            commercialRequest.Content = new ByteArrayContent(wav);
            commercialRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            using var commercialResponse = await client.SendAsync(commercialRequest, cancellationToken);
            var commercialJson = await commercialResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!commercialResponse.IsSuccessStatusCode)
                throw new IOException(ReadProviderError(commercialJson, commercialResponse.StatusCode));
            using var commercialDocument = JsonDocument.Parse(commercialJson);
            return commercialDocument.RootElement.GetProperty("url").GetString()
                ?? throw new IOException("专用后端没有返回录音上传地址。");
        }
        // The direct route first asks DashScope for an upload policy for this model, then posts
        // the file to OSS with a signed form.
        var policyUri = new UriBuilder(AlibabaEndpointResolver.Api(
            credentials, "/api/v1/uploads", RouteSelector(credentials)))
        {
            Query = $"action=getPolicy&model={Uri.EscapeDataString(model.Id)}"
        }.Uri;
        using var policyRequest = new HttpRequestMessage(HttpMethod.Get, policyUri);
        policyRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        using var policyResponse = await client.SendAsync(policyRequest, cancellationToken);
        var policyJson = await policyResponse.Content.ReadAsStringAsync(cancellationToken);
        if (!policyResponse.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(policyJson, policyResponse.StatusCode));
        using var document = JsonDocument.Parse(policyJson);
        var data = document.RootElement.GetProperty("data");
        var uploadHost = data.GetProperty("upload_host").GetString()
            ?? throw new IOException("阿里云没有返回临时上传地址。");
        var uploadDir = data.GetProperty("upload_dir").GetString() ?? "";
        // A fresh GUID file name goes under the policy directory; e.g. upload_dir "a/b/" gives
        // "a/b/<guid>.wav", with the trailing slash collapsed.
        var key = $"{uploadDir.TrimEnd('/')}/{Guid.NewGuid():N}.wav";
        // Policy values are copied from the response by ReadString, which throws if a field is
        // missing; success_action_status asks OSS to reply with status 200.
        var fields = new (string, string)[]
        {
            ("OSSAccessKeyId", ReadString(data, "oss_access_key_id")),
            ("policy", ReadString(data, "policy")),
            ("Signature", ReadString(data, "signature")),
            ("x-oss-object-acl", ReadString(data, "x_oss_object_acl")),
            ("x-oss-forbid-overwrite", ReadString(data, "x_oss_forbid_overwrite")),
            ("key", key),
            ("success_action_status", "200")
        };
        // A GUID in the boundary keeps it from occurring inside the WAV bytes or the field values.
        var boundary = "----GameVoiceCN" + Guid.NewGuid().ToString("N");
        var body = BuildOssMultipartBody(boundary, fields, wav);
        using var uploadContent = new ByteArrayContent(body);
        uploadContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        // The boundary parameter must equal the one used in the body, or the multipart form cannot
        // be parsed.
        uploadContent.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        using var uploadRequest = new HttpRequestMessage(HttpMethod.Post, uploadHost)
        {
            // OSS POST 表单上传锁定 HTTP/1.1。
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Content = uploadContent
        };
        using var uploadResponse = await client.SendAsync(uploadRequest, cancellationToken);
        if (!uploadResponse.IsSuccessStatusCode)
            throw new IOException(ReadUploadError(
                await uploadResponse.Content.ReadAsStringAsync(cancellationToken),
                uploadResponse.StatusCode));
        return "oss://" + key;
    }

    /// <summary>固定 Alibaba 模型</summary>
    private string RouteSelector(AlibabaRecognitionCredentials credentials) => model.Id;

    /// <summary>
    /// OSS errors come back as XML with Code and Message elements; e.g. Code AccessDenied and a
    /// message give the prefix followed by "（AccessDenied：message）。". A body that is not XML, or
    /// lacks both elements, falls back to ReadProviderError.
    /// </summary>
    private static string ReadUploadError(string responseBody, HttpStatusCode statusCode)
    {
        var prefix = $"阿里临时音频上传失败：HTTP {(int)statusCode}";
        if (string.IsNullOrWhiteSpace(responseBody)) return prefix + "。";
        try
        {
            var xml = XDocument.Parse(responseBody);
            var code = xml.Root?.Element("Code")?.Value?.Trim();
            var message = xml.Root?.Element("Message")?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message))
                return prefix + "（" + string.Join("：", new[] { code, message }
                    .Where(value => !string.IsNullOrWhiteSpace(value))) + "）。";
        }
        catch (System.Xml.XmlException) { }
        return ReadProviderError(responseBody, statusCode);
    }

    private async Task<RecordedResult> DownloadTranscriptionAsync(
        AlibabaRecognitionCredentials credentials, string url, CancellationToken cancellationToken)
    {
        if (url.StartsWith("oss://", StringComparison.OrdinalIgnoreCase))
            throw new IOException("阿里返回了无法直接下载的临时结果地址。");
        // Commercial credentials fetch the result through a backend route built from the URL;
        // otherwise the URL is requested directly with the bearer header.
        var downloadUri = AlibabaEndpointResolver.IsCommercial(credentials)
            ? AlibabaEndpointResolver.RecordedResult(credentials, RouteSelector(credentials), url)
            : new Uri(url);
        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        using var response = await client.SendAsync(request, cancellationToken);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new IOException(ReadProviderError(responseJson, response.StatusCode));
        using var document = JsonDocument.Parse(responseJson);
        return ReadTranscriptionDocument(document.RootElement);
    }

    /// <summary>
    /// Writes the standard 44-byte RIFF/WAVE header for mono 16 kHz 16-bit PCM in little-endian
    /// order; e.g. 32000 data bytes give a RIFF size of 32036 and a 32044-byte file.
    /// </summary>
    public static byte[] BuildWave(byte[] floatPcm)
    {
        // 录音识别端点要求 WAV 使用 16-bit PCM；16 kHz float32 转换为 little-endian s16。
        var pcm16 = PcmAudioConverter.Float32ToPcm16(floatPcm);
        using var memory = new MemoryStream(44 + pcm16.Length);
        using (var writer = new BinaryWriter(memory, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcm16.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // 单声道
            writer.Write(16000);
            // The byte rate is 16000 samples per second × 2 bytes = 32000, and the block alignment
            // below is 2 bytes.
            writer.Write(32000);
            writer.Write((short)2); // 2 字节/帧
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm16.Length);
            writer.Write(pcm16);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Reinterprets the bytes as float32 samples, dropping any trailing bytes that do not fill a
    /// sample, and treats an RMS below 0.0025 as silence; e.g. every sample at 0.002 is silent,
    /// while every sample at 0.01 is not.
    /// </summary>
    private static bool IsSilent(ReadOnlyMemory<byte> pcm)
    {
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.Span);
        // An empty frame counts as silent, which also avoids dividing by zero below.
        if (samples.Length == 0) return true;
        double power = 0;
        foreach (var sample in samples) power += sample * sample;
        return Math.Sqrt(power / samples.Length) < 0.0025;
    }

    /// <summary>
    /// GetProperty throws when the field is missing; only a JSON null string value becomes an empty
    /// string.
    /// </summary>
    private static string ReadString(JsonElement data, string propertyName)
        => data.GetProperty(propertyName).GetString() ?? "";

    /// <summary>
    /// OSS POST 表单字段必须通过 multipart/form-data 传输，且文件字段必须位于
    /// 所有表单字段之后。直接作为原始 PUT 请求体上传会缺少这些 MIME/policy 字段，
    /// 导致 OSS 返回 InvalidDigest 等发布策略错误。
    /// </summary>
    public static byte[] BuildOssMultipartBody(
        string boundary, IReadOnlyList<(string, string)> fields, byte[] file)
    {
        using var output = new MemoryStream();
        void WriteText(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            output.Write(bytes, 0, bytes.Length);
        }
        foreach (var field in fields)
        {
            WriteText($"--{boundary}\r\n");
            WriteText($"Content-Disposition: form-data; name=\"{field.Item1}\"\r\n\r\n");
            WriteText(field.Item2);
            WriteText("\r\n");
        }
        WriteText($"--{boundary}\r\n");
        WriteText("Content-Disposition: form-data; name=\"file\"; filename=\"utterance.wav\"\r\n");
        WriteText("Content-Type: audio/wav\r\n\r\n");
        output.Write(file, 0, file.Length);
        WriteText($"\r\n--{boundary}--\r\n");
        return output.ToArray();
    }

    /// <summary>
    /// Checks result.transcription_url first, then the first item of a results array that has one;
    /// an empty string sends the caller to the inline reader.
    /// </summary>
    private static string FindTranscriptionUrl(JsonElement output)
    {
        if (output.TryGetProperty("result", out var result)
            && result.TryGetProperty("transcription_url", out var url))
            return url.GetString() ?? "";
        if (output.TryGetProperty("results", out var results)
            && results.ValueKind == JsonValueKind.Array)
            foreach (var item in results.EnumerateArray())
                if (item.TryGetProperty("transcription_url", out var nested))
                    return nested.GetString() ?? "";
        return "";
    }

    private static RecordedResult ReadInlineRecordedResult(JsonElement output)
        => ReadTranscriptionDocument(output);


    /// <summary>
    /// Text is gathered from the outermost "text" property on each branch of the document and
    /// joined with spaces. The first language, emotion and speaker id found are kept.
    /// </summary>
    private static RecordedResult ReadTranscriptionDocument(JsonElement root)
    {
        var texts = new List<string>();
        var language = "";
        var emotion = "";
        var speakerId = "";
        CollectTimingTexts(root, texts, ref language, ref emotion, ref speakerId);
        // Blank pieces are dropped before joining; e.g. "hello", "" and "world" give "hello
        // world".
        var text = string.Join(" ", texts.Where(value => !string.IsNullOrWhiteSpace(value)));
        return new RecordedResult(
            text, language, AlibabaStreamingRecognitionEngine.ReadWordTimings(root),
            emotion, speakerId);
    }

    /// <summary>
    /// Returns the language of the first annotation that has one, or an empty string when there is
    /// no annotations array.
    /// </summary>
    private static string ReadAnnotationLanguage(JsonElement message)
    {
        if (!message.TryGetProperty("annotations", out var annotations)
            || annotations.ValueKind != JsonValueKind.Array)
            return "";
        foreach (var item in annotations.EnumerateArray())
            if (item.TryGetProperty("language", out var value))
                return value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Names are tried in priority order, and each is searched through the whole tree before the
    /// next; e.g. an "emotion" anywhere wins over an "emo_tag" that appears earlier in the
    /// document.
    /// </summary>
    private static string ReadFirstNestedString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            var value = FindNestedString(root, name);
            if (value.Length > 0) return value;
        }
        return "";
    }

    private static void CollectTimingTexts(
        JsonElement element, List<string> texts,
        ref string language, ref string emotion, ref string speakerId)
    {
        // Walks depth first. Array items add to the same list as their parent, and object
        // properties are visited in document order.
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Children normally add to the caller's list; the swap below sends their texts to a
            // discarded list instead.
            var childTexts = texts;
            if (element.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String)
            {
                texts.Add(text.GetString() ?? "");
                // Nested text under an object that already has text repeats it, so it is not kept.
                childTexts = new List<string>();
            }
            // Only the first string "language" found in the walk is kept; later ones are ignored.
            if (language.Length == 0
                && element.TryGetProperty("language", out var langElement)
                && langElement.ValueKind == JsonValueKind.String)
                language = langElement.GetString() ?? "";
            // Each object is searched through its whole subtree until an emotion or speaker id is
            // found, after which the search stops for the rest of the walk.
            if (emotion.Length == 0)
                emotion = ReadFirstNestedString(element, "emotion", "emo_tag");
            if (speakerId.Length == 0)
                speakerId = ReadFirstNestedString(element, "speaker_id");
            foreach (var property in element.EnumerateObject())
            {
                // These keys are not descended into, so word-level "text" entries under "words"
                // never reach the joined transcript. For example,
                // {"transcripts":[{"text":"A","sentences":[{"text":"a"}]},{"text":"B"}]} yields "A
                // B".
                if (property.Name is "text" or "language" or "emotion" or "emo_tag"
                    or "speaker_id" or "words")
                    continue;
                CollectTimingTexts(property.Value, childTexts, ref language, ref emotion, ref speakerId);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray())
                CollectTimingTexts(item, texts, ref language, ref emotion, ref speakerId);
    }

    /// <summary>
    /// Depth first: an object's own property wins before its children are searched in document
    /// order. A null value is skipped, and a non-string value is returned as its JSON text, e.g.
    /// speaker_id 3 gives "3".
    /// </summary>
    internal static string FindNestedString(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(name, out var direct)
                && direct.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
                return direct.ValueKind == JsonValueKind.String ? direct.GetString() ?? "" : direct.ToString();
            foreach (var property in element.EnumerateObject())
            {
                var value = FindNestedString(property.Value, name);
                if (value.Length > 0) return value;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray())
            {
                var value = FindNestedString(item, name);
                if (value.Length > 0) return value;
            }
        return "";
    }

    /// <summary>
    /// The internal result of one transcription; the usage event id and attribution callback are
    /// filled in by TranscribeAsync after the provider call.
    /// </summary>
    private sealed record RecordedResult(
        string Text, string Language,
        IReadOnlyList<RecognitionWordTiming>? WordTimings = null, string Emotion = "",
        string SpeakerId = "", string RequestId = "",
        ModelRequestSnapshot? RequestSnapshot = null,
        ModelTokenUsage TokenUsage = default,
        long? ProviderServiceMs = null,
        string? CostUsageEventId = null,
        Func<string, string, Task>? CostUsageAttribution = null);

    /// <summary>
    /// Uses a top-level "message" first, then "error" (its "message" when it is an object,
    /// otherwise its raw JSON); e.g. {"message":"bad"} gives "bad". A body that is not JSON, or has
    /// neither key, gives the generic HTTP status text.
    /// </summary>
    private static string ReadProviderError(string json, HttpStatusCode status)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("message", out var direct)) return direct.GetString() ?? root.ToString();
            if (root.TryGetProperty("error", out var error))
                return error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("message", out var message)
                    ? message.GetString() ?? error.ToString()
                    : error.ToString();
        }
        catch (JsonException) { }
        return $"阿里云返回 HTTP {(int)status}。";
    }

    /// <summary>
    /// Sets the disposed flag and disposes the client only if this instance created it.
    /// </summary>
    public ValueTask DisposeAsync() { disposed = true; if (ownsClient) client.Dispose(); return ValueTask.CompletedTask; }
}
