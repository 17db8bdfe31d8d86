/*
 * Translates caption text by resolving an Alibaba credential and endpoint for each request and
 * handing the streaming call to a Qwen flash provider built just for that request. A lazily
 * created HttpClient with an infinite timeout is shared by the public constructor and the
 * connection warmup, so warmup and later translations draw from the same connection pool.
 * Non-streaming translation drains the stream and keeps the last update. The provider disposes
 * only a client it created itself.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

public readonly record struct TranslationUsage(long InputTokens, long OutputTokens, 
    long CachedInputTokens, bool Observed, bool Present);

public sealed class CommercialDirectTranslationProvider :
        TranslationProviderBase, IDisposable
{
    private static readonly Lazy<HttpClient> RuntimeHttpClient = new(() =>
        ClientNetwork.CreateHttpClient(Timeout.InfiniteTimeSpan, false));

    internal static async Task WarmActiveConnectionsAsync(CommercialClient commercial,
            CancellationToken token)
    {
        // Warmup is skipped when the commercial client is disabled, has no active runtime, or the
        // token is already cancelled.
        if (!commercial.Enabled || commercial.ActiveRuntimeId is null ||
                token.IsCancellationRequested)
            return;
        // A set is used so that when both directions resolve to the same origin, it is warmed only
        // once.
        var origins = new HashSet<Uri>();
        // Each direction is combined with "_translation" to build the operation type, matching the
        // types TranslateStreamAsync uses.
        foreach (string direction in new[] { "self", "teammate" })
        {
            string? modelId = commercial.GetTranslationRuntime(direction)?.ModelId;
            if (string.IsNullOrEmpty(modelId)) continue;
            AlibabaRecognitionCredentials? credential =
                commercial.GetAlibabaCredential(modelId, $"{direction}_translation");
            if (credential is null) continue;
            Uri endpoint = AlibabaEndpointResolver.Compatible(
                credential, "chat/completions", modelId);
            Uri? warmupOrigin = ClientNetwork.GetCloudWarmupOrigin(endpoint);
            if (warmupOrigin is not null)
                origins.Add(warmupOrigin);
        }
        // All origins are warmed concurrently, and no log line is written once cancellation has
        // been requested.
        await Task.WhenAll(origins.Select(async origin =>
        {
            bool warmed = await ClientNetwork.WarmHttpConnectionAsync(
                RuntimeHttpClient.Value, origin, token);
            if (!token.IsCancellationRequested)
                DiagnosticLog.Info("translation",
                    $"连接预热；已建立={warmed.ToString()}");
        }));
    }

    private readonly Func<string, string, CancellationToken,
        Task<AlibabaRecognitionCredentials>> resolveCredential;
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly CommercialClient? reportingClient;

    /// <summary>
    /// Uses the shared runtime client, which is never disposed here, and keeps the commercial
    /// client for usage reporting.
    /// </summary>
    public CommercialDirectTranslationProvider(CommercialClient commercial)
        : this(commercial.GetAlibabaCredentialAsync, RuntimeHttpClient.Value,
            ownsClient: false)
    {
        reportingClient = commercial;
    }

    /// <summary>
    /// The provider owns its client only when none is passed in, since it then creates one itself.
    /// </summary>
    internal CommercialDirectTranslationProvider(
            Func<string, string, CancellationToken,
                Task<AlibabaRecognitionCredentials>> resolveCredential,
            HttpClient? client)
        : this(resolveCredential, client, client == null)
    {
    }

    private CommercialDirectTranslationProvider(
            Func<string, string, CancellationToken,
                Task<AlibabaRecognitionCredentials>> resolveCredential,
            HttpClient? client, bool ownsClient)
    {
        this.resolveCredential = resolveCredential;
        this.client = client ?? ClientNetwork.CreateHttpClient(Timeout.InfiniteTimeSpan, true);
        this.ownsClient = ownsClient;
    }

    public override string Name => "AlibabaBailianDirect";
    public bool SupportsNativeStreaming => true;

    protected override async Task<string> TranslateCoreAsync(TranslationRequest request,
            CancellationToken cancellationToken)
    {
        // If the stream yields nothing, the result is an empty string.
        string translated = "";
        await foreach (var update in TranslateStreamAsync(request, cancellationToken))
            translated = update.TranslatedText;
        return translated;
    }

    public override async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
            TranslationRequest request,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ModelId))
            throw new TranslationProviderException(
                TranslationError.Provider, "商业运行时缺少锁定的翻译模型。");
        string operationType = request.Direction == TranslationDirection.SelfToRoomLanguage
            ? "self_translation"
            : "teammate_translation";
        // A test recorder takes precedence. Without a reporting client, as with the internal
        // constructors, CommercialClient.Instance supplies the recorder.
        var recordUsageAsync = UsageAttempt.TestRecorder.Value
            ?? (reportingClient ?? CommercialClient.Instance).CreateUsageRecorder();
        // The credential and endpoint are resolved on every call, so each request uses whatever
        // the resolver currently returns.
        var credential = await resolveCredential(
            request.ModelId, operationType, cancellationToken);
        var endpoint = AlibabaEndpointResolver.Compatible(
            credential, "chat/completions", request.ModelId);
        // The using declaration disposes the per-request provider when enumeration finishes or is
        // abandoned; it receives this provider's client.
        using var core = new AlibabaQwen37FlashTranslationProvider(
            endpoint, credential.ApiKey, client, recordUsageAsync, true);
        await foreach (var update in core.TranslateStreamAsync(request, cancellationToken))
            yield return update;
    }

    public void Dispose()
    {
        // A client passed in by the caller or taken from the shared instance is left open.
        if (ownsClient) client.Dispose();
    }
}
