/*
 * Builds every Alibaba service URI from the single Endpoint stored in the credentials.
 * IsCommercial picks the mode: if the endpoint's path ends in /api/v1/alibaba, Commercial appends
 * a route suffix to that base path and keeps the endpoint's host, port and security. Otherwise
 * Build swaps the path for a direct service path on the endpoint's host. The public methods only
 * choose a scheme family and a suffix before delegating to one of these helpers, and
 * NormalizeForStorage turns user input into a value that can be stored as an endpoint.
 */
using LiveCaptionsTranslator.security;

namespace LiveCaptionsTranslator.recognition;

public static class AlibabaEndpointResolver
{
    /// <summary>
    /// Commercial example: with an https endpoint whose path is /api/v1/alibaba and the default
    /// model, the result is wss with path /api/v1/alibaba/realtime/task/fun-asr-realtime. The
    /// direct form ignores modelId and always targets /api-ws/v1/inference.
    /// </summary>
    public static Uri InferenceWebSocket(AlibabaRecognitionCredentials credentials, string modelId = AlibabaAsrModelCatalog.FunRealtime)
        => IsCommercial(credentials) ? Commercial(credentials, "ws", $"realtime/task/{Uri.EscapeDataString(modelId)}") : Build(credentials, "wss", "/api-ws/v1/inference");

    public static Uri TtsWebSocket(AlibabaRecognitionCredentials credentials, string modelId)
        => IsCommercial(credentials) ? Commercial(credentials, "ws", $"tts/realtime/task/{Uri.EscapeDataString(modelId)}") : Build(credentials, "wss", "/api-ws/v1/inference");

    public static Uri RealtimeWebSocket(AlibabaRecognitionCredentials credentials, string modelId)
        => IsCommercial(credentials)
            ? Commercial(credentials, "ws", $"realtime/realtime/{Uri.EscapeDataString(modelId)}")
            : new UriBuilder(Build(credentials, "wss", "/api-ws/v1/realtime")) { Query = $"model={Uri.EscapeDataString(modelId)}" }.Uri;

    public static Uri Api(AlibabaRecognitionCredentials credentials, string path, string? modelId = null)
    {
        if (!IsCommercial(credentials)) return Build(credentials, "https", path);
        // The literal id qwen-audio-3.1-asr-flash is compared ordinally and always routes as asr,
        // even when the path names multimodal-generation. Other calls become tts only when the
        // path contains multimodal-generation or /audio/tts/.
        string area = modelId == "qwen-audio-3.1-asr-flash"
            ? "asr"
            : path.Contains("multimodal-generation", StringComparison.OrdinalIgnoreCase) ||
              path.Contains("/audio/tts/", StringComparison.OrdinalIgnoreCase) ? "tts" : "asr";
        string managedModel = modelId ?? (area == "tts" ? "qwen-audio-3.0-tts-flash" : AlibabaAsrModelCatalog.QwenRecorded);
        // TTS routes ignore the path and the model id, except to choose between the audio and
        // plain managed suffixes.
        if (area == "tts")
        {
            string kind = path.Contains("/audio/tts/", StringComparison.OrdinalIgnoreCase) ? "tts-audio/managed" : "tts/managed";
            return Commercial(credentials, "http", kind);
        }
        return Commercial(credentials, "http", $"raw/{Uri.EscapeDataString(managedModel)}/{path.TrimStart('/')}");
    }

    public static Uri Compatible(AlibabaRecognitionCredentials credentials, string path, string? modelId = null)
    {
        if (!IsCommercial(credentials)) return Build(credentials, "https", $"/compatible-mode/v1/{path.TrimStart('/')}");
        if (path.Trim('/').Equals("models", StringComparison.OrdinalIgnoreCase))
            return Commercial(credentials, "http", "models/status");
        return modelId is null
            ? Commercial(credentials, "http", "translation/managed")
            : Commercial(credentials, "http", $"raw/{Uri.EscapeDataString(modelId)}/compatible-mode/v1/{path.TrimStart('/')}");
    }

    /// <summary>
    /// Both recorded routes build the commercial form directly without checking IsCommercial, so
    /// the suffix is appended to whatever path the endpoint has. RecordedResult also escapes the
    /// service's result URL into the url query parameter.
    /// </summary>
    public static Uri RecordedUpload(AlibabaRecognitionCredentials credentials, string modelId)
        => Commercial(credentials, "http", $"upload/{Uri.EscapeDataString(modelId)}");

    public static Uri RecordedResult(AlibabaRecognitionCredentials credentials, string modelId, string resultUrl)
        => new UriBuilder(Commercial(credentials, "http", $"result/{Uri.EscapeDataString(modelId)}")) { Query = $"url={Uri.EscapeDataString(resultUrl)}" }.Uri;

    /// <summary>Converts the console's Host/HTTPS form to a stable WebSocket endpoint.</summary>
    public static string NormalizeForStorage(string input)
    {
        input = input.Trim();
        if (!input.Contains("://", StringComparison.Ordinal)) input = $"wss://{input.Trim('/')}";
        if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("wss" or "https"))
            throw new ArgumentException("请输入阿里控制台显示的 API Host 或完整服务地址。");
        // Port, path, query and fragment are all replaced, so the stored value is always the
        // direct inference address. Any /api/v1/alibaba path typed here is dropped, and
        // IsCommercial returns false for the result.
        return new UriBuilder(uri) { Scheme = "wss", Port = -1, Path = "/api-ws/v1/inference", Query = "", Fragment = "" }.Uri.ToString();
    }

    private static Uri Build(AlibabaRecognitionCredentials credentials, string scheme, string path)
    {
        if (!Uri.TryCreate(credentials.Endpoint, UriKind.Absolute, out Uri? uri))
            throw new InvalidOperationException("阿里云服务地址无效。");
        return new UriBuilder(uri) { Scheme = scheme, Port = -1, Path = path, Query = "", Fragment = "" }.Uri;
    }

    public static bool IsCommercial(AlibabaRecognitionCredentials credentials)
        => Uri.TryCreate(credentials.Endpoint, UriKind.Absolute, out Uri? uri)
           && uri.AbsolutePath.TrimEnd('/').EndsWith("/api/v1/alibaba", StringComparison.OrdinalIgnoreCase);

    private static Uri Commercial(AlibabaRecognitionCredentials credentials, string transport, string suffix)
    {
        var uri = new Uri(credentials.Endpoint);
        // Security follows the stored endpoint: an https or wss endpoint yields wss or https, and
        // any other scheme yields ws or http.
        bool secure = uri.Scheme is "https" or "wss";
        return new UriBuilder(uri)
        {
            Scheme = transport == "ws" ? (secure ? "wss" : "ws") : (secure ? "https" : "http"),
            Port = uri.IsDefaultPort ? -1 : uri.Port,
            Path = $"{uri.AbsolutePath.TrimEnd('/')}/{suffix.TrimStart('/')}", Query = "", Fragment = ""
        }.Uri;
    }
}
