/*
 * Keeps cloud speech-recognition credentials for two providers. TencentRecognitionCredentials and
 * AlibabaRecognitionCredentials each validate their own fields. CloudRecognitionCredentialStore
 * saves them as string dictionaries under fixed provider keys in a ProtectedCredentialStore and
 * rebuilds them on load. Tencent credentials come only from that store. Alibaba credentials are
 * looked up in this order: the CommercialClient service when it is enabled, then the portable
 * 运行环境.json file, then the encrypted store, but only if the constructor allowed it. When entries
 * are missing or fail validation, loads return null instead of throwing.
 */
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.translation;
using System.Text.Json;

namespace LiveCaptionsTranslator.security;

/// <summary>
/// Tencent Cloud speech recognition credentials.
/// </summary>
public sealed record TencentRecognitionCredentials(
    string AppId,
    string SecretId,
    string SecretKey)
{
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(AppId) &&
        !string.IsNullOrWhiteSpace(SecretId) &&
        !string.IsNullOrWhiteSpace(SecretKey);
}

/// <summary>
/// Alibaba Cloud speech recognition credentials.
/// </summary>
public sealed record AlibabaRecognitionCredentials(
    string ApiKey,
    string Endpoint = "wss://dashscope.aliyuncs.com/api-ws/v1/inference")
{
    public bool IsValid
    {
        get
        {
            // Blank keys and endpoints that are relative or malformed fail here, before the scheme
            // is checked.
            if (string.IsNullOrWhiteSpace(ApiKey) ||
                !Uri.TryCreate(Endpoint, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            // Secure schemes pass for any host. Plain ws or http passes only for a loopback host,
            // so a ws address on the local machine is valid and the same scheme on a remote host
            // is not.
            return uri.Scheme is "wss" or "https" ||
                   (uri.IsLoopback && uri.Scheme is "ws" or "http");
        }
    }
}

public sealed class CloudRecognitionCredentialStore
{
    /// <summary>
    /// Entries are saved and loaded under these strings, so changing one leaves entries saved
    /// earlier unreachable.
    /// </summary>
    public const string TencentProvider = "tencent-asr";
    public const string AlibabaProvider = "alibaba-asr";

    private readonly ProtectedCredentialStore store;
    private readonly string? portableDirectory;
    /// <summary>
    /// When this is false, LoadAlibaba never reads the encrypted store and returns null once the
    /// service and the portable file have both produced nothing.
    /// </summary>
    private readonly bool allowLegacyEncryptedFallback;

    public CloudRecognitionCredentialStore(
        ProtectedCredentialStore? store = null,
        string? portableDirectory = null,
        bool allowLegacyEncryptedFallback = false)
    {
        this.store = store ?? new ProtectedCredentialStore();
        this.portableDirectory = portableDirectory;
        this.allowLegacyEncryptedFallback = allowLegacyEncryptedFallback;
    }

    public void SaveTencent(TencentRecognitionCredentials credentials)
    {
        if (!credentials.IsValid)
        {
            throw new ArgumentException("AppID、SecretID 和 SecretKey 不能为空。");
        }

        // AppId and SecretId are trimmed, but SecretKey is stored exactly as given, so LoadTencent
        // returns it unchanged.
        store.Save(TencentProvider, new Dictionary<string, string>
        {
            ["appId"] = credentials.AppId.Trim(),
            ["secretId"] = credentials.SecretId.Trim(),
            ["secretKey"] = credentials.SecretKey
        });
    }

    public TencentRecognitionCredentials? LoadTencent()
    {
        IReadOnlyDictionary<string, string>? values = store.Load(TencentProvider);
        // If any of the three keys is missing, the whole entry is unusable. A key that is present
        // but blank is caught by IsValid below.
        if (values is null ||
            !values.TryGetValue("appId", out string? appId) ||
            !values.TryGetValue("secretId", out string? secretId) ||
            !values.TryGetValue("secretKey", out string? secretKey))
        {
            return null;
        }

        var credentials = new TencentRecognitionCredentials(appId, secretId, secretKey);
        return credentials.IsValid ? credentials : null;
    }

    public void SaveAlibaba(AlibabaRecognitionCredentials credentials)
    {
        if (!credentials.IsValid)
        {
            throw new ArgumentException("阿里云 API Key 或服务地址无效。");
        }

        store.Save(AlibabaProvider, new Dictionary<string, string>
        {
            ["apiKey"] = credentials.ApiKey,
            ["endpoint"] = credentials.Endpoint.Trim()
        });
    }

    /// <summary>
    /// modelId and purpose are used only when the commercial service is enabled, and there a blank
    /// modelId throws. Otherwise the result comes from the portable file or the store.
    /// </summary>
    public AlibabaRecognitionCredentials? LoadAlibaba(string? modelId = null, string purpose = "asr")
    {
        CommercialClient service = CommercialClient.Instance;
        if (service.Enabled)
        {
            if (string.IsNullOrWhiteSpace(modelId))
            {
                throw new InvalidOperationException("缺少服务器锁定的模型编号。");
            }

            return service.GetAlibabaCredential(modelId, purpose);
        }

        PortableTestCredentialResult testCredential =
            PortableTestCredentialFile.Read(portableDirectory);
        // An error from a present but invalid portable file is dropped here, and the lookup falls
        // through.
        if (testCredential.IsAvailable)
        {
            return testCredential.Credentials;
        }

        if (!allowLegacyEncryptedFallback)
        {
            return null;
        }

        IReadOnlyDictionary<string, string>? values = store.Load(AlibabaProvider);
        if (values is null || !values.TryGetValue("apiKey", out string? apiKey))
        {
            return null;
        }

        // Entries saved without an endpoint get the same default the record constructor uses.
        string endpoint =
            values.TryGetValue("endpoint", out string? storedEndpoint)
                ? storedEndpoint
                : "wss://dashscope.aliyuncs.com/api-ws/v1/inference";
        var credentials = new AlibabaRecognitionCredentials(apiKey, endpoint);
        return credentials.IsValid ? credentials : null;
    }

    public async Task<AlibabaRecognitionCredentials?> LoadAlibabaAsync(
        string modelId,
        string purpose = "asr",
        CancellationToken cancellationToken = default)
    {
        CommercialClient service = CommercialClient.Instance;
        // Only the commercial path is awaited; the other sources are read synchronously through
        // LoadAlibaba.
        if (service.Enabled)
        {
            return await service.GetAlibabaCredentialAsync(
                modelId, purpose, cancellationToken);
        }

        return LoadAlibaba(modelId, purpose);
    }
}
