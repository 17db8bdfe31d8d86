/*
 * Runs a local speech recognizer as a child Python process and turns its output into caption
 * segments. RecognizeAsync starts the interpreter with the bridge script, passes its settings as
 * command-line flags, and points the caches and temp files at the model root. A background pump
 * copies captured audio chunks into the child's standard input. A second task collects
 * standard-error lines into a bounded diagnostic buffer. Standard output is read one JSON line at
 * a time: each message may raise telemetry, and caption messages become CaptionSegment values.
 * Cancellation or DisposeAsync cancels the pump and kills the process tree; process,
 * pumpCancellation and audioPump are per-run fields that a second RecognizeAsync call on one
 * instance would overwrite.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public sealed class PythonLocalRecognitionEngine : IRecognitionEngine, IAsyncDisposable
{
    private readonly string engineId;
    private readonly string modelRoot;
    private readonly string vadSensitivity;
    private readonly int sentenceSilenceMs;
    private Process? process;
    private CancellationTokenSource? pumpCancellation;
    private Task? audioPump;
    /// <summary>
    /// DrainErrorsAsync appends to this on a background task while DiagnosticOutput reads it, so
    /// both lock on the builder itself; it keeps at most the last 12000 characters.
    /// </summary>
    private readonly StringBuilder diagnosticOutput = new();

    public PythonLocalRecognitionEngine(
        string engineId,
        string modelRoot,
        string vadSensitivity = "standard",
        int sentenceSilenceMs = 400)
    {
        this.engineId = engineId;
        this.modelRoot = modelRoot;
        this.vadSensitivity = vadSensitivity;
        // For example, 100 becomes 200 and 10000 becomes 6000; the clamped value is what reaches
        // both the command line and the request JSON.
        this.sentenceSilenceMs = Math.Clamp(sentenceSilenceMs, 200, 6000);
    }

    public string Name => RecognitionEngineFactory.GetDisplayName(engineId);
    public string DiagnosticOutput
    {
        get
        {
            lock (diagnosticOutput) return diagnosticOutput.ToString();
        }
    }

    /// <summary>
    /// The Process accessors can throw, so any exception is turned into a status string instead of
    /// reaching the caller.
    /// </summary>
    public string ProcessState
    {
        get
        {
            try
            {
                return process is null
                    ? "进程尚未创建"
                    : $"进程号={process.Id}，已退出={process.HasExited}" +
                      (process.HasExited ? $"，退出代码={process.ExitCode}" : "");
            }
            catch (Exception ex)
            {
                return "无法读取进程状态：" + ex.Message;
            }
        }
    }
    public event Action<RecognitionTelemetry>? TelemetryChanged;
    /// <summary>
    /// Checks the interpreter path (installed location first, then under the model root), the
    /// bridge script next to the executable or in the source tree, and the model files;
    /// RecognizeAsync checks it before starting anything.
    /// </summary>
    public bool IsAvailable =>
        File.Exists(GetPythonPath()) &&
        File.Exists(GetBridgePath()) &&
        RecognitionEngineFactory.HasModelFiles(engineId, modelRoot);

    public async IAsyncEnumerable<CaptionSegment> RecognizeAsync(
        IAudioCaptureSource? audioSource = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, the check runs on the first MoveNextAsync, not when
        // RecognizeAsync is called.
        if (!IsAvailable)
            throw new FileNotFoundException($"“{Name}”运行文件不完整，请检查模型目录：{modelRoot}");

        var captureSource = audioSource ?? throw new InvalidOperationException("本地识别需要电脑声音输入。");
        // 只指向随应用安装的嵌入式 Python，绝不找系统里其它 Python。
        var startInfo = new ProcessStartInfo
        {
            FileName = GetPythonPath(),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // The script path must come first so the interpreter runs it; the flags after it carry the
        // same settings as the request JSON, plus this process's ID as --parent-pid.
        startInfo.ArgumentList.Add(GetBridgePath());
        startInfo.ArgumentList.Add("--engine");
        startInfo.ArgumentList.Add(engineId);
        startInfo.ArgumentList.Add("--root");
        startInfo.ArgumentList.Add(modelRoot);
        startInfo.ArgumentList.Add("--audio-stdin");
        startInfo.ArgumentList.Add("--vad-sensitivity");
        startInfo.ArgumentList.Add(vadSensitivity);
        startInfo.ArgumentList.Add("--sentence-silence-ms");
        // Invariant culture keeps the number free of locale-specific formatting.
        startInfo.ArgumentList.Add(sentenceSilenceMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(
            Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // UTF-8 mode in the child matches the UTF-8 decoding set for its redirected output and
        // error streams.
        startInfo.Environment["PYTHONUTF8"] = "1";
        startInfo.Environment["GAMEVOICECN_ROOT"] = modelRoot;
        startInfo.Environment["HF_HOME"] = Path.Combine(modelRoot, "cache", "huggingface");
        startInfo.Environment["TRANSFORMERS_CACHE"] = Path.Combine(modelRoot, "cache", "transformers");
        startInfo.Environment["TORCH_HOME"] = Path.Combine(modelRoot, "cache", "torch");
        // CreateDirectory does nothing if the folder already exists, so repeated runs reuse it.
        var temporaryDirectory = Path.Combine(modelRoot, "temp");
        Directory.CreateDirectory(temporaryDirectory);
        startInfo.Environment["TEMP"] = temporaryDirectory;
        startInfo.Environment["TMP"] = temporaryDirectory;

        process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new InvalidOperationException("无法启动本地识别进程。");

        // This JSON is not written to the child; it is only recorded in each segment's
        // RecognitionRequestSnapshot.
        var bridgeRequestJson = BuildBridgeRequestJson(
            engineId,
            modelRoot,
            vadSensitivity,
            sentenceSilenceMs,
            captureSource.SampleRate,
            captureSource.Channels);
        // Built from the child's PID, for example "local-bridge-4120", and shared by every segment
        // of this run.
        var localProviderRequestId = $"local-bridge-{process.Id}";
        pumpCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Standard error is read concurrently and not awaited, so the child cannot stall on a full
        // error pipe while stdout is being read.
        _ = DrainErrorsAsync(process, cancellationToken);
        audioPump = Task.Run(
            () => PumpAudioAsync(captureSource, process.StandardInput.BaseStream, pumpCancellation.Token),
            pumpCancellation.Token);
        // Cancelling the token runs StopProcess, which kills the child and so ends the pending
        // ReadLineAsync; the registration is removed when the iterator finishes.
        using var registration = cancellationToken.Register(StopProcess);
        // The counter numbers captions that arrive without a segment ID; the dictionary remembers
        // the last revision used for each segment ID.
        long unidentifiedRevision = 0;
        var assignedRevisions = new Dictionary<string, long>(StringComparer.Ordinal);

        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await process.StandardOutput.ReadLineAsync(cancellationToken);
            // A null line means the child's standard output has closed.
            if (line is null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;
            BridgeMessage? message;
            try
            {
                message = JsonSerializer.Deserialize<BridgeMessage>(line);
            }
            catch (JsonException)
            {
                // Lines that are not valid JSON are skipped, so stray prints on standard output do
                // not stop recognition.
                continue;
            }
            if (message is null) continue;
            if (message.Type == "error")
                throw new InvalidOperationException(message.Message ?? "本地识别进程发生未知错误");
            // Telemetry is raised for every parsed message, including captions, before empty
            // captions are filtered out.
            PublishTelemetry(message, captureSource.Name);
            if (message.Type != "caption" || string.IsNullOrWhiteSpace(message.Text)) continue;

            var now = DateTimeOffset.UtcNow;
            // If engineId is "x", two captions without IDs become "x-1" and "x-2", each its own
            // segment at revision 1. Without a positive revision, the last one plus one is used:
            // for segment "s", two such messages give 1 then 2, and after an explicit 5 the next
            // gives 6.
            var segmentId = !string.IsNullOrWhiteSpace(message.SegmentId)
                ? message.SegmentId
                : $"{engineId}-{++unidentifiedRevision}";
            // 桥接进程必须稳定提供段落 ID；旧协议缺失时退回递增 ID，避免数值碰撞。
            var revision = message.Revision > 0
                ? message.Revision
                : (assignedRevisions.GetValueOrDefault(segmentId) + 1);
            assignedRevisions[segmentId] = revision;
            // A missing language falls back to "ja" and a missing is_final counts as final; start
            // and end times are both the arrival time.
            yield return new CaptionSegment(
                segmentId,
                revision,
                message.Language ?? "ja",
                message.Text.Trim(),
                now,
                now,
                message.IsFinal ?? true)
            {
                Speaker = SpeakerRole.Teammate,
                AudioSource = AudioSourceKind.SystemLoopback,
                SourceDevice = captureSource.Name,
                InstantEngine = Name,
                ProviderRequestId = localProviderRequestId,
                RecognitionRequestSnapshot = ModelRequestSnapshot.Capture(
                    "asr",
                    "local-bridge-session",
                    bridgeRequestJson,
                    "",
                    segmentId,
                    revision,
                    localProviderRequestId)
            };
        }

        // Only checked if the child has already exited when output ends; after cancellation the
        // kill leaves a nonzero code, which is why cancellation is excluded.
        if (!cancellationToken.IsCancellationRequested && process.HasExited && process.ExitCode != 0)
            throw new InvalidOperationException($"本地识别进程已退出（代码 {process.ExitCode}）。");
        // Awaiting the faulted pump rethrows its error; the pump swallows cancellation, so only
        // other failures arrive here.
        if (!cancellationToken.IsCancellationRequested && audioPump?.IsFaulted == true)
            await audioPump;
    }

    /// <summary>
    /// Property names of the anonymous object become the JSON keys as written, so channels is
    /// serialized under "channels".
    /// </summary>
    internal static string BuildBridgeRequestJson(
        string engineId,
        string modelRoot,
        string vadSensitivity,
        int sentenceSilenceMs,
        int sampleRate,
        int channels)
    {
        return JsonSerializer.Serialize(new
        {
            type = "local-asr-bridge",
            provider = engineId,
            model_root = modelRoot,
            vad_sensitivity = vadSensitivity,
            sentence_silence_ms = sentenceSilenceMs,
            audio_input = "stdin-f32",
            sample_rate = sampleRate,
            channels
        });
    }

    /// <summary>
    /// A "status" other than "recognizing" maps to Starting. Level values are clamped, so 130
    /// becomes 100 and -5 becomes 0. Any other message type produces no event.
    /// </summary>
    private void PublishTelemetry(BridgeMessage message, string deviceName)
    {
        var telemetry = message.Type switch
        {
            "ready" => new RecognitionTelemetry(RecognitionRunState.Listening, deviceName, 0, 0, "正在监听：" + deviceName),
            "status" => new RecognitionTelemetry(
                message.Status == "recognizing" ? RecognitionRunState.Recognizing : RecognitionRunState.Starting,
                deviceName, 0, 0, message.Message ?? "正在准备识别"),
            "level" => new RecognitionTelemetry(
                message.Voice == true ? RecognitionRunState.VoiceDetected : RecognitionRunState.Listening,
                deviceName,
                Math.Clamp(message.Value, 0, 100),
                Math.Clamp(message.RawValue, 0, 100),
                message.Voice == true ? "检测到人声" : "未检测到人声"),
            "caption" => new RecognitionTelemetry(
                RecognitionRunState.Listening,
                deviceName,
                0,
                0,
                $"识别完成，用时 {message.ElapsedMs} 毫秒"),
            _ => null
        };
        if (telemetry is not null) TelemetryChanged?.Invoke(telemetry);
    }

    /// <summary>
    /// Each chunk is flushed right after it is written so the child gets audio without buffering
    /// delay. Standard input is closed in finally, even when capture fails, so the child sees end
    /// of input; errors from Close are ignored.
    /// </summary>
    private static async Task PumpAudioAsync(
        IAudioCaptureSource source,
        Stream destination,
        CancellationToken token)
    {
        try
        {
            await foreach (var chunk in source.CaptureAsync(token))
            {
                await destination.WriteAsync(chunk, token);
                await destination.FlushAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            try { destination.Close(); } catch { }
        }
    }

    /// <summary>
    /// The installed interpreter under local application data wins; otherwise the path under the
    /// model root is used, whether or not it exists.
    /// </summary>
    private string GetPythonPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installed = Path.Combine(local, "LiveJapaneseCaptions", "Python312", "python.exe");
        if (File.Exists(installed)) return installed;

        // 开发调试时插件目录常作为 modelRoot 传入；真正的嵌入式 Python 在此目录下。
        return Path.Combine(modelRoot, "runtimes", "python", "Scripts", "python.exe");
    }

    private static string GetBridgePath()
    {
        var preferred = Path.Combine(AppContext.BaseDirectory, "asr_bridge.py");
        if (File.Exists(preferred)) return preferred;
        return Path.Combine(AppContext.BaseDirectory, "src", "recognition", "asr_bridge.py");
    }

    /// <summary>
    /// Trimming keeps the newest 12000 characters: at 12050 the first 50 are removed, which may cut
    /// a line in half.
    /// </summary>
    private async Task DrainErrorsAsync(Process source, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var text = await source.StandardError.ReadLineAsync(token);
                if (text is null) break;
                // 只保留非空行，避免进度条等噪声挤占诊断信息。
                if (string.IsNullOrWhiteSpace(text)) continue;
                lock (diagnosticOutput)
                {
                    diagnosticOutput.AppendLine(text);
                    if (diagnosticOutput.Length > 12000)
                        diagnosticOutput.Remove(0, diagnosticOutput.Length - 12000);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs from the cancellation callback and from DisposeAsync, so it can run twice. Kill ends
    /// the child's own subprocesses too and waits up to 2 seconds. Exceptions are swallowed, for
    /// example when the child exits between the check and Kill.
    /// </summary>
    private void StopProcess()
    {
        pumpCancellation?.Cancel();
        try
        {
            if (process is { HasExited: false })
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(2000);
            }
        }
        catch { }
    }

    /// <summary>
    /// Waits up to 2 seconds for the pump; a timeout or pump error is ignored. Fields are nulled
    /// after disposal, and listeners then get the Stopped telemetry.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopProcess();
        if (audioPump is not null)
        {
            try { await audioPump.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        pumpCancellation?.Dispose();
        pumpCancellation = null;
        process?.Dispose();
        process = null;
        TelemetryChanged?.Invoke(RecognitionTelemetry.Stopped);
    }
    /// <summary>
    /// One shape serves every message type, so fields a message lacks stay null or zero. A revision
    /// of 0 means "not given" to RecognizeAsync, and the nullable is_final lets a missing value
    /// default to true.
    /// </summary>
    private sealed class BridgeMessage
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
        [JsonPropertyName("language")] public string? Language { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("elapsed_ms")] public int ElapsedMs { get; set; }
        [JsonPropertyName("value")] public int Value { get; set; }
        [JsonPropertyName("raw_value")] public int RawValue { get; set; }
        [JsonPropertyName("voice")] public bool? Voice { get; set; }
        [JsonPropertyName("segment_id")] public string? SegmentId { get; set; }
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("is_final")] public bool? IsFinal { get; set; }
    }
}
