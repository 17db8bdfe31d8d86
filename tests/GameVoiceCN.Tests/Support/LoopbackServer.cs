using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace GameVoiceCN.Tests.Support;

/// <summary>
/// An HTTP (and WebSocket) server on 127.0.0.1 that a test owns: each request goes to the test's
/// handler, and every request seen is kept in <see cref="Requests"/>.
/// </summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly Func<HttpListenerContext, Task> handler;
    private readonly Task loop;

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        this.handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUri.ToString());
        listener.Start();
        loop = Task.Run(AcceptAsync);
    }

    public Uri BaseUri { get; }

    public List<(string Method, string PathAndQuery, WebHeaderCollection Headers, string Body)> Requests { get; } = [];

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(async () =>
            {
                string body = "";
                if (!context.Request.IsWebSocketRequest && context.Request.HasEntityBody)
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                lock (Requests)
                    Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, (WebHeaderCollection)context.Request.Headers, body));
                try { await handler(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { try { context.Response.Close(); } catch (Exception) { } }
            });
        }
    }

    public static async Task WriteAsync(HttpListenerContext context, string body, int status = 200, string contentType = "application/json")
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Answers the bytes with an ETag, from the start of a "bytes=N-" range on (206 with its
    /// Content-Range) when the request asks for one.
    /// </summary>
    public static async Task WriteRangeAsync(HttpListenerContext context, byte[] bytes, string etag)
    {
        int from = context.Request.Headers["Range"] is { } range ? int.Parse(range["bytes=".Length..].TrimEnd('-')) : 0;
        if (from > 0)
        {
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
        }
        context.Response.AddHeader("ETag", etag);
        context.Response.ContentLength64 = bytes.Length - from;
        await context.Response.OutputStream.WriteAsync(bytes.AsMemory(from));
    }

    public static async Task<WebSocket> AcceptWebSocketAsync(HttpListenerContext context)
        => (await context.AcceptWebSocketAsync(null)).WebSocket;

    public async ValueTask DisposeAsync()
    {
        // Close alone: after Stop, the managed listener's Close binds the port again to unregister
        // it, which can take a port another server has just been given.
        listener.Close();
        try { await loop; } catch (Exception) { }
    }
}
