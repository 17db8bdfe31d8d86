using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace GameVoiceCN.Tests;

/// <summary>
/// Teammate captions (loopback capture → coordinator → Alibaba streaming engine) and push-to-talk
/// utterances (microphone session → recorded engine), against DashScope servers on loopback. The
/// engines are built by RecognitionEngineFactory and take their credentials from the commercial
/// runtime, as in the program.
/// </summary>
public sealed class RecognitionTests
{
    /// <summary>
    /// At 16 kHz mono, 20 ms is 320 samples, which matches Tone.
    /// </summary>
    private static readonly TimeSpan FrameLength = TimeSpan.FromMilliseconds(20);

    [Fact]
    public async Task TeammateCaptureStreamsToTheServiceAndYieldsInterimAndFinalCaptions()
    {
        var heard = 0;
        await using var server = new LoopbackServer(context => ServeTaskAsync(context, async (socket, taskId, message) =>
        {
            // The first audio gets an interim, the finish gets the final sentence with word times.
            if (message is null && Interlocked.Exchange(ref heard, 1) == 0)
                await SendAsync(socket, Result(taskId, "你好", false, 100, null, ""));
            else if (message == "finish-task")
            {
                // The sentence runs from 100 to 900 ms; the word times of 100–500 and 500–900
                // become 0–400 and 400–800 once measured from the sentence start.
                await SendAsync(socket, Result(taskId, "你好世界", true, 100, 900,
                    ",\"words\":[{\"text\":\"你好\",\"begin_time\":100,\"end_time\":500},{\"text\":\"世界\",\"begin_time\":500,\"end_time\":900}]"));
                await SendAsync(socket, Event(taskId, "task-finished"));
            }
        }));
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.FunRealtime, "teammate_asr", server, "ws");
        // 300 ms of speech and 600 ms of silence: the local task ends after 500 ms of quiet.
        await using var capture = await StartTeammateCaptureAsync(new ToneSource(15, 30));
        await using var engine = CreateEngine(AlibabaAsrModelCatalog.FunRealtime, "teammate");

        var segments = new List<CaptionSegment>();
        // Bounds the test if the final caption never arrives.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await foreach (var segment in engine.RecognizeAsync(capture, cancellation.Token))
        {
            segments.Add(segment);
            if (segment.IsFinal)
            {
                cancellation.Cancel();
                break;
            }
        }

        var interim = Assert.Single(segments, segment => !segment.IsFinal);
        var final = segments[^1];
        Assert.Equal("你好", interim.Text);
        Assert.True(final.IsFinal);
        Assert.Equal("你好世界", final.Text);
        // The interim and the final are one sentence, so they share one Id.
        Assert.Equal(interim.Id, final.Id);
        // Provider times count from the first forwarded frame; word times from the sentence start.
        var origin = capture.SnapshotAll()[0].CapturedAt;
        Assert.Equal(origin + TimeSpan.FromMilliseconds(100), final.StartedAt);
        Assert.Equal(origin + TimeSpan.FromMilliseconds(900), final.EndedAt);
        Assert.Equal([new RecognitionWordTiming("你好", 0, 400), new RecognitionWordTiming("世界", 400, 800)], final.WordTimings);
        // The engine extends the credential's endpoint with its own path and sends the credential
        // key as the bearer.
        Assert.Contains(server.Requests, request => request.PathAndQuery == "/api/v1/alibaba/realtime/task/fun-asr-realtime"
            && request.Headers["Authorization"] == "bearer test-key");
    }

    [Fact]
    public async Task TeammateRecognitionEndsWhenTheConsumerLeavesWithoutCancelling()
    {
        await using var server = new LoopbackServer(context => ServeTaskAsync(context, async (socket, taskId, message) =>
        {
            if (message == "finish-task")
            {
                await SendAsync(socket, Result(taskId, "你好", true, 100, 300, ""));
                await SendAsync(socket, Event(taskId, "task-finished"));
            }
        }));
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.FunRealtime, "teammate_asr", server, "ws");
        await using var capture = await StartTeammateCaptureAsync(new ToneSource(15, 30));
        await using var engine = CreateEngine(AlibabaAsrModelCatalog.FunRealtime, "teammate");

        // The consumer stops at the first caption and never cancels its token.
        var recognition = Task.Run(async () =>
        {
            // Leaving the loop disposes the enumerator; that alone must end recognition.
            await foreach (var _ in engine.RecognizeAsync(capture))
                break;
        });
        // WaitAsync throws TimeoutException if recognition hangs after the consumer has left.
        await recognition.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task PushToTalkUtteranceIsRecognisedOnReleaseAsOneFinalCaption()
    {
        // A chat-completions reply; the caption's language is taken from the annotation.
        await using var server = new LoopbackServer(context => LoopbackServer.WriteAsync(context,
            "{\"choices\":[{\"message\":{\"content\":\"我来了\",\"annotations\":[{\"language\":\"zh\"}]}}]}"));
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.QwenRecorded, "self_asr", server, "http");

        var caption = Assert.Single(await RecognizePushToTalkAsync(AlibabaAsrModelCatalog.QwenRecorded));
        Assert.True(caption.IsFinal);
        Assert.Equal("我来了", caption.Text);
        Assert.Equal("zh", caption.Language);
        var request = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/alibaba/raw/qwen3-asr-flash/compatible-mode/v1/chat/completions", request.PathAndQuery);
        // The utterance is sent inline as a base64 WAV data URI.
        Assert.Contains("data:audio/wav;base64,", request.Body);
    }

    [Fact]
    public async Task RecordedFileTranscriptionKeepsTheTranscriptOnceAndNotItsSentencesAgain()
    {
        // The engine uploads the audio, submits the task, polls it and fetches the result; any
        // other path gets the transcript.
        await using var server = new LoopbackServer(context => LoopbackServer.WriteAsync(context, context.Request.Url!.AbsolutePath switch
        {
            var path when path.EndsWith("/upload/paraformer-v2") => "{\"url\":\"https://oss.invalid/a.wav\"}",
            var path when path.EndsWith("/transcription") => "{\"output\":{\"task_id\":\"t1\"}}",
            var path when path.EndsWith("/tasks/t1") => "{\"output\":{\"task_status\":\"SUCCEEDED\",\"results\":[{\"transcription_url\":\"https://oss.invalid/r.json\"}]}}",
            _ => "{\"transcripts\":[{\"channel_id\":0,\"text\":\"我来了。快走。\",\"sentences\":[{\"text\":\"我来了。\"},{\"text\":\"快走。\"}]}]}"
        }));
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.ParaformerRecorded, "self_asr", server, "http");

        var caption = Assert.Single(await RecognizePushToTalkAsync(AlibabaAsrModelCatalog.ParaformerRecorded));
        // The transcript text is used once and is not joined with its sentences again.
        Assert.Equal("我来了。快走。", caption.Text);
    }

    [Fact]
    public async Task SentenceTheServiceEndsEmptyDropsItsInterimInsteadOfPublishingIt()
    {
        var heard = 0;
        await using var server = new LoopbackServer(context => ServeTaskAsync(context, async (socket, taskId, message) =>
        {
            if (message is null && Interlocked.Exchange(ref heard, 1) == 0)
                await SendAsync(socket, Result(taskId, "嗯", false, 100, null, ""));
            else if (message == "finish-task")
            {
                // The sentence ends with empty text, so no final caption comes out and the interim
                // is the only caption.
                await SendAsync(socket, Result(taskId, "", true, 100, 300, ""));
                await SendAsync(socket, Event(taskId, "task-finished"));
            }
        }));
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.FunRealtime, "self_asr", server, "ws");

        var interim = Assert.Single(await RecognizePushToTalkAsync(AlibabaAsrModelCatalog.FunRealtime));
        Assert.Equal(("嗯", false), (interim.Text, interim.IsFinal));
    }

    /// <summary>
    /// A task the service fails is reported and reconnected after the back-off; an empty-audio
    /// failure on the teammate lane only discards the phrase and reconnects at once.
    /// </summary>
    [Theory]
    [InlineData("InvalidParameter", "音频格式不正确", "云端连接中断，正在重连：音频格式不正确", "音频格式不正确")]
    [InlineData("EmptyAudio", "", "上一句话已进入历史，正在衔接下一句话……", "")]
    public async Task FailedTeammateTaskIsReportedOrDiscardedAndTheEngineReconnects(
        string code, string message, string expectedMessage, string expectedError)
    {
        // A second connection shows that the engine has reconnected.
        var connections = 0;
        var reconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var server = new LoopbackServer(context =>
        {
            if (Interlocked.Increment(ref connections) == 2)
                reconnected.TrySetResult();
            // With answerRunTask off, the server answers run-task with the failure instead of
            // task-started.
            return ServeTaskAsync(context, (socket, taskId, action) => action == "run-task"
                ? SendAsync(socket, $"{{\"header\":{{\"event\":\"task-failed\",\"task_id\":\"{taskId}\",\"error_code\":\"{code}\",\"error_message\":\"{message}\"}},\"payload\":{{}}}}")
                : Task.CompletedTask, answerRunTask: false);
        });
        using var credential = GrantRuntimeCredential(AlibabaAsrModelCatalog.FunRealtime, "teammate_asr", server, "ws");
        // Speech with no silence; the source then stays open, so only the failure ends a task.
        await using var capture = await StartTeammateCaptureAsync(new ToneSource(15, 0));
        await using var engine = CreateEngine(AlibabaAsrModelCatalog.FunRealtime, "teammate");
        var telemetry = new ConcurrentQueue<RecognitionTelemetry>();
        engine.TelemetryChanged += telemetry.Enqueue;

        using var cancellation = new CancellationTokenSource();
        var recognition = Task.Run(async () =>
        {
            try { await foreach (var _ in engine.RecognizeAsync(capture, cancellation.Token)) { } }
            catch (OperationCanceledException) { }
        });
        // Long enough to cover the reconnect back-off.
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        cancellation.Cancel();
        await recognition.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains(telemetry, value => value.State == RecognitionRunState.Loading && value.Message == expectedMessage);
        // The last non-empty error counts, or "" when there is none, as in the EmptyAudio case.
        Assert.Equal(expectedError, telemetry.Select(value => value.Error).LastOrDefault(error => error.Length > 0) ?? "");
    }

    [Fact]
    public async Task CoordinatorReopensAFailedSourceWithRisingSequencesAndKeepsTheAudio()
    {
        var opened = 0;
        // The first source fails after three frames; the second stays open.
        await using var capture = new AudioCaptureCoordinator(
            () => ++opened == 1 ? new ToneSource(3, 0, new IOException("设备已拔出")) : new ToneSource(3, 0),
            null, AudioSourceKind.SystemLoopback, SpeakerRole.Teammate, true);
        // Subscribing before the start sees every frame.
        var reader = capture.CaptureFramesAsync().GetAsyncEnumerator();
        // Reading is asked for before the start, so no frame is missed.
        var next = reader.MoveNextAsync();
        await capture.StartAsync();

        var frames = new List<AudioFrame>();
        // Six frames are three from each source. Both sources number their frames from 1, so a
        // rising sequence shows the coordinator numbers them itself.
        while (frames.Count < 6 && await next.AsTask().WaitAsync(TimeSpan.FromSeconds(10)))
        {
            frames.Add(reader.Current);
            next = reader.MoveNextAsync();
        }

        Assert.Equal(2, opened);
        Assert.Equal([1L, 2, 3, 4, 5, 6], frames.Select(frame => frame.Sequence));
        // Frames that overlap the range at all are returned.
        var kept = capture.Snapshot(frames[1].CapturedAt + TimeSpan.FromMilliseconds(1), frames[2].CapturedAt);
        Assert.Equal([2L, 3], kept.Select(frame => frame.Sequence));
        Assert.Equal(frames[1].Pcm.ToArray(), kept[0].Pcm.ToArray());
        await capture.DisposeAsync();
        // Disposing completes the pending read with false, which ends the stream.
        Assert.False(await next);
        await reader.DisposeAsync();
    }

    [Theory]
    [InlineData(0f, 0)]
    [InlineData(1f, 95)]
    public void LevelOfSilenceIsZeroAndOfAFullScaleToneIs95(float amplitude, int expected)
        => Assert.Equal(expected, AudioCaptureCoordinator.CalculateLevel(Tone(amplitude)));

    [Fact]
    public void TeammateSegmenterEndsEnglishSentencesAtPeriodsButNotInsideNumbers()
    {
        var segmenter = new TeammateSubtitleSegmenter(new TeammateSubtitleSegmenterOptions("teammate"));
        // The point in "2.5k" does not end a sentence, and "Wait" has no period, so it is not in
        // the segments.
        segmenter.ConsumeRecognition(new CaptionSegment("s1", 1, "en", "Push mid now. They have 2.5k gold. Wait",
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddSeconds(3), false));
        Assert.Equal(["Push mid now.", "They have 2.5k gold."], segmenter.CurrentSegments.Select(segment => segment.Text));
    }

    /// <summary>
    /// A 500 ms silence limit is what the tone sources' 600 ms of quiet exceeds; TimeoutSeconds is
    /// kept short so tests do not stall.
    /// </summary>
    private static IRecognitionEngine CreateEngine(string modelId, string channel)
        => RecognitionEngineFactory.Create(RecognitionEngineFactory.AlibabaStreaming, "", alibabaOptions: new AlibabaRecognitionOptions(
            modelId, "zh", ["zh"], WordTimestampsEnabled: true, Channel: channel, LocalTaskFinishSilenceMs: 500, TimeoutSeconds: 5));

    /// <summary>
    /// One push-to-talk press of 200 ms of speech on the self lane: the captions it yields by the
    /// time recognition ends after the release.
    /// </summary>
    private static async Task<List<CaptionSegment>> RecognizePushToTalkAsync(string modelId)
    {
        // Ten frames of 20 ms give 200 ms of speech and no silence.
        var microphone = new ToneSource(10, 0);
        await using var session = new MicrophoneUtteranceSession(null, TimeSpan.Zero, () => microphone);
        await using var engine = CreateEngine(modelId, "self");
        // Usage is kept aside: the client's own recorder needs the Windows machine identity.
        UsageAttempt.TestRecorder.Value = (_, _) => Task.CompletedTask;

        await session.StartAsync();
        var recognition = Task.Run(async () =>
        {
            var segments = new List<CaptionSegment>();
            await foreach (var segment in engine.RecognizeAsync(session.AudioSource))
                segments.Add(segment);
            return segments;
        });
        // The release waits until every frame has been pulled, so the whole utterance is recorded.
        await microphone.Drained.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await session.CompleteAsync();
        return await recognition.WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// The coordinator of the teammate lane; the source waits until the engine subscribes, as
    /// game audio arriving before then would not reach it.
    /// </summary>
    private static async Task<AudioCaptureCoordinator> StartTeammateCaptureAsync(ToneSource source)
    {
        // Asynchronous continuations keep the source from resuming inline inside the coordinator's
        // event.
        var subscribed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.Gate = subscribed.Task;
        var capture = new AudioCaptureCoordinator(() => source, null, AudioSourceKind.SystemLoopback, SpeakerRole.Teammate, true);
        capture.DiagnosticSubscriberRegistered += _ => subscribed.TrySetResult();
        await capture.StartAsync();
        return capture;
    }

    /// <summary>
    /// Puts a runtime credential in the commercial client, where the engines' credential store
    /// reads it, with the relay endpoint of the loopback server.
    /// </summary>
    private static IDisposable GrantRuntimeCredential(string modelId, string purpose, LoopbackServer server, string scheme)
    {
        // Reads a private field by name, so renaming that field breaks these tests.
        var credentials = (CommercialTemporaryCredentialManager)typeof(CommercialClient)
            .GetField("temporaryCredentials", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(CommercialClient.Instance)!;
        // "ws" for streaming and "http" for recorded engines; the engines add model paths under
        // /api/v1/alibaba.
        var endpoint = new UriBuilder(server.BaseUri) { Scheme = scheme, Path = "/api/v1/alibaba" }.Uri.ToString();
        credentials.Replace(new RuntimeCredentialBundle("runtime-test", 600, 0,
            [new RuntimeCredentialReply("credential-test", [purpose], modelId, endpoint, "test-key", DateTimeOffset.UtcNow.AddMinutes(10))]));
        // The client is one shared instance, so the credential is cleared on dispose and does not
        // leak into other tests.
        return new Revocation(credentials);
    }

    private sealed class Revocation(CommercialTemporaryCredentialManager credentials) : IDisposable
    {
        public void Dispose() => credentials.Clear();
    }

    /// <summary>
    /// A DashScope task WebSocket: answers run-task with task-started (unless told not to) and hands
    /// every command (null for audio) to the test until the client closes.
    /// </summary>
    private static async Task ServeTaskAsync(HttpListenerContext context, Func<WebSocket, string, string?, Task> onMessage, bool answerRunTask = true)
    {
        using var socket = await LoopbackServer.AcceptWebSocketAsync(context);
        var buffer = new byte[256 * 1024];
        var taskId = "";
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // An audio frame reaches the test as a null command, with the current task id.
                    await onMessage(socket, taskId, null);
                    continue;
                }
                using var document = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                var header = document.RootElement.GetProperty("header");
                // Each text command sets the task id, so every reply carries it.
                taskId = header.GetProperty("task_id").GetString()!;
                var action = header.GetProperty("action").GetString();
                // task-started is sent before the test's handler runs, so the test's replies
                // follow it.
                if (action == "run-task" && answerRunTask)
                    await SendAsync(socket, Event(taskId, "task-started"));
                await onMessage(socket, taskId, action);
            }
        }
        catch (WebSocketException)
        {
            // The client went away.
        }
    }

    private static string Event(string taskId, string name)
        => $"{{\"header\":{{\"event\":\"{name}\",\"task_id\":\"{taskId}\"}},\"payload\":{{}}}}";

    /// <summary>
    /// A null endTime is written as JSON null; words is added as raw extra sentence fields and must
    /// start with a comma.
    /// </summary>
    private static string Result(string taskId, string text, bool end, long begin, long? endTime, string words)
        => $"{{\"header\":{{\"event\":\"result-generated\",\"task_id\":\"{taskId}\"}},\"payload\":{{\"output\":{{\"sentence\":" +
           $"{{\"text\":\"{text}\",\"begin_time\":{begin},\"end_time\":{(endTime is { } value ? value : "null")},\"sentence_end\":{(end ? "true" : "false")}{words}}}}}}}}}";

    private static Task SendAsync(WebSocket socket, string json)
        => socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>20 ms of a 440 Hz sine at 16 kHz, as 32-bit float samples.</summary>
    private static byte[] Tone(float amplitude)
    {
        // 320 samples are 20 ms at 16 kHz.
        var samples = new float[320];
        for (var index = 0; index < samples.Length; index++)
            samples[index] = amplitude * MathF.Sin(2 * MathF.PI * 440 * index / 16000);
        // Four bytes per float, so each frame holds 1280 bytes.
        return MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
    }

    /// <summary>
    /// A capture device: frames of tone then of silence, 20 ms apart, then the given failure, or
    /// it stays open until cancelled.
    /// </summary>
    private sealed class ToneSource(int loud, int quiet, Exception? end = null) : IAudioCaptureSource
    {
        /// <summary>
        /// Frame times are spaced 20 ms from construction, not by the real clock; frames come as
        /// fast as they are read.
        /// </summary>
        private readonly DateTimeOffset origin = DateTimeOffset.UtcNow;
        public Task? Gate { get; set; }
        public TaskCompletionSource Drained { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Name => "测试声卡";
        public int SampleRate => 16000;
        public int Channels => 1;

        public async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
            AudioSourceKind source = AudioSourceKind.SystemLoopback,
            SpeakerRole speaker = SpeakerRole.Teammate,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (Gate is not null)
                await Gate.WaitAsync(cancellationToken);
            for (var index = 0; index < loud + quiet; index++)
                yield return new AudioFrame(index + 1, origin + index * FrameLength, source, speaker, "", Name, Tone(index < loud ? 0.3f : 0f));
            // This is set only once the last frame has been read.
            Drained.TrySetResult();
            if (end is not null)
                throw end;
            // Keeps the device open until cancelled; cancelling ends the stream with an exception.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var frame in CaptureFramesAsync(cancellationToken: cancellationToken))
                yield return frame.Pcm;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
