/*
 * Acts as the client for a licensed backend. The account access token, or else a stored device
 * token, is kept in a protected credential store, and `Authorized` attaches it to requests. After
 * a 401, `SendAuthorizedCoreAsync` rotates the account session and retries once. The class also
 * runs the billing life of a recognition runtime: activate, a 30-second heartbeat and a stop. It
 * hands out short-lived speech and TTS credentials, and background loops keep bootstrap
 * configuration, glossary resources and voice catalogues current, falling back to disk caches.
 * Usage reports are queued in an outbox and flushed in the background, and update downloads are
 * checked against a signed manifest. State such as `sessionId`, the glossary dictionaries and the
 * token lives on the shared `Instance`, guarded by per-area semaphores and one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator.commercial;

public sealed partial class CommercialClient : IDisposable
{
    /// <summary>
    /// Keys under which the protected store keeps each credential set. `ActiveCredentialName` picks
    /// between the device and development keys, and account sessions always use
    /// `AccountCredentialName`.
    /// </summary>
    internal const string CredentialName = "gamevoice-commercial-license";
    private const string BetaCredentialName = "gamevoice-beta-license";
    private const string DevelopmentCredentialName = "echo-development-runtime";
    private const string AccountCredentialName = "gamevoice-account-session";
    /// <summary>
    /// Shared HTTP client whose `BaseAddress` is fixed in the constructor. Every relative API path
    /// is resolved against it, and it is disposed only in `Dispose`.
    /// </summary>
    private readonly HttpClient client;
    private readonly LiveCaptionsTranslator.translation.ProtectedCredentialStore credentials;
    private readonly CommercialDeviceIdentity deviceIdentity;
    /// <summary>
    /// Per-deployment store key for the remembered email and password, derived in the constructor
    /// from a hash of the service address, environment and channel.
    /// </summary>
    private readonly string rememberedLoginCredentialName;
    /// <summary>
    /// In-memory account session used when the user chose not to be remembered. `AccountCredential`
    /// prefers it over the stored session.
    /// </summary>
    private IReadOnlyDictionary<string, string>? transientAccountCredential;
    private bool rememberAccountSession = true;
    /// <summary>
    /// One credential manager per TTS model id, matched ignoring case and created lazily by
    /// `TtsCredentials`. Every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, CommercialTemporaryCredentialManager>
        temporaryTtsCredentials = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the model's manager, creating it on first use with a refresh callback that fetches a
    /// standalone TTS credential for that model. The lock makes concurrent first calls share one
    /// manager instead of racing to insert two.
    /// </summary>
    private CommercialTemporaryCredentialManager TtsCredentials(string modelId)
    {
        lock (temporaryTtsCredentials)
            return temporaryTtsCredentials.TryGetValue(modelId, out CommercialTemporaryCredentialManager? value)
                ? value
                : temporaryTtsCredentials[modelId] = new CommercialTemporaryCredentialManager(
                    cancellationToken => FetchStandaloneTtsCredentialsAsync(modelId, cancellationToken),
                    timeProvider);
    }
    /// <summary>
    /// Credentials bound to the current recognition runtime. They are refreshed through
    /// `RefreshTemporaryCredentialsAsync`, which needs `sessionId`, so they are cleared whenever
    /// the runtime ends or is rejected.
    /// </summary>
    private readonly CommercialTemporaryCredentialManager temporaryCredentials;
    /// <summary>
    /// Billing failure window of 60 seconds. It starts after a successful activation and is reset
    /// on every stop, rejection or local runtime clear.
    /// </summary>
    private readonly ContinuousFailureWindow billingAvailability = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Serializes `StartMeteringAsync` and `StopMeteringAsync`, so that `sessionId`, the heartbeat
    /// loop and the runtime credentials change together.
    /// </summary>
    private readonly SemaphoreSlim meterGate = new(1, 1);
    private readonly SemaphoreSlim ttsCredentialGate = new(1, 1);
    private readonly SemaphoreSlim accountRefreshGate = new(1, 1);
    private readonly SemaphoreSlim bootstrapRefreshGate = new(1, 1);
    private readonly SemaphoreSlim glossarySyncGate = new(1, 1);
    /// <summary>
    /// Guards `recognitionResources`, `glossaryEntries` and `glossaryEntriesByVersion`. The readers
    /// take it as well, because adoption rewrites several entries at once.
    /// </summary>
    private readonly object glossaryResourceLock = new();
    /// <summary>
    /// Game id whose glossary loop is running. `StartGlossarySynchronization` compares against it,
    /// ignoring case, to avoid restarting the same loop.
    /// </summary>
    private string glossarySyncGameId = "";
    private readonly SemaphoreSlim productRefreshGate = new(1, 1);
    /// <summary>
    /// Null means enabled. Only the internal constructor can set it.
    /// </summary>
    private readonly bool? enabledOverride;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Cleared at the start of each authorized send. It is set when the refresh endpoint answers
    /// 401/403, returns an unusable body, or when the request retried after a refresh is again
    /// refused. `AccountSessionExplicitlyRejected` exposes it.
    /// </summary>
    private bool accountRefreshExplicitlyRejected;
    private CancellationTokenSource? heartbeatCancellation;
    private CancellationTokenSource? glossarySyncCancellation;
    private Task? glossarySyncTask;
    /// <summary>
    /// Per-channel runtime profiles looked up by the `Get*Runtime` methods. `StopMeteringAsync`
    /// empties both arrays.
    /// </summary>
    private ClientRecognitionRuntime[] recognitionProfiles = [];
    private ClientTranslationRuntime[] translationProfiles = [];
    private Task? heartbeatTask;
    /// <summary>
    /// Pause before each heartbeat. The first heartbeat is sent one interval after activation, not
    /// immediately.
    /// </summary>
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Period of the glossary loop. It is also the client sync delay once a live, non-cached
    /// bootstrap is held.
    /// </summary>
    internal static readonly TimeSpan GlossarySyncInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Adopted resource documents keyed "gameId|language". Each key holds only the newest document
    /// that `ShouldReplaceGlossaryResource` allowed in.
    /// </summary>
    private readonly Dictionary<string, RecognitionResourceDocument> recognitionResources =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Merged entries of all adopted languages per game id, rebuilt whenever a document for that
    /// game is adopted.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<GlossaryEntry>> glossaryEntries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries keyed "gameId|configVersion", for example "g1|42", so callers pinned to one resource
    /// version keep matching entries after a newer version arrives.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<GlossaryEntry>> glossaryEntriesByVersion =
        new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? clientSyncCancellation;
    private Task? clientSyncTask;
    /// <summary>
    /// Reason tag given to the stop trace when the heartbeat loop gives up. It also appears in
    /// `MeteringDiagnostics`.
    /// </summary>
    private string lastHeartbeatStopReason = "heartbeat_rejected";
    private string lastHeartbeatOutcome = "not_started";
    /// <summary>
    /// Id of the current recognition runtime. `StartMeteringAsync` requires it to be set already
    /// and clears it on any failure. Stop, a lost heartbeat and `Dispose` also clear it.
    /// </summary>
    private string? sessionId;
    /// <summary>
    /// Lease released through `Interlocked.Exchange`, so concurrent stop and failure paths dispose
    /// it at most once.
    /// </summary>
    private IDisposable? betaRecognitionLease;
    private readonly CommercialRecognitionResourceCache recognitionCache;
    private readonly CommercialBootstrapCache bootstrapCache;
    private readonly CommercialPaymentProductCache paymentProductCache;
    private readonly CommercialTtsVoiceCatalogCache ttsVoiceCatalogCache;
    private readonly CommercialVoicePreviewCache voicePreviewCache;
    /// <summary>
    /// Time of the last confirmed activation, reported in stop traces and `MeteringDiagnostics`.
    /// </summary>
    private DateTimeOffset? lastSuccessfulMeteringContactUtc;
    /// <summary>
    /// On-disk queue of usage reports grouped by owner string. Reports survive restarts until the
    /// server confirms them.
    /// </summary>
    private readonly UsageOutbox usageOutbox;
    private readonly CancellationTokenSource usageReportingCancellation = new();
    /// <summary>
    /// Set to 1 while a flush runs, claimed with `CompareExchange` so at most one flush is active
    /// at a time.
    /// </summary>
    private int usageFlushRunning;
    /// <summary>
    /// UTC ticks before which `ScheduleUsageFlush` does nothing, moved one minute ahead after each
    /// failed or unconfirmed upload.
    /// </summary>
    private long usageRetryAfterTicks;
    /// <summary>
    /// Process-wide instance built from the config file. Creating it throws if the file is missing
    /// or invalid.
    /// </summary>
    public static CommercialClient Instance { get; } = new();
    /// <summary>
    /// When set, a lost heartbeat awaits this callback instead of stopping recognition on the WPF
    /// dispatcher.
    /// </summary>
    public Func<Task>? ExternalRecognitionStopAsync { get; set; }
    public static string InstallDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    public CommercialConfig Config { get; }
    /// <summary>
    /// True unless an override of false was passed to the internal constructor.
    /// </summary>
    public bool Enabled => enabledOverride ?? true;
    public long RemainingSeconds { get; private set; }
    public ClientBootstrapReply? Bootstrap { get; private set; }
    public DateTimeOffset? BootstrapCachedAt { get; private set; }
    public bool BootstrapIsCached { get; private set; }
    public DateTimeOffset? PaymentProductsCachedAt { get; private set; }
    public event Action? ConfigurationChanged;
    public event Action<long>? RemainingChanged;
    internal event Action? MeteringActivated;
    public AccountBalanceSummary? BalanceSummary { get; private set; }
    /// <summary>
    /// Returns the first profile whose channel equals the argument ignoring case, or null when none
    /// matches or after metering stopped.
    /// </summary>
    public ClientRecognitionRuntime? GetRecognitionRuntime(string channel) =>
        recognitionProfiles.FirstOrDefault(profile => profile.Channel.Equals(
            channel,
            StringComparison.OrdinalIgnoreCase));
    public ClientTranslationRuntime? GetTranslationRuntime(string channel) =>
        translationProfiles.FirstOrDefault(profile => profile.Channel.Equals(
            channel,
            StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Reads under the resource lock with the same "gameId|language" key that adoption writes,
    /// returning null when nothing was adopted.
    /// </summary>
    public RecognitionResourceDocument? GetRecognitionResource(string gameId, string language)
    {
        lock (glossaryResourceLock)
            return recognitionResources.GetValueOrDefault(gameId + "|" + language);
    }
    public bool HasRecognitionResource(string gameId, string language) =>
        GetRecognitionResource(gameId, language) is not null;
    /// <summary>
    /// Returns merged entries for the game when `resourceVersion` is zero or negative, and
    /// version-pinned entries otherwise. A missing key yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<GlossaryEntry> GetGlossaryEntries(
        string gameId, long resourceVersion = 0)
    {
        lock (glossaryResourceLock)
            return resourceVersion > 0
                ? glossaryEntriesByVersion.GetValueOrDefault(gameId + "|" + resourceVersion)
                    ?? []
                : glossaryEntries.GetValueOrDefault(gameId) ?? [];
    }
    public string? ActiveRuntimeId => sessionId;
    internal bool HeartbeatLoopRunning => heartbeatTask is { IsCompleted: false };
    /// <summary>
    /// Non-blocking lookup that performs no network call. The runtime-bound credential is tried
    /// first. The per-model TTS manager is consulted only when `purpose` is exactly "tts", and null
    /// is returned when neither holds a live credential.
    /// </summary>
    public AlibabaRecognitionCredentials? GetAlibabaCredential(string modelId, string purpose)
    {
        CommercialTemporaryCredential? credential = temporaryCredentials.Resolve(modelId, purpose)
            ?? (purpose == "tts" ? TtsCredentials(modelId).Resolve(modelId, purpose) : null);
        return credential is null
            ? null
            : new AlibabaRecognitionCredentials(credential.ApiKey, credential.Endpoint);
    }
    /// <summary>
    /// Returns a live credential at once and refreshes its manager in the background, so a caller
    /// about to start a session is not delayed by a refresh. Without a live one, TTS fetches a
    /// standalone credential and other purposes force a runtime refresh. Each throws if the server
    /// still supplies nothing usable.
    /// </summary>
    public async Task<AlibabaRecognitionCredentials?> GetAlibabaCredentialAsync(
        string modelId,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        CommercialTemporaryCredential? live = temporaryCredentials.Resolve(modelId, purpose);
        if (live is not null)
        {
            // Fire-and-forget: the helper swallows the expected refresh failures, so the discarded
            // task does not fault on those.
            _ = RefreshTemporaryCredentialsInBackgroundAsync(temporaryCredentials);
            return new AlibabaRecognitionCredentials(live.ApiKey, live.Endpoint);
        }
        CommercialTemporaryCredential? standalone = purpose == "tts"
            ? TtsCredentials(modelId).Resolve(modelId, purpose) : null;
        if (standalone is not null)
        {
            _ = RefreshTemporaryCredentialsInBackgroundAsync(TtsCredentials(modelId));
            return new AlibabaRecognitionCredentials(standalone.ApiKey, standalone.Endpoint);
        }

        // Unlike the cache lookups above, which need exactly "tts", this branch matches `purpose`
        // ignoring case.
        if (purpose.Equals("tts", StringComparison.OrdinalIgnoreCase))
        {
            await EnsureStandaloneTtsCredentialAsync(modelId, cancellationToken);
            return GetAlibabaCredential(modelId, purpose)
                ?? throw new InvalidOperationException("服务器没有下发当前 TTS 模型的临时授权。");
        }
        // Retry once when a temporary credential has expired between the creation and
        // start of a recognition session; the server remains the source of truth.
        await temporaryCredentials.EnsureFreshAsync(cancellationToken);
        return GetAlibabaCredential(modelId, purpose)
            ?? throw new InvalidOperationException("云服务授权连接异常，正在重试。");
    }
    /// <summary>
    /// Background refresh wrapper. Network, data, state and cancellation failures are dropped
    /// because the credential just returned is still valid.
    /// </summary>
    private static async Task RefreshTemporaryCredentialsInBackgroundAsync(
        CommercialTemporaryCredentialManager manager)
    {
        try
        {
            await manager.EnsureFreshAsync();
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidDataException or InvalidOperationException or TaskCanceledException)
        {
            // The current session remains valid; the next refresh window will recover.
        }
    }
    /// <summary>
    /// Double-checked fetch: after taking the gate, it looks again for a credential, so several
    /// callers asking for the same model at once cause only one request.
    /// </summary>
    private async Task EnsureStandaloneTtsCredentialAsync(
        string modelId, CancellationToken cancellationToken)
    {
        await ttsCredentialGate.WaitAsync(cancellationToken);
        try
        {
            if (temporaryCredentials.Resolve(modelId, "tts") is not null
                || TtsCredentials(modelId).Resolve(modelId, "tts") is not null)
            {
                return;
            }
            await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
            CommercialTemporaryCredentialManager manager = TtsCredentials(modelId);
            RuntimeCredentialBundle bundle = await FetchStandaloneTtsCredentialsAsync(
                modelId, cancellationToken);
            // Installs the fetched bundle into the model's manager, so the following `Resolve`
            // calls see it.
            manager.Replace(bundle);
        }
        finally
        {
            ttsCredentialGate.Release();
        }
    }
    /// <summary>
    /// Public form that drops the rejection flag. The caller owns the returned response and must
    /// dispose it.
    /// </summary>
    public async Task<HttpResponseMessage> SendAuthorizedAsync(
        HttpMethod method, string path, object? body,
        HttpCompletionOption completionOption, CancellationToken cancellationToken,
        Action<HttpRequestMessage>? configure = null) =>
        (await SendAuthorizedCoreAsync(
            method, path, body, completionOption, cancellationToken, configure)).Response;
    /// <summary>
    /// Sends once and returns any non-401 answer unchanged. After a 401 it refreshes the account
    /// session and, on success, rebuilds and resends the request once with the new token. A request
    /// message cannot be sent twice, so each attempt builds a new one. Without a refresh, a
    /// development runtime re-handshakes and retries, and any other runtime gets a synthetic 401.
    /// Its flag is true only when an account session exists but the refresh server was unavailable.
    /// </summary>
    private async Task<(HttpResponseMessage Response, bool AuthenticationRejected)> SendAuthorizedCoreAsync(
        HttpMethod method, string path, object? body,
        HttpCompletionOption completionOption, CancellationToken cancellationToken,
        Action<HttpRequestMessage>? configure = null)
    {
        accountRefreshExplicitlyRejected = false;
        // Captured before sending, so `TryRefreshAccountSessionAsync` can tell whether another
        // request already rotated the token while this one waited.
        string? failedAccessToken = DeviceToken;
        using HttpRequestMessage request = Authorized(method, path, body)
            ?? throw new InvalidOperationException("请先激活软件。");
        // Lets callers add headers. It runs again on each rebuilt request so a retry carries the
        // same extra headers.
        configure?.Invoke(request);
        HttpResponseMessage response = await client.SendAsync(
            request, completionOption, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return (response, false);
        // The original 401 is disposed here because it is never returned. Callers receive either
        // the retried response or a new synthetic one.
        response.Dispose();
        AccountRefreshResult refresh = HasAccountSession
            ? await TryRefreshAccountSessionAsync(failedAccessToken, cancellationToken)
            : AccountRefreshResult.Rejected;
        if (refresh == AccountRefreshResult.Refreshed)
        {
            using HttpRequestMessage accountRetry = Authorized(method, path, body)
                ?? throw new InvalidOperationException("账号登录状态刷新失败。");
            configure?.Invoke(accountRetry);
            HttpResponseMessage retried = await client.SendAsync(
                accountRetry, completionOption, cancellationToken);
            // A refusal even with fresh tokens marks the session as explicitly rejected, but the
            // response itself is still handed back to the caller.
            if (retried.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                accountRefreshExplicitlyRejected = true;
            return (retried, false);
        }
        // The returned synthetic 401 carries no body, so callers reading content get an empty
        // payload.
        if (!IsDevelopmentManagedRuntime)
            return (new HttpResponseMessage(HttpStatusCode.Unauthorized),
                HasAccountSession && refresh == AccountRefreshResult.Unavailable);
        // Drops the development token so the handshake below cannot return early and must obtain a
        // new one.
        credentials.Delete(DevelopmentCredentialName);
        await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
        using HttpRequestMessage retry = Authorized(method, path, body)
            ?? throw new InvalidOperationException("开发运行令牌刷新失败。");
        configure?.Invoke(retry);
        return (await client.SendAsync(retry, completionOption, cancellationToken), false);
    }
    /// <summary>
    /// Used only for `Instance`. `LoadConfig` runs here, so a missing or invalid config fails the
    /// first access to `Instance`.
    /// </summary>
    private CommercialClient() : this(LoadConfig(), null) { }
    /// <summary>
    /// Internal constructor that accepts test doubles. The order matters: the credential store and
    /// device identity come first because the caches and the owner-scope callback use them. The
    /// HTTP client must exist before the preview cache and the runtime credential manager are wired
    /// to it.
    /// </summary>
    internal CommercialClient(
        CommercialConfig config,
        HttpMessageHandler? handler,
        LiveCaptionsTranslator.translation.ProtectedCredentialStore? credentialStore = null,
        bool? enabledOverride = null,
        TimeProvider? timeProvider = null,
        CommercialRecognitionResourceCache? recognitionResourceCache = null)
    {
        Config = config;
        this.enabledOverride = enabledOverride;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        credentials = credentialStore ?? new LiveCaptionsTranslator.translation.ProtectedCredentialStore(null);
        // The device identity is scoped to service address, environment and channel. Its owner
        // callback returns the trimmed, lowercased account email, else a hash of the current
        // token, else "signed-out", and it is evaluated at each use, not once.
        deviceIdentity = new(credentials,
            string.Join("|", config.BaseUrl, config.Environment, config.UpdateChannel),
            () => AccountCredential?.GetValueOrDefault("email")?.Trim().ToLowerInvariant()
                ?? (string.IsNullOrWhiteSpace(DeviceToken) ? "signed-out"
                    : Echo.Security.ResourceProtection.Hash(Encoding.UTF8.GetBytes(DeviceToken!))));
        rememberedLoginCredentialName = "gamevoice-remembered-login-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",
                new Uri(config.BaseUrl).AbsoluteUri.TrimEnd('/'),
                config.Environment,
                config.UpdateChannel))));
        recognitionCache = recognitionResourceCache ?? new CommercialRecognitionResourceCache();
        // The owner scope is a callback, so the cache always sees the identity current at the time
        // of each read or write.
        recognitionCache.SetOwnerScope(() => deviceIdentity.Scope);
        bootstrapCache = new CommercialBootstrapCache(CacheRoot("bootstrap"));
        paymentProductCache = new CommercialPaymentProductCache(CacheRoot("payment"));
        ttsVoiceCatalogCache = new CommercialTtsVoiceCatalogCache(CacheRoot("tts"));
        // Runs before the HTTP client exists because it only reads the disk snapshot and replaces
        // the in-process voice catalogue.
        ApplyCachedTtsVoiceCatalog();
        client = handler is null
            ? LiveCaptionsTranslator.utils.ClientNetwork.CreateHttpClient() : new HttpClient(handler);
        client.BaseAddress = new Uri(Config.BaseUrl.TrimEnd('/') + "/");
        // A 30-second limit for every request sent through this client.
        client.Timeout = TimeSpan.FromSeconds(30);
        usageOutbox = new UsageOutbox(CacheRoot("usage-outbox"), reason =>
            LiveCaptionsTranslator.utils.DiagnosticLog.Warning("usage-report", reason));
        voicePreviewCache = new CommercialVoicePreviewCache(
            client,
            authorizedSender: (method, path, completion, cancellationToken) =>
                SendAuthorizedAsync(method, path, null, completion, cancellationToken));
        // Built last because its refresh callback uses the client and `sessionId`.
        temporaryCredentials = new CommercialTemporaryCredentialManager(
            RefreshTemporaryCredentialsAsync, this.timeProvider);
    }
    /// <summary>
    /// Each cache kind gets its own folder, named by the lowercase SHA-256 hex of service address,
    /// environment, channel, licensing flag and cache name. Deployments therefore never share
    /// cached data.
    /// </summary>
    private string CacheRoot(string name)
    {
        string identity = string.Join("|", Config.BaseUrl, Config.Environment,
            Config.UpdateChannel, Config.LicensingRequired, name);
        string hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        return utils.EchoAppData.PathFor("commercial-cache", hash);
    }
    /// <summary>
    /// Builds the message shown when activation answers with a non-success status, including the
    /// numeric HTTP code.
    /// </summary>
    private static HttpRequestException UnavailableActivationService(HttpStatusCode statusCode)
    {
        return new HttpRequestException(
            $"授权服务当前不可用（HTTP {(int)statusCode}）。" +
            "客户端中的服务地址可能已经失效，请获取最新客户端或联系管理员。");
    }
    /// <summary>
    /// Wraps a JSON failure from activation as an `IOException`, keeping the original as the inner
    /// exception.
    /// </summary>
    private static IOException InvalidActivationResponse(Exception inner)
    {
        return new IOException(
            "授权服务器返回了无法识别的响应。客户端中的服务地址可能已经失效，" +
            "请获取最新客户端或联系管理员。", inner);
    }
    /// <summary>
    /// Store key holding the `deviceToken` value read by `DeviceToken` and written by activation.
    /// </summary>
    private string ActiveCredentialName => IsDevelopmentManagedRuntime
        ? DevelopmentCredentialName : CredentialName;
    private bool IsDevelopmentManagedRuntime => false;
    internal bool UsesDevelopmentRuntimeToken => IsDevelopmentManagedRuntime;
    /// <summary>
    /// An account access token, when present, wins over any stored device token, and null is
    /// returned when neither exists. Every read goes to the protected store unless a transient
    /// session is held.
    /// </summary>
    public string? DeviceToken => AccountCredential?.TryGetValue("accessToken", out string? value) == true
        ? value
        : credentials.Load(ActiveCredentialName)?.TryGetValue("deviceToken", out string? deviceToken) == true
            ? deviceToken
            : null;
    /// <summary>
    /// The transient in-memory session takes precedence over the stored one. Both are null after
    /// sign-out or a rejected refresh.
    /// </summary>
    private IReadOnlyDictionary<string, string>? AccountCredential =>
        transientAccountCredential ?? credentials.Load(AccountCredentialName);
    public bool HasAccountSession => AccountCredential is not null;
    /// <summary>
    /// Uses the cached `accountId` when it parses as a long. Otherwise it asks the account
    /// endpoint. Non-success, a missing field or a non-integer value all yield null rather than an
    /// exception.
    /// </summary>
    public async Task<long?> GetAccountIdAsync(CancellationToken cancellationToken = default)
    {
        if (AccountCredential?.TryGetValue("accountId", out string? cached) == true
            && long.TryParse(cached, out long cachedId))
            return cachedId;
        using HttpResponseMessage response = await SendAuthorizedAsync(HttpMethod.Get,
            "api/v1/account/me", null, HttpCompletionOption.ResponseContentRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;
        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.TryGetProperty("accountId", out JsonElement value)
            && value.TryGetInt64(out long accountId) ? accountId : null;
    }
    public bool AccountSessionExplicitlyRejected => accountRefreshExplicitlyRejected;
    /// <summary>
    /// Refreshed means a usable token now exists, possibly rotated by another request. Unavailable
    /// means the server failed without refusing, and the session is kept. Rejected means there is
    /// no session or the server refused it, and the stored session is deleted.
    /// </summary>
    private enum AccountRefreshResult
    {
        Refreshed,
        Unavailable,
        Rejected
    }
    public string? AccountEmail => AccountCredential?.TryGetValue("email", out string? value) == true ? value : null;
    /// <summary>
    /// Both outputs are set to empty first, so they are never left unassigned. A store access
    /// failure of type `Win32Exception`, a missing entry or a blank email or password all return
    /// false.
    /// </summary>
    internal bool TryLoadRememberedLogin(out string? email, out string? password)
    {
        email = password = "";
        IReadOnlyDictionary<string, string>? remembered;
        try
        {
            remembered = credentials.Load(rememberedLoginCredentialName);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        if (remembered is null
            || !remembered.TryGetValue("email", out string? value)
            || !remembered.TryGetValue("password", out string? saved)
            || string.IsNullOrWhiteSpace(value)
            || string.IsNullOrWhiteSpace(saved))
            return false;
        email = value;
        password = saved;
        return true;
    }
    /// <summary>
    /// Acts only on a successful reply that carries both tokens and the email. When `rememberMe` is
    /// false it deletes any stored password instead of leaving an outdated one.
    /// </summary>
    private void SaveRememberedLogin(
        AccountSessionReply? result,
        string password,
        bool rememberMe)
    {
        if (result is null || !result.Success
            || result.AccessToken is null
            || result.RefreshToken is null
            || result.Email is null)
            return;
        if (!rememberMe)
        {
            credentials.Delete(rememberedLoginCredentialName);
            return;
        }
        credentials.Save(rememberedLoginCredentialName, new Dictionary<string, string>
        {
            ["email"] = result.Email,
            ["password"] = password
        });
    }
    /// <summary>
    /// Keeps the remembered password only when the remembered email matches the previous email, or
    /// the reply's email when none was given. For example, remembered "a@x" changing to "b@x" with
    /// previous "a@x" is saved under "b@x". A mismatch deletes the remembered login.
    /// </summary>
    private void UpdateRememberedLogin(
        AccountSessionReply? result,
        string? newPassword = null,
        string? previousEmail = null)
    {
        if (!result!.Success || !TryLoadRememberedLogin(out string? remembered, out string? password))
            return;
        if (string.Equals(remembered, previousEmail ?? result.Email, StringComparison.OrdinalIgnoreCase))
            SaveRememberedLogin(result, newPassword ?? password!, true);
        else
            credentials.Delete(rememberedLoginCredentialName);
    }
    /// <summary>
    /// Sent without a token, so there is no 401 refresh. Any status body is parsed as a challenge
    /// reply.
    /// </summary>
    public async Task<AccountChallengeReply> BeginAccountEmailChallengeAsync(
        string email, string purpose, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await client.PostAsJsonAsync(
            "api/v1/account/email/challenge", new { email, purpose }, cancellationToken);
        return await ReadAccountReply<AccountChallengeReply>(response, cancellationToken);
    }

    public Task RefreshVoicePreviewsAsync(
        string language, CancellationToken cancellationToken = default) =>
        voicePreviewCache.RefreshAsync(language, cancellationToken);
    public TtsAudioResult? LoadVoicePreview(string language, string modelId, string voiceId)
    {
        return voicePreviewCache.TryLoad(language, modelId, voiceId);
    }
    /// <summary>
    /// A new registration keeps the remembered login only when its email already matches the one
    /// remembered.
    /// </summary>
    public async Task<AccountSessionReply?> RegisterAccountAsync(
        string challengeId, string code, string password, CancellationToken cancellationToken = default) =>
        await CompleteAccountSessionAsync("api/v1/account/register", new
        {
            challengeId, code, password, device = MachineFingerprint(),
            deviceName = Environment.MachineName
        }, cancellationToken, sessionCompleted: result => UpdateRememberedLogin(result));
    /// <summary>
    /// The remembered login is saved or deleted from the password typed here, according to
    /// `rememberMe`, once the session is saved.
    /// </summary>
    public async Task<AccountSessionReply?> LoginAccountAsync(
        string email, string password, CancellationToken cancellationToken = default,
        bool rememberMe = true)
    {
        return await CompleteAccountSessionAsync("api/v1/account/login", new
        {
            email, password, device = MachineFingerprint(),
            deviceName = Environment.MachineName
        }, cancellationToken, rememberMe, result =>
            SaveRememberedLogin(result, password, rememberMe));
    }
    /// <summary>
    /// A successful reset replaces the remembered password with the new one when the remembered
    /// email matches.
    /// </summary>
    public async Task<AccountSessionReply?> ResetAccountPasswordAsync(
        string challengeId, string code, string newPassword,
        CancellationToken cancellationToken = default) =>
        await CompleteAccountSessionAsync("api/v1/account/password/reset", new
        {
            challengeId, code, newPassword, device = MachineFingerprint(),
            deviceName = Environment.MachineName
        }, cancellationToken, sessionCompleted: result =>
            UpdateRememberedLogin(result, newPassword));
    /// <summary>
    /// The remaining balance is updated only when the reply reports success. Failure replies are
    /// returned as they are.
    /// </summary>
    public async Task<AccountOperationReply?> RedeemAccountKeyAsync(
        string licenseKey, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/redeem", new { key = licenseKey },
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        AccountOperationReply? result = await ReadAccountReply<AccountOperationReply>(response, cancellationToken);
        if (result?.Success == true)
            SetRemaining(result.RemainingSeconds);
        return result;
    }
    /// <summary>
    /// Public purchase settings are fetched without a token. Any failure status yields null.
    /// </summary>
    public async Task<ManualPurchaseSettingsReply?> GetManualPurchaseSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await client.GetAsync("api/v1/account/purchase", cancellationToken);
        return !response.IsSuccessStatusCode
            ? null
            : await response.Content.ReadFromJsonAsync<ManualPurchaseSettingsReply>(cancellationToken);
    }
    /// <summary>
    /// Any failure status, or an empty body, yields an empty array rather than an exception.
    /// </summary>
    public async Task<PaymentProductReply[]> GetPaymentProductsAsync(
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/payment-products", null,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PaymentProductReply[]>(cancellationToken) ?? []
            : [];
    }
    public async Task<PaymentOrderReply?> CreatePaymentOrderAsync(
        long packageId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/payment-orders", new { packageId },
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PaymentOrderReply>(cancellationToken)
            : null;
    }
    public async Task<PaymentOrderReply?> GetPaymentOrderAsync(
        string orderId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/payment-orders/" + Uri.EscapeDataString(orderId),
            null, HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PaymentOrderReply>(cancellationToken)
            : null;
    }
    public async Task<byte[]?> GetPaymentQrAsync(
        string orderId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/payment-orders/" + Uri.EscapeDataString(orderId) + "/qr",
            null, HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }
    /// <summary>
    /// The response is disposed without checking its status, so a refused claim is not reported to
    /// the caller.
    /// </summary>
    public async Task MarkPaymentClaimedAsync(string orderId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"api/v1/account/payment-orders/{Uri.EscapeDataString(orderId)}/claimed-paid",
            new { }, HttpCompletionOption.ResponseContentRead, cancellationToken);
    }
    /// <summary>
    /// The gate serializes product refreshes. A failure status throws and leaves the previous disk
    /// snapshot and timestamp untouched. Success stores the list with its save time.
    /// </summary>
    public async Task<JianPayProductReply[]> GetJianPayProductsAsync(
        CancellationToken cancellationToken = default)
    {
        await productRefreshGate.WaitAsync(cancellationToken);
        try
        {
            using HttpResponseMessage response = await SendAuthorizedAsync(
                HttpMethod.Get, "api/v1/account/jianpay/products", null,
                HttpCompletionOption.ResponseContentRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"无法同步充值套餐（HTTP {(int)response.StatusCode}）。");
            JianPayProductReply[] products = await response.Content
                .ReadFromJsonAsync<JianPayProductReply[]>(cancellationToken) ?? [];
            DateTimeOffset savedAt = DateTimeOffset.UtcNow;
            await paymentProductCache.StoreAsync(products, savedAt, cancellationToken);
            PaymentProductsCachedAt = savedAt;
            return products;
        }
        finally
        {
            productRefreshGate.Release();
        }
    }
    /// <summary>
    /// Reads the disk snapshot and sets `PaymentProductsCachedAt` to its save time, or to null when
    /// nothing is cached.
    /// </summary>
    public JianPayProductReply[] GetCachedJianPayProducts()
    {
        CommercialPaymentProductSnapshot? snapshot = paymentProductCache.Load();
        PaymentProductsCachedAt = snapshot?.SavedAt;
        return snapshot?.Products ?? [];
    }
    /// <summary>
    /// The body is serialized with web defaults, which keep null members, so a missing quote is
    /// sent as a JSON null.
    /// </summary>
    public async Task<JianPayOrderReply?> CreateJianPayOrderAsync(
        long packageId, string payMethod, CancellationToken cancellationToken = default,
        string? quoteId = null)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/jianpay/orders",
            new { packageId, payMethod, quoteId },
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<JianPayOrderReply>(cancellationToken)
            : null;
    }
    /// <summary>
    /// Unlike the other order calls, this one throws on a failure status, and on an empty body.
    /// </summary>
    public async Task<MonthlyPurchaseQuote> QuoteMonthlyPurchaseAsync(
        long packageId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/monthly/quote",
            new { packageId }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MonthlyPurchaseQuote>(
                cancellationToken)
            ?? throw new InvalidDataException("monthly_quote_unavailable");
    }
    /// <summary>
    /// 204 means no pending monthly order. Any other failure status throws.
    /// </summary>
    public async Task<JianPayOrderReply?> GetPendingMonthlyOrderAsync(
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/monthly/pending-order", null,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JianPayOrderReply>(
            cancellationToken);
    }
    public async Task<JianPayOrderReply?> GetJianPayOrderAsync(
        string orderId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/jianpay/orders/" + Uri.EscapeDataString(orderId),
            null, HttpCompletionOption.ResponseContentRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<JianPayOrderReply>(cancellationToken)
            : null;
    }
    public async Task<AccountChallengeReply?> BeginAccountEmailChangeAsync(
        string newEmail, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/email/change/begin",
            new { newEmail }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        return await ReadAccountReply<AccountChallengeReply>(response, cancellationToken);
    }
    public async Task<AccountSessionReply?> CompleteAccountEmailChangeAsync(
        string newChallengeId, string newCode, CancellationToken cancellationToken = default)
    {
        // Captured before the session is replaced, so the remembered login can be matched against
        // the old address.
        string? previousEmail = AccountEmail;
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/email/change/complete", new
            {
                newChallengeId, newCode, currentDevice = MachineFingerprint(),
                currentDeviceName = Environment.MachineName
            }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        AccountSessionReply? result = await ReadAccountReply<AccountSessionReply>(response, cancellationToken);
        // No `rememberMe` is passed, so the current remember mode is kept. A changed email also
        // wipes identity-bound state inside `SaveAccountSession`.
        SaveAccountSession(result);
        UpdateRememberedLogin(result, previousEmail: previousEmail);
        if (result?.Success == true)
            await RefreshCurrentLanguageVoicePreviewsAsync(cancellationToken);
        return result;
    }
    /// <summary>
    /// Metering is stopped first, so the runtime is released while the token is still valid. The
    /// logout call is best effort. The local session is cleared in `finally` even when the network
    /// fails or the call is cancelled.
    /// </summary>
    public async Task SignOutAccountAsync(CancellationToken cancellationToken = default)
    {
        using IDisposable? stopTrace = LiveCaptionsTranslator.utils.RecognitionStopTrace.Begin(
            "account_sign_out", "sign_out", "not_applicable");
        try
        {
            await StopMeteringAsync();
            using HttpRequestMessage? request = Authorized(HttpMethod.Post, "api/v1/account/logout");
            if (request is not null)
            {
                using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException)
        {
            // The user chose to leave the device anyway. Preserve the local
            // sign-out and let the server-side session expire if offline.
        }
        finally
        {
            ClearAccountSession();
        }
    }
    /// <summary>
    /// Posts without a token, then saves the session with the given remember mode. The callback and
    /// the preview refresh run only on success. Failure replies are returned, not thrown, and an
    /// unparseable body becomes an `InvalidDataException`.
    /// </summary>
    private async Task<AccountSessionReply?> CompleteAccountSessionAsync(
        string path, object body, CancellationToken cancellationToken = default,
        bool rememberMe = true, Action<AccountSessionReply?>? sessionCompleted = null)
    {
        using HttpResponseMessage response = await client.PostAsJsonAsync(path, body, cancellationToken);
        AccountSessionReply? result = await ReadAccountReply<AccountSessionReply>(response, cancellationToken);
        SaveAccountSession(result, rememberMe);
        if (result?.Success == true)
            sessionCompleted?.Invoke(result);
        if (result?.Success == true)
            await RefreshCurrentLanguageVoicePreviewsAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// The preview language is the self-translation target resolved from the current source
    /// language.
    /// </summary>
    private Task RefreshCurrentLanguageVoicePreviewsAsync(CancellationToken cancellationToken) =>
        RefreshVoicePreviewsAsync(
            Translator.Setting.SelfTranslation.ResolveTargetLanguage(
                Translator.Setting.SourceLanguage),
            cancellationToken);
    /// <summary>
    /// Ignores replies missing a token or the email. A different email, compared ignoring case,
    /// first wipes state bound to the previous identity. Remembered sessions go to the store and
    /// drop the transient copy. Otherwise the stored copy is deleted and the session lives only in
    /// memory. The account id is written in invariant culture.
    /// </summary>
    private void SaveAccountSession(
        AccountSessionReply? result, bool? rememberMe = null)
    {
        if (result is null || !result.Success
            || result.AccessToken is null
            || result.RefreshToken is null
            || result.Email is null)
            return;
        if (!string.Equals(AccountCredential?.GetValueOrDefault("email"), result.Email,
            StringComparison.OrdinalIgnoreCase))
            ClearProtectedAccountState();
        // Null keeps the remember mode chosen at the last login, so refreshes do not change it.
        if (rememberMe.HasValue)
            rememberAccountSession = rememberMe.Value;
        Dictionary<string, string> credential = new()
        {
            ["accessToken"] = result.AccessToken,
            ["refreshToken"] = result.RefreshToken,
            ["email"] = result.Email
        };
        if (result.AccountId is long accountId)
            credential["accountId"] = accountId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        if (rememberAccountSession)
        {
            credentials.Save(AccountCredentialName, credential);
            transientAccountCredential = null;
        }
        else
        {
            credentials.Delete(AccountCredentialName);
            transientAccountCredential = credential;
        }
        SetRemaining(result.RemainingSeconds);
    }
    /// <summary>
    /// The gate ensures one rotation at a time. A missing refresh token or email gives Rejected
    /// without a request. 401/403 deletes the session and gives Rejected. Other failure statuses
    /// give Unavailable and keep the session. A body without success or tokens also deletes the
    /// session.
    /// </summary>
    private async Task<AccountRefreshResult> TryRefreshAccountSessionAsync(
        string? failedAccessToken, CancellationToken cancellationToken)
    {
        await accountRefreshGate.WaitAsync(cancellationToken);
        try
        {
            IReadOnlyDictionary<string, string>? current = AccountCredential;
            if (current is null
                || !current.TryGetValue("refreshToken", out string? savedRefresh)
                || !current.TryGetValue("email", out string? email))
                return AccountRefreshResult.Rejected;
            // Another concurrent request may have rotated the session while this request
            // waited for the gate. Reusing the fresh access token avoids rotating a second time.
            if (!string.IsNullOrWhiteSpace(failedAccessToken)
                && current.TryGetValue("accessToken", out string? currentAccess)
                && !string.Equals(currentAccess, failedAccessToken, StringComparison.Ordinal))
                return AccountRefreshResult.Refreshed;
            using HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/account/refresh",
                new { refreshToken = savedRefresh, device = MachineFingerprint() }, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                bool rejected = response.StatusCode is HttpStatusCode.Unauthorized
                    or HttpStatusCode.Forbidden;
                accountRefreshExplicitlyRejected = rejected;
                if (rejected)
                {
                    transientAccountCredential = null;
                    credentials.Delete(AccountCredentialName);
                }
                return rejected ? AccountRefreshResult.Rejected : AccountRefreshResult.Unavailable;
            }
            AccountSessionReply? refreshed = await response.Content
                .ReadFromJsonAsync<AccountSessionReply>(cancellationToken);
            if (refreshed is null || !refreshed.Success
                || refreshed.AccessToken is null || refreshed.RefreshToken is null)
            {
                accountRefreshExplicitlyRejected = true;
                transientAccountCredential = null;
                credentials.Delete(AccountCredentialName);
                return AccountRefreshResult.Rejected;
            }
            accountRefreshExplicitlyRejected = false;
            // A refresh reply may omit the email, so the stored one is carried over. The email
            // check in `SaveAccountSession` then sees the same address and does not wipe state.
            SaveAccountSession(refreshed with
            {
                Email = refreshed.Email ?? email
            });
            return AccountRefreshResult.Refreshed;
        }
        finally
        {
            accountRefreshGate.Release();
        }
    }
    /// <summary>
    /// The status code is not checked, so error bodies are also read as the reply type. A null
    /// result or a JSON or unsupported-content failure becomes an `InvalidDataException`.
    /// </summary>
    private static async Task<T?> ReadAccountReply<T>(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
                ?? throw new JsonException("Empty account response.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new InvalidDataException("账号服务器返回了无法识别的数据。", exception);
        }
    }
    /// <summary>
    /// Sent without a token. A failure status throws `HttpRequestException`, and a bad body throws
    /// `IOException`. Only a successful reply with a non-blank device token is saved and raises
    /// `RemainingChanged`. Other replies are returned for the caller to show.
    /// </summary>
    public async Task<ActivationReply?> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/licenses/activate", new
        {
            licenseKey,
            device = MachineFingerprint(),
            deviceName = Environment.MachineName
        }, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw UnavailableActivationService(response.StatusCode);
        ActivationReply result;
        try
        {
            result = await response.Content.ReadFromJsonAsync<ActivationReply>(cancellationToken)
                ?? throw new JsonException("Empty activation response.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw InvalidActivationResponse(exception);
        }
        if (result.Success && !string.IsNullOrWhiteSpace(result.DeviceToken))
        {
            credentials.Save(ActiveCredentialName, new Dictionary<string, string>
            {
                ["deviceToken"] = result.DeviceToken
            });
            RemainingSeconds = result.RemainingSeconds;
            RemainingChanged?.Invoke(RemainingSeconds);
        }
        return result;
    }
    /// <summary>
    /// Does nothing unless the runtime is development-managed and holds no token. Otherwise it
    /// performs a handshake and stores the returned token under the development key, throwing when
    /// the service fails or returns no token.
    /// </summary>
    private async Task EnsureDevelopmentDeviceTokenAsync(CancellationToken cancellationToken)
    {
        if (!IsDevelopmentManagedRuntime || !string.IsNullOrWhiteSpace(DeviceToken))
            return;
        using HttpResponseMessage response = await client.PostAsJsonAsync(
            "api/v1/development/bootstrap-handshake",
            new DevelopmentBootstrapRequest(
                Config.Environment,
                Config.ManagedRuntime,
                Config.LicensingRequired,
                MachineFingerprint(),
                Environment.MachineName), cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("本机开发运行服务不可用，请先启动开发后台。");
        DevelopmentBootstrapReply? bootstrap = await response.Content
            .ReadFromJsonAsync<DevelopmentBootstrapReply>(cancellationToken);
        if (bootstrap is null || !bootstrap.Success || string.IsNullOrWhiteSpace(bootstrap.DeviceToken))
            throw new HttpRequestException("本机开发运行服务未返回有效运行令牌。");
        credentials.Save(DevelopmentCredentialName, new Dictionary<string, string>
        {
            ["deviceToken"] = bootstrap.DeviceToken
        });
    }
    /// <summary>
    /// When disabled, it returns a synthetic reply with `long.MaxValue` seconds and four features,
    /// without a request. A failure status yields null. A parsed reply updates the balance and
    /// remaining seconds and raises `RemainingChanged`.
    /// </summary>
    public async Task<LicenseReply?> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return new LicenseReply(true, long.MaxValue, "development",
                DateTimeOffset.UtcNow, ["cloud_asr", "cloud_translation", "cloud_tts", "updates"], null);
        await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/licenses/status", null,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;
        LicenseReply? result = await response.Content.ReadFromJsonAsync<LicenseReply>(cancellationToken);
        if (result is not null)
        {
            this.BalanceSummary = result.Balance;
            RemainingSeconds = result.RemainingSeconds;
            RemainingChanged?.Invoke(RemainingSeconds);
        }
        return result;
    }
    /// <summary>
    /// Uses the active game from settings, or a fixed default id when settings are not loaded.
    /// </summary>
    public Task<ClientBootstrapReply?> LoadBootstrapAsync(
        CancellationToken cancellationToken = default) =>
        LoadBootstrapForGameAsync(
            Translator.Setting?.ActiveGame ?? "valorant", cancellationToken);
    /// <summary>
    /// An in-memory bootstrap, live or cached, is returned as is. Otherwise the disk snapshot is
    /// adopted, marked cached, and its TTS policy applied. `ConfigurationChanged` is not raised
    /// here.
    /// </summary>
    public async Task<ClientBootstrapReply?> LoadCachedBootstrapAsync(
        CancellationToken cancellationToken = default)
    {
        if (Bootstrap is not null)
            return Bootstrap;
        CommercialBootstrapSnapshot? cached = await bootstrapCache.LoadAsync(
            cancellationToken);
        if (cached is null)
            return Bootstrap;
        Bootstrap = cached.Bootstrap;
        BootstrapCachedAt = cached.SavedAt;
        BootstrapIsCached = true;
        ApplyCachedTtsPolicy(Bootstrap);
        return Bootstrap;
    }
    /// <summary>
    /// `BootstrapCachedAt` is read before waiting on the gate. If a live bootstrap with a newer
    /// timestamp exists afterwards, another caller refreshed meanwhile and that result is reused.
    /// Failures throw, so the previous bootstrap stays in place.
    /// </summary>
    public async Task<ClientBootstrapReply?> RefreshBootstrapAsync(
        CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return null;
        DateTimeOffset? previousRefresh = BootstrapCachedAt;
        await bootstrapRefreshGate.WaitAsync(cancellationToken);
        try
        {
            if (!BootstrapIsCached && Bootstrap is not null
                && BootstrapCachedAt != previousRefresh)
                return Bootstrap;
            await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
            using HttpResponseMessage response = await SendAuthorizedAsync(
                HttpMethod.Get, "api/v1/client/bootstrap",
                null, HttpCompletionOption.ResponseContentRead, cancellationToken,
                request => request.Headers.TryAddWithoutValidation(
                    "X-GameVoice-Client-Version", utils.AppVersion.Display));
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"无法读取服务器配置（HTTP {(int)response.StatusCode}）。");
            ClientBootstrapReply bootstrap = await response.Content
                .ReadFromJsonAsync<ClientBootstrapReply>(cancellationToken)
                ?? throw new IOException("服务器配置响应无效。");
            // A reply that parses but fails the cache's validity check is refused before it
            // replaces anything.
            if (!CommercialBootstrapCache.IsValidBootstrap(bootstrap))
                throw new InvalidDataException("服务器配置响应缺少有效选项。");
            Bootstrap = bootstrap;
            BootstrapCachedAt = DateTimeOffset.UtcNow;
            // The live bootstrap is installed before the disk write. A failed store still throws
            // to the caller, but memory already holds the new configuration.
            BootstrapIsCached = false;
            await bootstrapCache.StoreAsync(
                bootstrap, BootstrapCachedAt.Value, cancellationToken);
            ApplyCachedTtsPolicy(bootstrap);
            ConfigurationChanged?.Invoke();
            return bootstrap;
        }
        finally
        {
            bootstrapRefreshGate.Release();
        }
    }
    /// <summary>
    /// Only `Instance` changes the global settings, so separately built instances never touch them.
    /// The streaming playback refresh is started without being awaited.
    /// </summary>
    private void ApplyCachedTtsPolicy(ClientBootstrapReply bootstrap)
    {
        if (!ReferenceEquals(this, Instance))
            return;
        ApplyTtsPolicy(
            bootstrap.LocalPolicy, Translator.Setting);
        Translator.TtsCoordinator.RefreshStreamingPlaybackAsync();
    }
    /// <summary>
    /// Has no effect while a sync loop is still running, or when disabled.
    /// </summary>
    public void StartClientSynchronization()
    {
        if (!Enabled || clientSyncTask is { IsCompleted: false })
            return;
        clientSyncCancellation = new CancellationTokenSource();
        clientSyncTask = RunClientSynchronizationAsync(
            clientSyncCancellation.Token);
    }
    /// <summary>
    /// Each pass runs only when a token exists or the runtime is development-managed. It queues a
    /// usage flush, refreshes bootstrap, the cached fallback, the voice catalogue and the previews
    /// in parallel, restarts the glossary loop, and syncs personal voices when the feature is
    /// offered. The next pass waits one minute while the bootstrap is cached or absent, else
    /// fifteen.
    /// </summary>
    private async Task RunClientSynchronizationAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!string.IsNullOrWhiteSpace(DeviceToken)
                    || IsDevelopmentManagedRuntime)
                {
                    ScheduleUsageFlush();
                    await Task.WhenAll(
                        TrySynchronizeClientDirectoryAsync(() =>
                            RefreshBootstrapAsync(cancellationToken)),
                        TrySynchronizeClientDirectoryAsync(() =>
                            LoadCachedBootstrapAsync(cancellationToken)),
                        RefreshManagedTtsVoiceCatalogAsync(cancellationToken),
                        RefreshVoicePreviewsAsync(
                            Translator.Setting.SelfTranslation.ResolveTargetLanguage(
                                Translator.Setting.SourceLanguage),
                            cancellationToken));
                    StartGlossarySynchronization(Translator.Setting.ActiveGame);
                    if (HasAccountSession && Bootstrap?.Features.Contains(
                        "personal_voice_v1") == true)
                        await TrySynchronizeClientDirectoryAsync(
                            () => PersonalVoiceClient.Instance.SynchronizeAsync(
                                cancellationToken));
                }
                await Task.Delay(
                    BootstrapIsCached || Bootstrap is null
                        ? TimeSpan.FromMinutes(1)
                        : GlossarySyncInterval,
                    cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Logs the exception type name of the listed failures and keeps the local snapshot. Other
    /// exception types still propagate to the caller.
    /// </summary>
    private static async Task TrySynchronizeClientDirectoryAsync(Func<Task> synchronize)
    {
        try
        {
            await synchronize();
        }
        catch (Exception exception) when (exception is HttpRequestException
            or IOException or JsonException or InvalidOperationException
            or OperationCanceledException)
        {
            utils.DiagnosticLog.Warning(
                "client-sync",
                "目录同步失败，保留本地快照；错误=" + exception.GetType().Name);
        }
    }
    /// <summary>
    /// Needs a token when licensing is required. The owner scope is captured before the awaits and
    /// compared after them, so a sign-in change during the load discards the result. Adoption
    /// happens only when the manifest lists three valid resources and all three cached documents
    /// load and validate.
    /// </summary>
    public async Task<bool> LoadCachedGlossaryResourcesAsync(
        string gameId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return false;
        if (Config.LicensingRequired && string.IsNullOrWhiteSpace(DeviceToken))
            return false;
        string resourceOwner = deviceIdentity.Scope;
        ClientGlossaryManifest? manifest = await recognitionCache.LoadManifestAsync(
            gameId, cancellationToken);
        if (!ValidGlossaryManifest(manifest, gameId))
            return false;
        var documents = new List<RecognitionResourceDocument>(3);
        foreach (RecognitionResourceDescriptor descriptor in manifest!.Resources)
        {
            RecognitionResourceDocument? cached =
                await recognitionCache.LoadAsync(descriptor, cancellationToken);
            if (cached is null)
                return false;
            documents.Add(cached);
        }
        if (!ValidGlossaryDocuments(manifest, documents))
            return false;
        if (resourceOwner != deviceIdentity.Scope)
            return false;
        AdoptGlossaryResources(documents);
        return true;
    }
    /// <summary>
    /// A failed or cancelled sync returns false and keeps the adopted glossary. The warning is
    /// skipped when the loop itself was cancelled.
    /// </summary>
    private async Task<bool> TrySynchronizeGlossaryResourcesAsync(
        string gameId, CancellationToken cancellationToken)
    {
        try
        {
            return await SynchronizeGlossaryResourcesAsync(gameId, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or IOException or UnauthorizedAccessException or InvalidOperationException
            or JsonException or TaskCanceledException)
        {
            // A failed refresh keeps the cached glossary active rather than interrupting captions.
            if (!cancellationToken.IsCancellationRequested)
                utils.DiagnosticLog.Warning(
                    "glossary-sync",
                    "词库资源同步失败，继续使用已采用缓存；错误=" + exception.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// A running loop for the same game, compared ignoring case, is kept. Otherwise the previous
    /// loop is cancelled and replaced, so switching games leaves only one loop running.
    /// </summary>
    private void StartGlossarySynchronization(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return;
        if (glossarySyncTask is { IsCompleted: false }
            && glossarySyncGameId.Equals(gameId, StringComparison.OrdinalIgnoreCase))
            return;
        glossarySyncCancellation?.Cancel();
        glossarySyncCancellation?.Dispose();
        glossarySyncGameId = gameId;
        glossarySyncCancellation = new CancellationTokenSource();
        glossarySyncTask = RunGlossarySynchronizationAsync(
            gameId, glossarySyncCancellation.Token);
    }
    /// <summary>
    /// The first sync runs immediately, then every `GlossarySyncInterval`, until the token is
    /// cancelled.
    /// </summary>
    private async Task RunGlossarySynchronizationAsync(
        string gameId, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await TrySynchronizeGlossaryResourcesAsync(gameId, cancellationToken);
                await Task.Delay(GlossarySyncInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Documents are materialized before taking the lock. Each "game|language" slot is replaced
    /// only when `ShouldReplaceGlossaryResource` allows it. Merged entries are rebuilt for every
    /// game touched. Version-keyed entries are built from exactly the documents of each version,
    /// even ones not placed into the active set.
    /// </summary>
    private void AdoptGlossaryResources(IEnumerable<RecognitionResourceDocument> documents)
    {
        RecognitionResourceDocument[] adopted = documents.ToArray();
        lock (glossaryResourceLock)
        {
            var changedGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RecognitionResourceDocument document in adopted)
            {
                changedGames.Add(document.GameId);
                string key = document.GameId + "|" + document.Language;
                if (!recognitionResources.TryGetValue(key, out RecognitionResourceDocument? current)
                    || ShouldReplaceGlossaryResource(current, document))
                    recognitionResources[key] = document;
            }
            foreach (string key in changedGames)
                RebuildGlossaryEntries(key);
            foreach (IGrouping<(string GameId, long Version), RecognitionResourceDocument>
                group in adopted.GroupBy(document => (document.GameId, document.ConfigVersion)))
                glossaryEntriesByVersion[group.Key.GameId + "|" + group.Key.Version] =
                    CommercialRecognitionEntryProvider.ConvertAll(group);
        }
    }
    /// <summary>
    /// The caller holds the resource lock. The merged list is stored under the game id. When every
    /// active document of the game has one config version, the same list is also stored under that
    /// version. For example, three documents at version 5 fill "g|5", while versions 4 and 5
    /// together fill none.
    /// </summary>
    private void RebuildGlossaryEntries(string gameId)
    {
        RecognitionResourceDocument[] active = [.. recognitionResources.Values
            .Where(document => document.GameId.Equals(
                gameId, StringComparison.OrdinalIgnoreCase))];
        IReadOnlyList<GlossaryEntry> entries = active.Length == 0
            ? []
            : CommercialRecognitionEntryProvider.ConvertAll(active);
        glossaryEntries[gameId] = entries;
        long[] versions = [.. active.Select(resource => resource.ConfigVersion).Distinct()];
        if (versions.Length == 1)
            glossaryEntriesByVersion[$"{gameId}|{versions[0]}"] = entries;
    }
    /// <summary>
    /// For example, current schema 3 version 10 against candidate schema 2 version 20 gives false.
    /// Current schema 2 version 20 against candidate schema 3 version 1 gives true. Within one
    /// schema an equal version also replaces.
    /// </summary>
    internal static bool ShouldReplaceGlossaryResource(
        RecognitionResourceDocument current, RecognitionResourceDocument candidate)
    {
        // A schema-3 resource is never replaced by an older schema; within the same
        // schema the server's monotonic version remains authoritative.
        if (current.SchemaVersion >= 3 && candidate.SchemaVersion < 3)
            return false;
        if (candidate.SchemaVersion >= 3 && current.SchemaVersion < 3)
            return true;
        return candidate.ConfigVersion >= current.ConfigVersion;
    }
    /// <summary>
    /// Requires schema 3, exactly three resources, a positive version, and a safe game id equal to
    /// the requested one. Invalid resources are filtered out before their languages are bucketed by
    /// prefix, so one bad resource drops its language and fails the set test. For example, "zh-CN",
    /// "ja-JP", "en-US" pass, but "zh", "en-GB", "en-US" give {zh, en} and fail.
    /// </summary>
    private static bool ValidGlossaryManifest(
        ClientGlossaryManifest? manifest, string gameId) =>
        manifest is { SchemaVersion: 3, Resources.Length: 3 }
            && manifest.ConfigVersion > 0
            && IsSafeGlossaryId(manifest.GameId)
            && IsSafeGlossaryId(gameId)
            && manifest.GameId.Equals(gameId, StringComparison.OrdinalIgnoreCase)
            && manifest.Resources.Where(resource =>
                    resource is { SchemaVersion: 3 }
                    && resource.ConfigVersion == manifest.ConfigVersion
                    && IsSafeGlossaryId(resource.GameId)
                    && IsSafeGlossaryId(resource.Language)
                    && resource.GameId.Equals(manifest.GameId,
                        StringComparison.OrdinalIgnoreCase)
                    && resource.Sha256 is { Length: 64 }
                    && resource.Sha256.All(Uri.IsHexDigit)
                    && ValidGlossaryDownloadPath(resource))
                .Select(resource => resource.Language.StartsWith(
                    "ja", StringComparison.OrdinalIgnoreCase) ? "ja"
                    : resource.Language.StartsWith("en",
                        StringComparison.OrdinalIgnoreCase) ? "en"
                    : resource.Language.StartsWith("zh",
                        StringComparison.OrdinalIgnoreCase) ? "zh" : resource.Language)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(["zh", "ja", "en"]);
    /// <summary>
    /// Checks the loaded documents the same way as the manifest. It also requires non-null concepts
    /// and one shared value of `DeterministicCorrectionEnabled` across all three documents.
    /// </summary>
    private static bool ValidGlossaryDocuments(
        ClientGlossaryManifest manifest,
        IReadOnlyList<RecognitionResourceDocument> documents) =>
        documents.Count == 3
        && documents.All(document => document is
        {
            SchemaVersion: 3,
            ConfigVersion: var version
        } && version == manifest.ConfigVersion && document.Concepts is not null
            && !string.IsNullOrWhiteSpace(document.GameId)
            && !string.IsNullOrWhiteSpace(document.Language)
            && document.GameId.Equals(manifest.GameId, StringComparison.OrdinalIgnoreCase))
        && documents.Select(document => document.Language.StartsWith(
            "ja", StringComparison.OrdinalIgnoreCase) ? "ja"
            : document.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en"
            : document.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh"
            : document.Language)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(["zh", "ja", "en"])
        && documents.Select(document => document.DeterministicCorrectionEnabled)
            .Distinct().Count() == 1;
    /// <summary>
    /// The path must be exactly the one built from escaped game id, version and language. For
    /// example, "/api/v1/client/glossary-resources/g1/7/zh-CN" matches, with the leading slash
    /// trimmed and case ignored, so a manifest cannot point downloads elsewhere.
    /// </summary>
    private static bool ValidGlossaryDownloadPath(
        RecognitionResourceDescriptor resource)
    {
        if (!IsSafeGlossaryId(resource.GameId) || !IsSafeGlossaryId(resource.Language)
            || string.IsNullOrWhiteSpace(resource.DownloadPath))
            return false;
        string expected = $"api/v1/client/glossary-resources/{
            Uri.EscapeDataString(resource.GameId)}/{resource.ConfigVersion}/{
            Uri.EscapeDataString(resource.Language)}";
        return resource.DownloadPath.TrimStart('/').Equals(
            expected, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Allows only letters, digits, '-' and '_', so ids cannot carry slashes or dots into cache or
    /// request paths. `char.IsLetterOrDigit` also accepts non-ASCII letters.
    /// </summary>
    private static bool IsSafeGlossaryId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value is not "." and not ".."
        && value.All(character => char.IsLetterOrDigit(character)
            || character is '-' or '_');
    /// <summary>
    /// Starts metering without any personal-voice grant.
    /// </summary>
    public Task StartMeteringAsync(CancellationToken cancellationToken = default)
    {
        return StartMeteringAsync(null, null, null, cancellationToken);
    }
    /// <summary>
    /// Activates the runtime already held in `sessionId`. The reply must succeed, be active and
    /// echo the same id, compared ignoring case, or a start failure is thrown with the server's
    /// reason. Any failure clears the runtime, lease, credentials and billing window, sends a
    /// best-effort stop, and rethrows. `MeteringActivated` is raised after the gate is released,
    /// and only on success.
    /// </summary>
    internal async Task StartMeteringAsync(PersonalVoiceClient? voices, string? voiceId,
        string? voiceModel, CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return;
        await meterGate.WaitAsync(cancellationToken);
        string? rejectedRuntime = null;
        try
        {
            string runtimeId = sessionId
                ?? throw new InvalidOperationException("当前没有待激活的运行会话。");
            string path = $"api/v1/runtime/{Uri.EscapeDataString(runtimeId)}/activate";
            // A grant callback is prepared only when voice id, model, token and voice client are
            // all present. Otherwise no personal-voice query is added.
            Action<JsonElement?>? acceptGrant =
                voiceId is not null && voiceModel is not null
                    && DeviceToken is { } token
                    ? voices?.PrepareActivationGrant(
                        voiceId, voiceModel, runtimeId, token)
                    : null;
            // Strips the fixed prefix before sending. For example, "personal:abc" becomes "abc".
            // The code assumes the id carries that prefix.
            if (acceptGrant is not null)
                path += "?personalVoiceId=" + Uri.EscapeDataString(
                    voiceId![("personal:".Length)..]);
            using var request = Authorized(HttpMethod.Post, path)
                ?? throw new InvalidOperationException("请先激活软件。");
            using var response = await client.SendAsync(request, cancellationToken);
            // The body is read even for failure statuses, so the server's refusal reason reaches
            // the exception. An unparseable body instead throws a JSON error into the cleanup
            // path.
            MeterReply? result = await response.Content.ReadFromJsonAsync<MeterReply>(
                cancellationToken);
            if (!response.IsSuccessStatusCode || result?.Active != true
                || !string.Equals(result.SessionId, runtimeId,
                    StringComparison.OrdinalIgnoreCase))
            {
                string? reason = result?.Reason;
                string message = RecognitionRefusalMessage(reason);
                throw new RecognitionStartFailureException(reason, message);
            }
            SetRemaining(result.RemainingSeconds, result.Balance);
            acceptGrant?.Invoke(result.PersonalVoiceGrant);
            billingAvailability.Start(timeProvider.GetUtcNow());
            lastSuccessfulMeteringContactUtc = timeProvider.GetUtcNow();
            lastHeartbeatOutcome = "activated";
            EnsureHeartbeat();
        }
        catch
        {
            rejectedRuntime = sessionId;
            sessionId = null;
            // Exchanging to null first ensures only one path disposes the lease.
            Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
            temporaryCredentials.Clear();
            billingAvailability.Reset();
            if (rejectedRuntime is not null)
                await SendStopBestEffortAsync(rejectedRuntime, cancellationToken);
            throw;
        }
        finally
        {
            meterGate.Release();
        }
        MeteringActivated?.Invoke();
    }
    /// <summary>
    /// Traces the request before the enabled check. Credentials, profiles and adopted resources are
    /// cleared first. The heartbeat is cancelled and awaited before the stop request, so no
    /// heartbeat runs after it. No cancellation token is used, so the stop is not abandoned by a
    /// caller's cancel. The `finally` clears the session even if this path fails.
    /// </summary>
    public async Task StopMeteringAsync()
    {
        using IDisposable? stopTrace = utils.RecognitionStopTrace.Ensure(
            "commercial_client", "metering_stop");
        utils.RecognitionStopTrace.Record(
            "metering_requested", sessionId,
            $"remaining={RemainingSeconds},heartbeatRunning={heartbeatTask is { IsCompleted: false }}," +
            $"lastConfirmedUtc={lastSuccessfulMeteringContactUtc:O},lastHeartbeat={lastHeartbeatOutcome}");
        if (!Enabled)
            return;

        string? runtimeToStop;
        await meterGate.WaitAsync();
        try
        {
            runtimeToStop = sessionId;
            temporaryCredentials.Clear();
            recognitionProfiles = [];
            translationProfiles = [];
            // Only the active resources and merged entries are cleared. Version-keyed entries stay
            // until the account state is cleared.
            lock (glossaryResourceLock)
            {
                recognitionResources.Clear();
                glossaryEntries.Clear();
            }
            heartbeatCancellation?.Cancel();
            if (heartbeatTask is not null)
            {
                try { await heartbeatTask; }
                catch (Exception)
                {
                    // Cancellation is expected when the recognition session stops.
                }
            }
            if (runtimeToStop is not null)
            {
                using HttpRequestMessage? request = Authorized(HttpMethod.Post, "api/v1/metering/stop",
                    utils.RecognitionStopTrace.Payload(runtimeToStop));
                if (request is not null)
                {
                    try
                    {
                        using HttpResponseMessage response = await client.SendAsync(request);
                        utils.RecognitionStopTrace.Record("metering_response", runtimeToStop,
                            $"http={(int)response.StatusCode}");
                        MeterReply? result = await response.Content.ReadFromJsonAsync<MeterReply>();
                        // The stop reply carries the final balance, which is applied even when the
                        // status code was not a success.
                        if (result is not null)
                            SetRemaining(result.RemainingSeconds, result.Balance);
                    }
                    catch (Exception exception) when (
                        exception is HttpRequestException or TaskCanceledException)
                    {
                        utils.RecognitionStopTrace.Record("metering_request_failed",
                            runtimeToStop, exception.GetType().Name);
                        // Best effort. Paid seconds already consumed remain deducted if this
                        // final stop message cannot be delivered after the channel shuts down.
                    }
                }
            }
            heartbeatTask = null;
            heartbeatCancellation?.Dispose();
            heartbeatCancellation = null;
            billingAvailability.Reset();
        }
        finally
        {
            sessionId = null;
            Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
            temporaryCredentials.Clear();
            meterGate.Release();
        }
    }
    /// <summary>
    /// Sends a stop for a rejected or lost runtime without awaiting acknowledgement. Without a
    /// token nothing is sent, and network or cancellation failures are only traced.
    /// </summary>
    private async Task SendStopBestEffortAsync(
        string runtimeId, CancellationToken cancellationToken)
    {
        using IDisposable? stopTrace = utils.RecognitionStopTrace.Ensure(
            "runtime_cleanup", "best_effort_stop");
        utils.RecognitionStopTrace.Record(
            "metering_best_effort", runtimeId);
        using var request = Authorized(HttpMethod.Post, "api/v1/metering/stop",
            utils.RecognitionStopTrace.Payload(runtimeId));
        if (request is null)
            return;
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            utils.RecognitionStopTrace.Record(
                "metering_best_effort_response", runtimeId,
                $"http={(int)response.StatusCode}");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException)
        {
            utils.RecognitionStopTrace.Record(
                "metering_best_effort_failed", runtimeId, exception.GetType().Name);
            // The caller deliberately rejects the recognition session, so startup
            // must not wait for or require a server acknowledgement.
        }
    }
    /// <summary>
    /// 204 means no update. Other failure statuses throw from `EnsureSuccessStatusCode`.
    /// </summary>
    public async Task<UpdateManifest?> GetLatestUpdateAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await client.GetAsync("api/v1/updates/latest", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UpdateManifest>(cancellationToken);
    }
    /// <summary>
    /// The manifest signature is checked before any download. Component updates are tried first,
    /// and their listed failures fall back to the full package. The signature is checked again
    /// after the package is written, and the verified file path is returned.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(
        UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default, UpdateDownloadControl? control = null)
    {
        if (!VerifyManifest(manifest)) throw new CryptographicException("更新清单签名无效。");
        if (manifest.Components is { } components)
        {
            try
            {
                return await new ComponentUpdatePreparer(
                    client, utils.EchoAppData.PathFor("updates"), new UpdateDownloadOptions(
                        MaximumAttempts: 3, MaximumRedirects: 3,
                        DiagnosticWriter: message => utils.DiagnosticLog.Info(
                            "update-download", message)))
                    .PrepareAsync(
                    components, manifest.Version, manifest.MinimumVersion, manifest.Sha256,
                    manifest.ForceUpdate, Config.UpdatePublicKeyPem, InstallDirectory,
                    progress, control, cancellationToken);
            }
            catch (Exception exception) when (exception is InvalidDataException
                or CryptographicException or FormatException or JsonException
                or HttpRequestException)
            {
                utils.DiagnosticLog.Warning(
                    "update-download",
                    "components_fallback;reason=" + exception.GetType().Name);
            }
        }
        // An absolute download URL is used as it is. A relative one is resolved against the
        // service base, with its leading slash trimmed.
        Uri uri = Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out Uri? absolute) ? absolute
            : new Uri(client.BaseAddress!, manifest.DownloadUrl.TrimStart('/'));
        var downloader = new UpdatePackageDownloader(client, utils.EchoAppData.PathFor("updates"),
            new UpdateDownloadOptions(MaximumAttempts: 3, MaximumRedirects: 3,
                DiagnosticWriter: message => utils.DiagnosticLog.Info("update-download", message)));
        string destination = await downloader.DownloadAsync(
            uri, manifest.Version, manifest.Sha256, progress, control, cancellationToken);
        long downloaded = new FileInfo(destination).Length;
        // The verifying stage reports the full downloaded size as both done and total.
        progress?.Report(new UpdateDownloadProgress(UpdateDownloadStage.Verifying,
            downloaded, downloaded, 0, null, 0, null));
        if (!VerifyManifest(manifest)) throw new CryptographicException("更新清单签名无效。");
        return destination;
    }
    // The account API is protected by this device token. The desktop client never receives
    // or stores a server-side API key; those keys remain only in the production service.
    public HttpRequestMessage? Authorized(HttpMethod method, string path, object? body = null)
    {
        // Returns null without a token, and callers turn that into an "activate first" error. The
        // body is serialized to bytes once, so the same bytes are sent and passed to the device
        // identity for binding.
        string? token = DeviceToken;
        if (string.IsNullOrWhiteSpace(token))
            return null;
        HttpRequestMessage request = new(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Capable clients must explicitly opt into grouped tariffs. Older clients
        // without this marker continue to receive the legacy three-game catalogue.
        request.Headers.TryAddWithoutValidation(
            "X-Echo-Monthly-Packages",
            "1");
        byte[] content = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(
            body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // An absolute path resolves to its own host. A target with a different scheme or authority
        // than the base is disposed and refused, so the bearer token never leaves the configured
        // origin.
        Uri absolute = ApiUri(path);
        if (absolute.Scheme != client.BaseAddress!.Scheme
            || absolute.Authority != client.BaseAddress.Authority)
        {
            request.Dispose();
            throw new InvalidOperationException("授权请求的目标地址无效。");
        }
        // The access token is a bearer secret. Bind it only to protected operations on the
        // already validated service origin and add the device identity. Static documents keep
        // their narrower policy and normally need only authentication.
        if (IsProtectedRequestPath(absolute.AbsolutePath))
            deviceIdentity.Apply(request, absolute, token, content);
        return request;
    }
    /// <summary>
    /// The leading slash is trimmed so "/api/v1/x" stays under a base path instead of replacing it.
    /// </summary>
    public Uri ApiUri(string relative) => new(client.BaseAddress!, relative.TrimStart('/'));
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so the personal-voices clause needs both its prefix
    /// and suffix. For example, "/api/v1/account/personal-voices/7/synthesis-grant" is protected,
    /// while "/api/v1/account/me" is not.
    /// </summary>
    private static bool IsProtectedRequestPath(string path) =>
        path.StartsWith("/api/v1/client/glossary-", StringComparison.Ordinal)
        || path.StartsWith("/api/v1/runtime/", StringComparison.Ordinal)
        || path.StartsWith("/api/v1/account/personal-voices/", StringComparison.Ordinal)
            && path.EndsWith("/synthesis-grant", StringComparison.Ordinal)
        || path == "/api/v1/tts/credential";
    /// <summary>
    /// Clears personal voices, the balance, every runtime and TTS credential, and all glossary
    /// dictionaries. It also cancels the glossary loop, which `StartGlossarySynchronization`
    /// replaces on its next call.
    /// </summary>
    private void ClearProtectedAccountState()
    {
        PersonalVoiceClient.Instance.Clear();
        BalanceSummary = null;
        glossarySyncCancellation?.Cancel();
        temporaryCredentials.Clear();
        lock (temporaryTtsCredentials)
            foreach (CommercialTemporaryCredentialManager manager in temporaryTtsCredentials.Values)
                manager.Clear();
        lock (glossaryResourceLock)
        {
            // These resources are decrypted with the current account/device
            // binding. A cross-account sign-in must not retain the prior
            // identity's ranking or output policy in memory.
            recognitionResources.Clear();
            glossaryEntries.Clear();
            glossaryEntriesByVersion.Clear();
        }
    }
    /// <summary>
    /// A device-protection marker header, present exactly once, decodes through the device
    /// identity. A repeated header makes `SingleOrDefault` throw `InvalidOperationException`. Plain
    /// bytes are accepted only when licensing is off and the descriptor lists no protection.
    /// </summary>
    private byte[] DecodeResourceResponse(RecognitionResourceDescriptor descriptor,
        HttpResponseMessage response, byte[] bytes)
    {
        if (response.Headers.TryGetValues("X-Echo-Resource-Protection", out IEnumerable<string>? values)
            && values.SingleOrDefault() == "echo-device-v1")
            return deviceIdentity.Decode(descriptor, bytes);
        // Every licensed deployment uses the interoperable device-bound wrapper.
        // A plaintext response is only acceptable when licensing is disabled
        // and the descriptor did not advertise required protection.
        if (Config.LicensingRequired || descriptor.Protection.Length > 0)
            throw new InvalidDataException("商业词库资源必须经过加密保护。");
        return bytes;
    }
    /// <summary>
    /// Sends only when enabled and holding a token. Codes are sanitized first. The fingerprint is
    /// the first 24 lowercase hex characters of a SHA-256 of "operation|category|code". Latency is
    /// clamped to 0–3,600,000 ms, so -5 becomes 0. Failures are swallowed.
    /// </summary>
    public async Task ReportErrorAsync(
        string operation,
        string category,
        string errorCode,
        long latencyMilliseconds = 0,
        CancellationToken cancellationToken = default)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(DeviceToken))
            return;
        operation = SafeCode(operation, "client");
        category = SafeCode(category, "unknown");
        errorCode = SafeCode(errorCode, "unknown");
        string version = utils.AppVersion.Display;
        string fingerprint = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{operation}|{category}|{errorCode}")))[..24].ToLowerInvariant();
        using HttpRequestMessage? request = Authorized(HttpMethod.Post, "api/v1/diagnostics/errors", new
        {
            operation,
            category,
            errorCode,
            latencyMilliseconds = Math.Clamp(latencyMilliseconds, 0L, 3_600_000L),
            appVersion = version,
            fingerprint
        });
        if (request is null)
            return;
        try
        {
            using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Diagnostics are explicitly best-effort and never interrupt recognition.
        }
    }

    /// <summary>
    /// Throws when disabled, when no token exists, and on any failure status. The request goes
    /// through `Authorized` directly, so there is no 401 refresh.
    /// </summary>
    public async Task SubmitCaptionFeedbackAsync(
        CaptionFeedbackSubmission submission,
        CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            throw new InvalidOperationException("当前版本未连接反馈后台。");
        using HttpRequestMessage request = Authorized(
            HttpMethod.Post, "api/v1/caption-feedback", submission)
            ?? throw new InvalidOperationException("请先激活软件再提交纠错。");
        using HttpResponseMessage response = await client.SendAsync(
            request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"纠错提交失败（HTTP {(int)response.StatusCode}）。请稍后重试。");
    }
    /// <summary>
    /// Asks the server for fresh credentials of the current runtime. It throws if no runtime is
    /// held, and attaches the status code to the failure. An empty or malformed body becomes an
    /// `InvalidDataException`.
    /// </summary>
    private async Task<RuntimeCredentialBundle> RefreshTemporaryCredentialsAsync(CancellationToken cancellationToken)
    {
        string runtimeId = sessionId
            ?? throw new InvalidOperationException("当前没有可刷新的运行会话。");
        using var request = Authorized(HttpMethod.Post,
            $"api/v1/runtime/{Uri.EscapeDataString(runtimeId)}/credentials/refresh")
            ?? throw new InvalidOperationException("请先激活软件。");
        using var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"临时凭证刷新失败（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
        try
        {
            return await response.Content.ReadFromJsonAsync<RuntimeCredentialBundle>(cancellationToken)
                ?? throw new InvalidDataException("临时凭证刷新响应无效。");
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
        {
            throw new InvalidDataException("临时凭证刷新响应格式异常。", exception);
        }
    }
    /// <summary>
    /// Fetches credentials for one TTS model, independent of any recognition runtime. It throws for
    /// a blank model id, a missing token, a failure status or an empty body.
    /// </summary>
    private async Task<RuntimeCredentialBundle> FetchStandaloneTtsCredentialsAsync(
        string modelId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(modelId))
            throw new InvalidOperationException("尚未选择可用音色。");
        using var request = Authorized(
            HttpMethod.Post,
            "api/v1/tts/credential?modelId=" + Uri.EscapeDataString(modelId))
            ?? throw new InvalidOperationException("请先激活软件。");
        using var response = await client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"TTS 临时凭证获取失败（HTTP {(int)response.StatusCode}）。");
        return await response.Content.ReadFromJsonAsync<RuntimeCredentialBundle>(cancellationToken)
            ?? throw new InvalidDataException("TTS 临时凭证响应无效。");
    }

    // Releases the server-side concurrency token when the local service cannot safely start.
    private async Task CancelPreparedRuntimeAsync(string runtimeId, CancellationToken cancellationToken)
    {
        // Sends the runtime id in the stop body and ignores both the reply and any network or
        // cancellation failure.
        using var request = Authorized(HttpMethod.Post, "api/v1/metering/stop",
            new { sessionId = runtimeId });
        if (request is null)
            return;
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
        }
    }
    /// <summary>
    /// Waits first, then sends one heartbeat, for as long as a runtime is held. On a failed
    /// heartbeat it stops recognition through the external callback or the dispatcher, then sends a
    /// best-effort stop and clears local state if a runtime remains. The `finally` disposes the
    /// cancellation source only when no runtime remains and it was not cancelled, because
    /// `StopMeteringAsync` disposes a cancelled one itself.
    /// </summary>
    private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && sessionId is not null)
            {
                // The delay uses the injected time provider, so a fake clock can drive heartbeats.
                await Task.Delay(HeartbeatInterval, timeProvider, cancellationToken);
                string? heartbeatRuntime = sessionId;
                if (heartbeatRuntime is null)
                    return;
                if (!await SendHeartbeatOnceAsync(heartbeatRuntime, cancellationToken))
                {
                    using var stopTrace = utils.RecognitionStopTrace.Begin(
                        "metering_heartbeat", lastHeartbeatStopReason);
                    utils.RecognitionStopTrace.Record(
                        "heartbeat_stop", heartbeatRuntime, $"remaining={RemainingSeconds}");
                    Func<Task>? externalStop = ExternalRecognitionStopAsync;
                    if (externalStop is not null)
                        await externalStop();
                    else
                        await StopRecognitionOnDispatcher();
                    // Read again after the recognition stop, because that stop may already have
                    // cleared the runtime.
                    string? failedRuntime = sessionId;
                    if (failedRuntime is not null)
                    {
                        await SendStopBestEffortAsync(
                            failedRuntime, CancellationToken.None);
                        ClearLocalRuntime(failedRuntime);
                    }
                    return;
                }
            }
        }
        finally
        {
            heartbeatTask = null;
            if (sessionId is null && heartbeatCancellation?.IsCancellationRequested != true)
            {
                heartbeatCancellation?.Dispose();
                heartbeatCancellation = null;
            }
        }
    }
    // Kept out of RunHeartbeatAsync so that the loop itself names no WPF type.
    private static Task StopRecognitionOnDispatcher() =>
        Application.Current.Dispatcher.InvokeAsync(
            () => Translator.RecognitionController.StopRecognitionAsync(true)).Task;
    /// <summary>
    /// Single-line status string combining runtime id ("none" when absent), last outcome, last
    /// confirmed contact time in round-trip format, and stop reason.
    /// </summary>
    internal string MeteringDiagnostics =>
        $"runtime={sessionId ?? "none"};outcome={lastHeartbeatOutcome};" +
        $"lastConfirmed={lastSuccessfulMeteringContactUtc:O};stopReason={lastHeartbeatStopReason}";
    /// <summary>
    /// Clears only when the given id is still current, ignoring case, so a newer runtime started
    /// meanwhile is left alone.
    /// </summary>
    private void ClearLocalRuntime(string runtimeId)
    {
        if (string.Equals(sessionId, runtimeId, StringComparison.OrdinalIgnoreCase))
        {
            sessionId = null;
            temporaryCredentials.Clear();
            heartbeatCancellation?.Cancel();
            billingAvailability.Reset();
        }
    }
    /// <summary>
    /// Keeps at most one loop. A running or not-yet-cleared task means nothing is started. A
    /// leftover cancellation source is disposed before a new one is made.
    /// </summary>
    private void EnsureHeartbeat()
    {
        if (heartbeatTask is not null)
            return;
        if (heartbeatCancellation is not null)
        {
            heartbeatCancellation.Dispose();
            heartbeatCancellation = null;
        }
        heartbeatCancellation = new CancellationTokenSource();
        heartbeatTask = RunHeartbeatAsync(heartbeatCancellation.Token);
    }
    /// <summary>
    /// Applies the server policy to both recognition lanes and all cloud timeouts. Both translation
    /// lanes get the LLM timeout, and then the TTS part is applied.
    /// </summary>
    internal static void ApplyLocalPolicy(
        CommercialLocalPolicy policy, Setting settings)
    {
        foreach (RecognitionLaneSettings lane in new[]
        {
            settings.TeammateRecognition,
            settings.SelfRecognition
        })
        {
            lane.PreferredNameNormalizationEnabled = false;
            lane.ArabicNumberDisplay = policy.ArabicNumberDisplay;
        }
        settings.CloudAsrTimeoutSeconds = policy.AsrTimeoutSeconds;
        settings.CloudLlmTimeoutSeconds = policy.LlmTimeoutSeconds;
        settings.CloudTtsTimeoutSeconds = policy.TtsTimeoutSeconds;
        // Both translator endpoints use the same server-provided deadline.
        settings.TeammateTranslation.TimeoutSeconds = policy.LlmTimeoutSeconds;
        settings.SelfTranslation.TimeoutSeconds = policy.LlmTimeoutSeconds;
        ApplyTtsPolicy(policy, settings);
    }
    /// <summary>
    /// The policy model wins when non-blank. The user's voice is kept only if the user chose it,
    /// the model did not change, both values are non-blank, and the model survives among valid
    /// profiles. Profiles with an unknown protocol, or failing validation with `ArgumentException`,
    /// are dropped. The profile map is replaced only when at least one profile is valid.
    /// </summary>
    internal static void ApplyTtsPolicy(CommercialLocalPolicy policy, Setting settings)
    {
        string originalModel = settings.TtsModelId;
        string? originalVoice = settings.TtsVoiceId;
        string selectedModel = string.IsNullOrWhiteSpace(policy.TtsModelId)
            ? originalModel : policy.TtsModelId.Trim();
        bool retainUserVoice = settings.TtsVoiceUserSelected
            && originalModel.Equals(selectedModel, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(originalModel)
            && !string.IsNullOrWhiteSpace(originalVoice);
        settings.TtsPttLeadMs = policy.PreHoldMilliseconds;
        settings.TtsPttTailMs = policy.TailMilliseconds;
        settings.TtsAuditionText = policy.TtsAuditionText;
        settings.UseJapaneseKanaForTts = false;
        CommercialTtsRuntimeProfile[]? profiles = policy.TtsProfiles;
        if (profiles is { Length: > 0 })
        {
            var validProfiles = new Dictionary<string, TtsModelRuntimeProfile>(
                StringComparer.OrdinalIgnoreCase);
            foreach (CommercialTtsRuntimeProfile profile in profiles)
            {
                if (!Enum.TryParse(profile.Protocol, ignoreCase: true,
                    out TtsProtocol protocol))
                    continue;
                try
                {
                    var local = new TtsModelRuntimeProfile(
                        profile.ModelId, protocol, profile.VoiceId, profile.Format,
                        profile.SampleRate, profile.Bitrate, profile.Volume,
                        profile.SpeechRate, profile.Pitch, profile.Instructions);
                    TtsModelCapabilities.Validate(local);
                    validProfiles[local.ModelId] = local;
                }
                catch (ArgumentException)
                {
                    // Omit invalid provider entries rather than sending an
                    // unsupported request.
                }
            }
            // A user-selected voice remains authoritative when its model is
            // still part of the latest policy.
            if (retainUserVoice && validProfiles.TryGetValue(
                originalModel, out TtsModelRuntimeProfile? selectedProfile))
                validProfiles[originalModel] = selectedProfile with
                {
                    VoiceId = originalVoice!
                };
            else
                retainUserVoice = false;
            if (validProfiles.Count > 0)
                settings.TtsModelProfiles = validProfiles;
        }
        settings.TtsModelId = selectedModel;
        if (!retainUserVoice)
            settings.TtsVoiceUserSelected = false;
    }
    /// <summary>
    /// Trims, lowercases, keeps ASCII letters, digits, '-', '.' and '_', and cuts to 60 characters.
    /// For example, " Net Error/500 " becomes "neterror500", and "@@" becomes the fallback.
    /// </summary>
    private static string SafeCode(string value, string fallback)
    {
        string code = new(value.Trim().ToLowerInvariant()
            .Where(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_')
            .Take(60).ToArray());
        return code.Length > 0 ? code : fallback;
    }
    /// <summary>
    /// The balance is replaced only when one is supplied. The remaining seconds are always set, and
    /// the event is always raised.
    /// </summary>
    private void SetRemaining(long value, AccountBalanceSummary? balance = null)
    {
        if (balance is not null)
            BalanceSummary = balance;
        RemainingSeconds = value;
        RemainingChanged?.Invoke(value);
    }
    /// <summary>
    /// Without a public key, a manifest passes only when licensing is not required. The signed text
    /// is version, minimum version, uppercase hash and lowercase force flag, joined by "\n", for
    /// example "2.1.0\n2.0.0\nAB12…\ntrue". It is checked with RSA PKCS#1 v1.5 over SHA-256, and an
    /// invalid base64 signature throws `FormatException`.
    /// </summary>
    private bool VerifyManifest(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(Config.UpdatePublicKeyPem))
            return !Config.LicensingRequired;
        string message = $"{manifest.Version}\n{manifest.MinimumVersion}\n{manifest.Sha256.ToUpperInvariant()}\n" +
            manifest.ForceUpdate.ToString().ToLowerInvariant();
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(Config.UpdatePublicKeyPem);
        return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(manifest.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    /// <summary>
    /// Reads the JSON beside the executable with case-insensitive names and throws if the file is
    /// missing. It then requires licensing on, an absolute address that is HTTPS or an allowed
    /// local endpoint, and a non-blank update key. Any failure refuses startup.
    /// </summary>
    private static CommercialConfig LoadConfig()
    {
        string path = Path.Combine(InstallDirectory, "gamevoice-server.json");
        if (!File.Exists(path))
            throw new InvalidDataException("商业版配置文件缺失，软件已拒绝启动。");
        CommercialConfig config = JsonSerializer.Deserialize<CommercialConfig>(
                File.ReadAllText(path),
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                })
            ?? new CommercialConfig("http://localhost:5080", false, "", false, "", "stable");
        DevelopmentClientEnvironmentGuard.Validate(config);
        if (!config.LicensingRequired
            || !Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out Uri? endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps
                && !DevelopmentClientEnvironmentGuard.IsLocalBetaEndpoint(endpoint)
            || string.IsNullOrWhiteSpace(config.UpdatePublicKeyPem))
        {
            throw new InvalidDataException("商业版配置无效，软件已拒绝启动。");
        }
        return config;
    }
    /// <summary>
    /// Hashes the registry machine GUID, or machine name plus OS version when the GUID is absent,
    /// with a fixed prefix. The result is a 64-character uppercase hex string that is stable for
    /// one installation.
    /// </summary>
    private static string MachineFingerprint()
    {
        string? machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString();
        string basis = string.IsNullOrWhiteSpace(machineGuid)
            ? $"{Environment.MachineName}|{Environment.OSVersion.Version}"
            : machineGuid;
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("GameVoiceCN/device/v1|" + basis)));
    }
    /// <summary>
    /// Cancels every background loop and usage flushing, releases the lease and credential
    /// managers, disposes the gates and the HTTP client, and clears the session locally. No stop
    /// request is sent to the server.
    /// </summary>
    public void Dispose()
    {
        usageReportingCancellation.Cancel();
        Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
        clientSyncCancellation?.Cancel();
        clientSyncCancellation?.Dispose();
        glossarySyncCancellation?.Cancel();
        glossarySyncCancellation?.Dispose();
        glossarySyncTask = null;
        glossarySyncCancellation = null;
        heartbeatCancellation?.Cancel();
        heartbeatCancellation?.Dispose();
        heartbeatTask = null;
        heartbeatCancellation = null;
        sessionId = null;
        temporaryCredentials.Dispose();
        lock (temporaryTtsCredentials)
        {
            foreach (CommercialTemporaryCredentialManager manager in temporaryTtsCredentials.Values)
                manager.Dispose();
            temporaryTtsCredentials.Clear();
        }
        ttsCredentialGate.Dispose();
        bootstrapRefreshGate.Dispose();
        productRefreshGate.Dispose();
        glossarySyncGate.Dispose();
        meterGate.Dispose();
        client.Dispose();
    }

    /// <summary>
    /// The bearer is the account access token, else the stored device token. The owner is
    /// "account:&lt;id&gt;" when an account id exists, else the lowercased account email, else a
    /// hash of the bearer or "signed-out". The installation fingerprint is always appended, for
    /// example "account:42|installation:&lt;hex&gt;".
    /// </summary>
    private (string Owner, string? Bearer) UsageIdentity
    {
        get
        {
            string? bearer = AccountCredential?.GetValueOrDefault("accessToken")
                ?? credentials.Load(ActiveCredentialName)?.GetValueOrDefault(
                    "deviceToken");
            string? accountId = AccountCredential?.GetValueOrDefault("accountId");
            string owner;
            if (accountId is { Length: > 0 })
                owner = $"account:{accountId}";
            else
            {
                string? accountEmail = AccountCredential?.GetValueOrDefault("email");
                owner = accountEmail is { Length: > 0 }
                    ? $"account-email:{accountEmail.Trim().ToLowerInvariant()}"
                    : $"device-token:{UsageOutbox.Hash(bearer ?? "signed-out")}";
            }
            return (owner + "|installation:" + MachineFingerprint(), bearer);
        }
    }

    /// <summary>
    /// Owner and runtime id are captured once, so every report from this recorder goes to the
    /// identity current when it was created, even after a sign-in change. Returns null when
    /// disabled or without a bearer. A report without a runtime id gets the captured one, and
    /// complete reports trigger a flush.
    /// </summary>
    internal Func<ClientUsageReport, bool, Task>? CreateUsageRecorder()
    {
        if (!Enabled)
            return null;
        (string owner, string? bearer) = UsageIdentity;
        if (string.IsNullOrWhiteSpace(bearer))
            return null;
        string? runtime = ActiveRuntimeId;
        return async (report, complete) =>
        {
            await usageOutbox.SaveAsync(owner,
                report with { RuntimeId = report.RuntimeId ?? runtime }, complete);
            if (complete)
                ScheduleUsageFlush();
        };
    }

    /// <summary>
    /// Skips when disabled, disposing, inside the back-off window, or when another flush holds the
    /// flag. The flush runs on the thread pool for the owner captured now. Each upload is skipped
    /// while a different identity is signed in. A failure status, an unconfirmed reply or any
    /// listed exception pushes the next attempt one minute out.
    /// </summary>
    private void ScheduleUsageFlush()
    {
        if (!Enabled || usageReportingCancellation.IsCancellationRequested
            || timeProvider.GetUtcNow().UtcTicks
                < Interlocked.Read(ref usageRetryAfterTicks)
            || Interlocked.CompareExchange(
                ref usageFlushRunning, 1, 0) != 0)
            return;
        string owner = UsageIdentity.Owner;
        _ = Task.Run(async () =>
        {
            try
            {
                await usageOutbox.FlushAsync(owner, async (report, token) =>
                {
                    (string currentOwner, string? bearer) = UsageIdentity;
                    if (currentOwner != owner || string.IsNullOrWhiteSpace(bearer))
                        return false;
                    using var request = new HttpRequestMessage(
                        HttpMethod.Post, "api/v1/usage/events");
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer", bearer);
                    request.Content = JsonContent.Create(report);
                    using HttpResponseMessage response = await client.SendAsync(
                        request, token);
                    if (!response.IsSuccessStatusCode)
                    {
                        Interlocked.Exchange(ref usageRetryAfterTicks,
                            timeProvider.GetUtcNow().AddMinutes(1).UtcTicks);
                        return false;
                    }
                    using JsonDocument document = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync(token));
                    JsonElement root = document.RootElement;
                    // A report counts as delivered only when the reply has `recorded` true and
                    // echoes the same usage event id. Anything else leaves it in the outbox.
                    bool recorded = root.TryGetProperty("recorded", out JsonElement value)
                        && value.ValueKind == JsonValueKind.True
                        && root.TryGetProperty("usageEventId", out JsonElement id)
                        && id.ValueKind == JsonValueKind.String
                        && id.GetString() == report.UsageEventId;
                    if (!recorded)
                        Interlocked.Exchange(ref usageRetryAfterTicks,
                            timeProvider.GetUtcNow().AddMinutes(1).UtcTicks);
                    return recorded;
                }, usageReportingCancellation.Token);
            }
            catch (Exception exception) when (exception is HttpRequestException
                or IOException or JsonException or OperationCanceledException
                or ObjectDisposedException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception
                or System.Security.Cryptography.CryptographicException)
            {
                Interlocked.Exchange(ref usageRetryAfterTicks,
                    timeProvider.GetUtcNow().AddMinutes(1).UtcTicks);
                utils.DiagnosticLog.Warning(
                    "usage-report",
                    "成本待传保留，将在联网后重试；错误=" + exception.GetType().Name);
            }
            finally
            {
                // Always released, so a failed flush does not block later ones.
                Interlocked.Exchange(ref usageFlushRunning, 0);
            }
        });
    }

    /// <summary>
    /// Records one credential-free recognition/translation cost interval without
    /// being able to change the user flow if the optional telemetry request fails.
    /// </summary>
    public async Task ReportUsageAsync(
        ClientUsageReport report, CancellationToken cancellationToken = default)
    {
        try
        {
            // Skips when disabled. Missing ids get a new GUID in "N" form, 32 hex digits with no
            // dashes, and missing times get the current provider time. The report is then queued
            // as complete; failures are only logged.
            if (!Enabled)
                return;
            await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
            Func<ClientUsageReport, bool, Task>? recorder = CreateUsageRecorder();
            if (recorder is not null)
                await recorder(report with
                {
                    UsageEventId = report.UsageEventId ?? Guid.NewGuid().ToString("N"),
                    OccurredAt = report.OccurredAt ?? timeProvider.GetUtcNow()
                }, true);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or InvalidOperationException or TaskCanceledException or IOException
            or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or System.ComponentModel.Win32Exception)
        {
            // Costing is best-effort and must never interrupt recognition or translation.
            utils.DiagnosticLog.Warning(
                "usage-report",
                $"成本记录回传异常；操作={report.Operation}；" +
                $"错误={exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Returns an empty list when disabled or when the server answers 404. Other failure statuses
    /// throw, and a bad body becomes an `InvalidDataException`.
    /// </summary>
    public async Task<IReadOnlyList<CommercialTtsVoiceOption>> LoadTtsVoicesAsync(
        CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return [];
        await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/tts/voices", null,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return [];
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"语音角色服务暂时不可用（HTTP {(int)response.StatusCode}）。");
        try
        {
            return await response.Content.ReadFromJsonAsync<CommercialTtsVoiceOption[]>(cancellationToken) ?? [];
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new InvalidDataException("语音角色服务返回了无法识别的数据。", exception);
        }
    }

    /// <summary>
    /// Stores the fetched list, even an empty one, then replaces the in-process catalogue. Each
    /// voice is expanded once per model it lists, or once for the fixed default model when it lists
    /// none; a voice with models [a, b] gives two descriptors. A blank gender gets a placeholder.
    /// Listed failures return false and keep the old catalogue.
    /// </summary>
    public async Task<bool> RefreshManagedTtsVoiceCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<CommercialTtsVoiceOption> voices = await LoadTtsVoicesAsync(cancellationToken);
            await ttsVoiceCatalogCache.StoreAsync(voices, DateTimeOffset.UtcNow, cancellationToken);
            AlibabaTtsModelCatalog.ReplaceManagedQwenAudioVoiceCatalog(voices.SelectMany(
                voice => (voice.Models is { Length: > 0 } ? voice.Models
                    : ["qwen-audio-3.0-tts-flash"]).Select(modelId =>
                    new ManagedTtsVoiceDescriptor(modelId, new TtsVoiceDescriptor(voice.VoiceId,
                        voice.DisplayName,
                        string.IsNullOrWhiteSpace(voice.Gender) ? "未知" : voice.Gender,
                        new HashSet<string>(voice.Languages, StringComparer.OrdinalIgnoreCase),
                        voice.Style)))));
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or InvalidDataException or InvalidOperationException or TaskCanceledException)
        {
            utils.DiagnosticLog.Warning(
                "tts-catalog",
                "后台音色目录刷新失败；错误=" + exception.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// An empty or missing snapshot leaves the catalogue untouched. A live refresh, in contrast,
    /// replaces it even with an empty list.
    /// </summary>
    private void ApplyCachedTtsVoiceCatalog()
    {
        CommercialTtsVoiceOption[] snapshot = ttsVoiceCatalogCache.Load();
        if (snapshot.Length == 0)
            return;
        AlibabaTtsModelCatalog.ReplaceManagedQwenAudioVoiceCatalog(snapshot.SelectMany(
            voice => (voice.Models is { Length: > 0 } ? voice.Models
                : ["qwen-audio-3.0-tts-flash"]).Select(modelId =>
                new ManagedTtsVoiceDescriptor(modelId, new TtsVoiceDescriptor(voice.VoiceId,
                    voice.DisplayName,
                    string.IsNullOrWhiteSpace(voice.Gender) ? "未知" : voice.Gender,
                    new HashSet<string>(voice.Languages, StringComparer.OrdinalIgnoreCase),
                    voice.Style)))));
    }
}
