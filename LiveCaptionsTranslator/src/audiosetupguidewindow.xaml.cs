/*
 * Guides the user through preparing the VoiceMeeter audio environment: it detects the
 * installation, installs or repairs it, handles a restart, lets the user pick a physical headset
 * and microphone, configures and verifies the routing, and then shows in-game display and voice
 * settings. OnLoaded starts DetectAndRenderAsync, which asks the coordinator what is installed. It
 * then lets the workflow resume any interrupted restart step through WindowWorkflowPort, and
 * finally picks the screen to show. Button handlers run install, restart and configure operations.
 * While one runs, the working and activeOperation flags block closing and let shared progress
 * events refresh the working screen. Every screen change goes through Render, and every settings
 * change is saved at once through Translator.Setting.Save.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator;

public partial class AudioSetupGuideWindow : Window
{
    /// <summary>
    /// Runs installation detection, install or repair, endpoint preparation and route configuration
    /// against the shared settings object.
    /// </summary>
    private readonly VoiceMeeterEnvironmentCoordinator coordinator = new();
    /// <summary>
    /// Holds the restart and resume decisions; it reaches back into this window only through a
    /// WindowWorkflowPort.
    /// </summary>
    private readonly AudioSetupGuideWorkflow workflow = new();
    /// <summary>
    /// Adapter that gives the workflow the saved environment state, a way to persist it, and
    /// callbacks into this window, without exposing any window controls.
    /// </summary>
    private sealed class WindowWorkflowPort : IAudioSetupGuideWorkflowPort
    {
        private readonly AudioSetupGuideWindow owner;
        public WindowWorkflowPort(AudioSetupGuideWindow window) => owner = window;
        public VoiceMeeterEnvironmentState State => Translator.Setting.VoiceMeeterEnvironment;
        /// <summary>
        /// A saved device counts as present only when its id is not null, empty or whitespace; the
        /// microphone check below follows the same rule.
        /// </summary>
        public bool HasSavedHeadset => !string.IsNullOrWhiteSpace(Translator.Setting.TtsOutputDeviceId);
        public bool HasSavedMicrophone => !string.IsNullOrWhiteSpace(Translator.Setting.MicrophoneDeviceId);
        public bool WasWindowsRestartedAfter(DateTimeOffset? checkpoint) => AudioSetupGuideWindow.WasWindowsRestartedAfter(checkpoint);
        /// <summary>
        /// Writes the state back onto the live settings and saves at once, so a restart or crash
        /// after this call still finds the new stage.
        /// </summary>
        public void Persist(VoiceMeeterEnvironmentState state)
        {
            Translator.Setting.VoiceMeeterEnvironment = state;
            Translator.Setting.Save();
        }
        public Task BindPhysicalDevicesAsync() => owner.BindPhysicalDevicesAsync();
        /// <summary>
        /// Uses the current detection token, so starting a new detection pass or closing the window
        /// cancels endpoint preparation; before any pass has run, no cancellation is possible.
        /// </summary>
        public Task<VoiceMeeterEnvironmentResult> PrepareDriverEndpointsAsync() =>
            owner.coordinator.PrepareDriverEndpointsAsync(Translator.Setting, owner.detectionCancellation?.Token ?? CancellationToken.None);
        public Task ConfigureSelectedDevicesAsync() => owner.ConfigureSelectedDevicesAsync();
        public void Render(AudioSetupGuideView view) => owner.Render(view);
    }
    /// <summary>
    /// Tells OnProgressChanged which progress stages belong to the running operation: install
    /// stages are shown only while Installing, and configuration stages only while Configuring.
    /// </summary>
    private enum GuideOperation { None, Installing, Configuring }
    /// <summary>
    /// Set just before a deliberate close (restart or finish), so OnClosing does not cancel that
    /// close even while an operation is marked as working.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// True while an install, restart-later or configure step is running; it blocks closing and
    /// lets progress events update the screen.
    /// </summary>
    private bool working;
    private GuideOperation activeOperation = GuideOperation.None;
    /// <summary>
    /// One-shot action run when the user presses the information screen's main button; it is
    /// cleared before it runs.
    /// </summary>
    private Action? informationContinuation;
    /// <summary>
    /// True while the information screen shows notices the user already acknowledged, so pressing
    /// its button does not record them a second time.
    /// </summary>
    private bool browsingAcknowledgedNotices;
    /// <summary>
    /// Last non-information screen shown; it is the target of the back button and of closing the
    /// reminder list.
    /// </summary>
    private AudioSetupGuideView currentView = AudioSetupGuideStateMachine.Detecting();
    private CancellationTokenSource? detectionCancellation;
    private readonly bool instructionsOnly;

    /// <summary>
    /// Incremented once per detection pass, so a pass that finishes after a newer one has started
    /// can tell its result is stale.
    /// </summary>
    private long detectionGeneration;
    /// <summary>
    /// Passed to ResolveHealthyEntry whenever the environment is Healthy, so that once the user has
    /// asked to change devices, later detection passes keep that choice.
    /// </summary>
    private bool explicitlyChangingDevices;

    public AudioSetupGuideWindow(
        bool explicitlyChangingDevices = false,
        bool instructionsOnly = false)
    {
        this.explicitlyChangingDevices = explicitlyChangingDevices;
        this.instructionsOnly = instructionsOnly;
        InitializeComponent();
        // Shows the detecting screen at once, so panel and footer visibility are consistent before
        // the Loaded handler starts its asynchronous detection.
        Render(currentView);
        // Marks the guide active on the shared progress object; the Closed handler clears it and
        // unsubscribes, because the shared object would otherwise keep calling into a closed
        // window.
        VoiceMeeterEnvironmentProgress.Current.SetGuideActive(true);
        Loaded += OnLoaded;
        Closing += OnClosing;
        VoiceMeeterEnvironmentProgress.Current.PropertyChanged += OnProgressChanged;
        Closed += (_, _) =>
        {
            // Cancelling here makes an in-flight DetectInstallationAsync end with
            // OperationCanceledException, and that pass then returns without rendering.
            detectionCancellation?.Cancel();
            detectionCancellation?.Dispose();
            VoiceMeeterEnvironmentProgress.Current.PropertyChanged -= OnProgressChanged;
            VoiceMeeterEnvironmentProgress.Current.SetGuideActive(false);
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Instruction-only mode skips detection and all configuration and opens straight on the
        // display instructions.
        if (instructionsOnly)
        {
            Render(AudioSetupGuideStateMachine.GameDisplayInstructions());
            return;
        }

        await DetectAndRenderAsync();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While an operation runs, every close request is refused unless allowClose was set first,
        // as the restart and finish buttons do.
        if (!allowClose && working) e.Cancel = true;
    }

    private async Task DetectAndRenderAsync()
    {
        // Any earlier pass is cancelled before the new token replaces it, so only the newest pass
        // can render a detection result.
        detectionCancellation?.Cancel();
        detectionCancellation?.Dispose();
        detectionCancellation = new CancellationTokenSource();
        // For example, pass one receives 1 and a retry started during its detection receives 2;
        // when pass one's detection returns, 1 differs from 2 and it stops silently.
        long generation = Interlocked.Increment(ref detectionGeneration);
        Render(AudioSetupGuideStateMachine.Detecting());
        try
        {
            var workflowPort = new WindowWorkflowPort(this);
            VoiceMeeterInstallationDetection detection;
            try
            {
                detection = await coordinator.DetectInstallationAsync(detectionCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer pass started or the window closed, so nothing is
                // shown.
                return;
            }
            if (!AudioSetupGuideStateMachine.IsCurrentDetection(
                    generation,
                    Interlocked.Read(ref detectionGeneration)))
            {
                return;
            }
            if (detection.Status == VoiceMeeterInstallationStatus.NotInstalled)
            {
                // Settings that still point at a Banana configuration are invalidated before the
                // install screen appears, so a later pass does not treat the removed install as
                // configured.
                VoiceMeeterEnvironmentCoordinator.InvalidateMissingBananaConfiguration(Translator.Setting);
                Render(AudioSetupGuideStateMachine.ResolveInstallationDetection(detection));
                return;
            }
            if (detection.Status == VoiceMeeterInstallationStatus.DetectionFailed)
            {
                // The retry continuation starts a completely new detection pass with a new
                // generation number.
                ShowInformation(
                    "检测 VoiceMeeter 失败",
                    detection.Message,
                    1,
                    () => _ = DetectAndRenderAsync(),
                    primaryActionText: "重新检测");
                return;
            }
            // The workflow looks at the saved state first. When it keeps the restart page, or
            // continues a deferred restart while driver endpoints are already ready, this pass
            // stops, so the detection result does not replace that screen.
            var restartResume = await workflow.PrepareBeforeDetectionAsync(workflowPort);
            if (restartResume.Action == AudioSetupGuideResumeAction.KeepRestartPage ||
                (restartResume.Action == AudioSetupGuideResumeAction.ContinueDeferredWithoutRestart &&
                 Translator.Setting.VoiceMeeterEnvironment.DriverEndpointsReady)) return;
            // A true result means the workflow has already taken over this resume, and nothing
            // more is decided here.
            if (await workflow.ResumeAfterDetectionAsync(workflowPort, restartResume, detection)) return;

            // An installation that is not ready blocks progress only while the saved state also
            // says the driver endpoints are not ready.
            if (detection.Status == VoiceMeeterInstallationStatus.InstalledNotReady &&
                !Translator.Setting.VoiceMeeterEnvironment.DriverEndpointsReady)
            {
                ShowInformation(
                    "VoiceMeeter 已安装，但环境尚未就绪",
                    detection.Message,
                    2,
                    () => _ = DetectAndRenderAsync(),
                    primaryActionText: "重新检测");
                return;
            }

            var state = Translator.Setting.VoiceMeeterEnvironment;
            // A previous failure in the A1 audio engine stage goes to manual recovery. The device
            // lists are bound first, so the recovery's next button can reconfigure using the
            // selections shown.
            if (state.Stage == VoiceMeeterEnvironmentStage.NeedsRepair &&
                state.LastFailureStage == VoiceMeeterFailureStage.A1AudioEngine)
            {
                await BindPhysicalDevicesAsync();
                Render(AudioSetupGuideStateMachine.ManualA1Recovery(state.LastFailure));
                return;
            }
            // Compares the boot time with the last health check, so a restart the user made
            // outside this guide still counts.
            bool restartedAfterHealthCheck = WasWindowsRestartedAfter(state.LastHealthCheckUtc);
            if (state.RestartDeferred)
            {
                // After a real restart the deferred flag is cleared and saved. Otherwise the
                // reminder button is refreshed, so the pending restart stays visible among the
                // reminders.
                if (restartedAfterHealthCheck)
                {
                    state.RestartDeferred = false;
                    Translator.Setting.VoiceMeeterEnvironment = state;
                    Translator.Setting.Save();
                }
                else
                {
                    UpdateAcknowledgedReminderButton(state);
                }
            }
            var view = state.Stage == VoiceMeeterEnvironmentStage.Healthy
                ? AudioSetupGuideStateMachine.ResolveHealthyEntry(explicitlyChangingDevices)
                : AudioSetupGuideStateMachine.ResolveInstallationDetection(detection);
            // The devices screen needs its combo boxes filled and preselected before it becomes
            // visible.
            if (view.Screen == AudioSetupGuideScreen.Devices) await BindPhysicalDevicesAsync();
            if (view.Screen == AudioSetupGuideScreen.Complete)
            {
                // The instruction text is built from the saved environment before the complete
                // screen is shown.
                GameInstructionText.Text = VoiceMeeterEnvironmentCoordinator.BuildGameInstruction(state);
            }
            Render(view);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is logged and shown with a retry that reruns the whole detection;
            // saved progress in settings is not reset here.
            utils.DiagnosticLog.Error("audio-setup-guide", "启动时恢复音频配置失败。", exception);
            ShowInformation(
                "无法恢复音频配置",
                "读取设备或继续自动配置时发生错误。原有配置进度已保留，请确认设备仍连接后重新尝试。\n" + exception.Message,
                3,
                () => _ = DetectAndRenderAsync(),
                primaryActionText: "重新尝试");
        }
    }

    /// <summary>
    /// Refreshes both device lists, drops virtual devices, and preselects the saved ids. A saved id
    /// that is missing from the filtered list leaves no selection, so ConfigureSelectedDevicesAsync
    /// will ask the user to choose again.
    /// </summary>
    private async Task BindPhysicalDevicesAsync()
    {
        await Translator.AudioDevices.RefreshAsync();
        HeadsetBox.ItemsSource = Translator.AudioDevices.PlaybackDevices.Where(device => !IsVirtual(device.Name)).ToArray();
        MicrophoneBox.ItemsSource = Translator.AudioDevices.Microphones.Where(device => !IsVirtual(device.Name)).ToArray();
        HeadsetBox.SelectedValue = Translator.Setting.TtsOutputDeviceId;
        MicrophoneBox.SelectedValue = Translator.Setting.MicrophoneDeviceId;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting working and Installing before the long call lets progress events from the
        // coordinator replace the generic installing message while it runs.
        working = true;
        activeOperation = GuideOperation.Installing;
        InstallButton.IsEnabled = false;
        Render(AudioSetupGuideStateMachine.Installing("请在显示的 VoiceMeeter 安装程序中继续操作。"));
        try
        {
            var result = await coordinator.InstallOrRepairAsync(Translator.Setting);
            activeOperation = GuideOperation.None;
            working = false;
            // An install result that maps to an information screen offers a way back to the
            // install screen; any other result is rendered directly.
            var installView = AudioSetupGuideStateMachine.ResolveInstallResult(result);
            if (installView.Screen == AudioSetupGuideScreen.Information)
                ShowInformation("VoiceMeeter 安装未完成", result.Message, installView.StepNumber,
                    () => Render(AudioSetupGuideStateMachine.Install()));
            else Render(installView);
        }
        catch (Exception exception)
        {
            activeOperation = GuideOperation.None;
            working = false;
            utils.DiagnosticLog.Error("audio-setup-guide", "VoiceMeeter 安装失败。", exception);
            ShowInformation("VoiceMeeter 安装未完成", "安装程序发生错误：" + exception.Message, 1,
                () => Render(AudioSetupGuideStateMachine.Install()));
        }
        finally
        {
            // Runs on every path, so the flags are always reset and the install button is always
            // enabled again, even if rendering threw.
            working = false;
            activeOperation = GuideOperation.None;
            InstallButton.IsEnabled = true;
        }
    }

    private void RestartNowButton_Click(object sender, RoutedEventArgs e)
    {
        // The continuation after restart is registered before the reboot; if registering fails,
        // the machine is not restarted and the user returns to the restart screen.
        try
        {
            audio.AudioSetupRestartContinuation.RegisterForCurrentUser();
        }
        catch (Exception exception)
        {
            utils.DiagnosticLog.Error("audio-setup-guide", "设置重启后自动续接失败。", exception);
            ShowInformation("无法设置重启后自动继续", exception.Message, 2,
                () => Render(AudioSetupGuideStateMachine.Restart()));
            return;
        }
        // Set before the reboot command and Close, so OnClosing cannot refuse this close.
        allowClose = true;
        // Runs "shutdown /r /t 0", which asks Windows to reboot with no delay.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0")
        { UseShellExecute = true });
        Close();
    }

    private async void RestartLaterButton_Click(object sender, RoutedEventArgs e)
    {
        // Both restart buttons are disabled while the workflow tries to prepare driver endpoints
        // without a restart, so neither choice can run during the attempt.
        working = true;
        RestartNowButton.IsEnabled = false;
        RestartLaterButton.IsEnabled = false;
        try { await workflow.ContinueWithoutRestartAsync(new WindowWorkflowPort(this)); }
        catch (Exception exception)
        {
            utils.DiagnosticLog.Error("audio-setup-guide", "暂不重启后的驱动端点初始化失败。", exception);
            // On failure the user can return to the restart screen and either retry or restart the
            // computer.
            ShowInformation("无法继续选择音频设备", "尝试初始化驱动端点或读取设备列表失败。请重新尝试；若驱动仍未就绪，请重启电脑。\n" + exception.Message, 3,
                () => Render(AudioSetupGuideStateMachine.Restart()), primaryActionText: "返回重试");
        }
        finally
        {
            working = false;
            RestartNowButton.IsEnabled = true;
            RestartLaterButton.IsEnabled = true;
        }
    }

    private async void ConfirmDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes through the workflow, which calls back into ConfigureSelectedDevicesAsync through
        // the port, so the workflow can apply its own checks first.
        await workflow.ConfigureSelectedDevicesAsync(new WindowWorkflowPort(this));
    }

    /// <summary>
    /// preserveCurrentA1 is true only on the manual A1 recovery path, which keeps the user's manual
    /// A1 choice and only verifies it. In that mode the confirm button is left alone, because the
    /// recovery button manages its own state.
    /// </summary>
    private async Task ConfigureSelectedDevicesAsync(bool preserveCurrentA1 = false)
    {
        // Both selections must be non-blank string ids; otherwise a prompt is shown, and neither
        // settings nor flags are touched.
        if (HeadsetBox.SelectedValue is not string headsetId ||
            MicrophoneBox.SelectedValue is not string microphoneId ||
            string.IsNullOrWhiteSpace(headsetId) || string.IsNullOrWhiteSpace(microphoneId))
        {
            ProgressText.Text = "请选择游戏耳机和游戏麦克风后再继续。";
            return;
        }
        working = true;
        activeOperation = GuideOperation.Configuring;
        if (!preserveCurrentA1) ConfirmDevicesButton.IsEnabled = false;
        // The chosen ids and names are saved before configuring, so a failed attempt still keeps
        // them for the next try. A name is saved as empty when the selected item is not an
        // AudioOutputDevice.
        Translator.Setting.TtsOutputDeviceId = headsetId;
        Translator.Setting.MicrophoneDeviceId = microphoneId;
        Translator.Setting.TtsOutputDeviceName = (HeadsetBox.SelectedItem as AudioOutputDevice)?.Name ?? "";
        Translator.Setting.MicrophoneDeviceName = (MicrophoneBox.SelectedItem as AudioOutputDevice)?.Name ?? "";
        Translator.Setting.Save();
        Render(AudioSetupGuideStateMachine.Configuring(preserveCurrentA1
            ? "正在保留手动配置，并实际播放测试音检查耳机和游戏麦克风线路。"
            : "正在配置 Banana 的 A1、麦克风、Main、AUX 和 B1 线路；不会修改 Windows 默认设备。"));
        try
        {
            var result = await coordinator.ConfigureAsync(Translator.Setting, preserveCurrentA1: preserveCurrentA1);
            activeOperation = GuideOperation.None;
            working = false;
            // On failure the device lists are rebound first, so whichever screen follows, a return
            // to device selection shows current devices.
            if (!result.Success)
            {
                await BindPhysicalDevicesAsync();
                // A failure that needs a restart goes to the restart screen with the coordinator's
                // message. Other failures show either manual A1 recovery or an information screen
                // that returns to device selection.
                if (result.Phase == VoiceMeeterEnvironmentPhase.NeedsRestart) Render(AudioSetupGuideStateMachine.Restart(result.Message));
                else
                {
                    var failureView = AudioSetupGuideStateMachine.ResolveConfigurationFailure(result);
                    if (failureView.RequiresManualA1Recovery)
                        Render(failureView.View);
                    else
                        ShowInformation(
                            failureView.View.Status,
                            failureView.View.Detail,
                            failureView.View.StepNumber,
                            () => Render(AudioSetupGuideStateMachine.Devices()));
                }
                return;
            }
            // The shared device lists are refreshed after a successful configuration, so they
            // reflect the new state before completion is shown.
            await Translator.AudioDevices.RefreshAsync();
            GameInstructionText.Text = VoiceMeeterEnvironmentCoordinator.BuildGameInstruction(Translator.Setting.VoiceMeeterEnvironment);
            Render(AudioSetupGuideStateMachine.Complete());
        }
        catch (Exception exception)
        {
            activeOperation = GuideOperation.None;
            working = false;
            utils.DiagnosticLog.Error("audio-setup-guide", "自动配置失败。", exception);
            // The lists are rebound before the error is shown, so that "back to devices" finds
            // fresh entries.
            await BindPhysicalDevicesAsync();
            ShowInformation("自动配置发生错误", exception.Message, 4,
                () => Render(AudioSetupGuideStateMachine.Devices()));
        }
        finally
        {
            working = false;
            activeOperation = GuideOperation.None;
            if (!preserveCurrentA1) ConfirmDevicesButton.IsEnabled = true;
        }
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        // Healthy is reported to the shared progress only in the full guide and only when the
        // saved stage is already Healthy.
        if (!instructionsOnly && Translator.Setting.VoiceMeeterEnvironment.Stage == VoiceMeeterEnvironmentStage.Healthy)
        {
            VoiceMeeterEnvironmentProgress.Current.Report(
                VoiceMeeterEnvironmentStage.Healthy,
                "音频环境配置和游戏设置教学已完成。");
        }
        allowClose = true;
        // allowClose is set first, so this close succeeds even if a flag were still set.
        presentation.NonBlockingWindow.Complete(this, true);
    }

    private void OpenDisplayInstructionsButton_Click(object sender, RoutedEventArgs e)
    {
        Render(AudioSetupGuideStateMachine.GameDisplayInstructions());
    }

    private void OpenVoiceInstructionsButton_Click(object sender, RoutedEventArgs e)
    {
        RenderGameVoiceInstructions();
    }

    private void RenderGameVoiceInstructions()
    {
        // The game's output device is the Main endpoint and its input device is B1; the summary
        // tooltip repeats both full instruction lines.
        var (output, input) = VoiceMeeterEnvironmentCoordinator.ResolveGameVoiceDevices(
            Translator.Setting.VoiceMeeterEnvironment);
        GameVoiceOutputInstructionText.Text = "输出装置：选择“" + output + "”（Main，接收队友语音）";
        GameVoiceInputInstructionText.Text = "输入装置：选择“" + input + "”（B1，把TTS发送进游戏）";
        GameVoiceDeviceSummaryText.Text = "输出：" + output + " · 输入：" + input;
        GameVoiceDeviceSummaryText.ToolTip = GameVoiceOutputInstructionText.Text + "\n" + GameVoiceInputInstructionText.Text;
        Render(AudioSetupGuideStateMachine.GameVoiceInstructions());
    }

    private async void ChangeDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // Stored on the window, so later detection passes on this window also enter the healthy
        // state in device-changing mode.
        explicitlyChangingDevices = true;
        await BindPhysicalDevicesAsync();
        Render(AudioSetupGuideStateMachine.ResolveHealthyEntry(explicitlyChangingDevices: true));
    }

    private async void OpenVoiceMeeterButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while launching, so repeated clicks cannot start several launches; the recovery
        // text then reports whether Banana could be opened.
        OpenVoiceMeeterButton.IsEnabled = false;
        try
        {
            bool opened = await VoiceMeeterSetupService.EnsureBananaRunningVisibleAsync();
            ManualA1RecoveryDetailText.Text = opened
                ? "请在 VoiceMeeter 中重新点选一次当前耳机的 A1，然后回到这里点击“下一步，重新验证”。"
                : "无法打开 VoiceMeeter Banana。请确认它仍已安装，然后点击“重新尝试”或重新检测。";
        }
        finally
        {
            OpenVoiceMeeterButton.IsEnabled = true;
        }
    }

    private async void ManualA1NextButton_Click(object sender, RoutedEventArgs e)
    {
        ManualA1NextButton.IsEnabled = false;
        // Reconfigures while keeping the manual A1 the user set in VoiceMeeter, then verifies it.
        try { await ConfigureSelectedDevicesAsync(preserveCurrentA1: true); }
        finally { ManualA1NextButton.IsEnabled = true; }
    }

    private void OnProgressChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Message and Stage changes matter; changes to other properties are ignored.
        if (e.PropertyName != nameof(VoiceMeeterEnvironmentProgress.Message) &&
            e.PropertyName != nameof(VoiceMeeterEnvironmentProgress.Stage))
        {
            return;
        }
        // The update is queued on the window's dispatcher, so it runs on the UI thread whichever
        // thread raised the event. The working check runs at that point, so late events after an
        // operation has ended change nothing.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!working || activeOperation == GuideOperation.None) return;
            var stage = VoiceMeeterEnvironmentProgress.Current.Stage;
            AudioSetupGuideView? view = null;
            if (activeOperation == GuideOperation.Installing &&
                stage is VoiceMeeterEnvironmentStage.AwaitingUac or VoiceMeeterEnvironmentStage.Installing)
            {
                Render(AudioSetupGuideStateMachine.Installing(
                    stage == VoiceMeeterEnvironmentStage.AwaitingUac
                        ? "请在 Windows 安装窗口中确认并完成安装。"
                        : "正在准备 VoiceMeeter 安装程序。"));
            }
            else if (activeOperation == GuideOperation.Configuring)
            {
                // Stages without a matching entry give null and leave the current working screen
                // as it is.
                view = stage switch
                {
                    VoiceMeeterEnvironmentStage.RepairingEndpointNames =>
                        AudioSetupGuideStateMachine.PreparingEndpoints("正在检测并恢复 VoiceMeeter 官方端点名称。"),
                    VoiceMeeterEnvironmentStage.MappingEndpoints =>
                        AudioSetupGuideStateMachine.PreparingEndpoints("正在确认 Main、AUX 和 B1 的真实端点身份。"),
                    VoiceMeeterEnvironmentStage.ApplyingRoute =>
                        AudioSetupGuideStateMachine.Configuring("正在写入 A1、AUX 和 B1 音频路由。"),
                    VoiceMeeterEnvironmentStage.VerifyingAudioEngine =>
                        AudioSetupGuideStateMachine.Verifying("正在播放短测试音，确认 AUX→B1 和 A1 输出正常。"),
                    VoiceMeeterEnvironmentStage.HidingEndpoints =>
                        AudioSetupGuideStateMachine.HidingUnusedEndpoints("必要端点已经确认，正在隐藏其余端点并检查保护端点。"),
                    _ => null
                };
                if (view != null) Render(view);
            }
        });
    }

    private void Render(AudioSetupGuideView view)
    {
        // The state machine decides which step panel is visible for each screen.
        var panelVisibility = AudioSetupGuideStateMachine.PanelVisibility(view.Screen);
        DetectingStepPanel.Visibility = ToVisibility(panelVisibility.Detecting);
        InstallStepPanel.Visibility = ToVisibility(panelVisibility.Install);
        RestartStepPanel.Visibility = ToVisibility(panelVisibility.Restart);
        DeviceStepPanel.Visibility = ToVisibility(panelVisibility.Devices);
        WorkingStepPanel.Visibility = ToVisibility(panelVisibility.Working);
        CompleteStepPanel.Visibility = ToVisibility(panelVisibility.Complete);
        InformationStepPanel.Visibility = ToVisibility(panelVisibility.Information);
        ManualA1RecoveryStepPanel.Visibility = ToVisibility(panelVisibility.ManualA1Recovery);
        GameDisplayInstructionPanel.Visibility = ToVisibility(panelVisibility.GameDisplayInstructions);
        GameVoiceInstructionPanel.Visibility = ToVisibility(panelVisibility.GameVoiceInstructions);
        // Information screens are not stored as the current view, so back navigation and the
        // reminder list return to the screen shown before the notice.
        if (view.Screen != AudioSetupGuideScreen.Information) currentView = view;
        StepBadgeText.ToolTip = view.Badge;
        ProgressText.Text = view.Status;
        // Maps step numbers onto the four stage markers: for example, 3 highlights the first, 5
        // the second, 6 the third, and 7 or more the fourth.
        int activeStage = view.StepNumber <= 4 ? 0 : view.StepNumber == 5 ? 1 : view.StepNumber == 6 ? 2 : 3;
        var stages = new[] { GuideStage1, GuideStage2, GuideStage3, GuideStage4 };
        for (int index = 0; index < stages.Length; index++)
        {
            // The highlighted stage gets a dark background and white text; the others get a light
            // background and the HomeMuted brush.
            stages[index].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                index == activeStage ? "#2D3C5A" : "#F4F2EC"));
            ((System.Windows.Controls.TextBlock)stages[index].Child).Foreground = index == activeStage
                ? Brushes.White
                : (Brush)FindResource("HomeMuted");
        }

        // Footers are chosen by the screen's numeric value, so this array's order must match the
        // declaration order of AudioSetupGuideScreen.
        var footers = new[] { DetectingFooter, InstallFooter, RestartFooter, DeviceFooter, WorkingFooter,
            CompleteFooter, InformationFooter, ManualFooter, DisplayFooter, VoiceFooter };
        for (int index = 0; index < footers.Length; index++)
            footers[index].Visibility = index == (int)view.Screen ? Visibility.Visible : Visibility.Collapsed;

        // Each screen gets a fixed badge, title and description; the information screen and any
        // unlisted screen fall back to the generic reminder heading.
        var presentation = view.Screen switch
        {
            AudioSetupGuideScreen.Detecting => (Badge: "检测中", Title: "正在检测音频环境", Detail: "正在确认 VoiceMeeter、驱动和音频端点。"),
            AudioSetupGuideScreen.Install => (Badge: "需要安装", Title: "安装音频组件", Detail: "检测到缺少必要组件，请安装后继续。"),
            AudioSetupGuideScreen.Restart => (Badge: "需要重启", Title: "安装完成，建议重启电脑", Detail: "重启后音频驱动才能完整生效。"),
            AudioSetupGuideScreen.Devices => (Badge: "选择设备", Title: "选择耳机和麦克风", Detail: "选择你实际使用的耳机和麦克风。"),
            AudioSetupGuideScreen.Working => (Badge: "配置中", Title: "正在配置音频线路", Detail: "正在配置 VoiceMeeter 并验证音频连接。"),
            AudioSetupGuideScreen.Complete => (Badge: "配置成功", Title: "音频配置完成", Detail: "下一步请检查游戏内设置。"),
            AudioSetupGuideScreen.GameDisplayInstructions => (Badge: "游戏画面", Title: "游戏画面设置", Detail: "参考游戏设置示例，确认窗口和显示设置。"),
            AudioSetupGuideScreen.GameVoiceInstructions => (Badge: "游戏语音", Title: "游戏内语音设备设置", Detail: "按软件显示的设备名称设置游戏输入和输出。"),
            AudioSetupGuideScreen.ManualA1Recovery => (Badge: "手动恢复", Title: "检查 VoiceMeeter A1 输出", Detail: "请选择实际耳机作为 A1 输出，然后重新验证。"),
            _ => (Badge: "提醒", Title: "音频配置提醒", Detail: "请确认当前提示后继续配置。")
        };
        StepBadgeText.Text = presentation.Badge;
        GuideTitleText.Text = presentation.Title;
        GuideDescriptionText.Text = presentation.Detail;
        // A failure notice is recognised only from its title text containing 失败, 错误 or 未完成.
        // ShowInformation therefore sets the title before rendering, and the failure footer then
        // replaces the information footer.
        bool isFailureInformation = view.Screen == AudioSetupGuideScreen.Information &&
            (InformationTitleText.Text.Contains("失败") ||
             InformationTitleText.Text.Contains("错误") ||
             InformationTitleText.Text.Contains("未完成"));
        FailureFooter.Visibility = isFailureInformation ? Visibility.Visible : Visibility.Collapsed;
        if (isFailureInformation)
        {
            InformationFooter.Visibility = Visibility.Collapsed;
            StepBadgeText.Text = "失败提示";
            GuideTitleText.Text = "音频配置未完成";
            GuideDescriptionText.Text = "请检查设备连接，并根据提示重新配置。";
        }
        // Hides the information title or detail when it would repeat the heading already shown
        // above it.
        InformationTitleText.Visibility = InformationTitleText.Text == GuideTitleText.Text
            ? Visibility.Collapsed : Visibility.Visible;
        InformationDetailText.Visibility = InformationDetailText.Text == GuideDescriptionText.Text
            ? Visibility.Collapsed : Visibility.Visible;
        GuideCurrentStepCard.ToolTip = view.Status;
        GameVoiceDeviceSummaryText.Visibility = view.Screen == AudioSetupGuideScreen.GameVoiceInstructions
            ? Visibility.Visible : Visibility.Collapsed;
        Height = 860;
        // The close button is hidden while detecting or working, matching CloseGuide_Click, which
        // refuses to close during work.
        GuideCloseButton.Visibility = view.Screen is AudioSetupGuideScreen.Detecting or AudioSetupGuideScreen.Working
            ? Visibility.Collapsed : Visibility.Visible;
        if (view.Screen == AudioSetupGuideScreen.Working) WorkingDetailText.Text = view.Detail;
        if (view.Screen == AudioSetupGuideScreen.ManualA1Recovery) ManualA1RecoveryDetailText.Text = view.Detail;
        // Done last, because the reminder button's visibility depends on the footer visibility set
        // above.
        UpdateAcknowledgedReminderButton(Translator.Setting.VoiceMeeterEnvironment);
    }

    private static System.Windows.Visibility ToVisibility(bool visible) => visible
        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    private void CloseGuide_Click(object sender, RoutedEventArgs e) { if (!working) Close(); }
    /// <summary>
    /// Back moves from voice instructions to display instructions and from display instructions to
    /// completion; from device selection it reruns detection, and it does nothing on other screens.
    /// </summary>
    private async void GuideBack_Click(object sender, RoutedEventArgs e)
    {
        if (currentView.Screen == AudioSetupGuideScreen.GameVoiceInstructions)
            Render(AudioSetupGuideStateMachine.GameDisplayInstructions());
        else if (currentView.Screen == AudioSetupGuideScreen.GameDisplayInstructions)
            Render(AudioSetupGuideStateMachine.Complete());
        else if (currentView.Screen == AudioSetupGuideScreen.Devices) await DetectAndRenderAsync();
    }

    /// <summary>
    /// Sets the texts before rendering so Render can tell whether the notice is a failure. Clearing
    /// browsingAcknowledgedNotices makes the next acknowledgement record this new notice.
    /// </summary>
    private void ShowInformation(string title, string detail, int stepNumber, Action continuation,
        string primaryActionText = "我知道了")
    {
        browsingAcknowledgedNotices = false;
        informationContinuation = continuation;
        InformationTitleText.Text = title;
        InformationDetailText.Text = detail;
        InformationActionButton.Content = primaryActionText;
        // The failure footer's retry button reuses a custom action label, but shows "重新配置" when
        // the default label is used.
        FailureRetryButton.Content = primaryActionText == "我知道了" ? "重新配置" : primaryActionText;
        Render(AudioSetupGuideStateMachine.Information(stepNumber, "请先确认以下信息。", detail));
    }

    private void AcknowledgeInformationButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a new notice is recorded as acknowledged, with the current UTC time, and saved;
        // browsing old notices records nothing.
        if (!browsingAcknowledgedNotices)
        {
            var state = Translator.Setting.VoiceMeeterEnvironment;
            AudioSetupGuideStateMachine.AcknowledgeNotice(state, InformationTitleText.Text, InformationDetailText.Text,
                DateTimeOffset.UtcNow);
            Translator.Setting.VoiceMeeterEnvironment = state;
            Translator.Setting.Save();
        }
        browsingAcknowledgedNotices = false;
        // The continuation is taken and cleared before it runs, so a continuation that opens
        // another notice keeps the action it sets.
        var continuation = informationContinuation;
        informationContinuation = null;
        continuation?.Invoke();
    }

    private void AcknowledgedReminderButton_Click(object sender, RoutedEventArgs e)
    {
        var state = Translator.Setting.VoiceMeeterEnvironment;
        var notices = AudioSetupGuideStateMachine.FormatAcknowledgedNotices(state);
        // A deferred restart adds a fixed reminder at the top, even when no notices have been
        // acknowledged.
        if (state.RestartDeferred)
        {
            notices = string.IsNullOrWhiteSpace(notices)
                ? "尚未重启 Windows\n如果音频驱动不可用，需要重启后继续。"
                : "尚未重启 Windows\n如果音频驱动不可用，需要重启后继续。\n\n" + notices;
        }
        // With nothing to show, the click does nothing and the current screen stays.
        if (string.IsNullOrWhiteSpace(notices)) return;
        var returnView = currentView;
        browsingAcknowledgedNotices = true;
        // The captured view is the screen to return to, because currentView is not changed by the
        // information render that follows.
        informationContinuation = () => Render(returnView);
        InformationTitleText.Text = "已读提醒";
        InformationDetailText.Text = notices;
        Render(AudioSetupGuideStateMachine.Information(
            returnView.StepNumber,
            "正在查看已经确认过的提醒。",
            notices));
    }

    private void UpdateAcknowledgedReminderButton(VoiceMeeterEnvironmentState state)
    {
        int count = state.AcknowledgedNotices.Count;
        // Without any content, the button stays visible but disabled while the information footer
        // is showing, and is hidden otherwise.
        bool hasReminderContent = count > 0 || state.RestartDeferred;
        AcknowledgedReminderButton.Visibility = hasReminderContent
            ? Visibility.Visible
            : InformationFooter.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        AcknowledgedReminderButton.IsEnabled = hasReminderContent;
        // The shortcut appears only when there is content and no information footer, failure
        // footer or game voice summary is showing.
        AcknowledgedReminderShortcut.Visibility = hasReminderContent &&
            InformationFooter.Visibility != Visibility.Visible &&
            FailureFooter.Visibility != Visibility.Visible &&
            GameVoiceDeviceSummaryText.Visibility != Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        AcknowledgedReminderButton.Content = "查看已读提醒";
        // For example, a deferred restart with two notices gives "尚未重启 · 已读提醒（2）", and no deferred
        // restart with zero notices gives "查看已读提醒（0）".
        AcknowledgedReminderButton.ToolTip = state.RestartDeferred
            ? count > 0 ? $"尚未重启 · 已读提醒（{count}）" : "尚未重启 · 查看详情"
            : $"查看已读提醒（{count}）";
    }

    /// <summary>
    /// Boot time is now minus system uptime. At 12:00 UTC with two hours of uptime, boot is 10:00,
    /// so a check at 09:00 counts as before the restart. With no saved check, the result is false.
    /// </summary>
    private static bool WasWindowsRestartedAfter(DateTimeOffset? checkpoint)
    {
        if (checkpoint == null) return false;
        var bootTime = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return bootTime > checkpoint.Value.ToUniversalTime();
    }
    /// <summary>
    /// A case-insensitive substring match on the device name, so any physical device whose name
    /// contains one of these words is also left out of the lists.
    /// </summary>
    private static bool IsVirtual(string name) => name.Contains("voicemeeter", StringComparison.OrdinalIgnoreCase)
        || name.Contains("vb-audio", StringComparison.OrdinalIgnoreCase)
        || name.Contains("virtual", StringComparison.OrdinalIgnoreCase)
        || name.Contains("cable", StringComparison.OrdinalIgnoreCase);
}
