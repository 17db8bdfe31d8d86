using System.Diagnostics;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.providers;

/// <summary>
/// The llama-server executable, the GGUF model it serves and the loopback port it listens on.
/// </summary>
public sealed record LocalLlmOptions(string ServerPath, string ModelPath, int Port);

/// <summary>
/// Starts a local llama.cpp server on first use and waits until its health route answers. A server
/// already answering on the port is used as it is; one this service started is stopped on dispose.
/// </summary>
public sealed class LlamaCppService : ILocalLlmService
{
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(2);

    private readonly LocalLlmOptions options;
    // The server is on loopback, so requests never go through a proxy.
    private readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(2)
    };
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;

    public LlamaCppService(LocalLlmOptions options)
    {
        this.options = options;
        Endpoint = new Uri($"http://127.0.0.1:{options.Port}/");
    }

    public Uri Endpoint { get; }

    public async Task EnsureStartedAsync(CancellationToken cancellationToken = default)
    {
        // One caller starts the server; concurrent requests wait for it instead of starting more.
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (await IsHealthyAsync(cancellationToken)) return;
            if (process is null || process.HasExited)
            {
                if (!File.Exists(options.ServerPath))
                    throw new TranslationProviderException(TranslationError.Provider, $"本地翻译运行环境不存在：{options.ServerPath}");
                if (!File.Exists(options.ModelPath))
                    throw new TranslationProviderException(TranslationError.Provider, $"本地翻译模型不存在：{options.ModelPath}");
                process?.Dispose();
                var start = new ProcessStartInfo(options.ServerPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(options.ServerPath) ?? ""
                };
                foreach (var argument in new[] { "-m", options.ModelPath, "--host", "127.0.0.1", "--port", options.Port.ToString() })
                    start.ArgumentList.Add(argument);
                process = Process.Start(start)
                    ?? throw new TranslationProviderException(TranslationError.Provider, "无法启动本地翻译服务。");
            }

            // llama-server answers 503 on /health while the model loads and 200 once it can serve.
            var waited = Stopwatch.StartNew();
            while (!await IsHealthyAsync(cancellationToken))
            {
                if (process.HasExited)
                    throw new TranslationProviderException(TranslationError.Provider, $"本地翻译服务已退出，退出码 {process.ExitCode}。");
                if (waited.Elapsed > StartupTimeout)
                    throw new TranslationProviderException(TranslationError.Provider, "本地翻译服务启动超时。");
                await Task.Delay(250, cancellationToken);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<bool> IsHealthyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync(new Uri(Endpoint, "health"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (process is { HasExited: false })
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        process?.Dispose();
        client.Dispose();
        gate.Dispose();
    }
}
