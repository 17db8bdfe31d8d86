/*
 * Runs OCR requests through a long-lived Python worker process, one request at a time. ReadAsync
 * turns the request into JSON and picks a model group from its Language. If the group changes or
 * the worker is gone, it checks the component and its model files, writes the embedded worker
 * script to a temp file and starts the worker. Each request is one JSON line on stdin, answered by
 * one JSON line on stdout within 45 seconds. Any exception, or a reply carrying an Error, stops
 * the worker so the next call starts a new one.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static LiveCaptionsTranslator.ocr.WindowsChatOcr;

namespace LiveCaptionsTranslator.ocr
{
    public sealed class GpuChatOcr : IChatOcrEngine, IAsyncDisposable
    {
        /// <summary>
        /// Guards process, group and the single stdin/stdout exchange, so ReadAsync and ResetAsync
        /// never overlap.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        private Process? process;
        /// <summary>
        /// group is the model group the running worker was started with. script keeps one temp path
        /// across restarts.
        /// </summary>
        private string? group, script;

        public GpuChatOcr(GpuOcrComponent? component = null) => Component = component ?? new(null, null);
        public string EngineName => "RapidOCR.DirectML";
        public GpuOcrComponent Component { get; }
        public int? WorkerProcessId => process is { HasExited: false } ? process.Id : null;
        /// <summary>
        /// Goes through the normal request path, so it starts the worker and loads the models for
        /// this language ahead of real requests.
        /// </summary>
        public Task<Result> WarmUpAsync(string language, CancellationToken token)
            => ReadAsync(new { Language = language, Warmup = true }, token);

        public async Task<Result> ReadAsync(object request, CancellationToken token)
        {
            await gate.WaitAsync(token);
            try
            {
                var payload = JsonSerializer.SerializeToNode(request)!;
                // The request must serialize with a string Language property, or this throws and
                // the catch stops the worker.
                var language = payload["Language"]!.GetValue<string>();
                var nextGroup = GpuOcrComponent.ModelGroup(language) ?? throw new NotSupportedException("增强识别暂不支持这个语言。");
                if (nextGroup != group || process == null || process.HasExited)
                {
                    Stop();
                    if (!Component.IsReady(language)) throw new InvalidOperationException("请先下载增强识别组件。");
                    foreach (var asset in GpuOcrComponent.ModelAssets(nextGroup))
                        if (!await GpuOcrComponent.ValidAsync(Path.Combine(Component.Root, asset.Destination), asset, token))
                            throw new InvalidDataException("识别组件校验失败，请重新下载。");
                    // Created once, so each restart overwrites the same file and DisposeAsync has
                    // only one file to delete.
                    script ??= Path.Combine(Path.GetTempPath(), "echo-gpu-ocr-" + Guid.NewGuid().ToString("N") + ".py");
                    using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Echo.GpuOcrWorker")!;
                    using var reader = new StreamReader(source);
                    await File.WriteAllTextAsync(script, await reader.ReadToEndAsync(token), new UTF8Encoding(false), token);
                    var psi = new ProcessStartInfo(Component.PythonPath)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardInputEncoding = new UTF8Encoding(false),
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    // -I runs Python isolated from user settings and -u unbuffers stdout so each
                    // reply line arrives at once.
                    foreach (var arg in new[]
                    {
                        "-I", "-u", script,
                        "--root", Component.Root,
                        "--group", nextGroup,
                        "--recognizer", GpuOcrComponent.Manifest.Recognizers[nextGroup].FileName
                    }) psi.ArgumentList.Add(arg);
                    process = Process.Start(psi) ?? throw new IOException("无法启动增强识别。");
                    // Stderr is drained in the background so a full pipe cannot block the worker.
                    _ = process.StandardError.ReadToEndAsync();
                    // Set only after a successful start, so a failed start leaves no stale group.
                    group = nextGroup;
                }

                await process.StandardInput.WriteLineAsync(payload.ToJsonString().AsMemory(), token);
                await process.StandardInput.FlushAsync(token);
                // A timeout throws TimeoutException, which the catch turns into killing the
                // worker.
                var response = await process.StandardOutput.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(45), token);
                // A null line means the worker closed stdout, usually because it exited.
                if (response == null) throw new IOException("增强识别进程已退出，请重试。");
                var result = JsonSerializer.Deserialize<Result>(response) ?? throw new IOException("增强识别响应无效。");
                // The error result still goes back to the caller, but the next call gets a new
                // worker.
                if (!string.IsNullOrWhiteSpace(result.Error)) Stop();
                return result;
            }
            catch
            {
                Stop();
                throw;
            }
            finally { gate.Release(); }
        }

        public async Task ResetAsync(CancellationToken token)
        {
            await gate.WaitAsync(token);
            try { Stop(); }
            finally { gate.Release(); }
        }

        private void Stop()
        {
            if (process == null) return;
            // Kills the whole tree and ignores failures, such as the process exiting in between.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            process.Dispose();
            process = null;
            group = null;
        }

        public async ValueTask DisposeAsync()
        {
            // Takes the gate, so disposal waits for an in-flight request before the worker is
            // stopped.
            await ResetAsync(CancellationToken.None);
            if (script != null) try { File.Delete(script); } catch { }
        }
    }
}
