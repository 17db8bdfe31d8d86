/*
 * Translates one caption segment into Chinese through the Tencent Cloud TextTranslate HTTP API.
 * TranslateAsync reads a fresh credential snapshot on each call and builds a JSON body with the
 * source language and target "zh". It signs the body with TC3-HMAC-SHA256 through
 * CreateAuthorization, Hmac and Sha256Hex, then posts it. The reply's Response object is checked
 * for an Error entry, then for TargetText. Failures and exceptions map to TranslationError values
 * through the local Failure function. Each path returns a TranslationResult carrying the elapsed
 * time and, once built, the request snapshot.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

/// <summary>Signs Tencent Cloud TC3-HMAC-SHA256 TextTranslate requests with an ephemeral secret snapshot.</summary>
public sealed class TencentTranslationProvider : ITranslationProvider
{
    private const string Endpoint = "https://tmt.tencentcloudapi.com";
    private const string Host = "tmt.tencentcloudapi.com";
    private const string Service = "tmt";
    private const string Action = "TextTranslate";
    private const string Version = "2018-03-21";
    private readonly HttpClient client;
    /// <summary>
    /// Called on every translation, so credentials saved after construction take effect without
    /// rebuilding the provider.
    /// </summary>
    private readonly Func<TencentCredentials?> loadCredentials;
    private readonly string region;

    public TencentTranslationProvider(
        TencentCredentialStore? credentials = null,
        HttpClient? client = null,
        string region = "ap-guangzhou")
    {
        credentials ??= new TencentCredentialStore();
        loadCredentials = credentials.Load;
        // The 8-second timeout is applied only to a client built here; a caller-supplied client
        // keeps its own settings.
        this.client = client ?? ClientNetwork.CreateHttpClient();
        if (client is null)
            this.client.Timeout = TimeSpan.FromSeconds(8);
        this.region = region;
    }

    /// <summary>
    /// Lets a credential source and client be passed in directly, with no store and no timeout
    /// change.
    /// </summary>
    internal TencentTranslationProvider(
        Func<TencentCredentials?> loadCredentials,
        HttpClient client,
        string region = "ap-guangzhou")
    {
        this.loadCredentials = loadCredentials;
        this.client = client;
        this.region = region;
    }

    public string Name => "TencentCloud";

    public async Task<TranslationResult> TranslateAsync(
        CaptionSegment segment,
        IReadOnlyList<CaptionSegment> context,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        ModelRequestSnapshot? requestSnapshot = null;
        var credentialSnapshot = loadCredentials();
        // Returns before any network work; requestSnapshot is still null on this path.
        if (credentialSnapshot is null || !credentialSnapshot.IsValid)
            return Failure(TranslationError.CredentialsMissing, "请先在设置中保存腾讯云 SecretId 和 SecretKey。");

        var source = NormalizeSourceLanguage(segment.Language);
        var payload = JsonSerializer.Serialize(new
        {
            SourceText = segment.Text,
            Source = source,
            Target = "zh",
            ProjectId = 0
        });
        requestSnapshot = ModelRequestSnapshot.Capture("llm", "tencent-translate-http", payload,
            segment.SessionId, segment.Id, segment.Revision);
        // Whole seconds; the scope date is derived from this same value, so the signature scope
        // and the X-TC-Timestamp header agree even at midnight UTC.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp)
            .UtcDateTime
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var authorization = CreateAuthorization(payload, credentialSnapshot, timestamp, date);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
            // StringContent sends the content type "application/json; charset=utf-8", which must
            // match the content-type line signed in CreateAuthorization, or the signature will not
            // verify.
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            request.Headers.TryAddWithoutValidation("Host", Host);
            request.Headers.TryAddWithoutValidation("X-TC-Action", Action);
            request.Headers.TryAddWithoutValidation("X-TC-Version", Version);
            request.Headers.TryAddWithoutValidation("X-TC-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("X-TC-Region", region);

            using var response = await client.SendAsync(request, cancellationToken);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var payloadElement = document.RootElement.GetProperty("Response");
            // A service Error entry takes precedence over the HTTP status and is reported as
            // "Code: Message", with fallbacks when either field is absent.
            if (payloadElement.TryGetProperty("Error", out var error))
            {
                var code = error.TryGetProperty("Code", out var c) ? c.GetString() : "Unknown";
                var message = error.TryGetProperty("Message", out var m) ? m.GetString() : "腾讯云返回错误";
                return Failure(TranslationError.Provider, $"{code}: {message}");
            }

            // A success status without TargetText, or a failure status without an Error entry, is
            // reported with the numeric HTTP status.
            if (!response.IsSuccessStatusCode || !payloadElement.TryGetProperty("TargetText", out var target))
                return Failure(
                    TranslationError.InvalidResponse,
                    $"腾讯云响应无译文（HTTP {(int)response.StatusCode}）。");

            stopwatch.Stop();
            return new TranslationResult(
                segment.Text,
                target.GetString() ?? string.Empty,
                Name,
                stopwatch.Elapsed,
                TranslationError.None,
                null,
                false,
                null,
                requestSnapshot);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Failure(TranslationError.Cancelled, "翻译请求已被较新的字幕取消。");
        }
        catch (HttpRequestException exception)
        {
            return Failure(TranslationError.Network, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or TaskCanceledException)
        {
            return Failure(TranslationError.InvalidResponse, exception.Message);
        }

        // Shares the stopwatch and requestSnapshot with the enclosing method, so each failure
        // reports the elapsed time so far and whatever snapshot has been built.
        TranslationResult Failure(TranslationError error, string message)
        {
            stopwatch.Stop();
            return new TranslationResult(
                segment.Text,
                string.Empty,
                Name,
                stopwatch.Elapsed,
                error,
                message,
                false,
                null,
                requestSnapshot);
        }
    }

    /// <summary>Anything not Japanese is treated as English audio.</summary>
    private static string NormalizeSourceLanguage(string language) =>
        language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja" : "en";

    /// <summary>
    /// The canonical request is method, path "/", an empty query string, the two signed headers,
    /// and the lowercase hex SHA-256 of the body. The signing key is derived as HMAC("TC3" +
    /// SecretKey, date), then the service name, then "tc3_request"; the final HMAC over the string
    /// to sign, in lowercase hex, is the signature.
    /// </summary>
    private static string CreateAuthorization(string payload, TencentCredentials credential, long timestamp, string date)
    {
        var canonicalHeaders = $"content-type:application/json; charset=utf-8\nhost:{Host}\n";
        var signedHeaders = "content-type;host";
        var canonicalRequest = $"POST\n/\n\n{canonicalHeaders}\n{signedHeaders}\n{Sha256Hex(payload)}";
        var scope = date + "/" + Service + "/tc3_request";
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{scope}\n{Sha256Hex(canonicalRequest)}";
        var secretDate = Hmac(Encoding.UTF8.GetBytes("TC3" + credential.SecretKey), date);
        var secretService = Hmac(secretDate, Service);
        var secretSigning = Hmac(secretService, "tc3_request");
        var signature = Convert.ToHexString(Hmac(secretSigning, stringToSign)).ToLowerInvariant();
        return $"TC3-HMAC-SHA256 Credential={credential.SecretId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}";
    }

    /// <summary>
    /// Both key and message bytes are UTF-8; the raw bytes are returned so they can chain as the
    /// next key.
    /// </summary>
    private static byte[] Hmac(byte[] key, string value)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Lowercase hex, as both the canonical request and the string to sign require.
    /// </summary>
    private static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
