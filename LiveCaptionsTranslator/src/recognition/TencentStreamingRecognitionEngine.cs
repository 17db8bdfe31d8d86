/*
 * Streams captured audio to Tencent's cloud speech recognition over a signed WebSocket and turns
 * its JSON replies into caption segments. A session signs a sorted query with HMAC-SHA1 and
 * requires a handshake reply with code 0. It then runs a background sender that converts float
 * frames to 16-bit PCM while the main loop parses recognition results. A shared utterance-boundary
 * object both decides when the client should end a sentence and merges incoming results into the
 * segments written to the output channel. When the client ends a sentence, the session cleans up,
 * emits any client-side fallback final, and throws a rotation exception so a new session can
 * begin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using System.Linq;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

public sealed class TencentStreamingRecognitionEngine : CloudStreamingRecognitionEngine
{
    private readonly CloudRecognitionCredentialStore credentialStore;
    /// <summary>
    /// Pause length given to the boundary detector. For English and Chinese it is also sent,
    /// clamped to 500–2000 ms, as the service's vad_silence_time.
    /// </summary>
    private readonly int sentenceSilenceMs;
    private readonly int maxSentenceDurationMs;
    private readonly string vadSensitivity;
    private readonly IReadOnlyList<RecognitionHotword> hotwords;

    public TencentStreamingRecognitionEngine(
        RecognitionLanguage language,
        int sentenceSilenceMs = 400,
        CloudRecognitionCredentialStore? credentialStore = null,
        IReadOnlyList<RecognitionHotword>? hotwords = null,
        int maxSentenceDurationMs = 8_000,
        string vadSensitivity = "standard") : base(language)
    {
        this.sentenceSilenceMs = sentenceSilenceMs;
        // Keeps forced sentence ends between 3 and 30 seconds; for example 60000 becomes 30000 and
        // 1000 becomes 3000.
        this.maxSentenceDurationMs = Math.Clamp(maxSentenceDurationMs, 3_000, 30_000);
        this.vadSensitivity = vadSensitivity;
        this.credentialStore = credentialStore ?? new CloudRecognitionCredentialStore();
        this.hotwords = hotwords ?? Array.Empty<RecognitionHotword>();
    }

    /// <summary>
    /// Overload that passes the same defaults as the primary constructor, apart from the credential
    /// store.
    /// </summary>
    public TencentStreamingRecognitionEngine(
        RecognitionLanguage language,
        CloudRecognitionCredentialStore credentialStore)
        : this(language, 400, credentialStore, null, 8_000, "standard")
    {
    }

    public override string Name => "腾讯云流式识别";
    public override string Id => "tencent-streaming";
    /// <summary>
    /// Reads the store on every access, so availability follows credential edits without recreating
    /// the engine.
    /// </summary>
    public override bool IsAvailable => credentialStore.LoadTencent()?.IsValid == true;

    protected override async Task RunSessionAsync(
        IAudioCaptureSource audioSource,
        ChannelWriter<CaptionSegment> output,
        CancellationToken cancellationToken)
    {
        // Credentials are loaded once per session; if they are missing, the session stops before
        // any network work.
        var credentials = credentialStore.LoadTencent()
            ?? throw new InvalidOperationException("请先在设置中填写腾讯云语音识别 AppID、SecretID 和 SecretKey。");
        using var socket = ClientNetwork.CreateWebSocket();
        // Linked source lets the cleanup code stop the sender without cancelling the caller's
        // token.
        using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var sessionToken = sessionCancellation.Token;
        var sessionStartedAt = DateTimeOffset.UtcNow;
        // One id serves as voice_id in the signed URL, as the prefix of segment ids and as the
        // provider request id.
        var taskId = Guid.NewGuid().ToString("N");
        // Built from its own call to BuildRequestParameters, so it gets a separate timestamp and
        // nonce, which the snapshot drops anyway.
        var requestSnapshotJson = BuildRequestSnapshotJson(credentials, taskId);
        await socket.ConnectAsync(BuildUri(credentials, taskId), sessionToken);
        using (var handshake = JsonDocument.Parse(
                   await ReceiveTextAsync(socket, sessionToken)
                       ?? throw new IOException("腾讯云未返回连接确认。")))
        {
            var root = handshake.RootElement;
            // A missing code counts as -1 here, so only an explicit 0 lets the session continue.
            var code = root.TryGetProperty("code", out var codeElement)
                ? codeElement.GetInt32()
                : -1;
            if (code != 0)
                throw new IOException(root.TryGetProperty("message", out var message)
                    ? message.GetString()
                    : "腾讯云鉴权失败。");
        }

        PublishListening(audioSource.Name);
        var boundary = new StreamingUtteranceBoundary(sentenceSilenceMs, maxSentenceDurationMs, vadSensitivity);
        // These locals are shared by the sender and the receive loop: the sender writes sequence,
        // speaker, source and rotationReason, and the loop reads them.
        long lastSequence = 0;
        SpeakerRole currentSpeaker = SpeakerRole.Teammate;
        AudioSourceKind currentSource = AudioSourceKind.SystemLoopback;
        // Kept as an int so Interlocked.Exchange can guard it.
        int finishSent = 0;
        string? rotationReason = null;

        async Task FinishStreamAsync(CancellationToken token)
        {
            // Both finally blocks call this; the exchange makes sure at most one end message is
            // sent.
            if (Interlocked.Exchange(ref finishSent, 1) != 0 || socket.State != WebSocketState.Open) return;
            await SendTextAsync(socket, "{\"type\":\"end\"}", token);
        }

        async Task SendAudioAsync()
        {
            try
            {
                await foreach (var frame in audioSource.CaptureFramesAsync(
                                   AudioSourceKind.SystemLoopback,
                                   SpeakerRole.Teammate,
                                   sessionToken))
                {
                    if (!ShouldForwardAudioFrame(audioSource, frame)) continue;
                    currentSpeaker = frame.Speaker;
                    currentSource = frame.Source;
                    // Only coordinator sources get boundary detection; frames from any other
                    // source never trigger a client-side sentence end.
                    var capturedBoundary = audioSource is AudioCaptureCoordinator
                        ? boundary.ObserveFrame(frame)
                        : null;
                    if (capturedBoundary is not null)
                    {
                        rotationReason = boundary.BoundaryReason;
                        DiagnosticLog.Info(
                            "cloud-asr",
                            $"客户端请求结束一句；服务={Name}；" +
                            $"原因={rotationReason}；片段={capturedBoundary.Id}；" +
                            $"音频序号={lastSequence}；字数={capturedBoundary.Text.Length}");
                        // After the end message the sender stops forwarding audio. The receive
                        // loop then runs until the stream ends, and the rotation exception is
                        // thrown after cleanup.
                        await FinishStreamAsync(sessionToken);
                        return;
                    }
                    var pcm = PcmAudioConverter.Float32ToPcm16(frame.Pcm);
                    await SendBinaryAsync(socket, pcm, sessionToken);
                    MarkAudioFrameForwarded(audioSource, frame);
                    lastSequence = frame.Sequence;
                }
            }
            finally
            {
                // Uses CancellationToken.None so the end message can still go out after the
                // session token is cancelled; failures are ignored.
                try { await FinishStreamAsync(CancellationToken.None); }
                catch { }
            }
        }

        // Runs on the thread pool, concurrently with the receive loop below.
        var sender = Task.Run(SendAudioAsync, CancellationToken.None);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var json = await ReceiveTextAsync(socket, sessionToken);
                // Null from the receive helper ends the loop without an error.
                if (json is null) break;
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                // Unlike the handshake, a reply with no code is treated as success.
                var code = root.TryGetProperty("code", out var codeElement)
                    ? codeElement.GetInt32()
                    : 0;
                if (code != 0)
                {
                    throw new IOException(
                        root.TryGetProperty("message", out var message)
                            ? message.GetString()
                            : $"腾讯云错误 {code}");
                }

                var final = root.TryGetProperty("final", out var finalElement)
                    && finalElement.GetInt32() == 1;
                // final=1 ends the whole stream, not one sentence; sentence state comes from
                // slice_type.
                if (final) break;
                if (!root.TryGetProperty("result", out var result)) continue;
                var text = result.TryGetProperty("voice_text_str", out var textElement)
                    ? textElement.GetString()?.Trim()
                    : null;
                if (string.IsNullOrWhiteSpace(text)) continue;
                var sentenceIndex = result.TryGetProperty("index", out var indexElement)
                    ? indexElement.GetInt64()
                    : 0;
                var sliceType = result.TryGetProperty("slice_type", out var sliceElement)
                    ? sliceElement.GetInt32()
                    : 1;
                var startMs = result.TryGetProperty("start_time", out var startElement)
                    ? startElement.GetInt64()
                    : 0;
                var endMs = result.TryGetProperty("end_time", out var endElement)
                    ? endElement.GetInt64()
                    : startMs;
                // Elapsed time since the session started, minus the audio offset of the result's
                // end. For example, 5000 ms elapsed with end_time 4200 gives 800 ms; negative
                // values are raised to 0 when stored.
                var recognitionLatency = DateTimeOffset.UtcNow - sessionStartedAt -
                                         TimeSpan.FromMilliseconds(endMs);
                PublishRecognizing(audioSource.Name, lastSequence, recognitionLatency);
                // The service's sentence index keeps the same id for every update of one sentence
                // within a task.
                var segmentId = $"tencent-{taskId}-{sentenceIndex}";
                // Duration is the end offset from session start, at least 1, so a result ending at
                // 0 ms still reports 1.
                var segmentDurationMs = Math.Max(1, endMs);
                var requestSnapshot = ModelRequestSnapshot.Capture(
                    "asr",
                    "streaming-session-config",
                    requestSnapshotJson,
                    string.Empty,
                    segmentId,
                    segmentDurationMs,
                    "provider-task:" + taskId);
                // The last argument is true only for slice_type 2; a missing slice_type defaults
                // to 1 and counts as false.
                var segment = new CaptionSegment(
                    segmentId,
                    segmentDurationMs,
                    LanguageCode,
                    text,
                    TimestampFromMilliseconds(sessionStartedAt, startMs),
                    TimestampFromMilliseconds(sessionStartedAt, endMs),
                    sliceType == 2)
                {
                    Speaker = currentSpeaker,
                    AudioSource = currentSource,
                    SourceDevice = audioSource.Name,
                    InstantEngine = Name,
                    RecognitionLatencyMs = (long)Math.Max(0, recognitionLatency.TotalMilliseconds),
                    ProviderRequestId = taskId,
                    RecognitionRequestSnapshot = requestSnapshot
                };
                // The boundary may hand back an earlier final to flush first, which keeps output
                // in order ahead of the new segment.
                var update = boundary.TrackRecognition(segment);
                if (update.PrecedingFinal is not null)
                    output.TryWrite(update.PrecedingFinal);
                if (update.IncomingSegment is not null)
                    output.TryWrite(update.IncomingSegment);
            }
        }
        finally
        {
            // The end message is sent before the sender is cancelled, so a sender that has already
            // stopped cannot block it.
            try { await FinishStreamAsync(CancellationToken.None); }
            catch { /* 会话结束时尽力发送结束指令。 */ }
            sessionCancellation.Cancel();
            try { await sender; }
            catch (OperationCanceledException) { }
            catch (Exception) when (cancellationToken.IsCancellationRequested || !string.IsNullOrWhiteSpace(rotationReason)) { }
            // Closing is attempted only in states where a close handshake is still possible.
            if (socket.State == WebSocketState.Open ||
                socket.State == WebSocketState.CloseReceived)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "识别结束", CancellationToken.None); }
                catch { /* 会话切换会立即释放连接。 */ }
            }
        }

        // Rotation is handled after the socket cleanup, so the fallback is written once the stream
        // is over.
        if (!string.IsNullOrWhiteSpace(rotationReason))
        {
            // Text the client tracked for a sentence that the service never finalised.
            var fallback = boundary.TakeFallbackFinal();
            if (fallback is not null)
            {
                output.TryWrite(fallback);
                DiagnosticLog.Warning(
                    "cloud-asr",
                    $"云端未返回最终字幕，使用客户端保底结果；服务={Name}；" +
                    $"片段={fallback.Id}；字数={fallback.Text.Length}");
            }
            throw new RecognitionSessionRotationException(rotationReason);
        }
    }

    /// <summary>
    /// Signs with a fresh random voice id, separate from any running session.
    /// </summary>
    internal Uri BuildUri(TencentRecognitionCredentials credentials)
        => BuildUri(credentials, Guid.NewGuid().ToString("N"));

    private Uri BuildUri(TencentRecognitionCredentials credentials, string voiceId)
    {
        var parameters = BuildRequestParameters(credentials, voiceId);
        var query = string.Join("&", parameters.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        // The signed string is host, path and escaped, sorted query without the scheme; the base64
        // HMAC-SHA1 digest keyed by the secret key is escaped and appended last.
        var signedPath = $"asr.cloud.tencent.com/asr/v2/{credentials.AppId}?{query}";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(credentials.SecretKey));
        var signature = Convert.ToBase64String(
            hmac.ComputeHash(Encoding.UTF8.GetBytes(signedPath)));
        return new Uri("wss://" + signedPath + "&signature=" + Uri.EscapeDataString(signature));
    }

    internal SortedDictionary<string, string> BuildRequestParameters(
        TencentRecognitionCredentials credentials,
        string voiceId)
    {
        // 腾讯云签名计算必须按参数名升序排列，不能使用普通 Dictionary。
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Ordinal comparison sorts keys by character code, which the signature's parameter order
        // depends on.
        var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["engine_model_type"] = SelectedLanguageCode switch
            {
                "en" => "16k_en_game",
                "zh" => "16k_zh",
                _ => "16k_ja"
            },
            ["expired"] = (timestamp + 86_400).ToString(CultureInfo.InvariantCulture),
            ["filter_empty_result"] = "1",
            ["needvad"] = "1",
            ["nonce"] = RandomNumberGenerator.GetInt32(1, int.MaxValue)
                .ToString(CultureInfo.InvariantCulture),
            ["secretid"] = credentials.SecretId,
            ["timestamp"] = timestamp.ToString(CultureInfo.InvariantCulture),
            ["voice_format"] = "1",
            ["voice_id"] = voiceId,
            ["word_info"] = "1"
        };
        // 腾讯中英文推荐引擎以 vad_silence_time 重新切出毫秒级停顿。
        if (SelectedLanguageCode is "en" or "zh")
        parameters["vad_silence_time"] = Math.Clamp(
                sentenceSilenceMs, 500, 2_000).ToString(CultureInfo.InvariantCulture);
        // 新版热词以“热词|权重”表示，分项权重过高会显著影响整体识别风格。
        // 限制范围，避免热词过度扰动其它语音。
        var hotWordParameter = string.Join(",", hotwords
            .OrderByDescending(item => item.Weight)
            .Take(128)
            .Select(item =>
                $"{item.Text.Replace(" ", "", StringComparison.Ordinal)}|{Math.Clamp(item.Weight, 1, 11)}"));
        // Hotwords are sent highest weight first, capped at 128, with spaces removed and weights
        // clamped to 1–11 (20 becomes 11). An empty list gives an empty string, so the parameter
        // is left out.
        if (!string.IsNullOrWhiteSpace(hotWordParameter))
            parameters["hotword_list"] = hotWordParameter;
        return parameters;
    }

    internal string BuildRequestSnapshotJson(
        TencentRecognitionCredentials credentials,
        string voiceId)
    {
        // Ordinal sorting keeps the JSON key order the same on every call.
        var stableRequestFields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in BuildRequestParameters(credentials, voiceId))
        {
            // Drops the per-call time, expiry and random fields and the secret id, so the snapshot
            // carries no account key material.
            if (field.Key is "expired" or "nonce" or "secretid" or "timestamp")
                continue;
            stableRequestFields[field.Key] = field.Value;
        }

        // 快照只保存轮换重建流会话时可复用的稳定字段。
        // 签名、过期时间、临时密钥和随机数都属于单次连接的临时凭据。
        return JsonSerializer.Serialize(new
        {
            transport = "tencent-cloud-asr",
            endpoint = "asr.cloud.tencent.com/asr/v2/" + credentials.AppId,
            audioEncoding = "pcm-16k-mono",
            request = stableRequestFields
        });
    }
}
