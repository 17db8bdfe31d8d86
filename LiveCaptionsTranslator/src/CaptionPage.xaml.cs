/*
 * Runs the home page: it starts and stops recognition, shows the license balance, edits the
 * session options (game, the two speaker languages, translation style, pronunciation), records
 * global hotkeys, manages the chat OCR capture region and lists recent history records. Start,
 * stop and re-prepare all go through one static toggle coordinator, and the static Instance lets
 * those static paths update whichever page is current. Option lists are filled inside a hydration
 * gate, and every selection handler asks that gate before it writes a value back to the settings.
 * Subscriptions to external events are taken in OnLoaded and released in OnUnloaded, and their
 * handlers post back through the Dispatcher and check IsLoaded first.
 */
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.tts;
using LiveCaptionsTranslator.utils;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LiveCaptionsTranslator { 
    public partial class CaptionPage : Page
    {
        /// <summary>
        /// Holds the most recently constructed page. The static start, stop and error paths reach
        /// the UI through Instance and use null-conditional access, because no page may exist when
        /// they run.
        /// </summary>
        private static CaptionPage instance = null!;
        public static CaptionPage Instance => instance;

        /// <summary>
        /// With a development runtime token, the balance card shows a fixed availability label
        /// instead of a remaining time, and UpdateRecognitionUi never treats the quota as
        /// exhausted.
        /// </summary>
        private static bool UsesDevelopmentRuntimeToken => CommercialClient.Instance.UsesDevelopmentRuntimeToken;
        private static bool UsesAccountSession => CommercialClient.Instance.HasAccountSession;
        /// <summary>
        /// True only while SetOverlayVisibilityState pushes the window's overlay state into the
        /// checkbox, so ShowOverlayCheckBox_Changed does not send that value back and persist it as
        /// a user preference.
        /// </summary>
        private bool synchronizingOverlayVisibility;
        /// <summary>
        /// Shared by every caller of ToggleRecognitionAsync, EnsureRecognitionRunningAsync and the
        /// pronunciation re-prepare path. Its IsTransitioning flag is also read directly when
        /// deciding whether a pronunciation change needs a re-prepare.
        /// </summary>
        private static readonly RecognitionToggleCoordinator recognitionToggle = new();
        /// <summary>
        /// Refresh methods open a scope with BeginHydration while they assign ItemsSource and
        /// SelectedValue. Selection handlers call ShouldCommitSelection before writing to settings,
        /// so the gate decides whether a selection should be committed.
        /// </summary>
        private readonly SessionOptionHydrationGate sessionOptionHydration = new();
        private readonly ChatHistoryStore recentHistory = new(null, null);
        /// <summary>
        /// Debounces history reloads. Record changes only start this timer, so a burst of changes
        /// within 250 ms ends in one reload when it ticks.
        /// </summary>
        private readonly DispatcherTimer historyRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// The records from the last successful load. RenderRecentRecords draws from this snapshot,
        /// and a failed load leaves it unchanged.
        /// </summary>
        private IReadOnlyList<ChatRecord> recentRecords = Array.Empty<ChatRecord>();
        /// <summary>
        /// The action key taken from the clicked hotkey button's Tag. A non-null value means
        /// recording is in progress, and every keyboard, mouse and global-hook handler checks it
        /// first.
        /// </summary>
        private string? recordingAction;
        /// <summary>
        /// Returned by GlobalInputHook.SuppressActions while a hotkey is being recorded.
        /// FinishHotkeyRecording disposes it, and a new recording disposes any earlier one first.
        /// </summary>
        private IDisposable? hotkeySuppression;
        /// <summary>
        /// Together with recognitionStopped, wasRunning and recognitionFailure, this flag is passed
        /// to HomePresentation.Recognition to choose the hero title, state and message.
        /// </summary>
        private bool recognitionStarting;
        private bool recognitionStopped;
        /// <summary>
        /// The IsRunning value seen on the previous UpdateRecognitionUi call. A change from running
        /// to not running marks the session as stopped even when StopRecognitionAsync was not the
        /// cause.
        /// </summary>
        private bool wasRunning;
        /// <summary>
        /// Stays false until SetRemainingTime runs with commercial mode on. Until then a zero
        /// remainingSeconds cannot be read as exhausted quota.
        /// </summary>
        private bool remainingKnown;
        private long remainingSeconds;
        private bool balanceSyncFailed;
        /// <summary>
        /// Guards RefreshRemainingTimeAsync against overlapping calls, for example a retry click
        /// while the load-time refresh is still waiting on the server.
        /// </summary>
        private bool refreshingBalance;
        /// <summary>
        /// The billing source from the previous balance update. SetRemainingTime compares against
        /// it to detect a switch from the monthly package to hour packs.
        /// </summary>
        private string? previousBillingSource;
        /// <summary>
        /// A user-facing message for the last start failure. It is cleared when recognition is seen
        /// running or when a new start begins.
        /// </summary>
        private string? recognitionFailure;
        /// <summary>
        /// refreshingHistory rejects overlapping loads. historyRefreshPending remembers that a
        /// change arrived during a load, so the finally block can schedule another load.
        /// </summary>
        private bool refreshingHistory;
        private bool historyRefreshPending;
        private bool recentHistoryFailed;
        /// <summary>
        /// Identifies the record being played as "session/segment", so a second click on the same
        /// row cancels playback instead of starting it again.
        /// </summary>
        private string recentPlaybackId = "";
        private CancellationTokenSource? recentPlayback;

        public CaptionPage()
        {
            InitializeComponent();
            // Bindings in the page resolve against the shared settings object, so a value the code
            // writes to Translator.Setting also reaches any bound controls.
            DataContext = Translator.Setting;
            instance = this;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The tick stops the timer before loading, so each start gives exactly one reload.
            // RefreshRecentRecordsAsync restarts the timer itself if more changes arrived during
            // the load.
            historyRefreshTimer.Tick += async (_, _) =>
            {
                historyRefreshTimer.Stop();
                await RefreshRecentRecordsAsync();
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each time the page loads it turns translation on, whatever the earlier setting was.
            Translator.Setting.TranslationEnabled = true;
            Translator.ChatOcr.StatusChanged     += OnHomeChatStatus;
            // Shows the current OCR status right away instead of waiting for the next
            // StatusChanged event.
            OnHomeChatStatus(Translator.ChatOcr.Status);
            Translator.RecognitionController.TelemetryChanged += OnTelemetryChanged;
            Translator.CaptionService.RecordChanged           += OnRecordChanged;
            Translator.Setting.PropertyChanged                += OnSettingChanged;
            VoiceMeeterEnvironmentProgress.Current.PropertyChanged += OnAudioEnvironmentChanged;
            // Removing the handler before adding it keeps exactly one subscription, even if Loaded
            // fires again without an Unloaded in between.
            CommercialClient.Instance.ConfigurationChanged    -= OnConfigurationChanged;
            CommercialClient.Instance.ConfigurationChanged    += OnConfigurationChanged;

            if (Application.Current.MainWindow is MainWindow initialMainWindow)
            {
                initialMainWindow.UnifiedOverlayVisibilityChanged -= OnUnifiedOverlayVisibilityChanged;
                initialMainWindow.UnifiedOverlayVisibilityChanged += OnUnifiedOverlayVisibilityChanged;
                // Syncs the checkbox with the window's current overlay state through the guarded
                // setter, so this first sync is not persisted as a user choice.
                SetOverlayVisibilityState(initialMainWindow.IsUnifiedOverlayVisible);
            }
            // Fills the option lists from whatever bootstrap is already in memory, before
            // LoadCommercialOptionsForPageAsync tries the cached snapshot and starts background
            // sync. The refresh calls are repeated when that load finishes.
            RefreshCommercialOptions();
            RefreshLanguageOptions();
            RefreshHotkeyLabels();
            RefreshCurrentVoice();
            ApplyHomeLayout(ActualWidth);
            _ = RefreshRecentRecordsAsync();
            _ = LoadCommercialOptionsForPageAsync();
            UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);

            // With commercial mode and a device token, the card shows the placeholder from
            // FormatRemaining(null) while the server status loads. Otherwise SetRemainingTime uses
            // the client's locally known seconds, and it collapses the card when commercial mode
            // is off.
            if (CommercialClient.Instance.Enabled
                && !string.IsNullOrWhiteSpace(CommercialClient.Instance.DeviceToken))
            {
                RemainingLicenseCard.Visibility = Visibility.Visible;
                RemainingLicenseText.Visibility = Visibility.Visible;
                RemainingLicenseText.Text = HomePresentation.FormatRemaining(null);
                _ = RefreshRemainingTimeAsync();
            }
            else
            {
                SetRemainingTime(CommercialClient.Instance.RemainingSeconds);
            }
        }

        /// <summary>
        /// Fetches the license status once and sends the result to SetRemainingTime, or to
        /// SetBalanceSyncFailure when the snapshot is null or the request fails or times out. Other
        /// exception types are not caught here. The retry button is disabled for the duration and
        /// always re-enabled in finally.
        /// </summary>
        private async Task RefreshRemainingTimeAsync()
        {
            if (refreshingBalance) return;
            refreshingBalance = true;
            RetryBalanceButton.IsEnabled = false;
            try
            {
                var snapshot = await CommercialClient.Instance.GetStatusAsync();
                if (snapshot is not null) SetRemainingTime(snapshot.RemainingSeconds);
                else SetBalanceSyncFailure();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                SetBalanceSyncFailure();
                DiagnosticLog.Error("license", "同步客户端授权状态失败。", exception);
            }
            finally
            {
                refreshingBalance = false;
                RetryBalanceButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Setting balanceSyncFailed stops UpdateRecognitionUi from treating a stale zero balance
        /// as exhausted quota. It also shows the retry button until a later SetRemainingTime hides
        /// it again.
        /// </summary>
        private void SetBalanceSyncFailure()
        {
            balanceSyncFailed = true;
            RemainingLicenseText.Text = "同步失败";
            RetryBalanceButton.Visibility = Visibility.Visible;
            UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
        }

        private async void RetryBalance_Click(object sender, RoutedEventArgs e) => await RefreshRemainingTimeAsync();

        /// <summary>
        /// Loads the cached bootstrap and then starts client synchronization. The listed I/O,
        /// network and parse failures are only logged, so the page keeps whatever snapshot it
        /// already had. The finally block refreshes the option lists in every case, which means a
        /// successful load refreshes them twice.
        /// </summary>
        private async Task LoadCommercialOptionsForPageAsync()
        {
            var commercial = CommercialClient.Instance;
            if (!commercial.Enabled) return;
            try
            {
                await commercial.LoadCachedBootstrapAsync();
                // IsLoaded is checked after the await because the page may have been unloaded
                // while the bootstrap was loading.
                if (IsLoaded) { RefreshCommercialOptions(); RefreshLanguageOptions(); }
                commercial.StartClientSynchronization();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or InvalidDataException or JsonException)
            {
                DiagnosticLog.Error("session-config", "主页在线同步会话配置失败，保留本地快照并等待重试。", exception);
            }
            finally
            {
                if (IsLoaded) { RefreshCommercialOptions(); RefreshLanguageOptions(); }
            }
        }

        /// <summary>
        /// Records the known balance, clears any sync failure, then fills the license card. When
        /// the balance summary has a current monthly package, the main line shows that package's
        /// name and its monthly seconds. The detail lines then show its expiry and the hour-pack
        /// seconds; without a monthly package only the hour-pack note appears.
        /// </summary>
        public void SetRemainingTime(long seconds)
        {
            // With commercial mode off, the card is hidden and remainingKnown is not set, so
            // quotaExhausted stays false.
            if (!CommercialClient.Instance.Enabled)
            {
                RemainingLicenseCard.Visibility = Visibility.Collapsed;
                return;
            }
            RemainingLicenseCard.Visibility = Visibility.Visible;
            RemainingLicenseText.Visibility = Visibility.Visible;
            remainingKnown = true;
            remainingSeconds = seconds;
            balanceSyncFailed = false;
            RetryBalanceButton.Visibility = Visibility.Collapsed;
            RemainingLicenseText.Text = UsesDevelopmentRuntimeToken
                ? "开发授权可用"
                : HomePresentation.FormatRemaining(seconds);
            var balance = CommercialClient.Instance.BalanceSummary;
            if (!UsesDevelopmentRuntimeToken && balance is not null)
            {
                if (balance.Current is { } monthly)
                    RemainingLicenseText.Text = $"{monthly.Name} {HomePresentation.FormatRemaining(balance.MonthlySeconds)}";
                MonthlyLicenseDetail.Text = balance.Current is null
                    ? "小时包及历史时长，用完为止"
                    : $"{balance.Current.ExpiresAt.ToLocalTime():M月d日} 到期 · 月包优先";
                PermanentLicenseDetail.Text = $"小时包 {HomePresentation.FormatRemaining(balance.PermanentSeconds)}";
                PermanentLicenseDetail.Visibility = balance.Current is null ? Visibility.Collapsed : Visibility.Visible;
                MonthlyLicenseDetail.Visibility = Visibility.Visible;
                // The notice needs a transition seen across two calls. previousBillingSource
                // starts null, so the first balance after the page is created never shows it. A
                // monthly-then-hours sequence shows it once, and the next hours-to-hours call
                // restores the normal detail text.
                if (previousBillingSource == "monthly" && balance.BillingSource == "hours")
                    MonthlyLicenseDetail.Text = "月包已用完或到期，已自动使用小时包";
                previousBillingSource = balance.BillingSource;
            }
            else MonthlyLicenseDetail.Visibility = PermanentLicenseDetail.Visibility = Visibility.Collapsed;
            UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
        }

        /// <summary>
        /// SetRecognitionStarting re-renders the hero, and that render overwrites the description.
        /// The stage message is therefore written afterwards so it stays visible.
        /// </summary>
        private void SetStartupStage(RecognitionStartupStage stage)
        {
            string message = RecognitionStartupPresentation.Message(stage);
            SetRecognitionStarting(true);
            RecognitionHeroDescription.Text = message;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops any recent-record playback and ends hotkey recording, which disposes the input
            // suppression and unhooks the global gesture handler before the page goes away.
            recentPlayback?.Cancel();
            FinishHotkeyRecording();
            Translator.ChatOcr.StatusChanged -= OnHomeChatStatus;
            // Stops the animated ring and wave indicators, since no telemetry updates will reach
            // them after the handlers are removed below.
            RecognitionRing.Active = TeammateWave.Active = SelfWave.Active = false;
            Translator.RecognitionController.TelemetryChanged -= OnTelemetryChanged;
            Translator.CaptionService.RecordChanged           -= OnRecordChanged;
            Translator.Setting.PropertyChanged                -= OnSettingChanged;
            VoiceMeeterEnvironmentProgress.Current.PropertyChanged -= OnAudioEnvironmentChanged;
            historyRefreshTimer.Stop();
            CommercialClient.Instance.ConfigurationChanged    -= OnConfigurationChanged;
            if (Application.Current?.MainWindow is MainWindow mainWindow)
                mainWindow.UnifiedOverlayVisibilityChanged -= OnUnifiedOverlayVisibilityChanged;
        }

        /// <summary>
        /// Runs the toggle for the home button. PointerButtonFocus.TakeInput labels the input, and
        /// that label only travels into the stop trace. Any failure ends in the finally block's
        /// re-render, so the hero always reflects the outcome.
        /// </summary>
        private async void RecognitionToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ToggleRecognitionAsync("home_button", (sender as DependencyObject) is { } source ? PointerButtonFocus.TakeInput(source) : "unknown");
            }
            catch (Exception exception)
            {
                // When the failure is a no-balance start failure and the app navigates to
                // recharge, the failure message is cleared, so the hero does not show an error for
                // a case the recharge page handles.
                bool navigatedToRecharge = TryNavigateToRechargeForNoBalance(exception);
                recognitionFailure = navigatedToRecharge ? null : ClientSafePresentation.Error(exception.Message);
                DiagnosticLog.Error("recognition", "商业识别启动失败。", exception);
                // Fire-and-forget report that carries only the exception's type name, not its
                // message.
                _ = CommercialClient.Instance.ReportErrorAsync("recognition", "startup", exception.GetType().Name, cancellationToken: default);
            }
            finally
            {
                UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
            }
        }

        /// <summary>
        /// Passes the running check plus start and stop delegates to the coordinator, which chooses
        /// between them. source and input reach only the stop trace, not the start path.
        /// </summary>
        internal static Task ToggleRecognitionAsync(
            string source = "programmatic_toggle",
            string input = "unknown")
        {
            return recognitionToggle.ToggleAsync(
                () => Translator.RecognitionController.IsRunning,
                StartRecognitionAsync,
                () => StopRecognitionAsync(source, input));
        }

        /// <summary>
        /// Unlike the toggle, this path only aims to leave recognition running. Its stop delegate
        /// is labelled as cleanup for the trace.
        /// </summary>
        internal static Task EnsureRecognitionRunningAsync()
        {
            return recognitionToggle.EnsureRunningAsync(
                () => Translator.RecognitionController.IsRunning,
                StartRecognitionAsync,
                () => StopRecognitionAsync("ensure_running_cleanup", "not_applicable"));
        }

        /// <summary>
        /// Navigates only when all three hold: the exception is a start failure, the policy says
        /// its reason calls for recharge, and the main window is a MainWindow. It returns whether
        /// navigation happened.
        /// </summary>
        internal static bool TryNavigateToRechargeForNoBalance(Exception exception)
        {
            if (exception is RecognitionStartFailureException startFailure
                && CommercialRecognitionFailurePolicy.ShouldOpenRecharge(startFailure.Reason)
                && Application.Current.MainWindow is MainWindow window)
            {
                window.NavigateToRechargePage(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the message to its client-facing form and shows it on the current page. If no
        /// page exists, the message is computed but nothing is shown.
        /// </summary>
        internal static void ShowRecognitionStartupError(Exception exception)
        {
            string message = ClientSafePresentation.Error(exception.Message);
            if (Instance is { } page)
            {
                page.recognitionFailure = message;
                page.UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
            }
        }

        /// <summary>
        /// The trace scope spans both awaits. The recognition controller is stopped before metering
        /// ends, and only afterwards is the page marked as stopped and re-rendered.
        /// </summary>
        private static async Task StopRecognitionAsync(string source, string input)
        {
            using var stopTrace = RecognitionStopTrace.Begin(source, "toggle_stop", input);
            await Translator.RecognitionController.StopRecognitionAsync();
            await CommercialClient.Instance.StopMeteringAsync();
            if (Instance is { } page)
            {
                page.recognitionStopped = true;
                page.UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
            }
        }

        /// <summary>
        /// Sets the page's starting state for the whole start. On failure it stores a display
        /// message and rethrows, so the coordinator and the click handler still see the exception.
        /// The finally block always clears the starting state.
        /// </summary>
        private static async Task<bool> StartRecognitionAsync()
        {
            Instance?.SetRecognitionStarting(true);
            try
            {
                return await StartRecognitionCoreAsync();
            }
            catch (Exception exception)
            {
                if (Instance is { } page)
                    page.recognitionFailure = ClientSafePresentation.Error(exception.Message);
                throw;
            }
            finally
            {
                Instance?.SetRecognitionStarting(false);
            }
        }

        /// <summary>
        /// Runs the start sequence in order: edition guard, speaker-language check, license check
        /// with startup stages, option refresh, OCR preparation, commercial runtime preparation,
        /// channel start, then metering. Returning false means start was abandoned without an
        /// error, for example when the license check or OCR preparation says no, or the user
        /// declines to wait.
        /// </summary>
        private static async Task<bool> StartRecognitionCoreAsync()
        {
            CommercialClient commercial = CommercialClient.Instance;
            var startupTimer = Stopwatch.StartNew();
            // Both guards throw before anything is logged or prepared. For example, teammate and
            // self both set to "ja" fails here without touching the license or runtime.
            RuntimeEditionGuard.ThrowIfOtherEditionIsRunning();
            SpeakerLanguagePolicy.ThrowIfSame(Translator.Setting.SourceLanguage,
                Translator.Setting.SelfRecognitionLanguage);
            DiagnosticLog.Info("recognition-runtime",
                $"准备识别；商业模式={commercial.Enabled}；" +
                $"配置目录={CommercialClient.InstallDirectory}；" +
                $"服务地址={commercial.Config.BaseUrl}");
            // The license check reports its progress through SetStartupStage, so the hero shows
            // each stage while the check runs.
            if (Application.Current.MainWindow is MainWindow mainWindow
                && !await mainWindow.EnsureCommercialLicenseAsync(
                    stage => Instance?.SetStartupStage(stage)))
            {
                return false;
            }
            DiagnosticLog.Info("recognition-runtime", $"授权与启动配置完成；耗时={startupTimer.ElapsedMilliseconds}ms");
            // The license check may have updated the bootstrap, so the option lists are rebuilt
            // before the runtime is prepared from the settings.
            Instance?.RefreshCommercialOptions();
            if (!await Translator.ChatOcr.PrepareForRecognitionAsync(Application.Current.MainWindow))
                return false;

            // Set only once PrepareRuntimeAsync has succeeded. The cleanup catch stops metering
            // only in that case, so a failure during preparation does not release a lease that was
            // never taken.
            bool prepared = false;
            try
            {
                if (commercial.Enabled)
                {
                    Instance?.SetStartupStage(RecognitionStartupStage.PreparingRuntime);
                    try
                    {
                        // The first attempt does not wait. A ConcurrentRecognitionException means
                        // the account is already recognizing elsewhere, and the user is asked
                        // whether to wait and take over before the second attempt, which waits.
                        await PrepareCommercialRuntimeAsync(waitForConcurrentSession: false);
                    }
                    catch (ConcurrentRecognitionException)
                    {
                        if (!await ConfirmConcurrentRecognitionWaitAsync())
                            return false;
                        Instance?.SetStartupStage(RecognitionStartupStage.WaitingForPreviousSession);
                        await PrepareCommercialRuntimeAsync(waitForConcurrentSession: true);
                    }
                    prepared = true;
                    DiagnosticLog.Info("recognition-runtime",
                        $"运行时准备完成；存在运行时={commercial.ActiveRuntimeId is not null}；" +
                        $"队友配置={commercial.GetRecognitionRuntime("teammate") is not null}；" +
                        $"自己配置={commercial.GetRecognitionRuntime("self") is not null}；" +
                        $"阶段耗时={startupTimer.ElapsedMilliseconds}ms");
                }

                Instance?.SetStartupStage(RecognitionStartupStage.StartingRecognition);
                await Translator.RecognitionController.StartRecognitionAsync();
                DiagnosticLog.Info("recognition-runtime", $"音频与识别通道启动完成；耗时={startupTimer.ElapsedMilliseconds}ms");

                var setting = Translator.Setting;
                // A TTS voice is passed to metering only when TTS is enabled; otherwise null is
                // passed and the model id is still sent.
                await commercial.StartMeteringAsync(
                    PersonalVoiceClient.Instance,
                    setting.TtsEnabled ? setting.TtsVoiceId : null,
                    setting.TtsModelId);
                DiagnosticLog.Info("recognition-runtime", $"开始识别完成；总耗时={startupTimer.ElapsedMilliseconds}ms");

                // The target language ids are crossed the same way
                // SyncTranslationTargetsFromSpeakerLanguages crosses them. The self language id is
                // the teammate target and the teammate language id is the self target, with "zh"
                // widened to "zh-CN".
                async Task PrepareCommercialRuntimeAsync(bool waitForConcurrentSession) =>
                    await commercial.PrepareRuntimeAsync(
                        Translator.Setting.ActiveGame,
                        Translator.Setting.SourceLanguage,
                        Translator.Setting.CommercialTranslationStyleId,
                        Translator.Setting.CommercialPronunciationMode,
                        Translator.Setting.SelfRecognitionLanguage,
                        ToTranslationLanguageId(Translator.Setting.SelfRecognitionLanguage),
                        ToTranslationLanguageId(Translator.Setting.SourceLanguage),
                        waitForConcurrentSession: waitForConcurrentSession,
                        onWaitingForConcurrentSession: _ => Instance?.SetStartupStage(RecognitionStartupStage.WaitingForPreviousSession));
            }
            catch
            {
                // Catches every exception from the preparation and start steps. It stops the
                // controller even if it never started, releases metering only when preparation
                // succeeded, then rethrows the original exception.
                using var cleanupTrace = RecognitionStopTrace.Begin(
                    "startup_cleanup", "startup_failed", "not_applicable");
                await Translator.RecognitionController.StopRecognitionAsync();
                // Release any partially accepted lease if runtime preparation
                // succeeds but the audio or recognition channel cannot start.
                if (prepared)
                    await commercial.StopMeteringAsync();
                throw;
            }
            return true;
        }

        /// <summary>
        /// Returns the user's choice from the confirmation dialog. Only a true result leads to the
        /// waiting second preparation attempt.
        /// </summary>
        private static Task<bool> ConfirmConcurrentRecognitionWaitAsync()
            => EchoConfirmWindow.ConfirmAsync(
                Application.Current?.MainWindow,
                "账号正在另一台电脑识别",
                "是否等待并接管？",
                "等待并接管",
                "本机不会强行中断旧设备。只有旧设备主动停止，或它的识别会话超时后，本机才会开始识别和计费。");

        private void Recharge_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.NavigateToRechargePage();
        }

        /// <summary>
        /// Applies a new teammate language. Selections are ignored while the page is not loaded,
        /// while the gate rejects them, or when nothing changed. A selection equal to the self
        /// language reverts the box and warns. Otherwise it updates the translation targets, the
        /// pronunciation list and the recognition hints, then restarts recognition if it is
        /// running.
        /// </summary>
        private async void HomeLanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded
                || HomeLanguageBox.SelectedValue is not string selectedLanguage
                || !sessionOptionHydration.ShouldCommitSelection(selectedLanguage)
                || Translator.Setting.SourceLanguage == selectedLanguage)
            {
                return;
            }
            if (!SpeakerLanguagePolicy.AreDifferent(
                selectedLanguage, Translator.Setting.SelfRecognitionLanguage))
            {
                // Reverting the box raises this handler again, but the value now equals
                // SourceLanguage, so the unchanged-value check returns at once.
                HomeLanguageBox.SelectedValue = Translator.Setting.SourceLanguage;
                SnackbarHost.Show("语言不能相同", "队友语言和自己语言不能相同，请修改其中一个。",
                    SnackbarType.Warning, 500);
                return;
            }
            Translator.Setting.SourceLanguage = selectedLanguage;
            SyncTranslationTargetsFromSpeakerLanguages();
            // The pronunciation list is filtered by the teammate language, so it has to be rebuilt
            // after SourceLanguage changes.
            RefreshPronunciationOptions();
            Translator.Setting.AlibabaTeammateLanguageMode = "single";
            Translator.Setting.AlibabaTeammateLanguageHints = new() { selectedLanguage };
            // The voice preview target comes from the self translation settings resolved against
            // the new teammate language. The returned task is not awaited.
            CommercialClient.Instance.RefreshVoicePreviewsAsync(Translator.Setting.SelfTranslation.ResolveTargetLanguage(Translator.Setting.SourceLanguage));
            (Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow?.RefreshGameAndLanguage();
            try
            {
                if (Translator.RecognitionController.IsRunning)
                    await Translator.RecognitionController.RestartRecognitionAsync();
            }
            catch (Exception exception)
            {
                ShowRecognitionStartupError(exception);
            }
        }

        /// <summary>
        /// Handles only SelfLanguageBox. A value equal to the teammate language is reverted with a
        /// warning, the same way the teammate box does it. Otherwise the self language, its hints
        /// and the crossed targets are updated and recognition restarts if running. Any other combo
        /// box falls through to the early return.
        /// </summary>
        private async void CommercialLanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || sender is not ComboBox comboBox || comboBox.SelectedValue is not string selectedLanguage
                || !sessionOptionHydration.ShouldCommitSelection(selectedLanguage)
                || Translator.Setting.SelfRecognitionLanguage == selectedLanguage)
            {
                return;
            }
            if (comboBox == SelfLanguageBox)
            {
                if (!SpeakerLanguagePolicy.AreDifferent(Translator.Setting.SourceLanguage, selectedLanguage))
                {
                    SelfLanguageBox.SelectedValue = Translator.Setting.SelfRecognitionLanguage;
                    SnackbarHost.Show("语言不能相同", "队友语言和自己语言不能相同，请修改其中一个。",
                        SnackbarType.Warning, 500);
                    return;
                }
                Translator.Setting.SelfRecognitionLanguage = selectedLanguage;
                Translator.Setting.AlibabaSelfLanguageMode = "single";
                Translator.Setting.AlibabaSelfLanguageHints = new() { selectedLanguage };
                SyncTranslationTargetsFromSpeakerLanguages();
                RefreshPronunciationOptions();
                CommercialClient.Instance.RefreshVoicePreviewsAsync(Translator.Setting.SelfTranslation.ResolveTargetLanguage(Translator.Setting.SourceLanguage));
            }
            else return;
            if (Translator.RecognitionController.IsRunning)
                await Translator.RecognitionController.RestartRecognitionAsync();
        }

        /// <summary>
        /// Stores the game and refreshes the overlay's game and language display. Recognition is
        /// not restarted, so a running session keeps the game it was prepared with.
        /// </summary>
        private void GameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || GameComboBox.SelectedValue is not string selectedGame
                || !sessionOptionHydration.ShouldCommitSelection(selectedGame))
            {
                return;
            }
            Translator.Setting.ActiveGame = selectedGame;
            (Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow?.RefreshGameAndLanguage();
        }

        /// <summary>
        /// Stores the translation style only. No restart or re-prepare follows.
        /// </summary>
        private void TranslationStyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded
                && TranslationStyleBox.SelectedValue is string selectedStyle
                && sessionOptionHydration.ShouldCommitSelection(selectedStyle))
            {
                Translator.Setting.CommercialTranslationStyleId = selectedStyle;
            }
        }
        /// <summary>
        /// Changing the pronunciation mode re-prepares recognition through the coordinator, because
        /// the mode is passed to PrepareRuntimeAsync during start. When recognition is neither
        /// running nor in a transition, the new value is just saved. A case-insensitive match with
        /// the current mode ends the handler before anything is written.
        /// </summary>
        private async void PronunciationModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || PronunciationModeBox.SelectedValue is not string mode
                || !sessionOptionHydration.ShouldCommitSelection(mode))
            {
                return;
            }
            if (string.Equals(Translator.Setting.CommercialPronunciationMode, mode, StringComparison.OrdinalIgnoreCase))
                return;
            Translator.Setting.CommercialPronunciationMode = mode;
            if (!Translator.RecognitionController.IsRunning
                && !recognitionToggle.IsTransitioning)
                return;
            try
            {
                await recognitionToggle.ReprepareIfRunningAsync(
                    () => Translator.RecognitionController.IsRunning,
                    StartRecognitionAsync,
                    () => StopRecognitionAsync("pronunciation_selection", "routed_event"));
            }
            catch (Exception exception)
            {
                ShowRecognitionStartupError(exception);
            }
        }

        private void ShowOverlayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || synchronizingOverlayVisibility)
            {
                return;
            }

            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // persistPreference is true here, so only real user clicks on this checkbox are
                // stored as the overlay preference.
                mainWindow.SetUnifiedOverlayVisibility(ShowOverlayCheckBox.IsChecked == true, persistPreference: true);
            }
        }

        private void OnUnifiedOverlayVisibilityChanged(bool visible)
        {
            // The window event is posted to the page's dispatcher instead of touching the checkbox
            // directly from the event.
            _ = Dispatcher.InvokeAsync(() => SetOverlayVisibilityState(visible));
        }

        private void SetOverlayVisibilityState(bool visible)
        {
            synchronizingOverlayVisibility = true;
            try
            {
                // SetCurrentValue changes the checkbox without replacing any binding on IsChecked.
                // The flag set above stops the resulting Changed event from writing the value
                // back.
                ShowOverlayCheckBox.SetCurrentValue(ToggleButton.IsCheckedProperty, visible);
            }
            finally
            {
                synchronizingOverlayVisibility = false;
            }
        }

        /// <summary>
        /// Sorts "en", "ja", "ko" and "zh" first in that order and gives every other id the rank
        /// 100. OrderBy is stable, so the rest keep their catalog order. For example, fr, zh, en,
        /// de becomes en, zh, fr, de. The id match is case-sensitive.
        /// </summary>
        private static T[] OrderHomeLanguages<T>(IEnumerable<T> options, Func<T, string> id)
        {
            string[] primary = ["en", "ja", "ko", "zh"];
            return options.OrderBy(option =>
            {
                int index = Array.IndexOf(primary, id(option));
                return index < 0 ? 100 : index;
            }).ToArray();
        }

        /// <summary>
        /// Rebuilds both language lists inside a hydration scope. Commercial mode with a bootstrap
        /// uses the server languages. It resets a teammate language missing from them to the first
        /// server language and a missing self language to "zh". Otherwise the local catalog without
        /// "auto" is used, and only an empty or "auto" self language is reset to "zh".
        /// </summary>
        private void RefreshLanguageOptions()
        {
            using var hydration = sessionOptionHydration.BeginHydration();
            var commercial = CommercialClient.Instance;
            var bootstrap = commercial.Bootstrap;
            if (commercial.Enabled && bootstrap is not null)
            {
                HomeLanguageBox.ItemsSource = OrderHomeLanguages(bootstrap.Languages, option => option.Id);
                // SelectedValuePath is set before SelectedValue so the selected value is matched
                // against Id rather than the whole item.
                HomeLanguageBox.SelectedValuePath = "Id";
                SelfLanguageBox.SelectedValuePath = "Id";
                if (!bootstrap.Languages.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase)
                        .Contains(Translator.Setting.SourceLanguage))
                    Translator.Setting.SourceLanguage = bootstrap.Languages.First().Id;
                SelfLanguageBox.ItemsSource = bootstrap.Languages;
                if (!bootstrap.Languages.Any(option => option.Id.Equals(Translator.Setting.SelfRecognitionLanguage, StringComparison.OrdinalIgnoreCase)))
                    Translator.Setting.SelfRecognitionLanguage = "zh";
                // Runs after any fallback above, so the crossed translation targets always come
                // from the corrected speaker languages.
                SyncTranslationTargetsFromSpeakerLanguages();
                HomeLanguageBox.SelectedValue = Translator.Setting.SourceLanguage;
                SelfLanguageBox.SelectedValue = Translator.Setting.SelfRecognitionLanguage;
            }
            else
            {
                HomeLanguageBox.ItemsSource = OrderHomeLanguages(
                    RecognitionLanguageCatalog.All.Where(item => item.Code != "auto"),
                    option => option.Code);
                HomeLanguageBox.SelectedValuePath = "Code";
                HomeLanguageBox.SelectedValue = Translator.Setting.SourceLanguage;
                // The self list is not reordered like the teammate list; it keeps catalog order.
                SelfLanguageBox.ItemsSource = RecognitionLanguageCatalog.All.Where(item => item.Code != "auto").ToArray();
                SelfLanguageBox.SelectedValuePath = "Code";
                if (string.IsNullOrWhiteSpace(Translator.Setting.SelfRecognitionLanguage)
                    || Translator.Setting.SelfRecognitionLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    Translator.Setting.SelfRecognitionLanguage = "zh";
                SyncTranslationTargetsFromSpeakerLanguages();
                SelfLanguageBox.SelectedValue = Translator.Setting.SelfRecognitionLanguage;
            }
        }

        /// <summary>
        /// Without an online bootstrap, it offers two fixed games. The style and pronunciation
        /// boxes are disabled, each with one placeholder entry built from the current setting so
        /// SelectedValue still matches it. The placeholder text depends on whether a device token
        /// exists. With a bootstrap, it enables the boxes, resets a game or style missing from the
        /// catalog to the first entry, and rebuilds pronunciation.
        /// </summary>
        private void RefreshCommercialOptions()
        {
            using var hydration = sessionOptionHydration.BeginHydration();
            var commercial = CommercialClient.Instance;
            ClientBootstrapReply? online = commercial.Enabled ? commercial.Bootstrap : null;
            if (online is null)
            {
                GameComboBox.ItemsSource = new[]
                {
                    new CommercialOption("valorant", "无畏契约"),
                    new CommercialOption("other", "其他游戏")
                };
                TranslationStyleLabel.Visibility = Visibility.Visible;
                TranslationStyleBox.Visibility = Visibility.Visible;
                PronunciationModeLabel.Visibility = Visibility.Visible;
                PronunciationModeBox.Visibility = Visibility.Visible;
                TranslationStyleBox.IsEnabled = false;
                PronunciationModeBox.IsEnabled = false;
                TranslationStyleBox.ItemsSource = new[] { new CommercialOption(Translator.Setting.CommercialTranslationStyleId, string.IsNullOrWhiteSpace(commercial.DeviceToken) ? "激活后可选" : "暂无本地配置") };
                TranslationStyleBox.SelectedValue = Translator.Setting.CommercialTranslationStyleId;
                PronunciationModeBox.ItemsSource = new[] { new PublicPronunciationOption(Translator.Setting.SourceLanguage, Translator.Setting.CommercialPronunciationMode, string.IsNullOrWhiteSpace(commercial.DeviceToken) ? "激活后可选" : "暂无本地配置") };
                PronunciationModeBox.SelectedValue = Translator.Setting.CommercialPronunciationMode;
                PronunciationModeHelp.Visibility = Visibility.Collapsed;
                GameComboBox.SelectedValue = Translator.Setting.ActiveGame;
                return;
            }
            TranslationStyleLabel.Visibility = Visibility.Visible;
            TranslationStyleBox.Visibility = Visibility.Visible;
            PronunciationModeLabel.Visibility = Visibility.Visible;
            PronunciationModeBox.Visibility = Visibility.Visible;
            TranslationStyleBox.IsEnabled = true;
            PronunciationModeBox.IsEnabled = true;

            GameComboBox.ItemsSource = online.Games;
            // Keep the selected game inside the current catalog.
            if (!online.Games.Any(item => item.Id.Equals(Translator.Setting.ActiveGame, StringComparison.OrdinalIgnoreCase)))
                Translator.Setting.ActiveGame = online.Games.First().Id;
            GameComboBox.SelectedValue = Translator.Setting.ActiveGame;

            TranslationStyleBox.ItemsSource = online.TranslationStyles;
            if (!online.TranslationStyles.Any(item => item.Id.Equals(Translator.Setting.CommercialTranslationStyleId, StringComparison.OrdinalIgnoreCase)))
                Translator.Setting.CommercialTranslationStyleId = online.TranslationStyles.First().Id;
            TranslationStyleBox.SelectedValue = Translator.Setting.CommercialTranslationStyleId;
            RefreshPronunciationOptions();
            // The tooltip shows when the bootstrap was last synced and says whether the shown data
            // is only a local snapshot that is still being updated in the background.
            var banner = commercial.BootstrapIsCached
                ? $"本地快照；上次同步：{commercial.BootstrapCachedAt:g}；后台正在更新"
                : $"上次同步：{commercial.BootstrapCachedAt:g}";
            GameComboBox.ToolTip = TranslationStyleBox.ToolTip = PronunciationModeBox.ToolTip = banner;
        }

        /// <summary>
        /// Configuration changes may come from background sync, so the refresh is posted to the
        /// dispatcher and skipped when the page is not loaded.
        /// </summary>
        private void OnConfigurationChanged()
            => _ = Dispatcher.InvokeAsync(() => { if (IsLoaded) { RefreshCommercialOptions(); RefreshLanguageOptions(); RefreshCurrentVoice(); } });

        /// <summary>
        /// Reduces the teammate language to its lower-case base code, for example "zh" to "zh-CN"
        /// to "zh", and "pt_BR" to "pt". It keeps the bootstrap options for that language. If none
        /// remain, a single "none" option is used. A saved mode missing from the list is reset to
        /// "none" so the box always has a valid selection.
        /// </summary>
        private void RefreshPronunciationOptions()
        {
            using var hydration = sessionOptionHydration.BeginHydration();
            var commercial = CommercialClient.Instance;
            var online = commercial.Bootstrap;
            // Nothing changes without commercial mode and a bootstrap; the hydration scope opened
            // above is simply disposed.
            if (!commercial.Enabled || online is null) return;
            string language = ToTranslationLanguageId(Translator.Setting.SourceLanguage)
                .Split(['-', '_'])[0].ToLowerInvariant();
            var options = (online.PronunciationOptions ?? Array.Empty<PublicPronunciationOption>())
                .Where(option => option.Language.Equals(language, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (options.Length == 0) options = new[] { new PublicPronunciationOption(language, "none", "不注音") };
            if (!options.Any(option => option.Id.Equals(Translator.Setting.CommercialPronunciationMode, StringComparison.OrdinalIgnoreCase)))
                Translator.Setting.CommercialPronunciationMode = "none";
            PronunciationModeBox.ItemsSource = options;
            PronunciationModeBox.SelectedValue = Translator.Setting.CommercialPronunciationMode;
        }

        /// <summary>
        /// Teammate speech is translated into the self language, and the user's own speech into the
        /// teammate language. With teammate "ja" and self "zh", the teammate target becomes "zh-CN"
        /// and the self target "ja".
        /// </summary>
        private void SyncTranslationTargetsFromSpeakerLanguages()
        {
            Translator.Setting.CommercialTeammateTargetLanguage
                = ToTranslationLanguageId(Translator.Setting.SelfRecognitionLanguage);
            Translator.Setting.CommercialSelfTargetLanguage
                = ToTranslationLanguageId(Translator.Setting.SourceLanguage);
        }

        /// <summary>
        /// Only "zh", matched case-insensitively, is widened to "zh-CN"; every other code passes
        /// through unchanged.
        /// </summary>
        private static string ToTranslationLanguageId(string language)
            => language.Equals("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : language;

        /// <summary>
        /// The telemetry argument is ignored; the render re-reads the controller's current teammate
        /// telemetry on the dispatcher.
        /// </summary>
        private void OnTelemetryChanged(RecognitionTelemetry telemetry)
            => _ = Dispatcher.InvokeAsync(() => { if (IsLoaded) UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry); });

        /// <summary>
        /// Works out the hero state and the lane indicators from the controller's state and this
        /// page's flags. When recognition is running, it clears stopped and failure. The displayed
        /// telemetry switches to the self lane only while that lane has reconnected at least once
        /// and is loading or in error.
        /// </summary>
        private void UpdateRecognitionUi(RecognitionTelemetry telemetry)
        {
            var isRunning = Translator.RecognitionController.IsRunning;
            if (isRunning)
            {
                recognitionStopped = false;
                recognitionFailure = null;
            }
            else if (wasRunning)
            {
                recognitionStopped = true;
            }
            wasRunning = isRunning;
            var selfTelemetry = Translator.RecognitionController.SelfTelemetry;
            var activeTelemetry = isRunning && selfTelemetry.ReconnectCount > 0
                && selfTelemetry.State is RecognitionRunState.Loading or RecognitionRunState.Error
                ? selfTelemetry
                : telemetry;
            // Exhausted means commercial mode is on, no development token is used, a balance has
            // been received, the last sync did not fail, and the seconds are zero or less. A
            // synced balance of 0 counts; after a failed sync it does not.
            bool quotaExhausted = CommercialClient.Instance.Enabled
                && !UsesDevelopmentRuntimeToken
                && remainingKnown
                && !balanceSyncFailed
                && remainingSeconds <= 0;
            ApplyRecognitionState(HomePresentation.Recognition(
                activeTelemetry,
                isRunning,
                recognitionStarting,
                quotaExhausted,
                recognitionStopped,
                recognitionFailure,
                balanceSyncFailed,
                VoiceMeeterEnvironmentProgress.Current.Stage == VoiceMeeterEnvironmentStage.Healthy
                && !VoiceMeeterEnvironmentProgress.Current.GuideActive));

            // The self lane counts as active only while recognition runs with self speech enabled.
            // Input levels are clamped to 0 to 100, and idle lanes read 0.
            bool selfActive = isRunning && Translator.Setting.SelfSpeechEnabled;
            TeammateWave.Active = isRunning;
            TeammateWave.Level = isRunning ? Math.Clamp(telemetry.InputLevel, 0, 100) : 0;
            SelfWave.Active = selfActive;
            SelfWave.Level = selfActive ? Math.Clamp(selfTelemetry.InputLevel, 0, 100) : 0;
            RecognitionRing.Active = isRunning;
            // The ring mirrors the teammate level as its main level and the self level as its
            // secondary level.
            RecognitionRing.Level = TeammateWave.Level;
            RecognitionRing.SecondaryLevel = SelfWave.Level;
            TeammateInputLabel.Text = isRunning
                ? (telemetry.State == RecognitionRunState.Error ? "连接异常" : "已连接")
                : "未连接";
            SelfInputLabel.Text = selfActive
                ? (selfTelemetry.State == RecognitionRunState.Error ? "连接异常" : "已连接")
                : "未开始";
            TeammateLaneDot.Fill = LaneStatusBrush(isRunning, telemetry.State == RecognitionRunState.Error);
            SelfLaneDot.Fill = LaneStatusBrush(selfActive, selfTelemetry.State == RecognitionRunState.Error);
        }

        /// <summary>
        /// Picks one of three fixed colors: error applies only to an active lane, then active, then
        /// idle. A new brush is created on every call.
        /// </summary>
        private static Brush LaneStatusBrush(bool active, bool error)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                error && active ? "#B9434C" : active ? "#38B284" : "#C6C2BB"));

        /// <summary>
        /// Writes the presenter's view state to the hero controls. The state "待命" is shown with a
        /// different label. The description is shown for errors, busy states, reconnecting, or any
        /// message containing "失败"; otherwise it is Hidden rather than Collapsed, so the layout
        /// does not shift.
        /// </summary>
        internal void ApplyRecognitionState(HomeRecognitionViewState state)
        {
            RecognitionHeroTitle.Text = state.Title;
            RecognitionStateText.Text = state.State == "待命" ? "等待开始" : state.State;
            RecognitionHeroDescription.Text = state.Message;
            RecognitionHeroDescription.Visibility = state.Error || state.Busy
                || state.State == "正在重连" || state.Message.Contains("失败")
                ? Visibility.Visible : Visibility.Hidden;
            RecognitionToggleButton.ToolTip = state.Message;
            RecognitionToggleButton.IsEnabled = state.CanClick;
            AutomationProperties.SetName(RecognitionToggleButton, state.Title);
            // The heading checks busy first, then error, then whether the controller is running;
            // it falls back to the ready label.
            HeroStateHeading.Text = state.Busy ? "P R E P A R I N G"
                : state.Error ? "连 接 异 常"
                : Translator.RecognitionController.IsRunning ? "L I S T E N I N G" : "R E A D Y";
            HeroReadyDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                state.Error ? "#B9434C" : state.Busy ? "#B18B4A" : "#38B284"));
            RecognitionErrorDot.Visibility = state.Error ? Visibility.Visible : Visibility.Collapsed;
            RecognitionStatusDot.Visibility = state.Error ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Starting a new attempt clears any earlier failure and stopped flag, so the hero does not
        /// keep showing the last outcome during startup.
        /// </summary>
        private void SetRecognitionStarting(bool starting)
        {
            recognitionStarting = starting;
            if (starting)
            {
                recognitionFailure = null;
                recognitionStopped = false;
            }
            UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
        }

        /// <summary>
        /// Only changes to the environment stage or the guide state re-render, since those two
        /// values are what UpdateRecognitionUi reads.
        /// </summary>
        private void OnAudioEnvironmentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            => _ = Dispatcher.InvokeAsync(() =>
            {
                if (IsLoaded && e.PropertyName is nameof(VoiceMeeterEnvironmentProgress.Stage)
                    or nameof(VoiceMeeterEnvironmentProgress.GuideActive))
                {
                    UpdateRecognitionUi(Translator.RecognitionController.TeammateTelemetry);
                }
            });

        private void OnHomeChatStatus(string status)
            => _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                ChatOcrStatusText.Text = status;
                ChatOcrStatusText.ToolTip = status;
                // The view button is enabled whenever any region is saved. ViewChatRegion_Click
                // then checks that it belongs to the current game.
                ViewChatRegionButton.IsEnabled = Translator.Setting.ChatOcrRegion is not null;
            });

        /// <summary>
        /// Minimizes the owner window, waits 200 ms, then lets the user draw a region. A cancelled
        /// dialog just returns, and finally restores the window. The selected screen rectangle is
        /// rounded to whole pixels and resolved against the active game. Regions wider than 2500 or
        /// taller than 1500 are rejected with a message, and any failure becomes the OCR status
        /// text.
        /// </summary>
        private async void SelectChatRegion_Click(object sender, RoutedEventArgs e)
        {
            Window? owner = Window.GetWindow(this);
            WindowState? originalState = owner?.WindowState;
            try
            {
                if (owner is not null) owner.WindowState = WindowState.Minimized;
                await Task.Delay(200);

                ChatRegionSelectionWindow overlay = new();
                if (overlay.ShowDialog() != true || overlay.SelectedScreenPixels is not { } area) return;

                await Task.Delay(150);
                ChatCaptureRegion region = ChatWindowCapture.Select(
                    Translator.Setting.ActiveGame,
                    (int)Math.Round(area.X),
                    (int)Math.Round(area.Y),
                    (int)Math.Round(area.Width),
                    (int)Math.Round(area.Height));
                if (region.Width > 2500 || region.Height > 1500) throw new InvalidOperationException("区域太大，请只选择聊天框。");
                Translator.Setting.ChatOcrRegion = region;
                OnHomeChatStatus("聊天区域已保存，开启后随识别运行");
            }
            catch (Exception ex)
            {
                OnHomeChatStatus(ClientSafePresentation.Error(ex.Message));
            }
            finally
            {
                if (owner is not null)
                {
                    // Restores the window state saved before minimizing, or Normal if no owner
                    // state was read, then brings the window to the front.
                    owner.WindowState = originalState ?? WindowState.Normal;
                    owner.Activate();
                }
            }
        }

        /// <summary>
        /// Re-activates an open preview instead of opening another one. It needs a saved region for
        /// the current game. It minimizes the page, waits 300 ms, locates the game window and shows
        /// the region at the found top-left corner with the saved size. If the preview asked to
        /// reselect, the selection flow runs only after the owner window is restored.
        /// </summary>
        private async void ViewChatRegion_Click(object sender, RoutedEventArgs e)
        {
            if (NonBlockingWindow.ActivateExisting("chat-region-preview")) return;
            var region = Translator.Setting.ChatOcrRegion;
            if (region is null || region.GameId != Translator.Setting.ActiveGame)
            {
                OnHomeChatStatus("当前游戏还没有保存聊天区域，请先选择聊天区域。");
                return;
            }

            // Dismiss the home page before locating the game.
            Window? owner = Window.GetWindow(this);
            WindowState? originalState = owner?.WindowState;
            bool reselect = false;
            try
            {
                if (owner is not null) owner.WindowState = WindowState.Minimized;
                await Task.Delay(300);
                if (!ChatWindowCapture.TryLocate(region, out var topLeft, out var locateStatus))
                {
                    OnHomeChatStatus(locateStatus);
                    return;
                }
                var preview = new ChatRegionPreviewWindow(new Rect(topLeft.X, topLeft.Y, region.Width, region.Height));
                await NonBlockingWindow.ShowAsync("chat-region-preview", () => preview);
                reselect = preview.ReselectRequested;
            }
            catch (Exception ex)
            {
                OnHomeChatStatus(ClientSafePresentation.Error(ex.Message));
            }
            finally
            {
                if (owner is not null)
                {
                    owner.WindowState = originalState ?? WindowState.Normal;
                    owner.Activate();
                }
            }

            // Runs after finally has restored the owner window. SelectChatRegion_Click then
            // minimizes and restores it again on its own.
            if (reselect) SelectChatRegion_Click(sender, e);
        }

        /// <summary>
        /// Without a bootstrap, it only rebuilds the offline options. Otherwise it resets the style
        /// to the first catalog entry and pronunciation to "none" inside a hydration scope, then
        /// rebuilds. The game and the languages are not reset.
        /// </summary>
        private void ResetSessionOptions_Click(object sender, RoutedEventArgs e)
        {
            var online = CommercialClient.Instance.Bootstrap;
            if (online is null)
            {
                RefreshCommercialOptions();
                return;
            }

            using var hydration = sessionOptionHydration.BeginHydration();
            if (online.TranslationStyles.FirstOrDefault() is { } style)
                Translator.Setting.CommercialTranslationStyleId = style.Id;
            Translator.Setting.CommercialPronunciationMode = "none";
            RefreshCommercialOptions();
        }

        private void ChooseVoice_Click(object sender, RoutedEventArgs e)
            => (Application.Current.MainWindow as MainWindow)?.NavigateToVoiceSettings();

        private void ManageHotkeys_Click(object sender, RoutedEventArgs e)
            => (Application.Current.MainWindow as MainWindow)?.NavigateToEnvironmentConfig();

        private void ViewHistory_Click(object sender, RoutedEventArgs e)
            => (Application.Current.MainWindow as MainWindow)?.NavigateToHistory();

        /// <summary>
        /// Plays a record's saved source audio through the TTS playback backend on the configured
        /// output device. Clicking the row that is playing cancels it. Clicking another row cancels
        /// the earlier playback before starting. While playing, the button shows a small square and
        /// a stop tooltip.
        /// </summary>
        private async void PlayRecentRecord_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button playButton
                || playButton.DataContext is not HomeRecentRecord item || !item.HasSourceAudio) return;
            string itemId = item.SessionId + "/" + item.SegmentId;
            if (recentPlayback is not null && recentPlaybackId == itemId)
            {
                recentPlayback.Cancel();
                return;
            }
            recentPlayback?.Cancel();
            var source = new CancellationTokenSource();
            recentPlayback = source;
            recentPlaybackId = itemId;
            object? originalContent = playButton.Content;
            playButton.Content = new System.Windows.Shapes.Rectangle
            {
                Width = 8, Height = 8, RadiusX = 1, RadiusY = 1,
                Fill = (Brush)FindResource("UiAccentBrush")
            };
            playButton.ToolTip = "停止原声";
            try
            {
                string? path = item.SourceAudioPath;
                // A null path returns here, but finally still restores the button and releases the
                // token source.
                if (path is null) return;
                byte[] bytes = await CaptionAudioStore.ReadAudioAsync(path, source.Token);
                // The MIME type comes only from the file extension: ".mp3" in any case is treated
                // as MPEG, and anything else as WAV.
                var audio = new TtsAudioResult(
                    bytes,
                    Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                        ? "audio/mpeg" : "audio/wav",
                    "本地记录", "local-history", "", "", "", TimeSpan.Zero, "",
                    default, null);
                await using var player = new WasapiTtsPlaybackBackend();
                await player.PlayAsync(audio, Translator.Setting.TtsOutputDeviceId ?? "",
                    1, source.Token);
            }
            catch (OperationCanceledException)
            {
                // Stopping playback is an ordinary user action.
            }
            catch (Exception exception)
            {
                if (IsLoaded)
                    SnackbarHost.Show("播放失败",
                        ClientSafePresentation.Error(exception.Message),
                        SnackbarType.Error, 500);
            }
            finally
            {
                playButton.Content = originalContent;
                playButton.ToolTip = "播放原声";
                // Shared fields are cleared only if this call still owns them, because a newer
                // click may already have replaced them with its own token source.
                if (ReferenceEquals(recentPlayback, source))
                {
                    recentPlayback = null;
                    recentPlaybackId = "";
                }
                source.Dispose();
            }
        }

        /// <summary>
        /// Swaps the teammate and self languages inside one hydration scope, so the list rebuilds
        /// do not commit their own selection changes. Two languages that differed before still
        /// differ after the swap, so no same-language check is needed. The hints are set after the
        /// swap from the new values, then the voice previews, the overlay and a running recognition
        /// are refreshed.
        /// </summary>
        private async void SwapLanguages_Click(object sender, RoutedEventArgs e)
        {
            Setting s = Translator.Setting;
            using (sessionOptionHydration.BeginHydration())
            {
                (s.SourceLanguage, s.SelfRecognitionLanguage) = (s.SelfRecognitionLanguage, s.SourceLanguage);
                s.AlibabaTeammateLanguageMode = s.AlibabaSelfLanguageMode = "single";
                s.AlibabaTeammateLanguageHints = new() { s.SourceLanguage };
                s.AlibabaSelfLanguageHints = new() { s.SelfRecognitionLanguage };
                SyncTranslationTargetsFromSpeakerLanguages();
                RefreshLanguageOptions();
                RefreshPronunciationOptions();
            }
            CommercialClient.Instance.RefreshVoicePreviewsAsync(s.SelfTranslation.ResolveTargetLanguage(s.SourceLanguage));
            (Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow?.RefreshGameAndLanguage();
            try
            {
                if (Translator.RecognitionController.IsRunning)
                    await Translator.RecognitionController.RestartRecognitionAsync();
            }
            catch (Exception exception)
            {
                ShowRecognitionStartupError(exception);
            }
        }

        /// <summary>
        /// Setting changes are posted to the dispatcher. Voice, model or either language refreshes
        /// the voice card, and a language change also refreshes the direction text.
        /// </summary>
        private void OnSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                if (e.PropertyName is nameof(Setting.TtsVoiceId) or nameof(Setting.TtsModelId)
                    or nameof(Setting.SourceLanguage) or nameof(Setting.SelfRecognitionLanguage))
                {
                    RefreshCurrentVoice();
                }
                if (e.PropertyName is nameof(Setting.SourceLanguage) or nameof(Setting.SelfRecognitionLanguage))
                    RefreshLanguageDirection();
            });
        }

        /// <summary>
        /// Looks up the saved voice among the catalog voices for the current TTS model and the
        /// resolved self target language, case-insensitively. An empty voice id shows the prompt to
        /// choose a voice. An id not in that list shows it as unavailable. Gender picks the
        /// description and the avatar color.
        /// </summary>
        private void RefreshCurrentVoice()
        {
            Setting settings = Translator.Setting;
            string language = settings.SelfTranslation.ResolveTargetLanguage(settings.SourceLanguage);
            var voice = AlibabaTtsModelCatalog.VoicesFor(settings.TtsModelId, language)
                .FirstOrDefault(item => item.Id.Equals(settings.TtsVoiceId, StringComparison.OrdinalIgnoreCase));
            CurrentVoiceText.Text = voice?.DisplayName ?? (string.IsNullOrWhiteSpace(settings.TtsVoiceId) ? "选择音色" : "音色暂不可用");
            CurrentVoiceDescription.Text = voice is null ? "前往音色库查看" : voice.Gender switch { "女" => "女声", "男" => "男声", _ => "未标注" };
            CurrentVoiceAvatar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(voice?.Gender == "男" ? "#AA9A92" : "#D9B3B0"));
            RefreshLanguageDirection();
        }

        /// <summary>
        /// Reads teammate language, then arrow, then self language, using the presenter's display
        /// names.
        /// </summary>
        private void RefreshLanguageDirection()
            => LanguageDirectionText.Text = $"{HomePresentation.LanguageName(Translator.Setting.SourceLanguage)} → {HomePresentation.LanguageName(Translator.Setting.SelfRecognitionLanguage)}";

        private void HomePage_SizeChanged(object sender, SizeChangedEventArgs e)
            => ApplyHomeLayout(e.NewSize.Width);

        /// <summary>
        /// Returns when the grid is not yet created. Widths under 1250 use a 260 px right column,
        /// otherwise 315: 1200 gives 260 and 1300 gives 315. The grid height follows the page but
        /// never drops below 720.
        /// </summary>
        internal void ApplyHomeLayout(double width)
        {
            if (HomeColumns is null) return;
            bool narrow = width < 1250;
            HomeColumns.Height = Math.Max(720, ActualHeight - 12);
            HomeLeftColumn.Width = new GridLength(290);
            HomeGapColumn.Width = new GridLength(18);
            HomeRightColumn.Width = new GridLength(narrow ? 260 : 315);
        }

        /// <summary>
        /// Marks a reload as pending and starts the debounce timer if it is not already running.
        /// Several changes in quick succession therefore give one reload.
        /// </summary>
        private void OnRecordChanged(ChatRecordChange change)
            => _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                historyRefreshPending = true;
                if (!historyRefreshTimer.IsEnabled) historyRefreshTimer.Start();
            });

        /// <summary>
        /// Loads a page of up to six records. A call made during a load only marks a reload as
        /// pending. If the page unloads during the await, the result is not rendered. On failure
        /// the error state is shown and the old snapshot is kept. The finally block restarts the
        /// timer when changes arrived during the load.
        /// </summary>
        private async Task RefreshRecentRecordsAsync()
        {
            if (refreshingHistory) { historyRefreshPending = true; return; }
            refreshingHistory = true;
            historyRefreshPending = false;
            try
            {
                var page = await recentHistory.LoadBeforeAsync(null, null, 6);
                if (!IsLoaded) return;
                recentRecords = page.Records;
                recentHistoryFailed = false;
                RenderRecentRecords();
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("history", "主页最近记录读取失败。", exception);
                recentHistoryFailed = true;
                RenderRecentRecords();
            }
            finally
            {
                refreshingHistory = false;
                if (historyRefreshPending && IsLoaded) historyRefreshTimer.Start();
            }
        }

        /// <summary>
        /// A failed load shows a retry hint instead of the list. Otherwise each record is mapped
        /// with the current UTC time, and either the list or the empty message is shown, depending
        /// on whether any records exist.
        /// </summary>
        private void RenderRecentRecords()
        {
            if (recentHistoryFailed)
            {
                RecentRecordsList.Visibility = Visibility.Collapsed;
                RecentRecordsEmpty.Visibility = Visibility.Visible;
                RecentRecordsEmptyTitle.Text = "记录暂时无法读取";
                RecentRecordsEmptyDescription.Text = "可进入记录页重试。";
                return;
            }
            RecentRecordsList.ItemsSource = recentRecords
                .Select(record => HomePresentation.RecentRecord(record, DateTimeOffset.UtcNow)).ToArray();
            RecentRecordsList.Visibility = recentRecords.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            RecentRecordsEmpty.Visibility = recentRecords.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            RecentRecordsEmptyTitle.Text = "还没有翻译记录";
            RecentRecordsEmptyDescription.Text = "开始识别后，新的译文会显示在这里。";
        }

        /// <summary>
        /// Begins recording for the button's action. Any earlier suppression is replaced, and the
        /// remove-then-add keeps one gesture subscription. Focus moves to the page so keyboard
        /// input lands here rather than on the button.
        /// </summary>
        private void RecordHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string action) return;
            recordingAction = action;
            hotkeySuppression?.Dispose();
            hotkeySuppression = Translator.GlobalInputHook.SuppressActions("Hotkey recording");
            Translator.GlobalInputHook.PhysicalGestureObserved -= OnPhysicalGestureObserved;
            Translator.GlobalInputHook.PhysicalGestureObserved += OnPhysicalGestureObserved;
            SetHotkeyText(action, "录制中…");
            Focus();
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Marks the key as handled while recording. An unresolvable key shows a hint and keeps
        /// recording. Escape cancels without saving, and Backspace saves an empty binding. Other
        /// keys are combined with the current modifiers, and gestures the policy rejects are
        /// ignored while recording continues.
        /// </summary>
        private void OnRecordKeyDown(object sender, KeyEventArgs e)
        {
            if (recordingAction is null) return;
            e.Handled = true;
            Key key = ResolveRecordedKey(e.Key, e.SystemKey, e.ImeProcessedKey);
            if (key == Key.None)
            {
                ShowHotkeyStatus("没有识别到有效按键，请切换输入法后重试。");
                return;
            }
            if (key == Key.Escape)
            {
                FinishHotkeyRecording();
                return;
            }
            if (key == Key.Back)
            {
                SaveHotkey("");
                return;
            }

            var gesture = HotkeyGesture.FromKey(key, Keyboard.Modifiers);
            if (!HotkeyRecordingPolicy.IsBindable(gesture)) return;
            SaveHotkey(gesture.ToString());
        }

        /// <summary>
        /// Replaces the System and ImeProcessed placeholders with the real key WPF reports for
        /// them. For example, Alt+A arrives as Key.System with SystemKey A and resolves to A. A
        /// result that is still a placeholder or None returns None.
        /// </summary>
        internal static Key ResolveRecordedKey(Key key, Key systemKey, Key imeProcessedKey)
        {
            Key candidate = key switch
            {
                Key.System => systemKey,
                Key.ImeProcessed => imeProcessedKey,
                _ => key
            };
            return candidate is Key.None or Key.ImeProcessed or Key.System ? Key.None : candidate;
        }

        /// <summary>
        /// Only the two extra side buttons can be recorded from the mouse. Other buttons pass
        /// through unhandled.
        /// </summary>
        private void OnRecordMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (recordingAction is null || e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2)) return;
            e.Handled = true;
            SaveHotkey(HotkeyGesture.FromMouse(e.ChangedButton, Keyboard.Modifiers).ToString());
        }

        /// <summary>
        /// Handles only key-down gestures from the global hook. recordingAction is checked again on
        /// the dispatcher, since recording may have ended before the posted work runs. 0x1B and
        /// 0x08 are the Windows virtual-key codes for Escape and Backspace, matching the Key.Escape
        /// and Key.Back branches of OnRecordKeyDown.
        /// </summary>
        private void OnPhysicalGestureObserved(HotkeyGesture gesture, bool down)
        {
            if (!down || recordingAction is null) return;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (recordingAction is null) return;
                if (!gesture.IsMouse && gesture.VirtualKey == 0x1B)
                {
                    FinishHotkeyRecording();
                    return;
                }
                if (!gesture.IsMouse && gesture.VirtualKey == 0x08) { SaveHotkey(""); return; }
                if (!HotkeyRecordingPolicy.IsBindable(gesture)) return;
                SaveHotkey(gesture.ToString());
            });
        }

        /// <summary>
        /// Rejects a non-empty binding that another action already uses, compared
        /// case-insensitively, and keeps recording so the user can try again. Recording "send" as
        /// F1 while replay is F1 is refused. An empty value is never a duplicate, so clearing
        /// always succeeds. A successful save ends recording.
        /// </summary>
        private async void SaveHotkey(string value)
        {
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["self"] = Translator.Setting.MicrophonePushToTalkKey,
                ["replay"] = Translator.Setting.TtsReplayHotkey,
                ["send"] = Translator.Setting.TtsSendHotkey,
                ["room-send"] = Translator.Setting.TtsRoomSendHotkey,
                ["room-ptt"] = Translator.Setting.TtsRoomPushToTalkKey,
                ["ptt"] = Translator.Setting.TtsGamePushToTalkKey,
                ["lock"] = Translator.Setting.OverlayWindow.LockShortcut,
                ["expand"] = Translator.Setting.OverlayWindow.ExpandShortcut
            };
            if (!string.IsNullOrWhiteSpace(value) && current.Where(item => item.Key != recordingAction).Any(item => string.Equals(item.Value, value, StringComparison.OrdinalIgnoreCase)))
            {
                ShowHotkeyStatus("快捷键不能重复，请重新录制。");
                return;
            }
            switch (recordingAction)
            {
                case "self":
                    Translator.Setting.MicrophonePushToTalkKey = value;
                    // The self push-to-talk key also switches self speech: a bound key enables it
                    // and a cleared key disables it. A running self lane is restarted so it picks
                    // up the change.
                    Translator.Setting.SelfSpeechEnabled = !string.IsNullOrWhiteSpace(value);
                    try
                    {
                        if (Translator.RecognitionController.IsRunning)
                            await Translator.RecognitionController.RestartRecognitionLaneAsync(RecognitionChannel.Self, true);
                    }
                    catch (Exception exception)
                    {
                        ShowRecognitionStartupError(exception);
                    }
                    break;
                case "replay": Translator.Setting.TtsReplayHotkey = value; break;
                case "send": Translator.Setting.TtsSendHotkey = value; break;
                case "room-send": Translator.Setting.TtsRoomSendHotkey = value; break;
                case "room-ptt": Translator.Setting.TtsRoomPushToTalkKey = value; break;
                case "ptt": Translator.Setting.TtsGamePushToTalkKey = value; break;
                // Keep the unified overlay and lane overlay on the same shortcuts.
                case "lock":
                    Translator.Setting.OverlayWindow.LockShortcut = value;
                    Translator.Setting.SelfOverlayWindow.LockShortcut = value;
                    break;
                case "expand":
                    Translator.Setting.OverlayWindow.ExpandShortcut = value;
                    Translator.Setting.SelfOverlayWindow.ExpandShortcut = value;
                    break;
            }
            FinishHotkeyRecording();
        }

        /// <summary>
        /// Unhooks the gesture handler, clears the action and ends input suppression. Labels are
        /// refreshed only once the component is initialized. That refresh also clears the hotkey
        /// status text.
        /// </summary>
        private void FinishHotkeyRecording()
        {
            Translator.GlobalInputHook.PhysicalGestureObserved -= OnPhysicalGestureObserved;
            recordingAction = null;
            hotkeySuppression?.Dispose();
            hotkeySuppression = null;
            if (IsInitialized) RefreshHotkeyLabels();
        }

        private void RefreshHotkeyLabels()
        {
            SelfPushToTalkHotkeyText.Text = DisplayHotkey(Translator.Setting.MicrophonePushToTalkKey);
            TtsReplayHotkeyText.Text = DisplayHotkey(Translator.Setting.TtsReplayHotkey);
            TtsSendHotkeyText.Text = DisplayHotkey(Translator.Setting.TtsSendHotkey);
            TtsRoomSendHotkeyText.Text = DisplayHotkey(Translator.Setting.TtsRoomSendHotkey);
            ExpandHotkeyText.Text = DisplayHotkey(Translator.Setting.OverlayWindow.ExpandShortcut);
            LockHotkeyText.Text = DisplayHotkey(Translator.Setting.OverlayWindow.LockShortcut);
            GamePushToTalkHotkeyText.Text = DisplayHotkey(Translator.Setting.TtsGamePushToTalkKey);
            RoomPushToTalkHotkeyText.Text = DisplayHotkey(Translator.Setting.TtsRoomPushToTalkKey);
            HotkeyStatusText.Text = string.Empty;
            HotkeyStatusText.Visibility = Visibility.Collapsed;
        }

        private void ShowHotkeyStatus(string message)
        {
            HotkeyStatusText.Text = message;
            HotkeyStatusText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unknown action names leave every label unchanged.
        /// </summary>
        private void SetHotkeyText(string action, string value)
        {
            TextBlock? target = action switch
            {
                "self" => SelfPushToTalkHotkeyText,
                "replay" => TtsReplayHotkeyText,
                "send" => TtsSendHotkeyText,
                "room-send" => TtsRoomSendHotkeyText,
                "expand" => ExpandHotkeyText,
                "lock" => LockHotkeyText,
                "ptt" => GamePushToTalkHotkeyText,
                "room-ptt" => RoomPushToTalkHotkeyText,
                _ => null
            };
            if (target is not null) target.Text = value;
        }

        /// <summary>
        /// Writes the default set and applies the lock and expand keys to both overlay settings.
        /// Recording is ended before the status is shown, because FinishHotkeyRecording clears the
        /// status text. A running self lane is restarted for the new push-to-talk key.
        /// </summary>
        private async void RestoreDefaultHotkeys_Click(object sender, RoutedEventArgs e)
        {
            Translator.Setting.MicrophonePushToTalkKey = "N";
            Translator.Setting.TtsReplayHotkey = "F1";
            Translator.Setting.TtsSendHotkey = "F2";
            Translator.Setting.TtsRoomSendHotkey = "F5";
            // Keep the unified overlay and lane overlay on the same shortcuts.
            Translator.Setting.OverlayWindow.ExpandShortcut = "F4";
            Translator.Setting.SelfOverlayWindow.ExpandShortcut = "F4";
            Translator.Setting.OverlayWindow.LockShortcut = "F3";
            Translator.Setting.SelfOverlayWindow.LockShortcut = "F3";
            Translator.Setting.TtsGamePushToTalkKey = "V";
            Translator.Setting.TtsRoomPushToTalkKey = "U";
            FinishHotkeyRecording();
            if (Translator.RecognitionController.IsRunning)
                await Translator.RecognitionController.RestartRecognitionLaneAsync(RecognitionChannel.Self, true);
            ShowHotkeyStatus("已恢复默认快捷键并保存到本机。");
        }

        /// <summary>
        /// Empty means unbound. A parseable gesture shows its display text, and anything else is
        /// shown as stored.
        /// </summary>
        private static string DisplayHotkey(string value)
            => string.IsNullOrWhiteSpace(value) ? "未绑定" : (HotkeyGesture.TryParse(value, out var gesture) ? gesture.DisplayText : value);

        /// <summary>
        /// Applies whatever lock value the settings now hold to the unified overlay. Nothing
        /// happens when that overlay does not exist.
        /// </summary>
        private void OverlayLockCheckBox_Changed(object sender, RoutedEventArgs e)
            => (Application.Current.MainWindow as MainWindow)?.UnifiedOverlayWindow?.ApplySharedLock(Translator.Setting.OverlayWindow.Locked);

        private void PageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is marked handled only when the router took it, so it does not also
            // scroll the page.
            if (WheelScrollRouter.TryRoute(e)) e.Handled = true;
        }

        public void CollapseTranslatedCaption(bool _)
        { }

        /// <summary>
        /// Passes a fixed height argument to the main window's adjustment. Nothing happens when the
        /// main window is another type.
        /// </summary>
        public void AutoHeight()
            => (Application.Current.MainWindow as MainWindow)?.AutoHeightAdjust(620);
    }
}
