/*
 * Tests text to speech against a loopback WebSocket server that plays the relay's task protocol.
 * TaskServer checks the path and bearer key, answers each run-task with task-started, reads the
 * continue-task text and the finish-task, then hands the socket to a per-test reply that streams
 * Audio or fails the task. Adapter points its credentials at that server, so the coordinator and
 * adapter tests go through a real client WebSocket. Other tests cover speech-text extraction, the
 * personal voice backup round trip and wave validation, using tones built by Wave.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.services;
using LiveCaptionsTranslator.tts;
using LiveCaptionsTranslator.utils;

namespace GameVoiceCN.Tests;

/// <summary>
/// Text to speech: the player's final translation spoken through the task WebSocket into the
/// chunk player, the task protocol's failures, and the personal voice sample's backup and checks.
/// </summary>
public sealed class TtsTests
{
    /// <summary>
    /// TaskServer accepts only the task path ending in this model id; any other path is answered
    /// with 404.
    /// </summary>
    private const string Model = TtsModelRuntimeProfile.NewModelId;
    /// <summary>
    /// 6000 bytes where the cast to byte keeps i*7 modulo 256, so i = 40 gives 280, stored as 24;
    /// SendAudioAndFinishAsync sends them as 2500, 2500 and 1000 byte frames.
    /// </summary>
    private static readonly byte[] Audio = [.. Enumerable.Range(0, 6000).Select(i => (byte)(i * 7))];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test sets the usage recorder hook to a
    /// delegate that does nothing.
    /// </summary>
    public TtsTests() => UsageAttempt.TestRecorder.Value = (_, _) => Task.CompletedTask;

    [Fact]
    public async Task FinalSelfTranslationIsSpokenIntoTheChunkPlayer()
    {
        // Filled by the reply with the continue-task text; it stays null if the server never
        // reached a reply.
        string? spoken = null;
        await using var server = TaskServer((socket, taskId, text) =>
        {
            spoken = text;
            return SendAudioAndFinishAsync(socket, taskId);
        });
        // A setter would otherwise save through the app's loaded settings, whose start needs WPF.
        Setting.UseReadOnlyExternalHost();
        var settings = new Setting { TtsEnabled = true, TtsAutoPreview = true, TtsIgnorePunctuation = true, SourceLanguage = "en" };
        var player = new RecordingPlayer();
        var coordinator = new TtsCoordinator(() => settings, Adapter(server), new AlibabaTtsService(),
            (_, _, _) => player, (_, _) => new NullTtsHistorySink(), new GameInputInjectionService(), PersonalVoiceClient.Instance);

        // A final, self-to-room update that is marked ready for speech, with the translation
        // carrying an "English:" label, a digit and punctuation.
        await coordinator.HandleTranslationUpdateAsync(new TranslationUpdate("segment-1", 1, "敌人三个，推B！",
            "English: We have 3 enemies, push B!", "llm", true, true, TranslationDirection.SelfToRoomLanguage,
            TimeSpan.Zero, SessionId: "session-1", TranslationReadyForSpeech: true));

        // The text sent to the server has the label removed, 3 spelled out and, with
        // TtsIgnorePunctuation set, the comma and exclamation mark gone.
        Assert.Equal("We have three enemies push B", spoken);
        // All 6000 bytes must reach the player in order, so the three frames are concatenated
        // without loss.
        Assert.Equal(Audio, player.Received.ToArray());
        Assert.True(player.Completed);
        Assert.Equal(TtsRunState.Ready, coordinator.CurrentTelemetry.State);
    }

    [Fact]
    public async Task APushToTalkPressThatFailsPartWayIsReleased()
    {
        await using var server = TaskServer((socket, taskId, _) => SendAudioAndFinishAsync(socket, taskId));
        Setting.UseReadOnlyExternalHost();
        // The F8 send hotkey and automatic game push-to-talk on Ctrl+K are both enabled, so
        // sending presses a game key.
        var settings = new Setting { TtsEnabled = true, SourceLanguage = "en", TtsSendShortcutEnabled = true, TtsSendHotkey = "F8",
            TtsAutomaticGamePttEnabled = true, TtsAutomaticGamePttRiskAcknowledged = true, TtsGamePushToTalkKey = "Ctrl+K" };
        // Press always throws, after marking the key as held.
        var input = new RefusedKeyInput();
        var coordinator = new TtsCoordinator(() => settings, Adapter(server), new AlibabaTtsService(),
            (_, _, _) => new RecordingPlayer(), (_, _) => new NullTtsHistorySink(), input, PersonalVoiceClient.Instance);
        await coordinator.HandleTranslationUpdateAsync(new TranslationUpdate("segment-1", 1, "推B", "push B", "llm", true, true,
            TranslationDirection.SelfToRoomLanguage, TimeSpan.Zero, SessionId: "session-1", TranslationReadyForSpeech: true));

        // The parse result is ignored; send! relies on "F8" parsing.
        HotkeyGesture.TryParse("F8", out var send);
        coordinator.OnGlobalGesture(send!, true);

        // Passes only if the coordinator calls ReleaseAll after the failed press; otherwise
        // WaitAsync throws after 10 seconds and the test fails.
        await input.Released.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Cases: a fenced JSON reply yields its "english" value, a bare number passes through, and for
    /// Japanese the romaji line after the newline is dropped.
    /// </summary>
    [Theory]
    [InlineData("```json\n{\"english\":\"push B\"}\n```", "en", "push B")]
    [InlineData("42", "en", "42")]
    [InlineData("左\nローマ字: hidari", "ja", "左")]
    public void SpeechTextLeavesOutTheJsonWrapperAndTheReadingAid(string translated, string language, string spoken) =>
        Assert.Equal(spoken, SpeechTextExtractor.Extract(translated, language));

    /// <summary>
    /// Cases: task-failed with error_message reports that message, task-failed without one reports
    /// the generic failure text, and null sends no event so the server only closes.
    /// </summary>
    [Theory]
    [InlineData("""{"header":{"event":"task-failed","task_id":"{id}","error_code":"InvalidVoice","error_message":"voice not found"}}""", "voice not found")]
    [InlineData("""{"header":{"event":"task-failed","task_id":"{id}"}}""", "TTS任务失败。")]
    [InlineData(null, "TTS连接在语音完成前关闭，请重试。")]
    public async Task AFailedOrClosedTaskEndsTheSynthesisWithItsError(string? reply, string error)
    {
        await using var server = TaskServer(async (socket, taskId, _) =>
        {
            // The "{id}" placeholder is replaced with the live task id so the event matches the
            // client's task.
            if (reply is not null) await SendTextAsync(socket, reply.Replace("{id}", taskId));
            // Closing output ends the exchange from the server side without any task-finished
            // event.
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        });

        var result = await Adapter(server).SynthesizeAsync(Request("hello"));

        // Record equality checks the failed state, the missing audio and the exact error text
        // together.
        Assert.Equal(new TtsStreamingResult(TtsTaskState.Failed, null, error), result);
    }

    [Fact]
    public async Task AFinishedTaskKeepsItsConnectionForTheNextLine()
    {
        // TaskServer's loop serves any number of run-tasks on one socket.
        await using var server = TaskServer((socket, taskId, _) => SendAudioAndFinishAsync(socket, taskId));
        var adapter = Adapter(server);

        var first = await adapter.SynthesizeAsync(Request("first line"));
        var second = await adapter.SynthesizeAsync(Request("second line"));

        Assert.Equal(Audio, first.Audio!.Audio);
        Assert.Equal("second line", second.Audio!.Text);
        // One recorded HTTP request means the second line reused the first upgrade instead of
        // connecting again.
        Assert.Single(server.Requests);
    }

    [Fact]
    public void ABackupComesBackOnlyWithItsPassword()
    {
        // Five seconds at 24000 Hz: 240000 PCM bytes before PrepareForStorage wraps them.
        var wave = Wave(5, 3000);
        var voice = Guid.NewGuid().ToString();
        // Uppercase hex SHA-256 of the stored wave; Import is given the same values the sample was
        // exported with.
        var sha = Convert.ToHexString(SHA256.HashData(wave));
        var backup = PersonalVoiceSampleBackup.Export(new PersonalVoiceSample("env", 7, voice, "ja", sha, wave), "correct horse battery");

        var sample = PersonalVoiceSampleBackup.Import(backup, "correct horse battery", "env", 7, voice, sha);
        // The wrong password must throw InvalidDataException rather than return different audio.
        var refused = Assert.Throws<InvalidDataException>(() =>
            PersonalVoiceSampleBackup.Import(backup, "wrong horse battery", "env", 7, voice, sha));

        Assert.Equal(wave, sample.Wave);
        Assert.Equal("备份密码错误或文件已损坏。", refused.Message);
    }

    /// <summary>
    /// Cases: 5 s at 24000 Hz is valid; 16000 Hz is refused; 3 s is too short; amplitude 20 is near
    /// silence; amplitude 60000 exceeds 32767, so Wave clamps the peaks and clips the tone.
    /// </summary>
    [Theory]
    [InlineData(5, 3000, 24000, null)]
    [InlineData(5, 3000, 16000, "样本格式无效，请重新选择或录制。")]
    [InlineData(3, 3000, 24000, "请选择 5–20 秒的清晰语音片段。")]
    [InlineData(5, 20, 24000, "样本音量太小或接近静音，请重新录制。")]
    [InlineData(5, 60000, 24000, "样本音量过大，已有明显失真，请降低输入音量。")]
    public void APersonalVoiceSampleMustBeAClearFiveToTwentySecondWave(int seconds, int amplitude, int rate, string? error)
    {
        // Record.Exception returns null when Validate does not throw, so a null error means the
        // wave was accepted.
        var failure = Record.Exception(() => PersonalVoiceWave.Validate(Wave(seconds, amplitude, rate)));

        Assert.Equal(error, failure?.Message);
    }

    private static TtsStreamingRequest Request(string text) =>
        new(text, "en", TtsModelRuntimeProfile.DevelopmentDefault);

    /// <summary>
    /// Each connection gets a new transport, the credentials carry the key and base URL TaskServer
    /// checks on the loopback port, and audio goes to a buffered chunk player.
    /// </summary>
    private static AlibabaAudioTtsWebSocketAdapter Adapter(LoopbackServer server) => new(
        () => new ClientWebSocketTtsTransport(),
        (_, _, _) => Task.FromResult<AlibabaRecognitionCredentials?>(
            new("test-key", $"ws://127.0.0.1:{server.BaseUri.Port}/api/v1/alibaba")),
        () => new BufferedTtsChunkPlayer());

    /// <summary>
    /// The relay's task WebSocket: each run-task is answered with task-started, and once the
    /// client's continue-task and finish-task arrive the test's reply runs with the text.
    /// </summary>
    private static LoopbackServer TaskServer(Func<WebSocket, string, string?, Task> reply) => new(async context =>
    {
        // Wrong path or key gets 404 and the handler returns; LoopbackServer closes the response.
        if (context.Request.Url!.AbsolutePath != $"/api/v1/alibaba/tts/realtime/task/{Model}"
            || context.Request.Headers["Authorization"] != "Bearer test-key")
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }
        var socket = await LoopbackServer.AcceptWebSocketAsync(context);
        // One run-task per iteration; a close frame makes ReceiveTextAsync return null and ends
        // the loop.
        while (await ReceiveTextAsync(socket) is { } message)
        {
            using var run = JsonDocument.Parse(message);
            // The run-task's task_id is echoed in every event of that task.
            var taskId = run.RootElement.GetProperty("header").GetProperty("task_id").GetString()!;
            await SendTextAsync(socket, Event("task-started", taskId));
            // The second message is continue-task carrying payload.input.text.
            using var text = JsonDocument.Parse((await ReceiveTextAsync(socket))!);
            // The third is finish-task; only its arrival matters.
            await ReceiveTextAsync(socket);
            await reply(socket, taskId, text.RootElement.GetProperty("payload").GetProperty("input").GetProperty("text").GetString());
        }
    });

    private static async Task SendAudioAndFinishAsync(WebSocket socket, string taskId)
    {
        // Each chunk is sent as a complete binary message, then task-finished ends the task.
        foreach (var chunk in Audio.Chunk(2500))
            await socket.SendAsync(chunk, WebSocketMessageType.Binary, true, CancellationToken.None);
        await SendTextAsync(socket, Event("task-finished", taskId));
    }

    /// <summary>
    /// With $$$, triple braces interpolate and single braces stay literal: Event("task-started",
    /// "t1") gives {"header":{"event":"task-started","task_id":"t1"}}.
    /// </summary>
    private static string Event(string name, string taskId) =>
        $$$"""{"header":{"event":"{{{name}}}","task_id":"{{{taskId}}}"}}""";

    private static Task SendTextAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<string?> ReceiveTextAsync(WebSocket socket)
    {
        // Frames longer than 16 KB take several receives, gathered in the stream until
        // EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // A close frame returns null, which callers treat as the client having gone.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    /// <summary>A canonical mono 16-bit PCM wave holding a 440 Hz tone, wrapped as stored TTS audio is.</summary>
    internal static byte[] Wave(int seconds, int amplitude, int rate = 24000)
    {
        // Two bytes per mono 16-bit sample, so 5 s at 24000 Hz is 240000 bytes and 120000 samples.
        var pcm = new byte[seconds * rate * 2];
        // Each sample is amplitude times the 440 Hz sine, rounded and clamped to the short range.
        for (var i = 0; i < pcm.Length / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2),
                (short)Math.Clamp(Math.Round(amplitude * Math.Sin(2 * Math.PI * 440 * i / rate)), short.MinValue, short.MaxValue));
        // The MIME rate tells PrepareForStorage how to wrap the raw PCM; only its Audio bytes are
        // returned.
        return TtsAudioFormatParser.PrepareForStorage(pcm, $"audio/pcm; rate={rate}").Audio;
    }

    /// <summary>Game input whose main key is refused after Ctrl went down, as SendInput can.</summary>
    private sealed class RefusedKeyInput : IGameInputInjectionService
    {
        /// <summary>
        /// Continuations run asynchronously so the awaiting test does not resume inside ReleaseAll
        /// on the coordinator's thread.
        /// </summary>
        public TaskCompletionSource Released { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool IsHolding { get; private set; }

        public void Press(HotkeyGesture gesture)
        {
            // Set before throwing, as a press that already put Ctrl down would leave it held.
            IsHolding = true;
            throw new InvalidOperationException("SendInput refused the key.");
        }

        public void ReleaseAll()
        {
            IsHolding = false;
            // TrySetResult lets ReleaseAll be called more than once without throwing.
            Released.TrySetResult();
        }

        public void Dispose() { }
    }

    /// <summary>The headset preview the coordinator hands the live audio to.</summary>
    private sealed class RecordingPlayer : ITtsChunkPlayer
    {
        public MemoryStream Received { get; } = new();
        public bool Completed { get; private set; }

        public Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
        {
            // The lock serializes writes so concurrent chunks cannot interleave in the stream.
            lock (Received) Received.Write(chunk.Span);
            return Task.CompletedTask;
        }

        public Task CompleteAsync(CancellationToken cancellationToken)
        {
            Completed = true;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
