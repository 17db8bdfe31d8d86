/*
 * Checks whether the configured speech recognition engine for one channel can connect and pass
 * server-side checks, and returns a result with a user-facing message and elapsed time. CheckAsync
 * builds the engine and a synthetic audio source, then runs recognition on a background task. Both
 * the engine's telemetry events and that task's exceptions race to complete a single
 * TaskCompletionSource, and the first outcome wins. A shared cancellation token both bounds the
 * wait and stops the engine afterwards.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

public static class RecognitionHealthChecker
{
    /// <summary>
    /// 检测配置是否成功连接识别服务，并由服务端校验授权、额度、模型和业务空间。
    /// 流式引擎接收一段静音，进入监听状态即视为连接正常；
    /// 离线（Utterance）引擎还必须提交一段测试音频才能做可靠的模型权限检测。
    /// </summary>
    public static async Task<RecognitionHealthResult> CheckAsync(
        Setting settings,
        RecognitionChannel channel = RecognitionChannel.Teammate,
        TimeSpan? timeout = null,
        ClientRecognitionRuntime? runtime = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var isSelf = channel == RecognitionChannel.Self;
        var lane = isSelf ? settings.SelfRecognition : settings.TeammateRecognition;
        // An explicitly passed runtime is kept; otherwise one is fetched for the channel only when
        // the commercial client is enabled. Runtime values then take precedence over the lane
        // settings.
        runtime ??= CommercialClient.Instance.Enabled
            ? CommercialClient.Instance.GetRecognitionRuntime(isSelf ? "self" : "teammate")
            : null;

        var selectedLanguage = runtime?.Language ?? lane.ResolveLanguage(settings.SourceLanguage);
        // "auto" cannot be handed to the engine, so it is built with Chinese. The log and success
        // message still show the originally selected value.
        var language = RecognitionLanguageExtensions.ParseCode(selectedLanguage == "auto"
            ? "zh"
            : selectedLanguage);
        AlibabaRecognitionOptions? alibabaOptions = null;
        if (settings.RecognitionEngine == "alibaba-streaming")
            alibabaOptions = RecognitionController.CreateAlibabaOptions(settings, channel, [], settings.AlibabaVocabularyId, runtime);

        await using var engine = RecognitionEngineFactory.Create(
            settings.RecognitionEngine,
            settings.ModelRoot,
            settings.VadSensitivity,
            language,
            alibabaOptions: alibabaOptions);
        // Returns before any audio source or timer is created, so the elapsed time here covers
        // only engine construction.
        if (!engine.IsAvailable)
            return new RecognitionHealthResult(false, $"“{engine.Name}”尚未配置凭据或缺少本地模型文件。", stopwatch.ElapsedMilliseconds);

        // Utterance engines only validate permissions once audio is submitted, so they get a tone
        // followed by silence and a longer default timeout. Streaming engines get endless silence.
        var submitAudio = engine.Descriptor.ProcessingMode == RecognitionProcessingMode.Utterance;
        await using IAudioCaptureSource source = submitAudio
            ? new ToneHealthCheckAudioSource(runtime?.SentenceSilenceMs ?? lane.SentenceSilenceMs)
            : new SilentHealthCheckAudioSource();
        // This one token drives the engine run and the wait for a result. When it fires, the wait
        // throws and the timeout branch reports failure.
        using var cancellation = new CancellationTokenSource(timeout
            ?? (submitAudio ? TimeSpan.FromSeconds(45) : TimeSpan.FromSeconds(20)));
        var completion = new TaskCompletionSource<RecognitionHealthResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var submitted = false;
        // Telemetry can arrive on any thread, and every completion uses TrySetResult, so later
        // events after the first outcome are ignored.
        engine.TelemetryChanged += telemetry =>
        {
            if (telemetry.State == RecognitionRunState.Recognizing)
                submitted = true;
            // For an Utterance engine, an initial Listening state before any audio has been
            // recognized is ignored. Only a return to Listening after a Recognizing state counts
            // as success.
            if (telemetry.State == RecognitionRunState.Listening && (!submitAudio || submitted))
            {
                completion.TrySetResult(new RecognitionHealthResult(
                    true, $"{engine.Name}连接正常，可用于{RecognitionLanguageCatalog.DisplayName(selectedLanguage)}识别。",
                    stopwatch.ElapsedMilliseconds));
            }
            else if (telemetry.State == RecognitionRunState.Error || !string.IsNullOrWhiteSpace(telemetry.Error))
            {
                completion.TrySetResult(new RecognitionHealthResult(
                    false, FriendlyError(telemetry.Error ?? telemetry.Message), stopwatch.ElapsedMilliseconds));
            }
        };

        var runner = Task.Run(async () =>
        {
            try
            {
                await foreach (var _ in engine.RecognizeAsync(source, cancellation.Token))
                {
                    // 测试阶段完成后主动停止；服务返回的真实文本无需展示给用户。
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // 成功后停止监听属于预期路径。
            }
            catch (Exception ex) when (submitAudio && submitted && IsNoSpeechResult(ex.Message))
            {
                // 提交音频是为了触发模型端的鉴权/额度校验；真实语音是否被识别由用户之后说话验证。
                completion.TrySetResult(new RecognitionHealthResult(
                    true, $"{engine.Name}连接正常，模型已接收测试音频。合成测试音不包含人声，因此没有生成文字。",
                    stopwatch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                completion.TrySetResult(new RecognitionHealthResult(
                    false, ex.Message, stopwatch.ElapsedMilliseconds));
            }
        }, CancellationToken.None);

        // A timeout is returned as a normal failed result rather than thrown, so callers always
        // receive a result.
        try
        {
            var result = await completion.Task.WaitAsync(cancellation.Token);
            DiagnosticLog.Info("health", $"识别服务检测完成；通道={channel}；引擎={settings.RecognitionEngine}；语言={selectedLanguage}；可用={result.IsAvailable}；耗时={result.ElapsedMilliseconds}ms；结果={result.Message}");
            return result;
        }
        catch (OperationCanceledException)
        {
            var result = new RecognitionHealthResult(
                false, "连接检测超时，请检查网络、服务地址、额度和模型权限。",
                stopwatch.ElapsedMilliseconds);
            DiagnosticLog.Warning("health", $"识别服务检测超时；通道={channel}；引擎={settings.RecognitionEngine}；语言={selectedLanguage}");
            return result;
        }
        finally
        {
            // Stops the background recognition loop. The wait is capped at 2 seconds so a slow
            // engine shutdown cannot hold the caller, and any errors from it are discarded.
            cancellation.Cancel();
            try
            {
                await runner.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // 测试引擎清理失败不影响设置页的连接判断。
            }
        }
    }

    /// <summary>
    /// Matching is by substring, so any message containing "401" anywhere is rewritten; 401 is
    /// checked before 403. Other messages pass through unchanged.
    /// </summary>
    private static string FriendlyError(string message)
    {
        if (message.Contains("401", StringComparison.OrdinalIgnoreCase))
            return "鉴权失败（401）：API Key无效、复制不完整，或API Key与服务地址的地域/业务空间不一致。";
        if (message.Contains("403", StringComparison.OrdinalIgnoreCase))
            return "访问被拒绝（403）：当前账号、业务空间或模型没有调用权限。";
        return message;
    }

    // 测试音频已提交说明鉴权成功；若服务只报告没有识别出文字，修正为可用。
    private static bool IsNoSpeechResult(string message) =>
        message.Contains("ASR_RESPONSE_HAVE_NO_WORDS", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("no words", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("没有可识别", StringComparison.OrdinalIgnoreCase);

    private sealed class SilentHealthCheckAudioSource : IAudioCaptureSource
    {
        public string Name => "连接检测（静音）";
        public int SampleRate => 16000;
        public int Channels => 1;

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // 6400 bytes hold 1600 four-byte samples, the same 0.1-second frame at 16 kHz that the
            // tone source uses. The same zeroed buffer is yielded every time.
            var frame = new byte[6400];
            while (!cancellationToken.IsCancellationRequested)
            {
                yield return frame;
                // Paces output at roughly real time. When cancelled, the delay throws instead of
                // the loop simply ending.
                await Task.Delay(100, cancellationToken);
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// 测试音：先发送约 0.8 秒合成正弦音，
    /// 再发送略长于用户设置的整句静音时间的静音，触发语音端点检测使测试尽快结束。
    /// </summary>
    private sealed class ToneHealthCheckAudioSource(int sentenceSilenceMs) : IAudioCaptureSource
    {
        public string Name => "模型权限检测（合成测试音）";
        public int SampleRate => 16000;
        public int Channels => 1;

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            const int samplesPerFrame = 1600; // 0.1 秒
            for (var frame = 0; frame < 8; frame++)
            {
                yield return CreateToneFrame(frame, samplesPerFrame);
                await Task.Delay(100, cancellationToken);
            }
            // Example: 800 ms gives 800/100 + 2 = 10 frames, about one second of silence.
            // Out-of-range settings are clamped to 200–6000 ms first.
            int silenceFrames = Math.Max(3, Math.Clamp(sentenceSilenceMs, 200, 6000) / 100 + 2);
            for (var frame = 0; frame < silenceFrames; frame++)
            {
                // Each buffer is 1600 samples times 4 bytes, zeroed, matching the float tone
                // frames.
                yield return new byte[samplesPerFrame * 4];
                await Task.Delay(100, cancellationToken);
            }
        }

        private static byte[] CreateToneFrame(int frame, int samplesPerFrame)
        {
            var bytes = new byte[samplesPerFrame * sizeof(float)];
            // Writing floats through a span cast over the byte array fills the returned buffer in
            // place, with no separate copy step.
            var samples = MemoryMarshal.Cast<byte, float>(bytes.AsSpan());
            for (int i = 0; i < samples.Length; i++)
            {
                // The sample index continues across frames, so the 440 Hz sine keeps its phase
                // between consecutive 0.1-second frames. Its amplitude is 0.12 of full scale.
                var sample = frame * samplesPerFrame + i;
                samples[i] = (float)(Math.Sin(2 * Math.PI * 440 * sample / 16000.0) * 0.12);
            }
            return bytes;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
