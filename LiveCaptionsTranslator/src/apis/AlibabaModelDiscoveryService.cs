/*
 * Loads the Alibaba credentials from the credential store and sends an authenticated GET to the
 * compatible "models" endpoint. It returns the model ids from the JSON "data" array, de-duplicated
 * and sorted case-insensitively. The HTTP client is either supplied by the caller or created here,
 * and only a client created here is disposed.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.apis;

/// <summary>使用运行环境配置查询百炼可用模型。</summary>
public sealed class AlibabaModelDiscoveryService : IDisposable
{
    private readonly CloudRecognitionCredentialStore store;
    private readonly HttpClient client;
    private readonly bool ownsClient;

    /// <summary>
    /// 创建模型发现服务。
    /// </summary>
    public AlibabaModelDiscoveryService(CloudRecognitionCredentialStore? store = null, HttpClient? client = null)
    {
        this.store = store ?? new CloudRecognitionCredentialStore();
        this.client = client ?? ClientNetwork.CreateHttpClient();
        // The 20-second timeout is set only on a client this service created; a supplied client
        // keeps its own settings.
        if (client is null) this.client.Timeout = TimeSpan.FromSeconds(20);
        ownsClient = client is null;
    }

    /// <summary>
    /// 异步查询模型。
    /// </summary>
    public async Task<IReadOnlyList<string>> QueryAsync(CancellationToken cancellationToken = default)
    {
        // Missing credentials throw before any request is built or sent.
        var credentials = store.LoadAlibaba() ?? throw new InvalidOperationException("请填写程序目录中的运行环境.json。");
        using var request = new HttpRequestMessage(HttpMethod.Get, AlibabaEndpointResolver.Compatible(credentials, "models"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
        using var response = await client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The error carries only the numeric status code, not the response body.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"查询模型失败：HTTP {(int)response.StatusCode}。");
        using var document = JsonDocument.Parse(body);
        // A response with no "data" property, or a non-array "data", yields an empty list rather
        // than an error.
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return [];
        // Entries with a missing, null or blank id are dropped. Ids differing only in case
        // collapse to the first one seen, so "Qwen-Max" and "qwen-max" yield a single entry.
        return data.EnumerateArray()
            .Select(item => item.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "")
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 释放由服务创建的 HTTP 客户端。
    /// </summary>
    public void Dispose()
    {
        // A caller-supplied client is left open for the caller to dispose.
        if (ownsClient) client.Dispose();
    }
}
