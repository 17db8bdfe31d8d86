/*
 * Sets up, checks and repairs a VoiceMeeter Banana audio environment: detecting the install,
 * installing it, mapping and hiding its driver endpoints, writing and verifying routes, and
 * restoring the earlier setup. Every public async method holds the disposable from
 * VoiceMeeterOperationGate.EnterAsync for its whole body. PrepareDriverEndpointsCoreAsync and
 * ConfigureCoreAsync do not enter the gate, so RepairAsync and ConfigureCoreAsync can chain them
 * while the gate is already held. All persistent state is the VoiceMeeterEnvironmentState in
 * setting.VoiceMeeterEnvironment; it is changed in place, assigned back and written with
 * setting.Save, and VoiceMeeterEnvironmentProgress.Current receives each stage change.
 * Configuration needs the Main, AUX and B1 endpoint IDs to be mapped before routes are written,
 * and the A1 and AUX→B1 signal checks to pass, before any success is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Instances hold three endpoint helper services, so the two Core methods and
/// RepairPinNamesIfNeededAsync share one set of helpers within a coordinator. The static helpers
/// near the end of the class work only on the Setting or state passed in.
/// </summary>
public sealed class VoiceMeeterEnvironmentCoordinator
{
    /// <summary>
    /// Resolves the Main input, AUX input and B1 endpoint IDs and names through a
    /// VoiceMeeterRemoteService; only PrepareDriverEndpointsCoreAsync uses it.
    /// </summary>
    private readonly VoiceMeeterEndpointMappingService mapper = new();
    /// <summary>
    /// Enumerates, enables, hides, re-hides and restores the VoiceMeeter virtual endpoints by
    /// instance ID.
    /// </summary>
    private readonly VbAudioEndpointStateService endpoints = new();
    /// <summary>
    /// Reports and repairs bad endpoint pin names. Inspect, Check and driver preparation all
    /// consult it.
    /// </summary>
    private readonly VoiceMeeterPinNameRepairService pinNames = new();

    /// <summary>
    /// Builds a read-only status report. This method never writes the setting or changes the stage;
    /// each flag is computed separately, so one failed check does not skip the rest.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentInspection> InspectAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // The token is checked once after the gate is acquired; after that it is only passed to
        // the route validation call.
        cancellationToken.ThrowIfCancellationRequested();

        bool installed = VoiceMeeterSetupService.FindBananaExecutable() is not null;
        // IsBananaRunning is only queried when the executable was found, so "not installed" always
        // reports as "not running" too.
        bool running = installed && VoiceMeeterSetupService.IsBananaRunning();

        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        using var enumerator = new MMDeviceEnumerator();
        // This set covers active render and capture endpoints together and compares IDs
        // case-insensitively, as AreMappedEndpointsActive does.
        HashSet<string> activeEndpointIds = enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active)
            .Select(device => device.ID)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A role counts as usable only when a full map exists and that stored ID is currently
        // active. Without a map, all three roles report unavailable.
        bool main = state.HasRequiredMap && activeEndpointIds.Contains(state.MainInputEndpointId);
        bool aux = state.HasRequiredMap && activeEndpointIds.Contains(state.AuxInputEndpointId);
        bool b1 = state.HasRequiredMap && activeEndpointIds.Contains(state.B1EndpointId);

        // Each name comes from the active endpoints of one flow only, so a headset ID stored for a
        // capture device resolves to null.
        string? headsetName = FindActiveDeviceName(setting.TtsOutputDeviceId, DataFlow.Render);
        string? microphoneName = FindActiveDeviceName(setting.MicrophoneDeviceId, DataFlow.Capture);
        // When Banana is not installed, the names are reported unhealthy without asking the repair
        // service.
        bool namesHealthy = installed && !pinNames.NeedsRepair();
        bool routeHealthy = false;
        // This message stays when the route is not read, so routeHealthy is false both for a
        // broken route and for a route that was never checked.
        string routeMessage = "Banana未运行或实体设备未选择，未读取线路。";
        // The route is read only when Banana is running and both physical devices resolve, because
        // validation needs their friendly names.
        if (running && headsetName is not null && microphoneName is not null)
        {
            using var remote = new VoiceMeeterRemoteService();
            VoiceMeeterRouteResult route = await remote.ValidateCurrentConfigurationAsync(
                headsetName,
                microphoneName,
                cancellationToken,
                setting.TtsOutputDeviceId).ConfigureAwait(false);
            routeHealthy = route.Success;
            routeMessage = route.Message;
        }

        // Produces one newline-separated line per check. The route line shows the validation
        // message only when the route is unhealthy.
        string summary = string.Join("\n",
            "Banana：" + (!installed ? "未安装" : running ? "已安装并运行" : "已安装但未运行"),
            "Main：" + (main ? "正常" : "不可用"),
            "AUX：" + (aux ? "正常" : "不可用"),
            "B1：" + (b1 ? "正常" : "不可用"),
            "端点名称：" + (namesHealthy ? "正常" : "需要检查"),
            "游戏耳机：" + (headsetName ?? "不可用或未选择"),
            "游戏麦克风：" + (microphoneName ?? "不可用或未选择"),
            "Banana线路：" + (routeHealthy ? "正常" : routeMessage));

        // Only the presence of the headset and microphone goes into the record; their names appear
        // only in the summary text.
        return new VoiceMeeterEnvironmentInspection(
            installed,
            running,
            main,
            aux,
            b1,
            headsetName is not null,
            microphoneName is not null,
            namesHealthy,
            routeHealthy,
            summary);
    }

    /// <summary>
    /// Sorts the machine into NotInstalled, InstalledReady, InstalledNotReady or DetectionFailed,
    /// without reading or writing any Setting.
    /// </summary>
    public async Task<VoiceMeeterInstallationDetection> DetectInstallationAsync(
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // This progress report is the only stage change here; it is not persisted because no
        // Setting is involved.
        VoiceMeeterEnvironmentProgress.Current.Report(
            VoiceMeeterEnvironmentStage.NotConfigured,
            "正在检查安装登记、官方程序和必要音频端点…");
        try
        {
            string? executable = VoiceMeeterSetupService.FindBananaExecutable();
            bool registered = VoiceMeeterSetupService.HasBananaInstallationRegistration();
            IReadOnlyList<VbAudioEndpointState> virtualEndpoints = await endpoints
                .FindVoiceMeeterEndpointsAsync(cancellationToken)
                .ConfigureAwait(false);
            int virtualEndpointCount = virtualEndpoints.Count;
            VoiceMeeterRequiredEndpointRoles roles = VoiceMeeterEndpointAvailabilityWaiter.ResolveRequiredRoles(virtualEndpoints);
            // Any one of three signals counts as VoiceMeeter being present. For example, no
            // executable and no registration but two virtual endpoints still gives true, and the
            // result then falls through to InstalledNotReady.
            bool hasVoiceMeeterSignal =
                !string.IsNullOrWhiteSpace(executable) ||
                registered ||
                virtualEndpointCount > 0;
            string diagnostic =
                $"可执行文件={(executable is null ? "无" : "有")}；安装登记={registered}；" +
                $"活动端点={virtualEndpointCount}；必要角色缺失={roles.DescribeMissingRoles()}";
            // The diagnostic line is written before any branch, so the log also explains
            // NotInstalled results.
            DiagnosticLog.Info("voicemeeter-detect", diagnostic);

            if (!hasVoiceMeeterSignal)
                return new VoiceMeeterInstallationDetection(
                    VoiceMeeterInstallationStatus.NotInstalled,
                    "未检测到 VoiceMeeter Banana 安装登记、官方程序或虚拟端点。",
                    virtualEndpointCount);

            // InstalledReady needs both a located executable and every required role. Registration
            // plus endpoints without the executable stays InstalledNotReady.
            if (!string.IsNullOrWhiteSpace(executable) && roles.IsReady)
                return new VoiceMeeterInstallationDetection(
                    VoiceMeeterInstallationStatus.InstalledReady,
                    "已检测到 VoiceMeeter Banana 和 Main、AUX、B1 必要虚拟端点，可以继续选择设备。",
                    virtualEndpointCount);

            return new VoiceMeeterInstallationDetection(
                VoiceMeeterInstallationStatus.InstalledNotReady,
                "已检测到 VoiceMeeter，但必要虚拟端点尚未全部就绪（缺少：" + roles.DescribeMissingRoles() + "）。可以先重试检测；若刚安装驱动，可能需要重启 Windows。",
                virtualEndpointCount);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not turned into a DetectionFailed result.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("voicemeeter-detect", "VoiceMeeter 安装检测失败。", ex);
            // The endpoint count reported here is 0, because the failure may have happened before
            // the endpoints were counted.
            return new VoiceMeeterInstallationDetection(
                VoiceMeeterInstallationStatus.DetectionFailed,
                "无法完成 VoiceMeeter 检测。请重新检测；详细原因已写入诊断日志。",
                0);
        }
    }

    /// <summary>
    /// Runs the installer and records NeedsRestart on success or Failed otherwise. The driver
    /// endpoints are prepared later by the other methods.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentResult> InstallOrRepairAsync(
        Setting setting,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // Persists the PreparingInstall stage and clears any earlier failure before the download
        // starts.
        SetStage(setting, VoiceMeeterEnvironmentStage.PreparingInstall, "正在准备 VoiceMeeter Banana 安装工具…");
        try
        {
            var installer = new VoiceMeeterSetupService();

            // Forwards each progress value both to the caller's optional progress and to the
            // global progress sink. Progress<T> invokes this callback through the synchronization
            // context captured when it is constructed.
            Progress<int> visibleProgress = new Progress<int>(value =>
            {
                progress?.Report(value);
                VoiceMeeterEnvironmentProgress.Current.Report(
                    VoiceMeeterEnvironmentStage.PreparingInstall,
                    "正在准备 VoiceMeeter Banana 安装工具…",
                    value);
            });
            // The elevation callback switches the persisted stage to AwaitingUac; when the
            // installer calls it is decided inside DownloadAndInstallAsync.
            VoiceMeeterInstallResult result = await installer.DownloadAndInstallAsync(
                visibleProgress,
                onElevationRequired: () => SetStage(
                    setting,
                    VoiceMeeterEnvironmentStage.AwaitingUac,
                    "等待 Windows 安装确认（UAC）…"),
                cancellationToken).ConfigureAwait(false);
            // A successful install still yields phase NeedsRestart and stage AwaitingRestart, not
            // Healthy. A failed install keeps the installer's own message.
            return result.Success
                ? UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRestart,
                    "VoiceMeeter 已安装。建议立即重启初始化驱动；也可以暂不重启，继续配置。",
                    VoiceMeeterEnvironmentStage.AwaitingRestart)
                : UpdateState(setting, VoiceMeeterEnvironmentPhase.Failed, result.Message, VoiceMeeterEnvironmentStage.Failed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a persisted Failed state whose message includes the
            // exception text.
            return UpdateState(
                setting,
                VoiceMeeterEnvironmentPhase.Failed,
                "安装 VoiceMeeter 失败：" + ex.Message,
                VoiceMeeterEnvironmentStage.Failed);
        }
    }

    /// <summary>
    /// Health check built as a chain of early returns. The first failing prerequisite decides the
    /// result, so the order of the checks sets which problem the user sees. Only a full pass stores
    /// new verification timestamps.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentResult> CheckAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // Reports the stage already persisted, so starting a check does not change the stage on
        // disk.
        VoiceMeeterEnvironmentProgress.Current.Report(
            setting.VoiceMeeterEnvironment.Stage,
            "正在检测 VoiceMeeter 音频环境…");
        // A missing executable is reported as not installed; unlike RepairAsync, this check leaves
        // the stored map untouched.
        if (VoiceMeeterSetupService.FindBananaExecutable() is null)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NotInstalled,
                "音频环境未安装 VoiceMeeter Banana。",
                VoiceMeeterEnvironmentStage.NotConfigured);
        if (string.IsNullOrWhiteSpace(setting.TtsOutputDeviceId))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsHeadset,
                "请选择游戏耳机或扬声器。",
                VoiceMeeterEnvironmentStage.AwaitingDeviceSelection);
        if (string.IsNullOrWhiteSpace(setting.MicrophoneDeviceId))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsMicrophone,
                "请选择游戏麦克风。",
                VoiceMeeterEnvironmentStage.AwaitingDeviceSelection);

        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        // Without a stored Main/AUX/B1 map, no endpoint or route check can run.
        if (!state.HasRequiredMap)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "VoiceMeeter 端点映射需要重新确认。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        // When a mapped endpoint is inactive, the method tries to re-enable all three once and
        // then enumerates again before giving up.
        if (!AreMappedEndpointsActive(state))
        {
            VoiceMeeterEnvironmentProgress.Current.Report(
                VoiceMeeterEnvironmentStage.NeedsRepair,
                "发现必要音频设备不可用，正在自动修复…");
            VbAudioEndpointChangeResult enableResult = await endpoints.EnsureEndpointsEnabledAsync(
                [state.MainInputEndpointId, state.AuxInputEndpointId, state.B1EndpointId],
                cancellationToken).ConfigureAwait(false);
            // If enabling reported success but an endpoint is still inactive, a generic message is
            // used; otherwise the enable call's own message is passed on.
            if (!enableResult.Success || !AreMappedEndpointsActive(state))
                return UpdateState(
                    setting,
                    VoiceMeeterEnvironmentPhase.NeedsRepair,
                    enableResult.Success
                        ? "必要 VoiceMeeter 端点仍未就绪，请进入环境配置后重新配置。"
                        : enableResult.Message,
                    VoiceMeeterEnvironmentStage.NeedsRepair);
            VoiceMeeterEnvironmentProgress.Current.Report(
                VoiceMeeterEnvironmentStage.MappingEndpoints,
                "必要音频设备已恢复，正在继续检测…");
        }

        // Bad pin names are flagged with failure stage DriverEndpoints; CheckAsync itself does not
        // repair them.
        if (pinNames.NeedsRepair())
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "VoiceMeeter 端点名称异常，请运行驱动端点修复。",
                VoiceMeeterEnvironmentStage.NeedsRepair,
                failureStage: VoiceMeeterFailureStage.DriverEndpoints);

        string installedVersion = VoiceMeeterSetupService.GetInstalledBananaVersion();
        if (!string.IsNullOrWhiteSpace(state.BananaVersion) &&
            !string.Equals(state.BananaVersion, installedVersion, StringComparison.OrdinalIgnoreCase))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "检测到 VoiceMeeter Banana 版本变化，需要重新确认端点映射。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        string? headset = FindActiveDeviceName(setting.TtsOutputDeviceId, DataFlow.Render);
        string? microphone = FindActiveDeviceName(setting.MicrophoneDeviceId, DataFlow.Capture);
        // The physical devices must still be active in their own flow; their friendly names are
        // needed for route validation below.
        if (headset is null || microphone is null)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "所选游戏耳机或麦克风已断开，请重新选择后再配置。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        if (!VoiceMeeterSetupService.IsBananaRunning())
            await VoiceMeeterSetupService.EnsureBananaRunningHiddenAsync(cancellationToken);
        if (!VoiceMeeterSetupService.IsBananaRunning())
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "VoiceMeeter 未能在后台启动；请点击自动配置/修复。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        // A single remote session serves both the route validation and the signal checks, and it
        // is disposed when the method returns.
        using var remote = new VoiceMeeterRemoteService();
        VoiceMeeterRouteResult currentRoute = await remote.ValidateCurrentConfigurationAsync(
            headset,
            microphone,
            cancellationToken,
            setting.TtsOutputDeviceId);
        // The stored route is validated against the chosen devices before any test signal is
        // played.
        if (!currentRoute.Success)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                currentRoute.Message, VoiceMeeterEnvironmentStage.NeedsRepair);

        // allowRecovery is true here, so a failed signal check may restart the audio engine and
        // rewrite the managed route before the paths are verified again.
        VoiceMeeterRouteCheckPair routeChecks = await VerifySignalRoutesAsync(
            setting,
            remote,
            headset,
            microphone,
            allowRecovery: true,
            cancellationToken);
        // The A1 message wins when both paths failed; the AUX→B1 message is shown only when A1
        // passed.
        if (!routeChecks.Success)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                !routeChecks.A1.Success ? routeChecks.A1.Message : routeChecks.AuxB1.Message,
                VoiceMeeterEnvironmentStage.NeedsRepair);

        IReadOnlyList<VbAudioEndpointState> allVirtual = await endpoints
            .FindVoiceMeeterEndpointsAsync(cancellationToken);
        HashSet<string> protectedIds = new(
            new[] { state.MainInputEndpointId, state.AuxInputEndpointId, state.B1EndpointId },
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> knownHiddenIds = new(state.HiddenEndpointIds, StringComparer.OrdinalIgnoreCase);
        // Any VoiceMeeter endpoint that is neither one of the three mapped IDs nor in the recorded
        // hidden list counts as reappeared. For example, an endpoint the driver re-added after an
        // update fails the check until a repair hides it again.
        if (allVirtual.Any(endpoint =>
                !protectedIds.Contains(endpoint.InstanceId) &&
                !knownHiddenIds.Contains(endpoint.InstanceId)))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "检测到重新出现的 VoiceMeeter 端点；请点击自动配置/修复以安全验证后隐藏。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        // Both signal timestamps are stored only after every check above has passed.
        PersistSuccessfulSignalVerification(setting, state, DateTimeOffset.UtcNow, engine: true, auxB1: true);
        state.BananaVersion = installedVersion;
        state.LastHealthCheckUtc = DateTimeOffset.UtcNow;
        state.LastVerifiedUtc = DateTimeOffset.UtcNow;
        state.LastFailure = "";
        // A Healthy phase makes UpdateState clear LastFailure and LastFailureStage.
        return UpdateState(setting, VoiceMeeterEnvironmentPhase.Healthy,
            "音频环境正常，VoiceMeeter 正在后台运行。",
            VoiceMeeterEnvironmentStage.Healthy);
    }

    /// <summary>
    /// Public wrapper that holds the gate around the core driver preparation.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentResult> PrepareDriverEndpointsAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        return await PrepareDriverEndpointsCoreAsync(setting, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes sure Banana runs, fixes pin names, waits for the required roles, maps Main/AUX/B1,
    /// hides the other VoiceMeeter endpoints, then persists the map and the derived device IDs.
    /// Failures after startup go through UpdateDriverEndpointFailure, which can turn them into a
    /// restart request.
    /// </summary>
    private async Task<VoiceMeeterEnvironmentResult> PrepareDriverEndpointsCoreAsync(
        Setting setting,
        CancellationToken cancellationToken)
    {
        if (VoiceMeeterSetupService.FindBananaExecutable() is null)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NotInstalled,
                "未安装 VoiceMeeter Banana。",
                VoiceMeeterEnvironmentStage.NotConfigured,
                failureStage: VoiceMeeterFailureStage.DriverEndpoints);
        // Starting hidden is awaited here, unlike in CheckAsync, and a false result stops
        // preparation before any endpoint is touched.
        if (!await VoiceMeeterSetupService.EnsureBananaRunningHiddenAsync(cancellationToken)
                .ConfigureAwait(false))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "VoiceMeeter 未能在后台启动；若刚安装，请重启 Windows 后重试。",
                VoiceMeeterEnvironmentStage.NeedsRepair,
                failureStage: VoiceMeeterFailureStage.DriverEndpoints);

        try
        {
            // A null result means no repair was needed or the repair succeeded. A non-null result
            // was already persisted as Failed and is written again by UpdateDriverEndpointFailure,
            // whose write is the one that remains.
            VoiceMeeterEnvironmentResult? nameRepairFailure =
                await RepairPinNamesIfNeededAsync(setting, cancellationToken).ConfigureAwait(false);
            if (nameRepairFailure is not null)
                return UpdateDriverEndpointFailure(setting, nameRepairFailure.Message);

            SetStage(setting, VoiceMeeterEnvironmentStage.MappingEndpoints, "正在根据真实 Endpoint ID 确认 Main、AUX 和 B1…");
            // Polls the endpoint list up to 12 times, one second apart, so a freshly installed
            // driver has roughly 12 seconds for Main, AUX and B1 to appear.
            VoiceMeeterEndpointRoleWaitResult readiness = await VoiceMeeterEndpointAvailabilityWaiter.WaitForRequiredRolesAsync(
                ct => endpoints.FindVoiceMeeterEndpointsAsync(ct),
                maxAttempts: 12,
                pollInterval: TimeSpan.FromSeconds(1),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // This message contains the phrase that IsDriverInitializationFailure matches, so
            // missing roles become NeedsRestart/AwaitingRestart rather than Failed.
            if (!readiness.Ready)
                return UpdateDriverEndpointFailure(
                    setting,
                    "VoiceMeeter 驱动端点尚未就绪，缺少：" + string.Join("、", readiness.MissingRoles) + "。");

            using var remote = new VoiceMeeterRemoteService();
            // The map comes from the live remote session, not from the stored state, so a
            // reinstall that gave new endpoint IDs is picked up here.
            VoiceMeeterEndpointMap map = await mapper.MapAsync(remote, cancellationToken).ConfigureAwait(false);
            if (!map.Success)
                return UpdateDriverEndpointFailure(setting, map.Message);

            // The endpoint list is read before hiding, so the hidden-ID record below lists the
            // endpoints that were present when hiding began.
            IReadOnlyList<VbAudioEndpointState> allVirtual = await endpoints
                .FindVoiceMeeterEndpointsAsync(cancellationToken).ConfigureAwait(false);
            // These three IDs are excluded from hiding and from the hidden record.
            string[] protectedIds = [map.MainInputId, map.AuxInputId, map.B1Id];
            SetStage(setting, VoiceMeeterEnvironmentStage.HidingEndpoints, "关键端点已确认，正在隐藏未使用的 VoiceMeeter 端点…");
            VbAudioEndpointChangeResult result = await endpoints.HideUnusedAsync(
                protectedIds,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!result.Success)
                return UpdateDriverEndpointFailure(setting, result.Message);

            VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
            state.BananaVersion = VoiceMeeterSetupService.GetInstalledBananaVersion();
            state.MainInputEndpointId = map.MainInputId;
            state.AuxInputEndpointId = map.AuxInputId;
            state.B1EndpointId = map.B1Id;
            state.MainInputDisplayName = map.MainInputName;
            state.AuxInputDisplayName = map.AuxInputName;
            state.B1DisplayName = map.B1Name;
            state.DriverEndpointsReady = true;
            // Hidden IDs are all enumerated virtual endpoints except the protected ones, compared
            // case-insensitively. For example, eight endpoints with three protected give five
            // hidden IDs.
            state.HiddenEndpointIds = allVirtual
                .Where(endpoint => !protectedIds.Contains(endpoint.InstanceId, StringComparer.OrdinalIgnoreCase))
                .Select(endpoint => endpoint.InstanceId)
                .ToList();
            // Keeps the ID, friendly name and status of each hidden endpoint alongside the plain
            // ID list.
            state.HiddenEndpoints = allVirtual
                .Where(endpoint => state.HiddenEndpointIds.Contains(endpoint.InstanceId, StringComparer.OrdinalIgnoreCase))
                .Select(endpoint => new VoiceMeeterEndpointRecord
                {
                    EndpointId = endpoint.InstanceId,
                    FriendlyName = endpoint.FriendlyName,
                    Flow = endpoint.Status
                })
                .ToList();
            // Main becomes the capture source ID and AUX the TTS output target, so these settings
            // follow any remap.
            setting.AudioDeviceId = map.MainInputId;
            setting.TtsVirtualInputDeviceId = map.AuxInputId;
            // The state is assigned back to the setting before Save, as everywhere else in this
            // class.
            setting.VoiceMeeterEnvironment = state;
            setting.Save();

            // The phase is NeedsRepair even on success, and the stage is Healthy only when a route
            // was already configured. RepairAsync and ConfigureCoreAsync therefore judge success
            // from DriverEndpointsReady and the map, not from this phase.
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                state.BananaRouteConfigured
                    ? "VoiceMeeter 驱动端点已整理完成。"
                    : "VoiceMeeter 驱动端点已整理完成，请选择耳机和麦克风配置 Banana。",
                state.BananaRouteConfigured
                    ? VoiceMeeterEnvironmentStage.Healthy
                    : VoiceMeeterEnvironmentStage.NeedsRepair,
                map);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return UpdateDriverEndpointFailure(setting, "VoiceMeeter 驱动端点初始化失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Sorts a driver-preparation failure by its message. For example, "…驱动端点尚未就绪，缺少：B1。" gives
    /// NeedsRestart/AwaitingRestart, while a mapper error without a matching phrase gives Failed.
    /// Both record failure stage DriverEndpoints.
    /// </summary>
    private static VoiceMeeterEnvironmentResult UpdateDriverEndpointFailure(Setting setting, string message)
    {
        bool driverNotReady = IsDriverInitializationFailure(message);
        return UpdateState(setting,
            driverNotReady ? VoiceMeeterEnvironmentPhase.NeedsRestart : VoiceMeeterEnvironmentPhase.Failed,
            message,
            driverNotReady ? VoiceMeeterEnvironmentStage.AwaitingRestart : VoiceMeeterEnvironmentStage.Failed,
            failureStage: VoiceMeeterFailureStage.DriverEndpoints);
    }

    /// <summary>
    /// Full repair: drops all stored configuration if Banana is gone, re-enables mapped endpoints,
    /// redoes driver preparation, then rewrites and verifies the route when both devices are
    /// chosen.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentResult> RepairAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        if (VoiceMeeterSetupService.FindBananaExecutable() is null)
        {
            // The configuration is wiped and saved directly, and the result is built without
            // UpdateState, so the LastFailure text written by InvalidateMissingBananaState stays.
            InvalidateMissingBananaConfiguration(setting);
            return new VoiceMeeterEnvironmentResult(
                VoiceMeeterEnvironmentPhase.NotInstalled,
                "未安装 VoiceMeeter Banana，请从音频配置指南第一步开始。",
                null,
                VoiceMeeterFailureStage.DriverEndpoints);
        }

        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        // With an existing map, the three endpoints are re-enabled first so that preparation can
        // find them again.
        if (state.HasRequiredMap)
        {
            VbAudioEndpointChangeResult enableResult = await endpoints.EnsureEndpointsEnabledAsync(
                [state.MainInputEndpointId, state.AuxInputEndpointId, state.B1EndpointId],
                cancellationToken).ConfigureAwait(false);
            if (!enableResult.Success)
                return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                    enableResult.Message,
                    VoiceMeeterEnvironmentStage.NeedsRepair,
                    failureStage: VoiceMeeterFailureStage.DriverEndpoints);
        }

        VoiceMeeterEnvironmentResult driverResult =
            await PrepareDriverEndpointsCoreAsync(setting, cancellationToken).ConfigureAwait(false);
        // Only the DriverEndpointsReady flag decides whether configuration continues; the phase of
        // driverResult is not checked.
        if (!setting.VoiceMeeterEnvironment.DriverEndpointsReady)
            return driverResult;

        if (string.IsNullOrWhiteSpace(setting.TtsOutputDeviceId))
            return UpdateState(
                setting,
                VoiceMeeterEnvironmentPhase.NeedsHeadset,
                "请选择游戏耳机或扬声器后继续配置。",
                VoiceMeeterEnvironmentStage.AwaitingDeviceSelection);
        if (string.IsNullOrWhiteSpace(setting.MicrophoneDeviceId))
            return UpdateState(
                setting,
                VoiceMeeterEnvironmentPhase.NeedsMicrophone,
                "请选择游戏麦克风后继续配置。",
                VoiceMeeterEnvironmentStage.AwaitingDeviceSelection);

        // preserveCurrentA1 is false, so repair always rewrites the managed route and allows
        // engine recovery.
        return await ConfigureCoreAsync(
            setting,
            cancellationToken,
            preserveCurrentA1: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Resets every mapped ID, display name, readiness flag, verification time, hidden record and
    /// the route snapshot, and sets a fixed failure text. GameHeadsetEndpointId and
    /// GameMicrophoneEndpointId are left as they are. The state is not saved here.
    /// </summary>
    public static void InvalidateMissingBananaState(VoiceMeeterEnvironmentState state)
    {
        state.Stage = VoiceMeeterEnvironmentStage.NotConfigured;
        state.BananaVersion = "";
        state.MainInputEndpointId = "";
        state.AuxInputEndpointId = "";
        state.B1EndpointId = "";
        state.MainInputDisplayName = "";
        state.AuxInputDisplayName = "";
        state.B1DisplayName = "";
        state.DriverEndpointsReady = false;
        state.BananaRouteConfigured = false;
        state.RestartDeferred = false;
        state.LastEngineSignalVerifiedUtc = null;
        state.LastAuxB1SignalVerifiedUtc = null;
        state.LastVerifiedUtc = null;
        state.LastFailure = "VoiceMeeter Banana 已卸载，需要重新安装和配置。";
        state.LastFailureStage = VoiceMeeterFailureStage.DriverEndpoints;
        // The hidden lists are cleared in place rather than replaced, so anything else holding
        // these list objects sees them emptied.
        state.HiddenEndpointIds.Clear();
        state.HiddenEndpoints.Clear();
        state.OriginalRouteSnapshot = null;
    }

    /// <summary>
    /// Also clears the derived capture and TTS device IDs and saves, so no setting keeps pointing
    /// at removed VoiceMeeter endpoints.
    /// </summary>
    public static void InvalidateMissingBananaConfiguration(Setting setting)
    {
        InvalidateMissingBananaState(setting.VoiceMeeterEnvironment);
        setting.AudioDeviceId = "";
        setting.TtsVirtualInputDeviceId = "";
        setting.VoiceMeeterEnvironment = setting.VoiceMeeterEnvironment;
        setting.Save();
    }

    /// <summary>
    /// Public wrapper that holds the gate around ConfigureCoreAsync; preserveCurrentA1 decides
    /// whether the route is rewritten or only validated.
    /// </summary>
    public async Task<VoiceMeeterEnvironmentResult> ConfigureAsync(
        Setting setting,
        CancellationToken cancellationToken = default,
        bool preserveCurrentA1 = false)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        return await ConfigureCoreAsync(setting, cancellationToken, preserveCurrentA1).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes or validates the Banana route and verifies both signal paths. Driver preparation runs
    /// first when the map is missing, incomplete or inactive. All three verified IDs and the
    /// success timestamps are persisted only at the end, after every check has passed.
    /// </summary>
    private async Task<VoiceMeeterEnvironmentResult> ConfigureCoreAsync(
        Setting setting,
        CancellationToken cancellationToken,
        bool preserveCurrentA1 = false)
    {
        // A missing device choice returns a result without persisting any state.
        VoiceMeeterEnvironmentResult? deviceCheck = await CheckDeviceChoicesAsync(setting, cancellationToken)
            .ConfigureAwait(false);
        if (deviceCheck is not null)
            return deviceCheck;
        // This NotInstalled result is also returned without UpdateState, so the stored stage is
        // left unchanged.
        if (VoiceMeeterSetupService.FindBananaExecutable() is null)
            return new VoiceMeeterEnvironmentResult(VoiceMeeterEnvironmentPhase.NotInstalled,
                "未安装 VoiceMeeter Banana；请点击“安装/修复 VoiceMeeter”。");
        if (!await VoiceMeeterSetupService.EnsureBananaRunningHiddenAsync(cancellationToken)
                .ConfigureAwait(false))
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.NeedsRepair,
                "VoiceMeeter 未能在后台启动；请确认已完成重启后重试。",
                VoiceMeeterEnvironmentStage.NeedsRepair);

        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        // Preparation runs when any of three conditions fails: the readiness flag, a complete map,
        // or all three endpoints being active.
        if (!state.DriverEndpointsReady || !state.HasRequiredMap || !AreMappedEndpointsActive(state))
        {
            DiagnosticLog.Info("voicemeeter",
                "配置前检测到驱动端点映射尚未完成，正在自动初始化 Main、AUX 和 B1。");
            VoiceMeeterEnvironmentResult driverInitialization =
                await PrepareDriverEndpointsCoreAsync(setting, cancellationToken)
                    .ConfigureAwait(false);
            // The state is read again from the setting, because preparation writes its results
            // through setting.VoiceMeeterEnvironment.
            state = setting.VoiceMeeterEnvironment;
            if (!state.DriverEndpointsReady || !state.HasRequiredMap || !AreMappedEndpointsActive(state))
            {
                DiagnosticLog.Warning("voicemeeter", "配置前驱动端点初始化未完成：" + driverInitialization.Message);
                // The preparation result is returned as it is, so the caller sees why the
                // endpoints are not ready.
                return driverInitialization;
            }
        }
        // The map is built from the persisted state rather than remapped, and is marked successful
        // because the checks above passed.
        VoiceMeeterEndpointMap map = new(
            true,
            "使用已初始化的 VoiceMeeter 驱动端点。",
            state.MainInputEndpointId,
            state.AuxInputEndpointId,
            state.B1EndpointId,
            state.MainInputDisplayName,
            state.AuxInputDisplayName,
            state.B1DisplayName);
        IReadOnlyList<string> temporarilyRevealedEndpointIds = [];
        try
        {
            string? headset = FindActiveDeviceName(setting.TtsOutputDeviceId, DataFlow.Render);
            string? microphone = FindActiveDeviceName(setting.MicrophoneDeviceId, DataFlow.Capture);
            // A disconnected physical device is recorded with failure stage PhysicalDevice.
            if (headset is null || microphone is null)
                return await UpdateStateForInitializationAsync(
                    setting,
                    temporarilyRevealedEndpointIds,
                    VoiceMeeterEnvironmentPhase.NeedsRepair,
                    "所选游戏耳机或麦克风已断开，请重新选择后再配置。",
                    VoiceMeeterEnvironmentStage.NeedsRepair,
                    failureStage: VoiceMeeterFailureStage.PhysicalDevice);

            using var remote = new VoiceMeeterRemoteService();
            // The pre-configuration route is captured only once and saved at once, so
            // RestoreOriginalAudioEnvironmentAsync can return to it even if the steps below fail.
            if (state.OriginalRouteSnapshot is null)
            {
                state.OriginalRouteSnapshot = await remote.CaptureManagedRouteSnapshotAsync(cancellationToken);
                setting.VoiceMeeterEnvironment = state;
                setting.Save();
            }
            VoiceMeeterRouteResult? route = null;
            // When the current A1 is not preserved, the managed route is written now; when it is
            // preserved, the existing route is only validated.
            if (!preserveCurrentA1)
            {
                SetStage(setting, VoiceMeeterEnvironmentStage.ApplyingRoute, "端点已确认，正在写入 VoiceMeeter 音频路由…");
                // The false argument and the TTS output ID are passed the same way as in the
                // recovery step of VerifySignalRoutesAsync.
                route = await remote.ConfigureAsync(headset, microphone, cancellationToken, false, setting.TtsOutputDeviceId);
                if (!route.Success)
                    return await UpdateStateForInitializationAsync(
                        setting,
                        temporarilyRevealedEndpointIds,
                        VoiceMeeterEnvironmentPhase.Failed,
                        route.Message,
                        VoiceMeeterEnvironmentStage.Failed,
                        map,
                        VoiceMeeterFailureStage.RouteWrite);
            }
            else
            {
                // A failed validation here gives NeedsRepair rather than Failed, because nothing
                // was written.
                route = await remote.ValidateCurrentConfigurationAsync(headset, microphone, cancellationToken, setting.TtsOutputDeviceId);
                if (!route.Success)
                    return await UpdateStateForInitializationAsync(
                        setting,
                        temporarilyRevealedEndpointIds,
                        VoiceMeeterEnvironmentPhase.NeedsRepair,
                        route.Message,
                        VoiceMeeterEnvironmentStage.NeedsRepair,
                        map,
                        VoiceMeeterFailureStage.RouteWrite);
                DiagnosticLog.Info("voicemeeter-route", "保留手动 A1，不写入路由；继续执行 A1 和 AUX→B1 真实信号验证。");
            }
            // Recovery is allowed only when the route was written here, because recovery rewrites
            // the route and would override a preserved manual A1.
            VoiceMeeterRouteCheckPair routeChecks = await VerifySignalRoutesAsync(
                setting,
                remote,
                headset,
                microphone,
                allowRecovery: !preserveCurrentA1,
                cancellationToken);
            // An A1 failure gets failure stage A1AudioEngine and a hint placed before the
            // verifier's own message.
            if (!routeChecks.A1.Success)
                return await UpdateStateForInitializationAsync(
                    setting, temporarilyRevealedEndpointIds,
                    VoiceMeeterEnvironmentPhase.NeedsRepair,
                    "MME 耳机线路没有通过本次提示音验证。请确认耳机连接，并检查 VoiceMeeter 右上角 A1 是否闪红。\n" + routeChecks.A1.Message,
                    VoiceMeeterEnvironmentStage.NeedsRepair,
                    map,
                    VoiceMeeterFailureStage.A1AudioEngine);
            // An AUX→B1 failure keeps the verifier's message and gets failure stage AuxB1Route.
            if (!routeChecks.AuxB1.Success)
                return await UpdateStateForInitializationAsync(
                    setting, temporarilyRevealedEndpointIds,
                    VoiceMeeterEnvironmentPhase.NeedsRepair,
                    routeChecks.AuxB1.Message,
                    VoiceMeeterEnvironmentStage.NeedsRepair,
                    map,
                    VoiceMeeterFailureStage.AuxB1Route);

            // From here on every check has passed, so the mapped IDs, chosen devices and Banana
            // version are committed together.
            setting.AudioDeviceId = map.MainInputId;
            setting.TtsVirtualInputDeviceId = map.AuxInputId;
            state.BananaVersion = VoiceMeeterSetupService.GetInstalledBananaVersion();
            state.GameHeadsetEndpointId = setting.TtsOutputDeviceId;
            state.GameMicrophoneEndpointId = setting.MicrophoneDeviceId;
            state.MainInputEndpointId = map.MainInputId;
            state.AuxInputEndpointId = map.AuxInputId;
            state.B1EndpointId = map.B1Id;
            state.MainInputDisplayName = map.MainInputName;
            state.AuxInputDisplayName = map.AuxInputName;
            state.B1DisplayName = map.B1Name;
            state.BananaRouteConfigured = true;
            state.LastVerifiedUtc = DateTimeOffset.UtcNow;
            state.LastHealthCheckUtc = DateTimeOffset.UtcNow;
            state.RestartDeferred = false;
            state.LastFailure = "";
            // The Banana window is hidden only after a successful configuration.
            VoiceMeeterSetupService.TryHideBananaWindow();
            // This save stores the signal timestamps; the UpdateState call after it saves the
            // Healthy stage again.
            PersistSuccessfulSignalVerification(
                setting,
                state,
                DateTimeOffset.UtcNow,
                engine: true,
                auxB1: true);
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.Healthy,
                "音频环境正常，VoiceMeeter 正在后台运行。",
                VoiceMeeterEnvironmentStage.Healthy, map);
        }
        catch (OperationCanceledException)
        {
            // Cleanup uses CancellationToken.None so that re-hiding endpoints is not itself
            // cancelled by the token that triggered this path.
            if (temporarilyRevealedEndpointIds.Count > 0)
                await endpoints.RehideEndpointsAsync(
                    temporarilyRevealedEndpointIds,
                    CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is recorded as Failed with failure stage Unknown, unless its
            // message matches a driver-initialization phrase.
            return await UpdateStateForInitializationAsync(
                setting, temporarilyRevealedEndpointIds,
                VoiceMeeterEnvironmentPhase.Failed,
                "VoiceMeeter 自动配置失败：" + ex.Message,
                VoiceMeeterEnvironmentStage.Failed,
                failureStage: VoiceMeeterFailureStage.Unknown);
        }
    }

    /// <summary>
    /// Wraps the two signal checks and an optional recovery step as delegates for
    /// VoiceMeeterRouteChecks.VerifyAsync, which decides how they are run. The checks read endpoint
    /// IDs from the state object captured here when the method is called.
    /// </summary>
    private static Task<VoiceMeeterRouteCheckPair> VerifySignalRoutesAsync(
        Setting setting,
        VoiceMeeterRemoteService remote,
        string headset,
        string microphone,
        bool allowRecovery,
        CancellationToken cancellationToken)
    {
        // A new verifier is created for each call, so no result carries over from one verification
        // to the next.
        VoiceMeeterRouteVerificationService verifier = new();
        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        return VoiceMeeterRouteChecks.VerifyAsync(
            async token =>
            {
                SetStage(setting, VoiceMeeterEnvironmentStage.VerifyingAudioEngine,
                    "正在用轻柔提示音检查耳机线路，请暂时保持安静…");
                // The A1 check plays into the mapped Main input endpoint and listens on the chosen
                // physical output device.
                VoiceMeeterPathCheck result = await verifier.VerifyTeammatePathAsync(
                    state.MainInputEndpointId,
                    setting.TtsOutputDeviceId,
                    remote,
                    token);
                // The P3 format prints peaks as percentages with three decimals; for example, a
                // peak of 0.01234 is logged as about 1.234 %.
                DiagnosticLog.Info("voicemeeter-engine",
                    $"阶段=A1提示音验证；成功={result.Success}；源幅度={result.SourcePeak:P3}；目标幅度={result.DestinationPeak:P3}");
                return result;
            },
            async token =>
            {
                SetStage(setting, VoiceMeeterEnvironmentStage.VerifyingAudioEngine,
                    "耳机已通过，正在检查 TTS 发送线路…");
                // The TTS check plays into the AUX input endpoint and expects the signal on the B1
                // endpoint.
                VoiceMeeterPathCheck result = await verifier.VerifyTtsToB1Async(
                    state.AuxInputEndpointId,
                    remote,
                    token,
                    state.B1EndpointId);
                DiagnosticLog.Info("voicemeeter-engine",
                    $"阶段=AUX→B1提示音验证；成功={result.Success}；源幅度={result.SourcePeak:P3}；目标幅度={result.DestinationPeak:P3}");
                return result;
            },
            allowRecovery
                ? async token =>
                {
                    // A healthy cache is invalid once a route test fails. Never allow a
                    // later complete check to recover from stale timestamps.
                    state.LastEngineSignalVerifiedUtc = null;
                    // Clearing both timestamps and saving before the restart means a failed
                    // recovery still leaves no stale success on disk.
                    state.LastAuxB1SignalVerifiedUtc = null;
                    setting.VoiceMeeterEnvironment = state;
                    setting.Save();
                    DiagnosticLog.Warning("voicemeeter-engine",
                        "提示音验证失败，恢复引擎后将重新检查 A1 和 AUX→B1 两条线路。");

                    // Restart the audio engine and reapply the managed route before verifying.
                    VoiceMeeterRouteResult restart = await remote.RestartAudioEngineAsync(token);
                    // A failed engine restart ends recovery right away; the route is rewritten
                    // only after a successful restart.
                    if (!restart.Success)
                        return false;
                    VoiceMeeterRouteResult route = await remote.ConfigureAsync(
                        headset,
                        microphone,
                        token,
                        false,
                        setting.TtsOutputDeviceId);
                    return route.Success;
                }
                : null,
            cancellationToken);
    }

    /// <summary>
    /// Unhides the endpoints recorded as hidden. Only on success is the hidden-ID list cleared,
    /// which means CheckAsync will then treat those endpoints as reappeared.
    /// </summary>
    public async Task<VbAudioEndpointChangeResult> RestoreHiddenEndpointsAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        VbAudioEndpointChangeResult result = await endpoints.RestoreAsync(
            setting.VoiceMeeterEnvironment.HiddenEndpointIds,
            cancellationToken);
        if (result.Success)
        {
            // Only HiddenEndpointIds is cleared here; the HiddenEndpoints records are left as they
            // are.
            setting.VoiceMeeterEnvironment.HiddenEndpointIds.Clear();
            setting.VoiceMeeterEnvironment.LastVerifiedUtc = DateTimeOffset.UtcNow;
            setting.VoiceMeeterEnvironment = setting.VoiceMeeterEnvironment;
            setting.Save();
            // The stage is reported but not changed; only the restore message is new.
            VoiceMeeterEnvironmentProgress.Current.Report(setting.VoiceMeeterEnvironment.Stage, result.Message);
        }
        return result;
    }


    /// <summary>
    /// Enables every VoiceMeeter endpoint. On success both hidden lists are emptied so the stored
    /// state matches the now-visible endpoints; on failure nothing is saved.
    /// </summary>
    public async Task<VbAudioEndpointChangeResult> EnableAllVoiceMeeterEndpointsAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        VbAudioEndpointChangeResult result = await endpoints.EnableAllVoiceMeeterEndpointsAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success)
            return result;

        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        state.HiddenEndpointIds.Clear();
        state.HiddenEndpoints.Clear();
        state.LastVerifiedUtc = DateTimeOffset.UtcNow;
        setting.VoiceMeeterEnvironment = state;
        setting.Save();
        VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, result.Message);
        return result;
    }

    /// <summary>
    /// Friendly names to select inside a game: the Main endpoint among active render devices and B1
    /// among active capture devices. Each falls back to the stored display name and then to a fixed
    /// label. An empty stored name is returned as it is, since ?? only replaces null.
    /// </summary>
    public static (string Headset, string Microphone) ResolveGameVoiceDevices(VoiceMeeterEnvironmentState state)
    {
        if (!state.HasRequiredMap)
            return ("尚未确认Main端点", "尚未确认B1端点");

        string headset = FindActiveDeviceName(state.MainInputEndpointId, DataFlow.Render)
            ?? state.MainInputDisplayName
            ?? "已映射的队友语音端点";
        string microphone = FindActiveDeviceName(state.B1EndpointId, DataFlow.Capture)
            ?? state.B1DisplayName
            ?? "已映射的游戏麦克风端点";
        return (headset, microphone);
    }

    /// <summary>
    /// Builds the in-game device instructions from the resolved names. When both names are equal
    /// ignoring case, a note is added saying the software works by endpoint ID and the user must
    /// tell the endpoints apart some other way.
    /// </summary>
    public static string BuildGameInstruction(VoiceMeeterEnvironmentState state)
    {
        if (!state.HasRequiredMap)
            return "完成自动配置后，这里会显示游戏内应选择的实际设备名称。";

        (string headset, string microphone) = ResolveGameVoiceDevices(state);
        string instruction =
            $"游戏内：语音聊天输出选择“{headset}”；麦克风输入选择“{microphone}”。\n" +
            "修改后请关闭并重新打开游戏；游戏主音效继续选择实体游戏耳机。";
        if (string.Equals(headset, microphone, StringComparison.OrdinalIgnoreCase))
            instruction += "\n当前 Windows 把两个已映射端点显示为同名：软件仍按 Endpoint ID 工作；若游戏也无法区分，请按游戏内测试音引导或 Windows 手动改名指引选择，不能靠名称猜测。";
        return instruction;
    }

    /// <summary>
    /// Returns null when both devices are chosen, otherwise a result that is never persisted. The
    /// awaited completed task only gives the method an async body.
    /// </summary>
    private static async Task<VoiceMeeterEnvironmentResult?> CheckDeviceChoicesAsync(
        Setting setting,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        if (string.IsNullOrWhiteSpace(setting.TtsOutputDeviceId))
            return new VoiceMeeterEnvironmentResult(VoiceMeeterEnvironmentPhase.NeedsHeadset, "请选择游戏耳机或扬声器。");
        if (string.IsNullOrWhiteSpace(setting.MicrophoneDeviceId))
            return new VoiceMeeterEnvironmentResult(VoiceMeeterEnvironmentPhase.NeedsMicrophone, "请选择游戏麦克风。");
        return null;
    }

    /// <summary>
    /// Case-insensitive substring test for driver-not-ready messages, in Chinese or English. For
    /// example, any message containing "Code 10" or "failed start" counts.
    /// UpdateDriverEndpointFailure and UpdateStateForInitializationAsync use it to turn such
    /// failures into restart requests.
    /// </summary>
    public static bool IsDriverInitializationFailure(string message)
    {
        return message.Contains("驱动端点尚未就绪", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Windows 尚未显示标准端点名称", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("问题码 10", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Code 10", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("failed start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failure path for ConfigureCoreAsync: re-hides any endpoints in the list, then reclassifies
    /// driver-not-ready messages before persisting through UpdateState.
    /// </summary>
    private async Task<VoiceMeeterEnvironmentResult> UpdateStateForInitializationAsync(
        Setting setting,
        IReadOnlyList<string> revealedEndpointIds,
        VoiceMeeterEnvironmentPhase phase,
        string message,
        VoiceMeeterEnvironmentStage stage,
        VoiceMeeterEndpointMap? map = null,
        VoiceMeeterFailureStage failureStage = VoiceMeeterFailureStage.Unknown)
    {
        // Return temporarily revealed endpoints to the hidden state before remembering the failure.
        if (revealedEndpointIds.Count > 0)
        {
            // Re-hiding uses CancellationToken.None so the cleanup finishes even after the
            // caller's token has fired.
            VbAudioEndpointChangeResult restoreResult = await endpoints
                .RehideEndpointsAsync(revealedEndpointIds, CancellationToken.None)
                .ConfigureAwait(false);
            revealedEndpointIds = [];
            // A failed re-hide does not stop the update; its message is added to the failure text
            // on a new line.
            if (!restoreResult.Success)
                message += "\n" + restoreResult.Message;
        }
        // A matching message overrides all three categories the caller passed. For example, a
        // route error containing "Code 10" becomes NeedsRestart, AwaitingRestart and
        // DriverEndpoints, with a restart notice placed before it.
        if (IsDriverInitializationFailure(message))
        {
            phase = VoiceMeeterEnvironmentPhase.NeedsRestart;
            stage = VoiceMeeterEnvironmentStage.AwaitingRestart;
            failureStage = VoiceMeeterFailureStage.DriverEndpoints;
            message = "本机 VoiceMeeter 驱动尚未就绪，需要重启后继续。\n" + message;
        }

        return UpdateState(setting, phase, message, stage, map, failureStage);
    }

    /// <summary>
    /// Returns null when nothing needed repair or the repair succeeded. On failure it returns the
    /// already persisted Failed result, and the caller passes it through
    /// UpdateDriverEndpointFailure.
    /// </summary>
    private async Task<VoiceMeeterEnvironmentResult?> RepairPinNamesIfNeededAsync(
        Setting setting,
        CancellationToken cancellationToken)
    {
        if (!pinNames.NeedsRepair())
            return null;

        SetStage(setting, VoiceMeeterEnvironmentStage.RepairingEndpointNames, "检测到 VoiceMeeter 端点名称异常，正在恢复标准名称…");
        VoiceMeeterPinNameRepairResult result = await pinNames.RepairIfNeededAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
            return UpdateState(setting, VoiceMeeterEnvironmentPhase.Failed,
                "VoiceMeeter 端点名称修复失败：" + result.Message,
                VoiceMeeterEnvironmentStage.Failed);

        VoiceMeeterEnvironmentProgress.Current.Report(
            VoiceMeeterEnvironmentStage.MappingEndpoints,
            "VoiceMeeter 端点名称已恢复，正在继续自动配置…");
        return null;
    }

    /// <summary>
    /// True only when all three mapped IDs are among the currently active endpoints of either flow,
    /// compared ignoring case.
    /// </summary>
    private static bool AreMappedEndpointsActive(VoiceMeeterEnvironmentState state)
    {
        using var enumerator = new MMDeviceEnumerator();
        HashSet<string> activeIds = enumerator
            .EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active)
            .Select(device => device.ID)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return activeIds.Contains(state.MainInputEndpointId) &&
               activeIds.Contains(state.AuxInputEndpointId) &&
               activeIds.Contains(state.B1EndpointId);
    }

    /// <summary>
    /// Restores the route snapshot first and the hidden endpoints second. A failed route restore
    /// returns before any endpoint or state is touched.
    /// </summary>
    public async Task<VoiceMeeterRouteResult> RestoreOriginalAudioEnvironmentAsync(
        Setting setting,
        CancellationToken cancellationToken = default)
    {
        using IDisposable operation = await VoiceMeeterOperationGate.EnterAsync(cancellationToken).ConfigureAwait(false);
        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        if (state.OriginalRouteSnapshot is null)
            return new VoiceMeeterRouteResult(
                false,
                "没有找到首次自动配置前的 VoiceMeeter 路由快照。",
                "", "", "");

        using var remote = new VoiceMeeterRemoteService();
        VoiceMeeterRouteResult result = await remote.RestoreManagedRouteSnapshotAsync(
            state.OriginalRouteSnapshot,
            cancellationToken);
        if (!result.Success)
            return result;

        VbAudioEndpointChangeResult restoreEndpointsResult = await endpoints.RestoreAsync(
            state.HiddenEndpointIds,
            cancellationToken);
        // When the endpoint restore fails, the snapshot and hidden lists are kept so the restore
        // can be retried, and the stored failure combines both messages.
        if (!restoreEndpointsResult.Success)
        {
            state.Stage = VoiceMeeterEnvironmentStage.NeedsRepair;
            state.LastFailure = result.Message + "\n" + restoreEndpointsResult.Message;
            setting.VoiceMeeterEnvironment = state;
            setting.Save();
            VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, state.LastFailure);
            return new VoiceMeeterRouteResult(false, state.LastFailure, "", "", "");
        }

        state.Stage = VoiceMeeterEnvironmentStage.NotConfigured;
        state.LastFailure = "";
        state.HiddenEndpointIds.Clear();
        state.HiddenEndpoints.Clear();
        // Clearing the snapshot lets the next ConfigureCoreAsync capture a new one before it
        // writes a route.
        state.OriginalRouteSnapshot = null;
        setting.VoiceMeeterEnvironment = state;
        setting.Save();
        VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, "已恢复自动配置前保存的 VoiceMeeter 路由和端点。");
        return new VoiceMeeterRouteResult(true, "已恢复自动配置前保存的 VoiceMeeter 路由和端点。", "", "", "");
    }

    /// <summary>
    /// True when there is no timestamp or when it is older than the estimated boot time, that is,
    /// now minus system uptime. For example, with 2 hours of uptime, a check 3 hours ago falls
    /// before boot and needs redoing, while one 1 hour ago does not.
    /// </summary>
    public static bool RequiresEngineSignalVerification(DateTimeOffset? lastVerifiedUtc)
    {
        if (lastVerifiedUtc is null)
            return true;
        DateTimeOffset bootTime = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return lastVerifiedUtc.Value.ToUniversalTime() < bootTime;
    }

    /// <summary>
    /// Stamps whichever signal paths the flags select with the same time, then saves.
    /// </summary>
    private static void PersistSuccessfulSignalVerification(
        Setting setting,
        VoiceMeeterEnvironmentState state,
        DateTimeOffset verifiedUtc,
        bool engine,
        bool auxB1)
    {
        if (engine)
            state.LastEngineSignalVerifiedUtc = verifiedUtc;
        if (auxB1)
            state.LastAuxB1SignalVerifiedUtc = verifiedUtc;
        setting.VoiceMeeterEnvironment = state;
        setting.Save();
    }

    /// <summary>
    /// Central persist-and-report step. Every call stamps LastHealthCheckUtc, saves and reports. A
    /// Healthy phase clears the failure text and stage; any other phase stores the message and the
    /// given failure stage, which defaults to None when the caller passes none.
    /// </summary>
    private static VoiceMeeterEnvironmentResult UpdateState(
        Setting setting,
        VoiceMeeterEnvironmentPhase phase,
        string message,
        VoiceMeeterEnvironmentStage stage,
        VoiceMeeterEndpointMap? map = null,
        VoiceMeeterFailureStage failureStage = VoiceMeeterFailureStage.None)
    {
        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        state.Stage = stage;
        state.LastHealthCheckUtc = DateTimeOffset.UtcNow;
        state.LastFailure = phase == VoiceMeeterEnvironmentPhase.Healthy ? "" : message;
        state.LastFailureStage = phase == VoiceMeeterEnvironmentPhase.Healthy
            ? VoiceMeeterFailureStage.None
            : failureStage;
        setting.VoiceMeeterEnvironment = state;
        setting.Save();
        VoiceMeeterEnvironmentProgress.Current.Report(stage, message);
        return new VoiceMeeterEnvironmentResult(phase, message, map, failureStage);
    }

    /// <summary>
    /// Marks an in-progress stage: clears any earlier failure, saves and reports. It returns
    /// nothing, so callers continue with their own steps.
    /// </summary>
    private static void SetStage(Setting setting, VoiceMeeterEnvironmentStage stage, string message)
    {
        VoiceMeeterEnvironmentState state = setting.VoiceMeeterEnvironment;
        state.Stage = stage;
        state.LastFailure = "";
        state.LastFailureStage = VoiceMeeterFailureStage.None;
        setting.VoiceMeeterEnvironment = state;
        setting.Save();
        VoiceMeeterEnvironmentProgress.Current.Report(stage, message);
    }

    /// <summary>
    /// Returns the friendly name of the active endpoint in the given flow whose ID matches ignoring
    /// case, or null when none does. A new enumerator is created for each call.
    /// </summary>
    private static string? FindActiveDeviceName(string endpointId, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .FirstOrDefault(endpoint => endpoint.ID.Equals(endpointId, StringComparison.OrdinalIgnoreCase))
            ?.FriendlyName;
    }
}
