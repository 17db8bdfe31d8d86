/*
 * Turns stored audio-setup state and detection or configuration results into wizard screens, and
 * runs the resume steps of that wizard. The static state machine builds AudioSetupGuideView values
 * (screen, step out of nine, status, detail) and picks resume actions from three inputs: the
 * stored stage, whether Windows restarted after the checkpoint, and whether a headset and
 * microphone were saved. The workflow class carries out those decisions through an
 * IAudioSetupGuideWorkflowPort, which means editing port.State, persisting it, binding devices and
 * rendering views. A startup resume calls PrepareBeforeDetectionAsync, then detection, then
 * ResumeAfterDetectionAsync with the same plan.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Pairs the resume action a caller should carry out with the view to render for it.
/// </summary>
public sealed record AudioSetupGuideRestartResume(
    AudioSetupGuideResumeAction Action,
    AudioSetupGuideView View);

/// <summary>
/// Describes how to skip the restart: the view to show, the stage and RestartDeferred flag to
/// store, and whether full configuration must follow device selection.
/// </summary>
public sealed record AudioSetupGuideDeferredRestartPlan(
    AudioSetupGuideView View,
    VoiceMeeterEnvironmentStage Stage,
    bool RestartDeferred,
    bool RequiresConfigurationAfterDeviceSelection);

/// <summary>
/// Apart from AcknowledgeNotice, which edits the notice list in the state, the methods only compute
/// views and plans from their arguments.
/// </summary>
public static class AudioSetupGuideStateMachine
{
    /// <summary>
    /// Every view carries this as its denominator. Several screens share a step; for example,
    /// Configuring and Verifying are both step 6.
    /// </summary>
    public const int TotalSteps = 9;

    public static AudioSetupGuideView Detecting() =>
        new(AudioSetupGuideScreen.Detecting, 1, TotalSteps,
            "正在检测 VoiceMeeter，请稍候…",
            "正在确认 VoiceMeeter、音频驱动和必要端点的状态。");

    public static AudioSetupGuideView Install(string? status = null) =>
        new(AudioSetupGuideScreen.Install, 1, TotalSteps,
            status ?? "需要安装 VoiceMeeter 音频工具。", "");

    /// <summary>
    /// A null status falls back to the default restart text, so callers pass LastFailure only when
    /// it has content.
    /// </summary>
    public static AudioSetupGuideView Restart(string? status = null) =>
        new(AudioSetupGuideScreen.Restart, 2, TotalSteps,
            status ??
            "VoiceMeeter 已安装。建议立即重启初始化驱动；也可以暂不重启，继续配置。", "");

    public static AudioSetupGuideView Installing(string detail) =>
        new(AudioSetupGuideScreen.Working, 1, TotalSteps,
            "正在安装 VoiceMeeter 音频工具。", detail);

    public static AudioSetupGuideView Devices(string? status = null) =>
        new(AudioSetupGuideScreen.Devices, 5, TotalSteps,
            status ?? "请选择游戏耳机和游戏麦克风。", "");

    public static AudioSetupGuideView PreparingEndpoints(string detail) =>
        new(AudioSetupGuideScreen.Working, 3, TotalSteps,
            "正在检查 VoiceMeeter 端点名称和身份。", detail);

    public static AudioSetupGuideView HidingUnusedEndpoints(string detail) =>
        new(AudioSetupGuideScreen.Working, 4, TotalSteps,
            "正在隐藏未使用的 VoiceMeeter 端点。", detail);

    public static AudioSetupGuideView Configuring(string detail) =>
        new(AudioSetupGuideScreen.Working, 6, TotalSteps,
            "正在自动配置音频环境，请稍候…", detail);

    public static AudioSetupGuideView Verifying(string detail) =>
        new(AudioSetupGuideScreen.Working, 6, TotalSteps,
            "正在验证真实音频链路，请稍候…", detail);

    public static AudioSetupGuideView Complete() =>
        new(AudioSetupGuideScreen.Complete, 7, TotalSteps,
            "音频环境已准备好。接下来完成两项游戏内设置。", "");

    public static AudioSetupGuideView GameDisplayInstructions() =>
        new(AudioSetupGuideScreen.GameDisplayInstructions, 8, TotalSteps,
            "把游戏显示模式改为“視窗化全螢幕模式”。", "");

    public static AudioSetupGuideView GameVoiceInstructions() =>
        new(AudioSetupGuideScreen.GameVoiceInstructions, 9, TotalSteps,
            "设置游戏语音聊天的输出设备和输入设备。", "");

    /// <summary>
    /// A healthy environment opens the device picker only when the user asked to change devices.
    /// Otherwise it goes straight to Complete at step 7.
    /// </summary>
    public static AudioSetupGuideView ResolveHealthyEntry(bool explicitlyChangingDevices) =>
        explicitlyChangingDevices
            ? Devices("请选择要更换的游戏耳机和游戏麦克风，确认后会重新应用完整音频配置。")
            : Complete();

    /// <summary>
    /// The caller supplies the step number, so the progress indicator stays at the stage that
    /// failed.
    /// </summary>
    public static AudioSetupGuideView Information(
        int stepNumber, string status, string detail) =>
        new(AudioSetupGuideScreen.Information, stepNumber, TotalSteps, status, detail);

    public static AudioSetupGuideView ManualA1Recovery(string detail) =>
        new(AudioSetupGuideScreen.ManualA1Recovery, 5, TotalSteps,
            "A1 音频引擎尚未就绪，需要手动确认。", detail);

    /// <summary>
    /// For each defined screen exactly one flag is true. A screen value outside the enum leaves
    /// every panel hidden.
    /// </summary>
    public static AudioSetupGuidePanelVisibility PanelVisibility(
        AudioSetupGuideScreen screen) =>
        new(
            Detecting: screen == AudioSetupGuideScreen.Detecting,
            Install: screen == AudioSetupGuideScreen.Install,
            Restart: screen == AudioSetupGuideScreen.Restart,
            Devices: screen == AudioSetupGuideScreen.Devices,
            Working: screen == AudioSetupGuideScreen.Working,
            Complete: screen == AudioSetupGuideScreen.Complete,
            Information: screen == AudioSetupGuideScreen.Information,
            ManualA1Recovery: screen == AudioSetupGuideScreen.ManualA1Recovery,
            GameDisplayInstructions:
                screen == AudioSetupGuideScreen.GameDisplayInstructions,
            GameVoiceInstructions:
                screen == AudioSetupGuideScreen.GameVoiceInstructions);

    /// <summary>
    /// The state argument is not read, so the plan is always the same: the step-3 endpoint view,
    /// the MappingEndpoints stage, RestartDeferred set and configuration required after device
    /// selection.
    /// </summary>
    public static AudioSetupGuideDeferredRestartPlan ContinueWithoutRestart(
        VoiceMeeterEnvironmentState state) =>
        new(
            PreparingEndpoints(
                "已选择暂不重启，正在尝试初始化驱动端点；若驱动尚未就绪，将提示重启。"),
            VoiceMeeterEnvironmentStage.MappingEndpoints,
            RestartDeferred: true,
            RequiresConfigurationAfterDeviceSelection: true);

    /// <summary>
    /// Goes back to the restart page when the phase is NeedsRestart or the message contains the
    /// restart wording (ordinal match). Any other failure becomes an Information screen at step 3.
    /// </summary>
    public static AudioSetupGuideView ResolveEndpointPreparationFailure(
        VoiceMeeterEnvironmentResult result) =>
        result.Phase == VoiceMeeterEnvironmentPhase.NeedsRestart ||
        result.Message.Contains("重启", StringComparison.Ordinal)
            ? Restart(result.Message)
            : Information(3, "VoiceMeeter 端点初始化未完成", result.Message);

    /// <summary>
    /// Only a stored AwaitingRestart stage resumes. Any other stage returns None with the plain
    /// device view.
    /// </summary>
    public static AudioSetupGuideRestartResume ResolveRestartContinuation(
        VoiceMeeterEnvironmentState state,
        bool windowsRestartedAfterCheckpoint,
        bool hasSavedHeadset,
        bool hasSavedMicrophone)
    {
        if (state.Stage != VoiceMeeterEnvironmentStage.AwaitingRestart)
        {
            return new(AudioSetupGuideResumeAction.None, Devices());
        }

        // Until Windows has restarted past the checkpoint, the restart page stays, showing the
        // last failure when it is not blank.
        if (!windowsRestartedAfterCheckpoint)
        {
            return new(
                AudioSetupGuideResumeAction.KeepRestartPage,
                Restart(string.IsNullOrWhiteSpace(state.LastFailure)
                    ? null
                    : state.LastFailure));
        }

        // Needs both devices saved. For example, a saved headset with no microphone gives
        // ShowDeviceSelection instead of automatic configuration.
        return hasSavedHeadset && hasSavedMicrophone
            ? new(AudioSetupGuideResumeAction.ConfigureSavedDevices,
                Devices("Windows 已重启，正在恢复已选择的设备并继续自动配置。"))
            : new(AudioSetupGuideResumeAction.ShowDeviceSelection,
                Devices("Windows 已重启。请选择游戏耳机和游戏麦克风后继续配置。"));
    }

    /// <summary>
    /// Adds the deferred-restart case to the restart rules. That case is AwaitingDeviceSelection
    /// with RestartDeferred set: without a restart it continues the deferred path, and after a
    /// restart it uses the same saved-device choice as ResolveRestartContinuation. All other stages
    /// give None.
    /// </summary>
    public static AudioSetupGuideRestartResume ResolveStartupContinuation(
        VoiceMeeterEnvironmentState state,
        bool windowsRestartedAfterCheckpoint,
        bool hasSavedHeadset,
        bool hasSavedMicrophone)
    {
        if (state.Stage == VoiceMeeterEnvironmentStage.AwaitingRestart)
        {
            return ResolveRestartContinuation(
                state, windowsRestartedAfterCheckpoint,
                hasSavedHeadset, hasSavedMicrophone);
        }

        if (state.Stage == VoiceMeeterEnvironmentStage.AwaitingDeviceSelection &&
            state.RestartDeferred)
        {
            if (!windowsRestartedAfterCheckpoint)
            {
                return new(AudioSetupGuideResumeAction.ContinueDeferredWithoutRestart,
                    Devices("已选择暂不重启。请确认设备后继续完整自动配置。"));
            }

            return hasSavedHeadset && hasSavedMicrophone
                ? new(AudioSetupGuideResumeAction.ConfigureSavedDevices,
                    Devices("Windows 已重启，正在恢复已选择的设备并继续自动配置。"))
                : new(AudioSetupGuideResumeAction.ShowDeviceSelection,
                    Devices("Windows 已重启。请选择游戏耳机和游戏麦克风后继续配置。"));
        }

        return new(AudioSetupGuideResumeAction.None, Devices());
    }

    /// <summary>
    /// NeedsRestart is checked first, so it wins over any FailureStage. Only an A1 audio engine
    /// failure lets the window close.
    /// </summary>
    public static AudioSetupFailurePresentation ResolveConfigurationFailure(
        VoiceMeeterEnvironmentResult result)
    {
        if (result.Phase == VoiceMeeterEnvironmentPhase.NeedsRestart)
        {
            return new(Restart(result.Message), AllowClosing: false);
        }

        if (result.FailureStage == VoiceMeeterFailureStage.A1AudioEngine)
        {
            return new(ManualA1Recovery(result.Message), AllowClosing: true);
        }

        // Route, write and remote API failures map to step 6; endpoint and driver failures to step
        // 3; physical device failures to step 5. An unlisted stage falls back to a generic title
        // at step 6.
        var (title, stepNumber) = result.FailureStage switch
        {
            VoiceMeeterFailureStage.AuxB1Route =>
                ("AUX→B1 游戏麦克风路线验证失败", 6),
            VoiceMeeterFailureStage.RouteWrite =>
                ("VoiceMeeter 路由写入失败", 6),
            VoiceMeeterFailureStage.EndpointMapping =>
                ("VoiceMeeter 端点映射失败", 3),
            VoiceMeeterFailureStage.DriverEndpoints =>
                ("音频驱动尚未就绪", 3),
            VoiceMeeterFailureStage.PhysicalDevice =>
                ("音频设备不可用", 5),
            VoiceMeeterFailureStage.RemoteApi =>
                ("VoiceMeeter Remote API 未就绪", 6),
            _ => ("自动配置验证失败", 6)
        };

        return new(Information(stepNumber, title, result.Message), AllowClosing: false);
    }

    /// <summary>
    /// A detection result counts only if its generation number matches the current one. A newer
    /// request makes any older pending result stale.
    /// </summary>
    public static bool IsCurrentDetection(
        long completedGeneration, long currentGeneration) =>
        completedGeneration == currentGeneration;

    /// <summary>
    /// A status outside the listed values throws rather than picking a screen.
    /// </summary>
    public static AudioSetupGuideView ResolveInstallationDetection(
        VoiceMeeterInstallationDetection detection) =>
        detection.Status switch
        {
            VoiceMeeterInstallationStatus.Detecting => Detecting(),
            VoiceMeeterInstallationStatus.NotInstalled =>
                Install(detection.Message),
            VoiceMeeterInstallationStatus.InstalledReady => Devices(detection.Message),
            VoiceMeeterInstallationStatus.InstalledNotReady =>
                Information(2, "VoiceMeeter 已安装，但音频环境尚未就绪。",
                    detection.Message),
            VoiceMeeterInstallationStatus.DetectionFailed =>
                Information(1, "检测 VoiceMeeter 失败，请重新检测。",
                    detection.Message),
            _ => throw new ArgumentOutOfRangeException(nameof(detection))
        };

    /// <summary>
    /// NeedsRestart shows the default restart text, not result.Message. Any phase other than
    /// NeedsRestart or Healthy shows the message on an Information screen at step 1.
    /// </summary>
    public static AudioSetupGuideView ResolveInstallResult(
        VoiceMeeterEnvironmentResult result) =>
        result.Phase switch
        {
            VoiceMeeterEnvironmentPhase.NeedsRestart => Restart(),
            VoiceMeeterEnvironmentPhase.Healthy => Complete(),
            _ => Information(1, "安装没有完成，请查看详细原因。", result.Message)
        };

    /// <summary>
    /// The restart page wins over the install check only while the restart is still pending. Once
    /// Windows has restarted, a missing install shows Install whatever the stage is. Unlisted
    /// stages fall back to Devices; for example, AwaitingRestart after a restart with the install
    /// present gives Devices.
    /// </summary>
    public static AudioSetupGuideView ResolveEnvironment(
        VoiceMeeterEnvironmentStage stage,
        bool bananaInstalled,
        bool windowsRestartedAfterCheckpoint)
    {
        if (stage == VoiceMeeterEnvironmentStage.AwaitingRestart &&
            !windowsRestartedAfterCheckpoint)
        {
            return Restart();
        }

        if (!bananaInstalled)
        {
            return Install();
        }

        return stage switch
        {
            VoiceMeeterEnvironmentStage.PreparingInstall or
            VoiceMeeterEnvironmentStage.AwaitingUac =>
                Installing("正在准备 VoiceMeeter 安装程序。"),
            VoiceMeeterEnvironmentStage.MappingEndpoints or
            VoiceMeeterEnvironmentStage.RepairingEndpointNames =>
                PreparingEndpoints("正在检查名称并确认 Main、AUX 和 B1 端点。"),
            VoiceMeeterEnvironmentStage.HidingEndpoints =>
                HidingUnusedEndpoints("正在隐藏无用端点并保护必要端点。"),
            VoiceMeeterEnvironmentStage.ApplyingRoute =>
                Configuring("正在配置 Banana 线路，不会修改 Windows 默认设备。"),
            VoiceMeeterEnvironmentStage.VerifyingAudioEngine =>
                Verifying("正在播放短测试音，确认 AUX→B1 和 A1 输出正常。"),
            VoiceMeeterEnvironmentStage.Healthy => Complete(),
            _ => Devices()
        };
    }

    /// <summary>
    /// Blank titles or details after trimming are ignored. An identical title and detail (ordinal)
    /// is removed and added again with the new time, so it moves to the end of the list.
    /// </summary>
    public static void AcknowledgeNotice(
        VoiceMeeterEnvironmentState state,
        string title,
        string detail,
        DateTimeOffset acknowledgedUtc)
    {
        title = title.Trim();
        detail = detail.Trim();
        if (title.Length == 0 || detail.Length == 0) return;

        state.AcknowledgedNotices.RemoveAll(notice =>
            notice.Title.Equals(title, StringComparison.Ordinal) &&
            notice.Detail.Equals(detail, StringComparison.Ordinal));
        state.AcknowledgedNotices.Add(new VoiceMeeterAcknowledgedNotice
        {
            Title = title,
            Detail = detail,
            AcknowledgedUtc = acknowledgedUtc
        });

        // New entries are added at the end, so trimming from the front drops the earliest added.
        // For example, 11 entries gives RemoveRange(0, 1).
        if (state.AcknowledgedNotices.Count > 10)
        {
            state.AcknowledgedNotices.RemoveRange(
                0, state.AcknowledgedNotices.Count - 10);
        }
    }

    /// <summary>
    /// Lists notices newest first by acknowledgement time, each block separated by a blank line,
    /// with times shown in local time.
    /// </summary>
    public static string FormatAcknowledgedNotices(VoiceMeeterEnvironmentState state) =>
        string.Join("\n\n",
            state.AcknowledgedNotices
                .OrderByDescending(notice => notice.AcknowledgedUtc)
                .Select(notice =>
                    $"{notice.Title}\n{notice.Detail}\n" +
                    $"已确认：{notice.AcknowledgedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}"));
}

/// <summary>
/// Holds no fields. All state is read from and written through the port passed to each call.
/// </summary>
public sealed class AudioSetupGuideWorkflow
{
    /// <summary>
    /// Renders here only when the restart page stays, or when a deferred-restart resume finds the
    /// endpoints already ready, in which case devices are bound first. Every other plan is returned
    /// unrendered, for ResumeAfterDetectionAsync to handle.
    /// </summary>
    public async Task<AudioSetupGuideRestartResume> PrepareBeforeDetectionAsync(
        IAudioSetupGuideWorkflowPort port)
    {
        VoiceMeeterEnvironmentState state = port.State;
        // LastHealthCheckUtc is the checkpoint time used to decide whether Windows has restarted
        // since.
        AudioSetupGuideRestartResume plan = AudioSetupGuideStateMachine.ResolveStartupContinuation(
            state,
            port.WasWindowsRestartedAfter(state.LastHealthCheckUtc),
            port.HasSavedHeadset,
            port.HasSavedMicrophone);

        if (plan.Action == AudioSetupGuideResumeAction.KeepRestartPage)
        {
            port.Render(plan.View);
            return plan;
        }

        if (plan.Action == AudioSetupGuideResumeAction.ContinueDeferredWithoutRestart &&
            state.DriverEndpointsReady)
        {
            await port.BindPhysicalDevicesAsync();
            port.Render(plan.View);
            return plan;
        }

        return plan;
    }

    /// <summary>
    /// Returns true when it rendered a screen for the resume and false to leave the detection
    /// result to the caller. Endpoint preparation runs for any action, None included, whenever the
    /// endpoints are not yet ready.
    /// </summary>
    public async Task<bool> ResumeAfterDetectionAsync(
        IAudioSetupGuideWorkflowPort port,
        AudioSetupGuideRestartResume plan,
        VoiceMeeterInstallationDetection detection)
    {
        if (detection.Status is VoiceMeeterInstallationStatus.InstalledNotReady or
            VoiceMeeterInstallationStatus.DetectionFailed)
        {
            return false;
        }

        if (!port.State.DriverEndpointsReady)
        {
            port.Render(AudioSetupGuideStateMachine.PreparingEndpoints(
                "正在临时显示端点、修复名称并确认 Main、AUX 和 B1。"));
            VoiceMeeterEnvironmentResult preparation =
                await port.PrepareDriverEndpointsAsync();
            // Readiness is judged from port.State after the call. The result only supplies the
            // failure message.
            if (!port.State.DriverEndpointsReady)
            {
                port.Render(AudioSetupGuideStateMachine
                    .ResolveEndpointPreparationFailure(preparation));
                return true;
            }
        }

        // Keeps RestartDeferred set and clears the last failure, then persists before binding
        // devices, so a relaunch still resumes the deferred path.
        if (plan.Action == AudioSetupGuideResumeAction.ContinueDeferredWithoutRestart)
        {
            VoiceMeeterEnvironmentState state = port.State;
            state.Stage = VoiceMeeterEnvironmentStage.AwaitingDeviceSelection;
            state.RestartDeferred = true;
            state.LastFailure = "";
            state.LastFailureStage = VoiceMeeterFailureStage.None;
            port.Persist(state);
            await port.BindPhysicalDevicesAsync();
            port.Render(AudioSetupGuideStateMachine.Devices(
                "驱动端点已经就绪。请选择游戏耳机和游戏麦克风继续配置。"));
            return true;
        }

        // Persists, binds devices, and marks the continuation as used before configuring, so a
        // crash during configuration does not repeat this resume.
        if (plan.Action == AudioSetupGuideResumeAction.ConfigureSavedDevices)
        {
            port.Persist(port.State);
            await port.BindPhysicalDevicesAsync();
            ConsumeRestartContinuation(port);
            port.Render(plan.View);
            await port.ConfigureSelectedDevicesAsync();
            return true;
        }

        if (plan.Action == AudioSetupGuideResumeAction.ShowDeviceSelection)
        {
            port.Persist(port.State);
            await port.BindPhysicalDevicesAsync();
            ConsumeRestartContinuation(port);
            port.Render(plan.View);
            return true;
        }

        // A None plan (no pending resume) returns false.
        return false;
    }

    /// <summary>
    /// The deferred stage is persisted before endpoint preparation, so an interrupted run resumes
    /// as deferred. On failure it returns false after rendering either the restart page or an
    /// Information screen.
    /// </summary>
    public async Task<bool> ContinueWithoutRestartAsync(IAudioSetupGuideWorkflowPort port)
    {
        VoiceMeeterEnvironmentState state = port.State;
        AudioSetupGuideDeferredRestartPlan plan =
            AudioSetupGuideStateMachine.ContinueWithoutRestart(state);
        state.Stage = plan.Stage;
        state.RestartDeferred = plan.RestartDeferred;
        state.LastFailure = "";
        state.LastFailureStage = VoiceMeeterFailureStage.None;
        port.Persist(state);
        port.Render(plan.View);

        VoiceMeeterEnvironmentResult preparation =
            await port.PrepareDriverEndpointsAsync();
        if (!port.State.DriverEndpointsReady)
        {
            port.Render(AudioSetupGuideStateMachine
                .ResolveEndpointPreparationFailure(preparation));
            return false;
        }

        // Re-reads port.State so the second update applies to the port's current state object.
        state = port.State;
        state.Stage = VoiceMeeterEnvironmentStage.AwaitingDeviceSelection;
        state.RestartDeferred = true;
        state.LastFailure = "";
        state.LastFailureStage = VoiceMeeterFailureStage.None;
        port.Persist(state);
        await port.BindPhysicalDevicesAsync();
        port.Render(AudioSetupGuideStateMachine.Devices(
            "驱动端点已经就绪。请选择游戏耳机和游戏麦克风继续配置。"));
        return true;
    }

    /// <summary>
    /// Passes straight through to the port, which uses the devices already selected there.
    /// </summary>
    public Task ConfigureSelectedDevicesAsync(IAudioSetupGuideWorkflowPort port) =>
        port.ConfigureSelectedDevicesAsync();

    /// <summary>
    /// Moves the state to AwaitingDeviceSelection with RestartDeferred cleared. After that,
    /// ResolveStartupContinuation returns None on the next start instead of resuming again.
    /// </summary>
    private static void ConsumeRestartContinuation(IAudioSetupGuideWorkflowPort port)
    {
        VoiceMeeterEnvironmentState state = port.State;
        state.Stage = VoiceMeeterEnvironmentStage.AwaitingDeviceSelection;
        state.LastFailure = "";
        state.LastFailureStage = VoiceMeeterFailureStage.None;
        state.RestartDeferred = false;
        port.Persist(state);
    }
}
