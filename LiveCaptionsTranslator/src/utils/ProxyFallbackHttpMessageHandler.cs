using System.Net;
using System.Net.Http;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// The proxy-first transport: each request goes out through the system proxy first and, when that
/// attempt cannot reach the server (a connection failure or its own timeout, not the caller's
/// cancellation), once more directly. The request body is buffered so the second attempt can send
/// it again.
/// </summary>
internal sealed class ProxyFallbackHttpMessageHandler : HttpMessageHandler
{
    private readonly HttpMessageInvoker proxy;
    private readonly HttpMessageInvoker direct;

    /// <summary>
    /// Builds and owns its own pair of handlers; with cookies on they share one cookie jar.
    /// </summary>
    public ProxyFallbackHttpMessageHandler(bool useCookies)
    {
        var cookies = new CookieContainer();
        proxy = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = true,
            UseCookies = useCookies,
            CookieContainer = cookies,
            ConnectTimeout = TimeSpan.FromSeconds(3)
        }, disposeHandler: true);
        direct = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = useCookies,
            CookieContainer = cookies
        }, disposeHandler: true);
    }

    /// <summary>
    /// Uses the given handlers; disposeHandlers false leaves shared handlers alive when this one
    /// is disposed.
    /// </summary>
    public ProxyFallbackHttpMessageHandler(HttpMessageHandler proxyHandler, HttpMessageHandler directHandler, bool disposeHandlers)
    {
        proxy = new HttpMessageInvoker(proxyHandler, disposeHandlers);
        direct = new HttpMessageInvoker(directHandler, disposeHandlers);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        byte[]? body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        // The copy that is sent stays with its response; only a failed attempt's copy is
        // disposed.
        var first = Copy(request, body);
        try
        {
            return await proxy.SendAsync(first, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            first.Dispose();
            DiagnosticLog.Warning("network", $"代理连接失败，改为直连；地址={request.RequestUri?.Host}；原因={exception.GetType().Name}");
        }
        catch
        {
            first.Dispose();
            throw;
        }
        return await direct.SendAsync(Copy(request, body), cancellationToken);
    }

    /// <summary>
    /// A request message can be sent only once, so each attempt gets its own copy with the same
    /// method, address, version, headers, options and body.
    /// </summary>
    private static HttpRequestMessage Copy(HttpRequestMessage request, byte[]? body)
    {
        var copy = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };
        foreach (var header in request.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var option in request.Options)
            ((IDictionary<string, object?>)copy.Options)[option.Key] = option.Value;
        if (body is not null)
        {
            copy.Content = new ByteArrayContent(body);
            foreach (var header in request.Content!.Headers)
                copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return copy;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            proxy.Dispose();
            direct.Dispose();
        }
        base.Dispose(disposing);
    }
}
