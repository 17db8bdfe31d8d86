using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using LiveCaptionsTranslator.commercial;

namespace LiveCaptionsTranslator.utils;

public enum ClientNetworkMode
{
    Direct,
    ProxyFirst
}

/// <summary>
/// A machine-level network mode selector, read once per process from its file. Direct uses
/// no proxy for new network use; proxy-first tries the proxy before falling back to direct.
/// A missing file is created with <c>"mode": "direct"</c>, and a later change requires
/// restarting Echo.
/// </summary>
internal static class ClientNetwork
{
    internal const string ConfigFileName = "client-network.json";
    /// <summary>
    /// Read once per process and cached; an invalid file throws on every access to Mode.
    /// </summary>
    private static readonly Lazy<ClientNetworkMode> ActiveMode = new(() =>
        ReadMode(EchoAppData.PathFor(ConfigFileName)));

    // Recognition uses its own shared direct and proxy transports.
    private static readonly Lazy<SocketsHttpHandler> RecognitionDirect = new(() =>
        CreateRecognitionTransport(false));
    /// <summary>
    /// Both transports are shared by all recognition clients, which is why the clients and invokers
    /// built on them never dispose them.
    /// </summary>
    private static readonly Lazy<SocketsHttpHandler> RecognitionProxy = new(() =>
        CreateRecognitionTransport(true));
    private static readonly Lazy<HttpMessageInvoker> RecognitionDirectWebSocket = new(() =>
        new HttpMessageInvoker(RecognitionDirect.Value, false));
    private static readonly Lazy<HttpMessageInvoker> RecognitionProxyWebSocket = new(() =>
        new HttpMessageInvoker(RecognitionProxy.Value, false));

    internal static ClientNetworkMode Mode => ActiveMode.Value;

    private static SocketsHttpHandler CreateRecognitionTransport(bool useProxy) => new()
    {
        UseProxy = useProxy,
        UseCookies = false,
        // Give the bounded first-attempt proxy race time to observe a slow but healthy
        // tunnel. The caller's own deadline still fails the request normally if this never
        // connects.
        ConnectTimeout = useProxy ? TimeSpan.FromSeconds(3) : Timeout.InfiniteTimeSpan,
        // A pooled connection is an optimization. Never let the first ASR/profile request
        // after a long quiet period wait on a socket that may have gone cold.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    };

    internal static HttpClient CreateRecognitionHttpClient(TimeSpan timeout)
    {
        // Direct mode shares the handler. In proxy mode only the wrapper is disposed with the
        // client, and its false argument keeps the shared handlers alive.
        HttpClient client = Mode switch
        {
            ClientNetworkMode.Direct =>
                new HttpClient(RecognitionDirect.Value, disposeHandler: false),
            _ => new HttpClient(
                new ProxyFallbackHttpMessageHandler(RecognitionProxy.Value, RecognitionDirect.Value,
                    false), disposeHandler: true)
        };
        client.Timeout = timeout;
        return client;
    }

    internal static async Task<bool> WarmRecognitionConnectionAsync(
        Uri origin, CancellationToken token)
    {
        using HttpClient client = CreateRecognitionHttpClient(TimeSpan.FromSeconds(
            Mode == ClientNetworkMode.ProxyFirst ? 5 : 2));
        return await WarmHttpConnectionAsync(client, origin, token);
    }

    internal static Uri? GetCloudWarmupOrigin(Uri endpoint)
    {
        if (!endpoint.IsAbsoluteUri || endpoint.UserInfo.Length != 0 ||
            endpoint.Scheme is not ("http" or "https" or "ws" or "wss"))
        {
            return null;
        }

        bool encrypted = endpoint.Scheme is "https" or "wss";
        var builder = new UriBuilder(endpoint)
        {
            Scheme = encrypted ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
            Port = endpoint.IsDefaultPort ? -1 : endpoint.Port,
            Path = "/",
            Query = "",
            Fragment = ""
        };
        // Unencrypted endpoints are warmed only for the explicit local beta environment.
        Uri origin = builder.Uri;
        // Only TLS origins, plus the local beta endpoint, get a warm-up request.
        return encrypted || DevelopmentClientEnvironmentGuard.IsLocalBetaEndpoint(origin) ? origin : null;
    }

    internal static async Task<bool> WarmHttpConnectionAsync(
        HttpClient client, Uri origin, CancellationToken token)
    {
        if (token.IsCancellationRequested) return false;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 5-second cap applies even when the client timeout is longer.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, origin);
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A Connection: close reply means the warmed socket will not stay pooled, so this
            // counts as not warm.
            return response.Headers.ConnectionClose != true;
        }
        catch (Exception exception) when (exception is
            HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            // Diagnostic only. The first WSS still performs normal DNS, the configured proxy
            // race, TCP, TLS, and WebSocket handshake.
            return false;
        }
    }

    /// <summary>
    /// Connects the self recognition WebSocket over the shared recognition transports.
    /// Outside direct mode it uses the proxy-first fallback; <paramref name="configure"/>
    /// runs on the socket options before connecting.
    /// </summary>
    internal static async Task<ClientWebSocket> ConnectSelfRecognitionWebSocketAsync(
        Uri endpoint, Action<ClientWebSocketOptions> configure,
        CancellationToken cancellationToken)
    {
        if (Mode != ClientNetworkMode.Direct)
        {
            return await ProxyFallbackClientWebSocket.ConnectAsync(
                endpoint, configure, cancellationToken,
                RecognitionProxyWebSocket.Value, RecognitionDirectWebSocket.Value);
        }

        // The direct path builds the socket itself so that it can be disposed if configure or
        // connect throws.
        var socket = new ClientWebSocket();
        try
        {
            configure(socket.Options);
            await socket.ConnectAsync(endpoint, RecognitionDirectWebSocket.Value,
                cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    internal static ClientNetworkMode ReadMode(string path)
    {
        if (!File.Exists(path))
        {
            // Creates the default file when it is missing. A malformed file, a missing "mode"
            // property or any other value throws instead of falling back to a default.
            File.WriteAllText(path, "{\n  \"mode\": \"direct\"\n}\n");
            return ClientNetworkMode.Direct;
        }

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        string? value = document.RootElement.GetProperty("mode").GetString();
        // Matching ignores case: "Proxy-First" is accepted.
        return value?.ToLowerInvariant() switch
        {
            "direct" => ClientNetworkMode.Direct,
            "proxy-first" => ClientNetworkMode.ProxyFirst,
            _ => throw new InvalidDataException(
                "client-network.json 中的 mode 只能是 direct 或 proxy-first。")
        };
    }

    internal static HttpClient CreateHttpClient(TimeSpan? timeout = null, bool useCookies = true,
        bool decodeGzip = false)
    {
        // Each call builds its own handler, which the client owns and disposes, so these clients
        // share no pool with recognition. Gzip decoding applies to the direct handler, which then
        // also asks for gzip; the proxy-first handler requests plain bodies.
        HttpMessageHandler handler = Mode == ClientNetworkMode.ProxyFirst
            ? new ProxyFallbackHttpMessageHandler(useCookies)
            : new SocketsHttpHandler { UseProxy = false, UseCookies = useCookies,
                AutomaticDecompression = decodeGzip ? System.Net.DecompressionMethods.GZip : System.Net.DecompressionMethods.None };
        var client = new HttpClient(handler);
        if (timeout is not null) client.Timeout = timeout.Value;
        return client;
    }

    internal static ClientWebSocket CreateWebSocket()
    {
        var socket = new ClientWebSocket();
        // Only direct mode clears the proxy; otherwise the default system proxy settings stay in
        // place.
        if (Mode == ClientNetworkMode.Direct) socket.Options.Proxy = null;
        return socket;
    }

    internal static Task<ClientWebSocket> ConnectWebSocketAsync(
        Uri endpoint, Action<ClientWebSocketOptions> configure,
        CancellationToken cancellationToken)
    {
        return Mode == ClientNetworkMode.ProxyFirst
            ? ProxyFallbackClientWebSocket.ConnectAsync(endpoint, configure, cancellationToken, null, null)
            : ProxyFallbackClientWebSocket.ConnectDirectAsync(endpoint, configure, cancellationToken);
    }
}
