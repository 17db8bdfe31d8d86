using System.Net.Http;
using System.Net.WebSockets;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// WebSocket connections for both network modes. Proxy-first connects through the system proxy
/// (or the given proxy transport) and, when that fails or takes longer than ProxyAttemptTimeout,
/// connects again directly with a new socket; direct connects without any proxy. configure runs on
/// each new socket's options before it connects.
/// </summary>
internal static class ProxyFallbackClientWebSocket
{
    private static readonly TimeSpan ProxyAttemptTimeout = TimeSpan.FromSeconds(5);

    public static async Task<ClientWebSocket> ConnectAsync(
        Uri endpoint,
        Action<ClientWebSocketOptions> configure,
        CancellationToken cancellationToken,
        HttpMessageInvoker? proxyInvoker,
        HttpMessageInvoker? directInvoker)
    {
        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            attempt.CancelAfter(ProxyAttemptTimeout);
            try
            {
                return await ConnectCoreAsync(endpoint, configure, proxyInvoker, false, attempt.Token);
            }
            catch (Exception exception) when (exception is WebSocketException or HttpRequestException
                || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                DiagnosticLog.Warning("network", $"代理 WebSocket 连接失败，改为直连；地址={endpoint.Host}；原因={exception.GetType().Name}");
            }
        }
        return await ConnectCoreAsync(endpoint, configure, directInvoker, true, cancellationToken);
    }

    public static Task<ClientWebSocket> ConnectDirectAsync(
        Uri endpoint,
        Action<ClientWebSocketOptions> configure,
        CancellationToken cancellationToken) =>
        ConnectCoreAsync(endpoint, configure, null, true, cancellationToken);

    /// <summary>
    /// A socket that fails to connect is disposed. Without a transport of its own a direct
    /// socket's proxy is cleared; a given direct transport already bypasses the proxy.
    /// </summary>
    private static async Task<ClientWebSocket> ConnectCoreAsync(
        Uri endpoint,
        Action<ClientWebSocketOptions> configure,
        HttpMessageInvoker? invoker,
        bool direct,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            configure(socket.Options);
            if (direct && invoker is null) socket.Options.Proxy = null;
            await socket.ConnectAsync(endpoint, invoker, cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
