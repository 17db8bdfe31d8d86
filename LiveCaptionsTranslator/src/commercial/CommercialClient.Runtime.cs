using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

public sealed partial class CommercialClient
{
    // A licence request refused with 401 or 403 after the account refresh: the session itself is
    // no longer accepted.
    private const string SessionRejectedCode = "session_rejected";
    // While another device still recognises, the runtime is asked for again at this pace, at most
    // for the wait limit: that session ends when the device stops or its heartbeat grace runs out.
    internal static readonly TimeSpan ConcurrentSessionPollInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan ConcurrentSessionWaitLimit = TimeSpan.FromMinutes(2);

    public static string EditionLabel =>
        string.Equals(Instance.Config.UpdateChannel, "stable", StringComparison.OrdinalIgnoreCase)
            ? "正式版" : "公测版";

    /// <summary>
    /// A session that is still stored can be restored by signing in again. Once the server refused
    /// its refresh, the session was deleted and only the sign-in gate is left.
    /// </summary>
    public bool CanRecoverActivation => HasAccountSession;

    public void ClearAccountSession()
    {
        transientAccountCredential = null;
        credentials.Delete(AccountCredentialName);
        RemainingSeconds = 0;
        ClearProtectedAccountState();
        RemainingChanged?.Invoke(0);
    }

    /// <summary>
    /// Asks the licence service for the current licence. Failures are returned, not thrown: an
    /// unreachable service, a server error or throttling is ServerUnavailable, any other refusal
    /// Failed, and a device without a token NotConfigured.
    /// </summary>
    public async Task<CommercialLicense> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return new CommercialLicense(null, "development", await GetStatusAsync(cancellationToken));
        if (string.IsNullOrWhiteSpace(DeviceToken) && !IsDevelopmentManagedRuntime)
            return new CommercialLicense(CommercialOutcome.NotConfigured, "signed_out", null);
        try
        {
            await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
            (HttpResponseMessage response, bool authenticationRejected) = await SendAuthorizedCoreAsync(
                HttpMethod.Get, "api/v1/licenses/status", null,
                HttpCompletionOption.ResponseContentRead, cancellationToken);
            using (response)
            {
                // A refresh endpoint that could not be reached leaves the licence unknown; only an
                // answer of the service itself decides it.
                if (authenticationRejected || IsServiceOutage(response.StatusCode))
                    return new CommercialLicense(CommercialOutcome.ServerUnavailable,
                        $"http_{(int)response.StatusCode}", null);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return new CommercialLicense(CommercialOutcome.Failed, SessionRejectedCode, null);
                if (!response.IsSuccessStatusCode)
                    return new CommercialLicense(CommercialOutcome.Failed,
                        $"http_{(int)response.StatusCode}", null);
                LicenseReply reply = await response.Content.ReadFromJsonAsync<LicenseReply>(cancellationToken)
                    ?? throw new JsonException("Empty licence response.");
                SetRemaining(reply.RemainingSeconds, reply.Balance);
                return new CommercialLicense(null,
                    string.IsNullOrWhiteSpace(reply.Status) ? reply.Valid ? "active" : "inactive" : reply.Status,
                    reply);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new CommercialLicense(CommercialOutcome.ServerUnavailable, "network", null);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return new CommercialLicense(CommercialOutcome.Failed, "invalid_reply", null);
        }
    }

    /// <summary>
    /// The licence check before listening. An unreachable service throws CommercialException;
    /// every answer is returned and judged by CheckAudioStatusAsync. With a usable licence, the
    /// active game's recognition resources are adopted from the cache, or their manifest is
    /// returned as AudioConfigFile so they can be installed first. A manifest that cannot be read
    /// does not stop the start: the runtime brings its own resources.
    /// </summary>
    public async Task<CommercialLicense> EnsureLicenseAsync(
        string? gameId = null, CancellationToken cancellationToken = default)
    {
        CommercialLicense license = await GetLicenseAsync(cancellationToken);
        if (license.Outcome == CommercialOutcome.ServerUnavailable)
            throw LicenseServiceUnavailable();
        if (!Enabled || !HasUsableLocalTrust(license))
            return license;
        gameId ??= Translator.Setting?.ActiveGame ?? "";
        try
        {
            if (!await LoadCachedGlossaryResourcesAsync(gameId, cancellationToken))
                return license with
                {
                    AudioConfigFile = await FetchGlossaryManifestAsync(gameId, cancellationToken)
                };
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or InvalidDataException or JsonException or NotSupportedException or InvalidOperationException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            utils.DiagnosticLog.Warning("glossary-sync",
                "识别资源清单读取失败，继续使用本地资源；错误=" + exception.GetType().Name);
        }
        return license;
    }

    /// <summary>
    /// Decides from a fresh licence answer whether listening may start. A refused session asks
    /// for a new sign-in (Recover); an inactive licence or an empty balance asks for a top-up or
    /// a key. An unreachable service throws CommercialException.
    /// </summary>
    public async Task<CommercialAudioStatus> CheckAudioStatusAsync(
        CancellationToken cancellationToken = default)
    {
        CommercialLicense license = await GetLicenseAsync(cancellationToken);
        if (license.Outcome == CommercialOutcome.ServerUnavailable)
            throw LicenseServiceUnavailable();
        if (HasUsableLocalTrust(license))
            return new CommercialAudioStatus(true, false, null, "");
        if (license.Code == SessionRejectedCode)
            return new CommercialAudioStatus(false, true, ActivationStatusFailureAction.Recover,
                "账号登录状态已失效，请重新登录后再开始识别。");
        ActivationStatusFailureAction action =
            ActivationDialogFlow.ResolveStatusFailure(UsesDevelopmentRuntimeToken);
        return new CommercialAudioStatus(false,
            action == ActivationStatusFailureAction.ShowCardDialog, action,
            action == ActivationStatusFailureAction.ReportDevelopmentRuntimeUnavailable
                ? "本机开发运行服务不可用，请先启动开发后台。"
                : license.Reply is { Valid: true }
                    ? "账号可用时长已用完，请充值或兑换卡密后再开始识别。"
                    : "当前账号没有可用授权，请充值或兑换卡密后再开始识别。");
    }

    /// <summary>
    /// The server answered and said the licence is not valid.
    /// </summary>
    public static bool IsAuthoritativeInactive(CommercialLicense status) =>
        status.Outcome is null && status.Reply is { Valid: false };

    /// <summary>
    /// The server answered with a valid licence that still has time, for the token this device
    /// holds.
    /// </summary>
    public bool HasUsableLocalTrust(CommercialLicense status) =>
        status.Outcome is null && status.Reply is { Valid: true, RemainingSeconds: > 0 }
        && !string.IsNullOrWhiteSpace(DeviceToken);

    /// <summary>
    /// Server errors, 408 and 429: the service was out or throttled and judged nothing.
    /// </summary>
    private static bool IsServiceOutage(HttpStatusCode status) =>
        (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    private static CommercialException LicenseServiceUnavailable() =>
        new("无法连接授权服务，请检查网络后重试。");

    /// <summary>
    /// Asks the server for a recognition runtime and takes over what it grants: the runtime id,
    /// the recognition and translation profiles, the temporary credentials, the local policy and
    /// the game's recognition resources. Metering is not started here; StartMeteringAsync
    /// activates the runtime. A runtime that cannot be used locally is released at once.
    /// </summary>
    public async Task PrepareRuntimeAsync(
        string gameId,
        string teammateLanguage,
        string translationStyleId,
        string pronunciationMode,
        string selfLanguage,
        string teammateTargetLanguage,
        string selfTargetLanguage,
        bool waitForConcurrentSession = false,
        Action<int>? onWaitingForConcurrentSession = null,
        CancellationToken cancellationToken = default)
    {
        if (!Enabled)
            return;
        // Only one runtime is held at a time; one left over from an earlier start is released.
        if (sessionId is not null)
            await StopMeteringAsync();
        await EnsureDevelopmentDeviceTokenAsync(cancellationToken);
        var body = new
        {
            gameId,
            teammateLanguage,
            translationStyleId,
            pronunciationMode,
            selfLanguage,
            teammateTargetLanguage,
            selfTargetLanguage,
            appVersion = utils.AppVersion.Display
        };
        DateTimeOffset waitStarted = timeProvider.GetUtcNow();
        RuntimePrepareReply reply;
        for (int attempt = 1; ; attempt++)
        {
            reply = await RequestRuntimeAsync(body, cancellationToken);
            if (reply.Success && !string.IsNullOrWhiteSpace(reply.RuntimeId))
                break;
            // The server does not end the other device's session; the wait only asks again until
            // that session is gone.
            if (reply.Reason != "concurrent_device")
                throw new RecognitionStartFailureException(
                    reply.Reason ?? "runtime_rejected", RecognitionRefusalMessage(reply.Reason));
            if (!waitForConcurrentSession)
                throw new ConcurrentRecognitionException();
            if (timeProvider.GetUtcNow() - waitStarted >= ConcurrentSessionWaitLimit)
                throw new RecognitionStartFailureException(
                    "concurrent_device", "另一台电脑仍在识别，等待已超时，请稍后重试。");
            onWaitingForConcurrentSession?.Invoke(attempt);
            await Task.Delay(ConcurrentSessionPollInterval, timeProvider, cancellationToken);
        }
        string runtimeId = reply.RuntimeId!;
        try
        {
            // Recognition cannot run without a profile and a credential for it.
            if (reply.RecognitionProfiles is not { Length: > 0 } || reply.Credentials is not { Length: > 0 })
                throw new InvalidDataException("服务器返回的识别运行配置不完整。");
            recognitionProfiles = reply.RecognitionProfiles;
            translationProfiles = reply.TranslationProfiles ?? [];
            temporaryCredentials.Replace(new RuntimeCredentialBundle(runtimeId,
                reply.TemporaryKeyTtlSeconds, reply.RefreshBeforeExpirySeconds, reply.Credentials));
            SetRemaining(reply.RemainingSeconds);
            // Like the TTS policy, only the process-wide instance writes the global settings.
            if (ReferenceEquals(this, Instance) && reply.LocalPolicy is not null)
                ApplyLocalPolicy(reply.LocalPolicy, Translator.Setting);
            await PrepareRuntimeGlossaryAsync(gameId, reply.RecognitionResources, cancellationToken);
            sessionId = runtimeId;
        }
        catch
        {
            recognitionProfiles = [];
            translationProfiles = [];
            temporaryCredentials.Clear();
            await CancelPreparedRuntimeAsync(runtimeId, CancellationToken.None);
            throw;
        }
    }

    private async Task<RuntimePrepareReply> RequestRuntimeAsync(
        object body, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/runtime/prepare", body,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        RuntimePrepareReply? reply = await ReadJsonOrNullAsync<RuntimePrepareReply>(
            response, cancellationToken);
        // A refusal carries its reason in the body; an error without one is a failed request. A
        // body claiming success on an error status is not trusted.
        if (reply is null)
            throw response.IsSuccessStatusCode
                ? new InvalidDataException("运行配置响应无效。")
                : new HttpRequestException(
                    $"无法准备识别运行环境（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
        return response.IsSuccessStatusCode ? reply : reply with { Success = false };
    }

    internal static string RecognitionRefusalMessage(string? reason) => reason switch
    {
        "no_balance" => "识别时长已经用完。",
        "runtime_expired" => "识别会话已过期，请重新开始识别。",
        "concurrent_device" => "此账号正在另一台电脑上识别。",
        _ => "无法启动识别计时，请检查授权和网络。"
    };

    /// <summary>
    /// The cached resources are adopted first, then the runtime's own set replaces them when it is
    /// newer. A failure keeps whatever was adopted: the glossary improves captions but does not
    /// decide whether recognition may start.
    /// </summary>
    private async Task PrepareRuntimeGlossaryAsync(string gameId,
        RecognitionResourceDescriptor[]? resources, CancellationToken cancellationToken)
    {
        try
        {
            await LoadCachedGlossaryResourcesAsync(gameId, cancellationToken);
            if (resources is { Length: > 0 })
                await InstallGlossaryResourcesAsync(new ClientGlossaryManifest(
                    3, resources[0].ConfigVersion, gameId, resources), null, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or JsonException or NotSupportedException or CryptographicException)
        {
            utils.DiagnosticLog.Warning("glossary-sync",
                "运行时词库资源准备失败，继续使用已采用缓存；错误=" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// The live bootstrap is preferred; offline the last valid snapshot stands in. When the game is
    /// in the catalogue, its cached recognition resources are adopted and their synchronisation
    /// is started.
    /// </summary>
    private async Task<ClientBootstrapReply?> LoadBootstrapForGameAsync(
        string gameId, CancellationToken cancellationToken)
    {
        ClientBootstrapReply? bootstrap;
        try
        {
            bootstrap = await RefreshBootstrapAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or JsonException or NotSupportedException or InvalidOperationException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            utils.DiagnosticLog.Warning("client-sync",
                "服务器配置读取失败，使用本地快照；错误=" + exception.GetType().Name);
            bootstrap = await LoadCachedBootstrapAsync(cancellationToken);
        }
        if (bootstrap?.Games.Any(game => game.Id.Equals(gameId, StringComparison.OrdinalIgnoreCase)) == true)
        {
            await LoadCachedGlossaryResourcesAsync(gameId, cancellationToken);
            StartGlossarySynchronization(gameId);
        }
        return bootstrap;
    }

    /// <summary>
    /// Fetches the game's glossary manifest and installs what it lists. Returns false when there
    /// is nothing to adopt: no token, no glossary for the game, or another owner signed in
    /// meanwhile.
    /// </summary>
    private async Task<bool> SynchronizeGlossaryResourcesAsync(
        string gameId, CancellationToken cancellationToken)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(DeviceToken))
            return false;
        ClientGlossaryManifest? manifest = await FetchGlossaryManifestAsync(gameId, cancellationToken);
        return manifest is not null
            && await InstallGlossaryResourcesAsync(manifest, null, cancellationToken);
    }

    /// <summary>
    /// Null when the game has no glossary (404). Any manifest that fails the three-language rules
    /// is refused.
    /// </summary>
    private async Task<ClientGlossaryManifest?> FetchGlossaryManifestAsync(
        string gameId, CancellationToken cancellationToken)
    {
        if (!IsSafeGlossaryId(gameId))
            return null;
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/client/glossary-manifest/" + Uri.EscapeDataString(gameId),
            null, HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"词库清单同步失败（HTTP {(int)response.StatusCode}）。");
        ClientGlossaryManifest? manifest = await response.Content
            .ReadFromJsonAsync<ClientGlossaryManifest>(cancellationToken);
        return ValidGlossaryManifest(manifest, gameId)
            ? manifest
            : throw new InvalidDataException("词库清单不是完整的 schema 3 三语资源。");
    }

    /// <summary>
    /// Each listed resource comes from the protected cache or is downloaded, decoded and stored.
    /// The set is adopted only when all three documents are valid and the signed-in owner did not
    /// change meanwhile. Installs run one at a time. Progress goes from 0 to 100.
    /// </summary>
    internal async Task<bool> InstallGlossaryResourcesAsync(ClientGlossaryManifest manifest,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (!ValidGlossaryManifest(manifest, manifest.GameId))
            throw new InvalidDataException("词库清单不是完整的 schema 3 三语资源。");
        await glossarySyncGate.WaitAsync(cancellationToken);
        try
        {
            string resourceOwner = deviceIdentity.Scope;
            var documents = new List<RecognitionResourceDocument>(manifest.Resources.Length);
            foreach (RecognitionResourceDescriptor descriptor in manifest.Resources)
            {
                documents.Add(await recognitionCache.LoadAsync(descriptor, cancellationToken)
                    ?? await DownloadGlossaryResourceAsync(descriptor, cancellationToken));
                progress?.Report(100.0 * documents.Count / manifest.Resources.Length);
            }
            if (!ValidGlossaryDocuments(manifest, documents))
                throw new InvalidDataException("词库资源内容不完整。");
            await recognitionCache.StoreManifestAsync(manifest, cancellationToken);
            if (resourceOwner != deviceIdentity.Scope)
                return false;
            AdoptGlossaryResources(documents);
            return true;
        }
        finally
        {
            glossarySyncGate.Release();
        }
    }

    private async Task<RecognitionResourceDocument> DownloadGlossaryResourceAsync(
        RecognitionResourceDescriptor descriptor, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(
            HttpMethod.Get, descriptor.DownloadPath.TrimStart('/'), null,
            HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"词库资源下载失败（HTTP {(int)response.StatusCode}）。");
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        try
        {
            // The cache checks the SHA-256 and the document against the descriptor before it
            // stores anything.
            return await recognitionCache.StoreAsync(
                    descriptor, DecodeResourceResponse(descriptor, response, bytes), cancellationToken)
                ?? throw new InvalidDataException("词库资源校验失败。");
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("词库资源解密失败。", exception);
        }
    }

    /// <summary>
    /// One metering heartbeat. True keeps recognition running: the server confirmed this runtime,
    /// or it could not be reached while the grace window since the last confirmation is still
    /// open. An answer that does not confirm the runtime stops at once, with the server's reason.
    /// </summary>
    private async Task<bool> SendHeartbeatOnceAsync(
        string runtimeId, CancellationToken cancellationToken)
    {
        MeterReply? result = null;
        bool answered;
        bool confirmed = false;
        try
        {
            using HttpResponseMessage response = await SendAuthorizedAsync(
                HttpMethod.Post, $"api/v1/runtime/{Uri.EscapeDataString(runtimeId)}/heartbeat",
                null, HttpCompletionOption.ResponseContentRead, cancellationToken);
            // Server errors and throttling are outages; every other status is the server's answer,
            // with or without a readable reply.
            answered = !IsServiceOutage(response.StatusCode);
            if (answered)
                result = await ReadJsonOrNullAsync<MeterReply>(response, cancellationToken);
            confirmed = response.IsSuccessStatusCode && result?.Active == true
                && string.Equals(result.SessionId, runtimeId, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            answered = false;
        }
        catch (InvalidOperationException)
        {
            // No token is left to send: the account was signed out under the running session.
            answered = true;
        }
        DateTimeOffset now = timeProvider.GetUtcNow();
        if (result is not null)
            SetRemaining(result.RemainingSeconds, result.Balance);
        if (confirmed)
        {
            lastSuccessfulMeteringContactUtc = now;
            billingAvailability.Start(now);
            lastHeartbeatOutcome = "confirmed";
            return true;
        }
        if (!answered && billingAvailability.IsWithinGrace(now))
        {
            lastHeartbeatOutcome = "unavailable_within_grace";
            return true;
        }
        lastHeartbeatOutcome = answered ? "rejected" : "unavailable";
        lastHeartbeatStopReason = answered
            ? result?.Reason is { Length: > 0 } reason ? reason : "heartbeat_rejected"
            : "heartbeat_unavailable";
        return false;
    }

    /// <summary>
    /// Null for a body that is empty or not the expected JSON, such as an error page.
    /// </summary>
    private static async Task<T?> ReadJsonOrNullAsync<T>(
        HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
