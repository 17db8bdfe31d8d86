/*
 * WPF application startup and shutdown for a single-instance desktop client. The constructor
 * either switches into OCR helper mode or sets up logging and global exception handlers and forces
 * the commercial client to build, storing any failure as a message instead of throwing. OnStartup
 * then takes one of several paths: the OCR helper, the test host, a startup-error dialog, the
 * elevated repair helper, or a normal launch. A normal launch takes a named mutex and listens on a
 * named event for later launches, requires sign-in, and shows MainWindow. It then runs the audio
 * setup guide or a background audio inspection, and starts two loops that watch the audio process.
 * commercialStartupError is shared by the constructor, OnStartup, OnExit and OnProcessExit, and
 * when it is set, recognition cleanup is skipped; cleanupStarted makes that cleanup run at most
 * once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using LiveCaptionsTranslator.utils;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Starts at 0 and becomes 1 on the first CleanupRecognition call via Interlocked.Exchange;
        /// it is static so the OnExit and ProcessExit paths share it.
        /// </summary>
        private static int cleanupStarted;
        /// <summary>
        /// Created with initial ownership in OnStartup and held until OnExit disposes it; while it
        /// exists, later launches in the same session see created == false.
        /// </summary>
        private System.Threading.Mutex? singleInstanceMutex;
        /// <summary>
        /// Auto-reset event waited on by ActivationLoop and set by a later launch of the program.
        /// </summary>
        private System.Threading.EventWaitHandle? activationEvent;
        /// <summary>
        /// Cancelled in OnExit to end ActivationLoop.
        /// </summary>
        private System.Threading.CancellationTokenSource? activationCancellation;
        /// <summary>
        /// One token shared by WatchVoiceMeeterAsync and WatchVoiceMeeterWindowsAsync, cancelled
        /// together in OnExit.
        /// </summary>
        private System.Threading.CancellationTokenSource? voiceMeeterWatchdogCancellation;
        /// <summary>
        /// Holds the currently open guide so ShowAudioSetupGuide opens at most one visible guide;
        /// its Closed handler resets it to null.
        /// </summary>
        private AudioSetupGuideWindow? audioSetupGuide;
        /// <summary>
        /// Non-empty means the commercial client failed to construct: OnStartup shows it and exits
        /// with code 2, and OnExit and OnProcessExit skip recognition cleanup because nothing was
        /// initialized.
        /// </summary>
        private string? commercialStartupError;
        /// <summary>
        /// Set from the arguments in OnStartup; when true, ShouldAutoOpenAudioSetupGuide returns
        /// true and FirstRunGuideShown is left untouched.
        /// </summary>
        private bool resumeAudioSetupRequested;

        private readonly bool isWindowTestHost;
        private readonly bool isOcrSetupHelper;

        /// <summary>
        /// Overrides FocusVisualStyle metadata with a coerce callback that always returns null, so
        /// no keyboard focus rectangle is drawn for any Control or Page, whatever style sets it;
        /// the static constructor runs once, before the first App instance is created.
        /// </summary>
        static App()
        {
            var noFocusVisual = new FrameworkPropertyMetadata(null, (PropertyChangedCallback?)null,
                new CoerceValueCallback((_, _) => null));
            FrameworkElement.FocusVisualStyleProperty.OverrideMetadata(typeof(System.Windows.Controls.Control), noFocusVisual);
            // Page derives from FrameworkElement rather than Control, so the Control override does
            // not reach it and it needs its own metadata.
            FrameworkElement.FocusVisualStyleProperty.OverrideMetadata(typeof(System.Windows.Controls.Page),
                new FrameworkPropertyMetadata(null, (PropertyChangedCallback?)null,
                    new CoerceValueCallback((_, _) => null)));
        }

        /// <summary>
        /// Normal construction path; it delegates with isWindowTestHost set to false.
        /// </summary>
        private App() : this(false)
        {
        }

        internal App(bool isWindowTestHost)
        {
            this.isWindowTestHost = isWindowTestHost;
            // Skip(1) drops the executable path that GetCommandLineArgs returns first, so helper
            // detection sees the same arguments that OnStartup later receives in e.Args.
            this.isOcrSetupHelper = LiveCaptionsTranslator.ocr.WindowsOcrLanguageInstaller.IsHelperInvocation(Environment.GetCommandLineArgs().Skip(1).ToArray());
            if (this.isOcrSetupHelper)
            {
                // Helper mode returns before logging, exception handlers and the commercial check;
                // OnStartup and OnExit test the same flag and take their helper branches.
                return;
            }

            DiagnosticLog.Initialize();
            DiagnosticLog.Info("app", "正在初始化界面和后台服务。");
            // ProcessExit gives recognition cleanup a second trigger for when the process ends
            // without OnExit running; cleanupStarted prevents a double run.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Commercial bootstrap validation is part of constructing the
            // singleton client.
            try
            {
                // Reading Enabled forces the singleton to construct, and its bootstrap validation
                // throws here if the configuration is bad.
                _ = CommercialClient.Instance.Enabled;
            }
            catch (Exception exception)
            {
                // An InvalidDataException whose message mentions client-network.json keeps its own
                // message for the user; any other exception is replaced by a generic message.
                commercialStartupError = exception is InvalidDataException invalidData &&
                                         invalidData.Message.Contains("client-network.json", StringComparison.OrdinalIgnoreCase)
                    ? invalidData.Message
                    : "商业版配置文件缺失或无效，软件已拒绝启动。请重新解压完整发布包。";
                DiagnosticLog.Error("commercial-startup", commercialStartupError, exception);
                // Returning here skips the settings save below, so a failed commercial start
                // writes nothing to the settings.
                return;
            }

            // The null-conditional call makes the save a no-op when no settings object is loaded.
            Translator.Setting?.Save();
        }

        /// <summary>
        /// On exit, recognition resources are released first, then the loops are cancelled, and the
        /// mutex is disposed last, so a new launch still sees an existing instance while cleanup
        /// runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (this.isOcrSetupHelper)
            {
                base.OnExit(e);
                return;
            }

            DiagnosticLog.Info("app", $"程序退出；退出码={e.ApplicationExitCode}");
            if (string.IsNullOrWhiteSpace(commercialStartupError))
            {
                CleanupRecognition();
            }
            else
            {
                DiagnosticLog.Info("app", "商业版启动尚未完成，跳过未初始化的识别资源清理。");
            }
            activationCancellation?.Cancel();
            voiceMeeterWatchdogCancellation?.Cancel();
            activationEvent?.Dispose();
            singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (this.isOcrSetupHelper)
            {
                // The helper's return value becomes the process exit code.
                var exitCode = LiveCaptionsTranslator.ocr.WindowsOcrLanguageInstaller.RunHelper(e.Args);
                Shutdown(exitCode);
                return;
            }

            // Test host: no mutex, no activation event, no sign-in, no MainWindow and no
            // watchdogs.
            if (this.isWindowTestHost)
            {
                // Test Host provides its own lifetime. Avoid entering the same
                // single-instance pipe flow as the production process.
                base.OnStartup(e);
                return;
            }

            // The commercial error is shown before any single-instance handling, and exit code 2
            // marks this failure.
            if (!string.IsNullOrWhiteSpace(commercialStartupError))
            {
                System.Windows.MessageBox.Show(commercialStartupError, "回音石 ECHO 启动失败",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(2);
                return;
            }

            // The elevated repair helper is checked before the mutex is taken, so it can run while
            // the main instance still holds the mutex.
            if (VoiceMeeterPinNameRepairService.IsHelperInvocation(e.Args))
            {
                Shutdown(VoiceMeeterPinNameRepairService.RunElevatedHelper(e.Args));
                return;
            }

            // Read before the mutex check; a second launch exits below, so only the first instance
            // acts on this flag.
            resumeAudioSetupRequested = AudioSetupRestartContinuation.IsResumeInvocation(e.Args);
            const string identity = "Local\\GameVoiceCN.v0927.SingleInstance";
            // With initial ownership requested, created is false when another process in the same
            // session already made this mutex.
            singleInstanceMutex = new System.Threading.Mutex(true, identity, out bool created);
            if (!created)
            {
                try
                {
                    // Wakes the running instance's ActivationLoop; any failure, such as the event
                    // not yet existing because the first instance is still starting, is swallowed
                    // and this process exits with code 0 anyway.
                    System.Threading.EventWaitHandle.OpenExisting("Local\\GameVoiceCN.v0927.Activate").Set();
                }
                catch
                {
                }
                Shutdown();
                return;
            }

            // This event signal is intentionally the only second-launch IPC.
            // It activates the existing visible window before the second process exits.
            activationEvent = new System.Threading.EventWaitHandle(false,
                System.Threading.EventResetMode.AutoReset, "Local\\GameVoiceCN.v0927.Activate");
            activationCancellation = new System.Threading.CancellationTokenSource();
            // The loop runs on a thread-pool thread and marshals window work back to the
            // dispatcher.
            _ = System.Threading.Tasks.Task.Run(() => ActivationLoop(activationCancellation.Token));

            // Brushes are set before base.OnStartup and before any window exists, so the first
            // window already uses these colors.
            ApplyFixedLightTheme();

            base.OnStartup(e);
            // Sign-in happens before MainWindow is created; a declined or failed sign-in shuts
            // down without ever showing the main window.
            if (!EnsureStartupSignIn())
            {
                Shutdown();
                return;
            }

            MainWindow window = new MainWindow();

            this.MainWindow = window;
            window.ContentRendered += (_, _) =>
            {
                window.BringToForegroundOnce();
                // The 350 ms delay runs on the dispatcher after the first render, and
                // InitializeAudioEnvironmentAsync then checks whether the window is still visible.
                _ = Dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(async () =>
                {
                    // Give the rendered shell a moment to become the owner without
                    // making the user wait before they can see the window.
                    await System.Threading.Tasks.Task.Delay(350);
                    await InitializeAudioEnvironmentAsync(window);
                }));
            };
            window.Show();

            // VoiceMeeter is only ever a hidden virtual-audio dependency. Once the
            // window is visible, verify it after a settle delay and supervise it
            // in the background if it exits while Echo continues running.
            voiceMeeterWatchdogCancellation = new System.Threading.CancellationTokenSource();
            // Both watch loops are started without being awaited and stop only through this token
            // or through their own exit conditions.
            _ = WatchVoiceMeeterAsync(voiceMeeterWatchdogCancellation.Token);
            _ = WatchVoiceMeeterWindowsAsync(voiceMeeterWatchdogCancellation.Token);
        }

        /// <summary>
        /// Sign-in is required only when the commercial client is enabled and is not using the
        /// development runtime token.
        /// </summary>
        private static bool RequiresAccountGate()
        {
            var commercial = CommercialClient.Instance;
            return commercial.Enabled && !commercial.UsesDevelopmentRuntimeToken;
        }

        /// <summary>
        /// Returns true at once when no gate applies or a session already exists. Otherwise it
        /// shows AuthWindow modally, and success needs both a true dialog result and a session
        /// afterwards. ShutdownMode is switched to explicit because, with the default
        /// last-window-close mode, closing the dialog while it is the only window would end the
        /// application before MainWindow opens; finally restores the mode even if the dialog
        /// throws.
        /// </summary>
        internal bool EnsureStartupSignIn(Window? owner = null)
        {
            var commercial = CommercialClient.Instance;
            if (!RequiresAccountGate() || commercial.HasAccountSession)
            {
                return true;
            }

            var previousShutdownMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var authenticated = new AuthWindow(owner).ShowDialog() == true;
                return authenticated && CommercialClient.Instance.HasAccountSession;
            }
            finally
            {
                ShutdownMode = previousShutdownMode;
            }
        }

        private async System.Threading.Tasks.Task InitializeAudioEnvironmentAsync(MainWindow owner)
        {
            // The window may have closed during the 350 ms delay; in that case neither the guide
            // nor the inspection runs.
            if (!owner.IsVisible)
            {
                return;
            }

            var state = Translator.Setting.VoiceMeeterEnvironment;
            if (ShouldAutoOpenAudioSetupGuide(state, resumeAudioSetupRequested))
            {
                // FirstRunGuideShown is persisted only on a genuine first-run open, so that path
                // opens the guide at most once across launches, while a resume invocation reopens
                // it without touching the flag.
                if (!resumeAudioSetupRequested)
                {
                    state.FirstRunGuideShown = true;
                    // The setter assignment and Save persist the changed flag right away.
                    Translator.Setting.VoiceMeeterEnvironment = state;
                    Translator.Setting.Save();
                }
                ShowAudioSetupGuide(owner);
                return;
            }

            // Task.Run moves the inspection off the UI thread; its results reach the UI only
            // through VoiceMeeterEnvironmentProgress.
            await System.Threading.Tasks.Task.Run(InspectAudioEnvironmentAsync);
        }

        /// <summary>
        /// Example: FirstRunGuideShown false, Stage NeedsRepair and BananaRouteConfigured false
        /// gives true; the same state with Stage Healthy gives false; resumeRequested true gives
        /// true whatever the state holds.
        /// </summary>
        internal static bool ShouldAutoOpenAudioSetupGuide(VoiceMeeterEnvironmentState state, bool resumeRequested)
        {
            return resumeRequested ||
                   (!state.FirstRunGuideShown &&
                    state.Stage != VoiceMeeterEnvironmentStage.Healthy &&
                    !state.BananaRouteConfigured);
        }

        internal void OpenAudioSetupGuide(bool explicitlyChangingDevices = false)
        {
            // No guide is shown when the main window is missing or hidden; InvokeAsync queues the
            // work on the dispatcher, so callers may be on any thread.
            if (MainWindow is not MainWindow owner || !owner.IsVisible)
            {
                return;
            }

            _ = Dispatcher.InvokeAsync(() => ShowAudioSetupGuide(owner, explicitlyChangingDevices));
        }

        internal void OpenGameSetupInstructions()
        {
            if (MainWindow is not MainWindow owner || !owner.IsVisible)
            {
                return;
            }

            // Same guard as OpenAudioSetupGuide, but it opens the guide in instructions-only mode.
            _ = Dispatcher.InvokeAsync(() => ShowAudioSetupGuide(owner, instructionsOnly: true));
        }

        private void ShowAudioSetupGuide(MainWindow owner, bool explicitlyChangingDevices = false,
                                         bool instructionsOnly = false)
        {
            // While a guide is visible, a further request is dropped, even if it asks for
            // different flags.
            if (audioSetupGuide is { IsVisible: true })
            {
                return;
            }
            audioSetupGuide = new AudioSetupGuideWindow(explicitlyChangingDevices, instructionsOnly) { Owner = owner };
            audioSetupGuide.Closed += (_, _) => audioSetupGuide = null;
            // The factory lambda reads the field when it is invoked, not when this call is made.
            LiveCaptionsTranslator.presentation.NonBlockingWindow.ShowAsync(
                "audio-setup", () => audioSetupGuide);
        }

        /// <summary>
        /// Marks the saved environment NeedsRepair with the given message, persists it, and reports
        /// the same stage and message to progress listeners.
        /// </summary>
        private static void MarkAudioEnvironmentForGuide(string message)
        {
            var state = Translator.Setting.VoiceMeeterEnvironment;
            state.Stage = VoiceMeeterEnvironmentStage.NeedsRepair;
            state.LastFailure = message;
            Translator.Setting.VoiceMeeterEnvironment = state;
            Translator.Setting.Save();
            VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, message);
        }

        private void ApplyFixedLightTheme()
        {
            // Uses a fixed accent color with the light theme; the brush resources below then
            // override individual colors.
            ApplicationAccentColorManager.Apply(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111111"),
                ApplicationTheme.Light,
                false);

            SetBrush("GameBackgroundBrush", "#FCFBF8");
            SetBrush("GameSurfaceBrush", "#FFFEFA");
            SetBrush("GameSoftSurfaceBrush", "#F4F2EC");
            SetBrush("GameSurfaceHoverBrush", "#F4F2EC");
            SetBrush("GameBorderBrush", "#ECEAE4");
            SetBrush("GameAccentBrush", "#000000");
            SetBrush("GameAccentSoftBrush", "#F4F2EC");
            SetBrush("GameTextBrush", "#20201E");
            SetBrush("GameMutedTextBrush", "#77736C");
            SetBrush("GameSubtleTextBrush", "#77736C");
            SetBrush("GameSuccessBrush", "#187A42");
            SetBrush("GameSuccessSoftBrush", "#DDF5E7");
            SetBrush("GameWarningBrush", "#8A5A00");
            SetBrush("GameWarningSoftBrush", "#FFF1D1");
            SetBrush("GameInfoBrush", "#2D3C5A");
            SetBrush("GameDangerBrush", "#B4232C");
            SetBrush("GameControlBrush", "#F4F2EC");
            SetBrush("GameControlTrackBrush", "#ECEAE4");
            SetBrush("GameInverseSurfaceBrush", "#000000");
            SetBrush("GameInverseTextBrush", "#FFFEFA");
            SetBrush("GameDividerBrush", "#D8D8D8");
            SetBrush("GameDangerSoftBrush", "#FFF1F0");
        }

        /// <summary>
        /// An existing unfrozen brush has its Color changed in place, so every element holding that
        /// brush instance updates. A frozen brush cannot be changed and is replaced instead, which
        /// only reaches elements that look the key up dynamically. An invalid color string makes
        /// ConvertFromString throw.
        /// </summary>
        private void SetBrush(string resourceKey, string color)
        {
            var parsed = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color);

            if (Resources[resourceKey] is System.Windows.Media.SolidColorBrush brush && !brush.IsFrozen)
            {
                brush.Color = parsed;
                return;
            }

            Resources[resourceKey] = new System.Windows.Media.SolidColorBrush(parsed);
        }

        private static async System.Threading.Tasks.Task InspectAudioEnvironmentAsync()
        {
            try
            {
                var coordinator = new VoiceMeeterEnvironmentCoordinator();
                // The process is started hidden only when its executable is found; a missing
                // executable leads to the NotInstalled stage below.
                if (VoiceMeeterSetupService.FindBananaExecutable() != null)
                {
                    await VoiceMeeterSetupService.EnsureBananaRunningHiddenAsync();
                }
                var inspection = await coordinator.InspectAsync(Translator.Setting);

                // ready needs all nine inspection flags; any single false flag means not ready.
                bool ready = inspection.BananaInstalled && inspection.BananaRunning &&
                             inspection.MainAvailable && inspection.AuxAvailable &&
                             inspection.B1Available && inspection.HeadsetAvailable &&
                             inspection.MicrophoneAvailable && inspection.EndpointNamesHealthy &&
                             inspection.RouteHealthy;
                // NotInstalled wins over everything else, Healthy needs ready, and every other
                // case is NeedsRepair. Example: installed and running with every endpoint present
                // but RouteHealthy false gives NeedsRepair.
                var stage = !inspection.BananaInstalled
                    ? VoiceMeeterEnvironmentStage.NotInstalled
                    : ready
                        ? VoiceMeeterEnvironmentStage.Healthy
                        : VoiceMeeterEnvironmentStage.NeedsRepair;
                string message = ready
                    ? "音频环境正常，未播放测试音。"
                    : $"音频环境需要检查：{inspection.Message}\n请进入音频环境检测或配置流程。启动检查未播放测试音。";
                VoiceMeeterEnvironmentProgress.Current.Report(stage, message);
                DiagnosticLog.Info("voicemeeter", $"启动静默音频检查：正常={ready}；{inspection.Message}");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("voicemeeter", "VoiceMeeter 启动静默检查失败。", exception);
                VoiceMeeterEnvironmentProgress.Current.Report(
                    VoiceMeeterEnvironmentStage.NeedsRepair,
                    "音频环境静默检查失败；请进入音频环境检测或配置流程。启动检查未播放测试音。");
            }
        }

        /// <summary>
        /// Every second it calls TryHideBananaWindow until cancelled. Cancellation ends the loop
        /// quietly, but any other exception is logged and ends the loop for good, because the catch
        /// sits outside the while.
        /// </summary>
        private static async System.Threading.Tasks.Task WatchVoiceMeeterWindowsAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    VoiceMeeterSetupService.TryHideBananaWindow();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("voicemeeter-window", "VoiceMeeter 后台窗口维护失败。", exception);
            }
        }

        /// <summary>
        /// Every 8 seconds it acts only when the saved stage is Healthy, the executable exists and
        /// the process is not running; it then tries a hidden restart. restartFailures is counted
        /// up by failed restarts and by thrown exceptions alike, and is reset only by a successful
        /// restart or a non-Healthy stage. Example: failed restarts at 8 s and 16 s bring the count
        /// to 2; a third failure at 24 s saves Failed, reports it and stops the loop.
        /// </summary>
        private static async System.Threading.Tasks.Task WatchVoiceMeeterAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            int restartFailures = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The visible startup check owns the immediate verification.
                    await System.Threading.Tasks.Task.Delay(
                        TimeSpan.FromSeconds(8), cancellationToken);
                    // A non-Healthy stage means the guide or the user owns the repair, so the
                    // watchdog idles and clears its count.
                    if (Translator.Setting.VoiceMeeterEnvironment.Stage != VoiceMeeterEnvironmentStage.Healthy)
                    {
                        restartFailures = 0;
                        continue;
                    }
                    if (VoiceMeeterSetupService.FindBananaExecutable() == null ||
                        VoiceMeeterSetupService.IsBananaRunning())
                    {
                        // A missing executable or a running process needs no action; the failure
                        // count is left as it is.
                        continue;
                    }

                    if (await VoiceMeeterSetupService.EnsureBananaRunningHiddenAsync(cancellationToken))
                    {
                        restartFailures = 0;
                        DiagnosticLog.Warning("voicemeeter-watchdog",
                            "检测到 VoiceMeeter 已退出，已重新启动并隐藏窗口。");
                        VoiceMeeterEnvironmentProgress.Current.Report(
                            VoiceMeeterEnvironmentStage.Healthy,
                            "音频环境正常，VoiceMeeter 已在后台重新启动。");
                        continue;
                    }

                    if (++restartFailures < 3)
                    {
                        continue;
                    }

                    // The third failure persists Failed and then falls through to the break at the
                    // end of the loop, so automatic retries stop.
                    var state = Translator.Setting.VoiceMeeterEnvironment;
                    state.Stage = VoiceMeeterEnvironmentStage.Failed;
                    state.LastFailure = "VoiceMeeter 连续三次无法重新启动；已停止自动重试，请在环境配置中修复。";
                    Translator.Setting.VoiceMeeterEnvironment = state;
                    Translator.Setting.Save();
                    VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, state.LastFailure);
                    DiagnosticLog.Error("voicemeeter-watchdog", state.LastFailure,
                        new InvalidOperationException(state.LastFailure));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Exceptions count toward the same limit of three failures; before the third
                    // one the loop continues, and on the third one it saves Failed and stops.
                    ++restartFailures;
                    DiagnosticLog.Error("voicemeeter-watchdog", "检查 VoiceMeeter 进程失败。", exception);
                    if (restartFailures >= 3)
                    {
                        var state = Translator.Setting.VoiceMeeterEnvironment;
                        state.Stage = VoiceMeeterEnvironmentStage.Failed;
                        state.LastFailure =
                            "VoiceMeeter 连续三次守护检查失败；已停止自动重试，请在环境配置中修复。";
                        Translator.Setting.VoiceMeeterEnvironment = state;
                        Translator.Setting.Save();
                        VoiceMeeterEnvironmentProgress.Current.Report(state.Stage, state.LastFailure);
                        break;
                    }
                    continue;
                }

                // Reached only after the Failed state is saved or after cancellation is caught,
                // and it ends the watchdog.
                break;
            }
        }

        /// <summary>
        /// The 500 ms timeout makes the loop check the token at least twice a second; a null event
        /// counts as no signal. Each signal queues BringToForegroundOnce on the UI thread, and a
        /// signal that arrives before MainWindow is set, for example during sign-in, is ignored.
        /// </summary>
        private void ActivationLoop(System.Threading.CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (activationEvent?.WaitOne(500) != true)
                {
                    continue;
                }

                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (MainWindow is not MainWindow window)
                    {
                        return;
                    }
                    window.BringToForegroundOnce();
                });
            }
        }

        /// <summary>
        /// Runs cleanup only when commercial startup succeeded; cleanupStarted turns this into a
        /// no-op if OnExit already cleaned up.
        /// </summary>
        private void OnProcessExit(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(commercialStartupError))
            {
                CleanupRecognition();
            }
        }

        /// <summary>
        /// Every unhandled exception is logged, but only a terminating one is reported
        /// synchronously, so the report can finish before the process dies.
        /// </summary>
        private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            DiagnosticLog.Error("crash", $"发生未处理异常；即将终止={e.IsTerminating}", e.ExceptionObject as Exception);
            if (e.IsTerminating)
            {
                ClientCrashReporter.ReportBlocking(e.ExceptionObject as Exception, "appdomain");
            }
        }

        private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            DiagnosticLog.Error("task", "后台任务出现未观察异常。", e.Exception);
            ClientCrashReporter.ReportInBackground(e.Exception, "task");
            // Marking the exception observed stops the task runtime from escalating it further
            // after it has been logged and reported.
            e.SetObserved();
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            DiagnosticLog.Error("ui", "界面线程出现未处理异常。", e.Exception);
            // Any COMException on the UI thread is treated as an audio device error, marked
            // handled and not sent as a crash report.
            if (e.Exception is System.Runtime.InteropServices.COMException)
            {
                DiagnosticLog.Warning("audio", "已拦截音频设备COM异常，请刷新设备后重试。");
                e.Handled = true;
                return;
            }

            if (e.Exception is InvalidOperationException)
            {
                var stack = e.Exception.StackTrace;
                // Only InvalidOperationExceptions whose stack trace contains these thread-access
                // frames are swallowed; other InvalidOperationExceptions stay unhandled.
                if (stack?.Contains("Dispatcher.VerifyAccess", StringComparison.Ordinal) == true
                    || stack?.Contains("DependencyObject.GetValue", StringComparison.Ordinal) == true)
                {
                    DiagnosticLog.Warning("ui", "已拦截后台线程访问界面的异常，程序继续运行。");
                    e.Handled = true;
                }
            }

            // Whatever is still unhandled is reported in the background and left to WPF's default
            // unhandled-exception handling.
            if (!e.Handled)
            {
                ClientCrashReporter.ReportInBackground(e.Exception, "dispatcher");
            }
        }

        private static void CleanupRecognition()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and proceeds,
            // and every later caller returns at once.
            if (System.Threading.Interlocked.Exchange(ref cleanupStarted, 1) != 0)
            {
                return;
            }

            try
            {
                // Give the recognizer a bounded 5 second shutdown window so
                // process exit is never blocked forever.
                ApplicationShutdownCoordinator.ShutdownAsync(TimeSpan.FromSeconds(5))
                    .GetAwaiter()
                    .GetResult();
                DiagnosticLog.Info("app", "识别、翻译和记录资源已全部释放。");
            }
            catch (TimeoutException exception)
            {
                // A timeout is logged and the exit goes on, so the process can still end.
                DiagnosticLog.Error("app", "退出清理超过5秒，程序将继续退出，避免留下隐藏进程。", exception);
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("app", "退出时释放识别资源失败。", exception);
            }
        }
}

/// <summary>
/// Static helper that shows messages through one shared snackbar created lazily on the first Show
/// call.
/// </summary>
class SnackbarHost
{
    public static Wpf.Ui.Controls.Snackbar? mainSnackbar;
    /// <summary>
    /// The static initializer runs once, on first use of the type, and captures whatever
    /// Application.Current.MainWindow is at that moment; a null captured then stays null.
    /// </summary>
    public static MainWindow? mainWindow = (MainWindow?)Application.Current.MainWindow;

    /// <summary>
    /// Warning maps to Caution, Error to Danger and Success to Success, and any other type falls
    /// back to Secondary with an info icon. Without an explicit timeout, Error lasts 8 s, Info 5 s
    /// and everything else 3 s; the close button is on by default only for Error. Example:
    /// Show("t", "m", SnackbarType.Warning) gives Caution, 3 s and no close button.
    /// </summary>
    public static void Show(string title = "", string message = "", SnackbarType type = SnackbarType.Info, int width = 500, int? timeout = null, bool? closeButton = null)
    {
        ControlAppearance appearance;
        SymbolIcon icon;
        switch (type)
        {
            case SnackbarType.Warning:
                appearance = ControlAppearance.Caution;
                icon = new SymbolIcon(SymbolRegular.Warning24, 14);
                break;
            case SnackbarType.Error:
                appearance = ControlAppearance.Danger;
                icon = new SymbolIcon(SymbolRegular.ErrorCircle24, 14);
                break;
            case SnackbarType.Success:
                appearance = ControlAppearance.Success;
                icon = new SymbolIcon(SymbolRegular.Checkmark24, 14);
                break;
            default:
                appearance = ControlAppearance.Secondary;
                icon = new SymbolIcon(SymbolRegular.Info24, 14);
                break;
        }
        // Created once against the main window's snackbarHost and then reused, so each call
        // overwrites the previous title, message and appearance.
        mainSnackbar ??= new(mainWindow?.snackbarHost);
        var snackbar = mainSnackbar;
        // SetCurrentValue changes the values without removing any bindings set on these
        // properties.
        snackbar.SetCurrentValue(Wpf.Ui.Controls.Snackbar.TitleProperty, title);
        snackbar.SetCurrentValue(System.Windows.Controls.ContentControl.ContentProperty, message);
        snackbar.SetCurrentValue(Wpf.Ui.Controls.Snackbar.AppearanceProperty, appearance);
        snackbar.SetCurrentValue(Wpf.Ui.Controls.Snackbar.IconProperty, icon);
        int timeoutSeconds = timeout ?? (type == SnackbarType.Error ? 8 : type == SnackbarType.Info ? 5 : 3);
        bool showCloseButton = closeButton ?? (type == SnackbarType.Error);
        snackbar.SetCurrentValue(Wpf.Ui.Controls.Snackbar.TimeoutProperty, TimeSpan.FromSeconds(timeoutSeconds));
        snackbar.MinWidth = width;
        snackbar.IsCloseButtonEnabled = showCloseButton;
        snackbar.Show(true);
    }
}
}
