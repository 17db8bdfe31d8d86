using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// 阿里云实时语音识别。Fun-ASR、Paraformer 与 Qwen-Audio 流式模型使用 DashScope task WebSocket，
/// Qwen3-ASR 与 Omni 实时模型使用 realtime 会话协议。队友通道在支持按需任务的模型上，
/// 只在本地检测到人声时开启识别任务，静音一段时间后结束任务，长时间静音不占用云端识别。
/// </summary>
public sealed class AlibabaStreamingRecognitionEngine : CloudStreamingRecognitionEngine
{
    private readonly AlibabaRecognitionOptions options;
    private readonly AlibabaAsrModelDescriptor model;
    private readonly CloudRecognitionCredentialStore credentialStore;
    private readonly AlibabaStreamingEffectiveConfiguration configuration;
    private readonly bool self;

    public AlibabaStreamingRecognitionEngine(
        AlibabaRecognitionOptions options,
        CloudRecognitionCredentialStore? credentialStore = null)
        : base(options.LanguageCode)
    {
        this.options = options;
        model = AlibabaAsrModelCatalog.Get(options.ModelId);
        // Only realtime models are accepted, so a recorded-only model fails here rather than at
        // session start.
        if (!model.IsRealtime)
            throw new ArgumentException($"“{model.DisplayName}”不是实时识别模型。", nameof(options));
        this.credentialStore = credentialStore ?? new CloudRecognitionCredentialStore();
        // Any channel other than "self", compared case-insensitively, runs as the teammate lane.
        self = options.Channel.Equals("self", StringComparison.OrdinalIgnoreCase);
        // Out-of-range settings are clamped; a sample rate the model does not offer falls back to
        // the model's first rate, e.g. 8000 Hz for the 8k models and 16000 Hz for the rest.
        configuration = new AlibabaStreamingEffectiveConfiguration(
            Math.Clamp(options.SentenceSilenceMs, 200, 6000),
            Math.Clamp(options.LocalTaskFinishSilenceMs, 500, 10_000),
            Math.Clamp(options.MaxSentenceDurationMs, 3000, 30_000),
            options.VadSensitivity,
            model.SupportedSampleRates.Contains(options.SampleRate) ? options.SampleRate : model.SupportedSampleRates[0],
            model.Id,
            self ? "self" : "teammate");
    }

    public override string Name => $"阿里云 {model.DisplayName}";
    public override string Id => RecognitionEngineFactory.AlibabaStreaming;

    public override bool IsAvailable
    {
        get
        {
            // With an active commercial runtime the credential comes from the server.
            if (CommercialClient.Instance.Enabled
                && !string.IsNullOrWhiteSpace(CommercialClient.Instance.ActiveRuntimeId))
                return true;
            // A missing stored credential counts as unavailable, the same as an invalid one.
            return credentialStore.LoadAlibaba(model.Id, CredentialPurpose)?.IsValid == true;
        }
    }

    /// <summary>
    /// On the self lane a DashScope task is finished as soon as the key is released, and the engine
    /// itself turns the last open sentence into a final, so the controller must not promote one.
    /// </summary>
    public bool UsesImmediateSelfFinish => self && model.Transport == AlibabaAsrTransport.DashScopeTaskWebSocket;

    private string CredentialPurpose => self ? "self_asr" : "teammate_asr";

    private bool UsesRealtimeProtocol => model.Transport != AlibabaAsrTransport.DashScopeTaskWebSocket;

    /// <summary>
    /// The clamped 1 to 120 s limit applies separately to connecting, starting a task and finishing
    /// a task.
    /// </summary>
    private TimeSpan ProviderTimeout => TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 1, 120));

    protected override async Task RunSessionAsync(
        IAudioCaptureSource audioSource,
        ChannelWriter<CaptionSegment> output,
        CancellationToken cancellationToken)
    {
        var credentials = await credentialStore.LoadAlibabaAsync(model.Id, CredentialPurpose, cancellationToken)
            ?? throw new InvalidOperationException(PortableTestCredentialFile.MissingMessage);
        var realtime = UsesRealtimeProtocol;
        var endpoint = realtime
            ? AlibabaEndpointResolver.RealtimeWebSocket(credentials, model.Id)
            : AlibabaEndpointResolver.InferenceWebSocket(credentials, model.Id);
        DiagnosticLog.Info("cloud-asr", $"阿里实时识别配置；{configuration}");
        // A linked source lets the receive loop stop the sender on failure without cancelling the
        // caller's token.
        using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var socket = await ConnectAsync(endpoint, credentials.ApiKey, realtime, sessionCancellation.Token);
        var session = new Session(this, socket, audioSource, output, sessionCancellation);
        // The receive loop is started with no token so that it always runs and can be awaited in
        // finally; it stops through the session token.
        var receiver = Task.Run(session.ReceiveAsync, CancellationToken.None);
        var demandDriven = false;
        try
        {
            if (realtime)
                await session.RunRealtimeAsync();
            else
            {
                var adapter = AlibabaStreamingProtocolAdapters.Resolve(model);
                var parameters = adapter.BuildTaskParameters(options, model, configuration.SampleRate, configuration.SentenceSilenceMs);
                // Demand-driven tasks need the continuous teammate capture; a finite phrase or a
                // plain source (such as the health check) runs one task for all of its audio.
                demandDriven = !self && adapter.UsesDemandDrivenTeammateTasks && audioSource is AudioCaptureCoordinator;
                if (demandDriven)
                    await session.RunDemandDrivenTasksAsync(parameters);
                else
                    await session.RunSingleTaskAsync(parameters);
            }
        }
        catch (Exception) when (session.Failure is not null)
        {
            // The receive loop's failure is the real cause and is rethrown below.
        }
        finally
        {
            // Cancel first: the receive loop only ends on cancellation, a close or a failure, so
            // awaiting it before this could wait indefinitely.
            sessionCancellation.Cancel();
            // Receive-loop errors are already kept in Failure and are rethrown after cleanup.
            try { await receiver; }
            catch { }
            // No token is passed so that the cancellation above does not cut the close handshake
            // short.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "识别结束", CancellationToken.None); }
                catch { /* 会话结束时尽力关闭连接。 */ }
            }
        }
        // A task without usable audio is discarded; the next utterance needs a fresh connection,
        // which is a planned handoff rather than a failure.
        if (demandDriven && session.Failure is IOException { Message: var reason }
            && DemandTaskFailurePolicy.RequiresFreshConnection(reason))
            throw new RecognitionSessionRotationException(reason);
        // Rethrowing through ExceptionDispatchInfo keeps the receive loop's original stack trace.
        if (session.Failure is not null)
            ExceptionDispatchInfo.Capture(session.Failure).Throw();
    }

    private async Task<ClientWebSocket> ConnectAsync(Uri endpoint, string apiKey, bool realtime, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(ProviderTimeout);
        void Configure(ClientWebSocketOptions socketOptions)
        {
            socketOptions.SetRequestHeader("Authorization", "bearer " + apiKey);
            if (realtime)
                socketOptions.SetRequestHeader("OpenAI-Beta", "realtime=v1");
        }
        try
        {
            // The self lane uses the shared recognition transports that the push-to-talk warmup
            // already opened.
            return self
                ? await ClientNetwork.ConnectSelfRecognitionWebSocketAsync(endpoint, Configure, deadline.Token)
                : await ClientNetwork.ConnectWebSocketAsync(endpoint, Configure, deadline.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"连接{Name}超时。");
        }
    }

    /// <summary>
    /// Reads every "words" array below the element. Times are the provider's milliseconds and a
    /// word's punctuation is appended to its text; words without a begin time are skipped.
    /// </summary>
    public static IReadOnlyList<RecognitionWordTiming> ReadWordTimings(JsonElement element)
    {
        var words = new List<RecognitionWordTiming>();
        Collect(element);
        return words;

        void Collect(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                    Collect(item);
                return;
            }
            if (value.ValueKind != JsonValueKind.Object)
                return;
            foreach (var property in value.EnumerateObject())
            {
                // A non-array "words" property and every other property are searched recursively.
                if (property.Name != "words" || property.Value.ValueKind != JsonValueKind.Array)
                {
                    Collect(property.Value);
                    continue;
                }
                // Items of a words array are not searched for nested words arrays.
                foreach (var word in property.Value.EnumerateArray())
                {
                    if (word.ValueKind != JsonValueKind.Object
                        || ReadMilliseconds(word, "begin_time") is not { } begin)
                        continue;
                    // Missing text or punctuation adds nothing; "hello" with punctuation "," gives
                    // "hello,".
                    var text = (word.TryGetProperty("text", out var textElement) ? textElement.GetString() : "")
                        + (word.TryGetProperty("punctuation", out var punctuation) ? punctuation.GetString() : "");
                    // A word without an end time gets a zero-length span at its begin time.
                    words.Add(new RecognitionWordTiming(text, begin, ReadMilliseconds(word, "end_time") ?? begin));
                }
            }
        }
    }

    private static long? ReadMilliseconds(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            return null;
        // Fractional values are rounded, e.g. 1234.6 gives 1235.
        return value.TryGetInt64(out var whole) ? whole : (long)Math.Round(value.GetDouble());
    }

    private static string NewEventId() => "event_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// One provider task: a DashScope task, or the whole realtime session. Forwarded audio, the
    /// open sentence and the billed audio belong to it.
    /// </summary>
    private sealed class ProviderTask(string id, string requestJson)
    {
        public string Id { get; } = id;
        public string RequestJson { get; } = requestJson;
        public ProviderAudioTimeline Timeline { get; } = new();
        /// <summary>
        /// Asynchronous continuations keep the sender's code from running on the receive loop's
        /// thread when a reply completes these.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Realtime speech start and stop times, keyed by item id until that item's transcript
        /// completes.
        /// </summary>
        public Dictionary<string, (long? Begin, long? End)> SpeechTimes { get; } = new(StringComparer.Ordinal);
        public long SentenceIndex { get; set; }
        public long Revision { get; set; }
        public long ReportedAudioMs { get; set; }
        public CaptionSegment? Pending { get; set; }
    }

    /// <summary>
    /// One WebSocket connection. The caller's loop is the only sender; the receive loop only reads
    /// and publishes results, and a provider failure there cancels the sender.
    /// </summary>
    private sealed class Session(
        AlibabaStreamingRecognitionEngine engine,
        ClientWebSocket socket,
        IAudioCaptureSource source,
        ChannelWriter<CaptionSegment> output,
        CancellationTokenSource cancellation)
    {
        private readonly CancellationToken token = cancellation.Token;
        private readonly StreamingUtteranceBoundary boundary = new(
            engine.configuration.SentenceSilenceMs,
            engine.configuration.MaxSentenceDurationMs,
            engine.options.VadSensitivity,
            engine.options.LongSentenceProtection);
        /// <summary>
        /// Written by the sending loop and read by the receive loop.
        /// </summary>
        private volatile ProviderTask? current;
        /// <summary>
        /// These start from the lane and are then taken from each forwarded frame.
        /// </summary>
        private SpeakerRole speaker = engine.self ? SpeakerRole.Self : SpeakerRole.Teammate;
        private AudioSourceKind sourceKind = engine.self ? AudioSourceKind.Microphone : AudioSourceKind.SystemLoopback;
        private string deviceName = source.Name;
        private long lastSequence;

        public Exception? Failure { get; private set; }

        private IAsyncEnumerable<AudioFrame> Frames() => source.CaptureFramesAsync(sourceKind, speaker, token);

        public async Task RunSingleTaskAsync(IReadOnlyDictionary<string, object?> parameters)
        {
            // The task is started before the first frame is read, so audio only goes to a started
            // task.
            var task = await StartTaskAsync(parameters);
            await foreach (var frame in Frames())
                await SendFrameAsync(task, frame);
            // The audio ended: a push-to-talk phrase is complete, or capture stopped.
            await FinishTaskAsync(task, Finish(task));
        }

        public async Task RunDemandDrivenTasksAsync(IReadOnlyDictionary<string, object?> parameters)
        {
            var buffer = new DemandDrivenUtteranceBuffer(
                engine.options.VadSensitivity,
                endSilence: TimeSpan.FromMilliseconds(engine.configuration.LocalTaskFinishSilenceMs),
                enableMaximumBoundary: false);
            engine.PublishListening(source.Name, $"{engine.Name}已连接，正在等待队友发言");
            ProviderTask? task = null;
            await foreach (var frame in Frames())
            {
                var update = buffer.Observe(frame);
                // Frames seen while no task is open are not sent; the buffer keeps the pre-roll
                // for the next start.
                if (update.Started is { } started)
                {
                    // The task opens on confirmed speech, and the pre-roll (which includes this
                    // frame) is sent first so the start of the sentence is not lost.
                    task = await StartTaskAsync(parameters);
                    foreach (var preRoll in started.Frames)
                        await SendFrameAsync(task, preRoll);
                }
                else if (task is not null)
                    await SendFrameAsync(task, frame);
                if (update.Sealed is not null && task is not null)
                {
                    await FinishTaskAsync(task, Finish(task));
                    task = null;
                    engine.PublishListening(source.Name, $"{engine.Name}已连接，正在等待队友发言");
                }
            }
            // If capture ends mid-utterance, the open task is still finished so its last sentence
            // is published.
            if (task is not null)
                await FinishTaskAsync(task, Finish(task));
        }

        public async Task RunRealtimeAsync()
        {
            var transcription = new Dictionary<string, object>();
            // An empty or "auto" language is omitted so the service detects it.
            if (engine.options.LanguageCode is { Length: > 0 } language && language != "auto")
                transcription["language"] = language;
            if (!string.IsNullOrWhiteSpace(engine.options.ContextPrompt))
                transcription["corpus"] = new { text = engine.options.ContextPrompt };
            var json = JsonSerializer.Serialize(new
            {
                event_id = NewEventId(),
                type = "session.update",
                session = new
                {
                    modalities = new[] { "text" },
                    input_audio_format = "pcm",
                    sample_rate = engine.configuration.SampleRate,
                    input_audio_transcription = transcription,
                    turn_detection = new
                    {
                        type = "server_vad",
                        threshold = engine.options.VadThreshold > 0 ? engine.options.VadThreshold : 0.2,
                        silence_duration_ms = engine.configuration.SentenceSilenceMs
                    }
                }
            });
            // The realtime session has no provider task id, so a local GUID names it in segment
            // ids and snapshots.
            var task = new ProviderTask(Guid.NewGuid().ToString("N"), json);
            // Set before sending so the receive loop can match the session.created reply to this
            // task.
            current = task;
            await SendTextAsync(socket, json, token);
            await WaitStartedAsync(task);
            await foreach (var frame in Frames())
                await SendFrameAsync(task, frame);
            await FinishTaskAsync(task, JsonSerializer.Serialize(new { event_id = NewEventId(), type = "session.finish" }));
        }

        private async Task<ProviderTask> StartTaskAsync(IReadOnlyDictionary<string, object?> parameters)
        {
            var taskId = Guid.NewGuid().ToString("N");
            var json = JsonSerializer.Serialize(new
            {
                header = new { action = "run-task", task_id = taskId, streaming = "duplex" },
                payload = new
                {
                    task_group = "audio",
                    task = "asr",
                    function = "recognition",
                    model = engine.model.Id,
                    parameters,
                    input = new { }
                }
            });
            var task = new ProviderTask(taskId, json);
            // Set before sending so a fast task-started is not dropped for lack of a current task.
            current = task;
            await SendTextAsync(socket, json, token);
            await WaitStartedAsync(task);
            return task;
        }

        private async Task WaitStartedAsync(ProviderTask task)
        {
            try
            {
                // A receive-loop failure faults Started and is thrown here; only a plain timeout
                // becomes the IOException.
                await task.Started.Task.WaitAsync(engine.ProviderTimeout, token);
            }
            catch (TimeoutException)
            {
                throw new IOException($"{engine.Name}没有在限定时间内开始识别任务。");
            }
        }

        private static string Finish(ProviderTask task) => JsonSerializer.Serialize(new
        {
            header = new { action = "finish-task", task_id = task.Id, streaming = "duplex" },
            payload = new { input = new { } }
        });

        /// <summary>
        /// A finish that is never acknowledged does not drop the phrase: the open sentence is
        /// still published as final.
        /// </summary>
        private async Task FinishTaskAsync(ProviderTask task, string finishJson)
        {
            await SendTextAsync(socket, finishJson, token);
            try
            {
                await task.Finished.Task.WaitAsync(engine.ProviderTimeout, token);
            }
            catch (TimeoutException)
            {
                DiagnosticLog.Warning("cloud-asr", $"识别任务结束确认超时，使用最后的临时结果；服务={engine.Name}；任务={task.Id}");
            }
            // Pending is null when the last sentence already ended with a final, so nothing is
            // published twice.
            if (task.Pending is { } pending)
            {
                Publish(task, pending with
                {
                    Revision = ++task.Revision,
                    IsFinal = true,
                    ProviderTaskAudioMilliseconds = TakeTaskAudio(task)
                });
            }
            // With no current task, late events are ignored and a server close counts as a normal
            // end.
            current = null;
        }

        private async Task SendFrameAsync(ProviderTask task, AudioFrame frame)
        {
            // Frames the engine does not forward are neither sent nor counted in the timeline.
            if (!engine.ShouldForwardAudioFrame(source, frame))
                return;
            speaker = frame.Speaker;
            sourceKind = frame.Source;
            if (!string.IsNullOrWhiteSpace(frame.DeviceName))
                deviceName = frame.DeviceName;
            // Audio is sent as 16-bit PCM at the configured rate, the rate announced to the
            // service.
            var pcm = PcmAudioConverter.Float32ResampleToPcm16(frame.Pcm, frame.SampleRate, engine.configuration.SampleRate);
            if (engine.UsesRealtimeProtocol)
            {
                await SendTextAsync(socket, JsonSerializer.Serialize(new
                {
                    event_id = NewEventId(),
                    type = "input_audio_buffer.append",
                    audio = Convert.ToBase64String(pcm)
                }), token);
            }
            else
                await SendBinaryAsync(socket, pcm, token);
            engine.MarkAudioFrameForwarded(source, frame);
            task.Timeline.Observe(frame);
            // The service decides sentence ends; the boundary only tracks audible audio for early
            // translation and latency.
            boundary.ObserveFrame(frame, allowBoundary: false);
            lastSequence = frame.Sequence;
        }

        public async Task ReceiveAsync()
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var json = await ReceiveTextAsync(socket, token);
                    if (json is null)
                    {
                        // A close after the last task finished is the normal end of a phrase.
                        if (current is { Finished.Task.IsCompleted: false })
                            throw new IOException($"{engine.Name}连接已被服务端关闭。");
                        return;
                    }
                    // A message that is not JSON throws and ends the session as a failure.
                    using var document = JsonDocument.Parse(json);
                    if (engine.UsesRealtimeProtocol)
                        HandleRealtimeEvent(document.RootElement);
                    else
                        HandleTaskEvent(document.RootElement);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Only the first failure is kept.
                Failure ??= exception;
                // Faulting the waits stops the sender at once instead of after the provider
                // timeout.
                current?.Started.TrySetException(exception);
                current?.Finished.TrySetException(exception);
                cancellation.Cancel();
            }
        }

        private void HandleTaskEvent(JsonElement root)
        {
            if (!root.TryGetProperty("header", out var header) || current is not { } task)
                return;
            // Events for another task id, such as a late reply to a finished task, are ignored;
            // events without a task id go to the current task.
            if (header.TryGetProperty("task_id", out var taskId) && taskId.GetString() != task.Id)
                return;
            switch (header.TryGetProperty("event", out var name) ? name.GetString() : "")
            {
                case "task-started":
                    task.Started.TrySetResult();
                    engine.PublishListening(source.Name);
                    break;
                case "result-generated":
                    if (root.TryGetProperty("payload", out var payload)
                        && payload.TryGetProperty("output", out var resultOutput)
                        && resultOutput.TryGetProperty("sentence", out var sentence))
                        HandleSentence(task, sentence);
                    break;
                case "task-finished":
                    task.Finished.TrySetResult();
                    break;
                case "task-failed":
                    var code = header.TryGetProperty("error_code", out var codeElement) ? codeElement.GetString() ?? "" : "";
                    var message = header.TryGetProperty("error_message", out var messageElement) ? messageElement.GetString() ?? "" : "";
                    // An empty-audio failure keeps its code as the message, which is what marks a
                    // phrase without usable audio as discarded rather than failed.
                    throw new IOException(DemandTaskFailurePolicy.ShouldDiscard(code) || string.IsNullOrWhiteSpace(message)
                        ? (string.IsNullOrWhiteSpace(code) ? "阿里云识别任务失败。" : code)
                        : message);
            }
        }

        private void HandleSentence(ProviderTask task, JsonElement sentence)
        {
            // Heartbeat sentences only keep a silent task alive.
            if (sentence.TryGetProperty("heartbeat", out var heartbeat) && heartbeat.ValueKind == JsonValueKind.True)
                return;
            var isFinal = sentence.TryGetProperty("sentence_end", out var end) && end.ValueKind == JsonValueKind.True;
            var text = sentence.TryGetProperty("text", out var textElement) ? textElement.GetString()?.Trim() ?? "" : "";
            if (text.Length > 0)
            {
                Emit(task, task.SentenceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), text,
                    ReadMilliseconds(sentence, "begin_time"), ReadMilliseconds(sentence, "end_time"), isFinal, sentence);
            }
            else if (isFinal)
                task.Pending = null;
            // Every final, empty or not, advances the index so the next sentence gets a new
            // segment id.
            if (isFinal)
                task.SentenceIndex++;
        }

        private void HandleRealtimeEvent(JsonElement root)
        {
            if (current is not { } task)
                return;
            var itemId = root.TryGetProperty("item_id", out var item) ? item.GetString() ?? "" : "";
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : "")
            {
                case "session.created":
                case "session.updated":
                    // TrySetResult succeeds only once, so only the first of these events publishes
                    // the listening state.
                    if (task.Started.TrySetResult())
                        engine.PublishListening(source.Name);
                    break;
                case "input_audio_buffer.speech_started":
                    task.SpeechTimes[itemId] = (ReadMilliseconds(root, "audio_start_ms"), null);
                    break;
                case "input_audio_buffer.speech_stopped":
                    // A stop without a matching start keeps a null begin.
                    task.SpeechTimes[itemId] = (task.SpeechTimes.GetValueOrDefault(itemId).Begin, ReadMilliseconds(root, "audio_end_ms"));
                    break;
                case "conversation.item.input_audio_transcription.text":
                    // Confirmed text plus the still-unstable tail form the interim caption.
                    var interim = ((root.TryGetProperty("text", out var confirmed) ? confirmed.GetString() : "")
                        + (root.TryGetProperty("stash", out var stash) ? stash.GetString() : "")).Trim();
                    if (interim.Length > 0)
                        Emit(task, itemId, interim, task.SpeechTimes.GetValueOrDefault(itemId).Begin, null, false, root);
                    break;
                case "conversation.item.input_audio_transcription.completed":
                    var transcript = root.TryGetProperty("transcript", out var transcriptElement)
                        ? transcriptElement.GetString()?.Trim() ?? "" : "";
                    var times = task.SpeechTimes.GetValueOrDefault(itemId);
                    // The entry is removed on completion so the map does not grow over a long
                    // session.
                    task.SpeechTimes.Remove(itemId);
                    if (transcript.Length > 0)
                        Emit(task, itemId, transcript, times.Begin, times.End, true, root);
                    else
                        task.Pending = null;
                    break;
                case "session.finished":
                    task.Finished.TrySetResult();
                    break;
                case "error":
                case "conversation.item.input_audio_transcription.failed":
                    var error = root.TryGetProperty("error", out var errorElement)
                        && errorElement.TryGetProperty("message", out var errorMessage)
                            ? errorMessage.GetString()
                            : null;
                    throw new IOException(string.IsNullOrWhiteSpace(error) ? "阿里云实时识别返回错误。" : error);
            }
        }

        /// <summary>
        /// Provider times count forwarded audio only, so they are placed from the task's first
        /// forwarded frame. Word times are made relative to the sentence start.
        /// </summary>
        private void Emit(ProviderTask task, string sentenceKey, string text, long? beginMs, long? endMs, bool isFinal, JsonElement detail)
        {
            var now = DateTimeOffset.UtcNow;
            // Before any frame has been forwarded, the current time is the origin.
            var origin = task.Timeline.FirstFrameCapturedAt ?? now;
            // A begin of 1500 ms places the start 1.5 s after the task's first forwarded frame.
            var startedAt = TimestampFromMilliseconds(origin, beginMs ?? 0);
            var endedAt = endMs is { } endValue
                ? TimestampFromMilliseconds(origin, endValue)
                : task.Timeline.LastFrameEndedAt ?? now;
            var latency = task.Timeline.Measure(now, endMs, boundary.LastAudibleFrameEndedAt);
            engine.PublishRecognizing(deviceName, lastSequence, TimeSpan.FromMilliseconds(latency.LatencyMilliseconds ?? 0));
            // The id is stable per task and sentence key, so later revisions replace earlier ones.
            var segmentId = $"alibaba-{task.Id}-{sentenceKey}";
            // Revisions rise across the whole task, not per sentence.
            var revision = ++task.Revision;
            var sentenceBegin = beginMs ?? 0;
            var segment = new CaptionSegment(
                segmentId,
                revision,
                engine.options.LanguageCode == "auto" ? "und" : engine.options.LanguageCode,
                text,
                startedAt,
                endedAt < startedAt ? startedAt : endedAt,
                isFinal)
            {
                Speaker = speaker,
                AudioSource = sourceKind,
                SourceDevice = deviceName,
                InstantEngine = engine.Name,
                RecognitionLatencyMs = latency.LatencyMilliseconds ?? 0,
                ProviderRequestId = task.Id,
                RecognitionModelId = engine.model.Id,
                ProviderTaskAudioMilliseconds = isFinal ? TakeTaskAudio(task) : 0,
                WordTimings = engine.options.WordTimestampsEnabled
                    ? ReadWordTimings(detail)
                        .Select(word => word with
                        {
                            BeginTimeMs = Math.Max(0, word.BeginTimeMs - sentenceBegin),
                            EndTimeMs = Math.Max(0, word.EndTimeMs - sentenceBegin)
                        })
                        .ToArray()
                    : Array.Empty<RecognitionWordTiming>(),
                Emotion = engine.options.EmotionEnabled
                    ? AlibabaRecordedRecognitionEngine.FindNestedString(detail, "emo_tag") is { Length: > 0 } tag
                        ? tag
                        : AlibabaRecordedRecognitionEngine.FindNestedString(detail, "emotion")
                    : "",
                RecognitionRequestSnapshot = ModelRequestSnapshot.Capture(
                    "asr", "streaming-session-config", task.RequestJson, "", segmentId, revision, "provider-task:" + task.Id),
                // Teammate interims may be translated early once the speaker has paused; the
                // lifetime ends that work when this connection goes away.
                TeammateEarlyTranslationReady = engine.self || isFinal ? null : boundary.HasRecentQuietAudio,
                TeammateRecognitionLifetime = token
            };
            Publish(task, segment);
        }

        private void Publish(ProviderTask task, CaptionSegment segment)
        {
            // The boundary keeps a short rollback from replacing a longer caption, and closes a
            // sentence that was replaced by a new one without its own final.
            var update = boundary.TrackRecognition(segment);
            if (update.PrecedingFinal is not null)
                output.TryWrite(update.PrecedingFinal);
            if (update.IncomingSegment is not null)
                output.TryWrite(update.IncomingSegment);
            // Pending holds the segment the boundary accepted, or the raw one if it held it back,
            // so FinishTaskAsync can promote it.
            task.Pending = segment.IsFinal ? null : update.IncomingSegment ?? segment;
        }

        /// <summary>
        /// Audio forwarded since the previous final of the task, so each final carries only its
        /// own share of the task's audio.
        /// </summary>
        private static long TakeTaskAudio(ProviderTask task)
        {
            var forwarded = (long)task.Timeline.ForwardedAudioDuration.TotalMilliseconds;
            // With 5000 ms forwarded and 3200 ms already reported, the share is 1800 ms.
            var share = Math.Max(0, forwarded - task.ReportedAudioMs);
            // The reported total never moves backwards.
            task.ReportedAudioMs = Math.Max(task.ReportedAudioMs, forwarded);
            return share;
        }
    }
}
