/*
 * Drives the main window's page navigation, the floating overlay window, the auto-save indicator,
 * the licence check that runs before recognition starts, and the update check and install flow.
 * Navigation goes through NavigateTo, which swaps the frame's page and then re-checks the matching
 * rail button. The account and recharge pages store the page they were opened from in
 * accountReturnPage and rechargeReturnPage, and each stored page is handed back once on return.
 * The overlay is created once and restores its saved bounds. EnsureCommercialLicenseAsync loops
 * over licence, audio component and activation status, and shows dialogs whenever recognition may
 * not start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;
using SharpVectors.Converters;

namespace LiveCaptionsTranslator
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only the first call builds the overlay; later calls return at once, so the handlers
        /// below are attached a single time.
        /// </summary>
        void EnsureUnifiedOverlayWindow()
        {
            if (UnifiedOverlayWindow is not null) return;
            UnifiedOverlayWindow = new UnifiedOverlayWindow();
            // Moves and resizes made while the overlay applies its stable anchor are not
            // persisted, so only other changes overwrite the saved bounds.
            UnifiedOverlayWindow.SizeChanged += (_, _) =>
            {
                if (!UnifiedOverlayWindow.IsApplyingStableAnchor)
                    WindowHandler.SaveState(UnifiedOverlayWindow, Translator.Setting, nameof(UnifiedOverlayWindow));
            };
            UnifiedOverlayWindow.LocationChanged += (_, _) =>
            {
                if (!UnifiedOverlayWindow.IsApplyingStableAnchor)
                    WindowHandler.SaveState(UnifiedOverlayWindow, Translator.Setting, nameof(UnifiedOverlayWindow));
            };
            var savedSize = WindowHandler.LoadState(UnifiedOverlayWindow, Translator.Setting, nameof(UnifiedOverlayWindow));
            // With no saved bounds, or a left edge at or below zero, a default rect near the left
            // edge is used. With a 1080 px primary screen its top is (1080 − 480) / 2 = 300, its
            // width comes from the subtitle width setting and its height is 164.
            if (savedSize.IsEmpty || savedSize.Left <= 0)
            {
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                savedSize = new Rect(28, (screenHeight - 480) / 2, Translator.Setting.SubtitleWidth, 164);
            }
            WindowHandler.RestoreState(UnifiedOverlayWindow, savedSize);
            UnifiedOverlayWindow.WindowState = WindowState.Normal;
            // The window is shown once before the stored preference is applied, so a hidden
            // preference hides it right away. persistPreference is false because this only replays
            // the saved value.
            UnifiedOverlayWindow.Show();
            SetUnifiedOverlayVisibility(Translator.Setting.ShowUnifiedOverlay, persistPreference: false);
            if (UnifiedOverlayWindow.IsVisible)
            {
                SetOverlayTopmost(false);
                // The call is repeated at ContextIdle priority, so it runs again after the work
                // already queued on the dispatcher.
                Dispatcher.InvokeAsync(() => SetOverlayTopmost(false), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// The choice is stored only when persistPreference is true. The overlay, if it exists, is
        /// restored from minimized and made topmost, or hidden. The event is raised in every case,
        /// even before any overlay exists.
        /// </summary>
        public void SetUnifiedOverlayVisibility(bool visible, bool persistPreference = true)
        {
            if (persistPreference) Translator.Setting.ShowUnifiedOverlay = visible;
            if (UnifiedOverlayWindow is not null)
            {
                if (visible) { UnifiedOverlayWindow.WindowState = WindowState.Normal; UnifiedOverlayWindow.Show(); UnifiedOverlayWindow.Topmost = true; }
                else UnifiedOverlayWindow.Hide();
            }
            UnifiedOverlayVisibilityChanged?.Invoke(visible);
        }
        /// <summary>
        /// Replays the stored preference. HideUnifiedOverlayTemporarily hides the overlay without
        /// changing that preference, so a later call here can show it again.
        /// </summary>
        public void ApplyUnifiedOverlayVisibility() => SetUnifiedOverlayVisibility(Translator.Setting.ShowUnifiedOverlay, persistPreference: false);
        public void HideUnifiedOverlayTemporarily() => SetUnifiedOverlayVisibility(false, persistPreference: false);

        public void NavigateToDeviceSettings()
        {
            NavigateTo(typeof(EnvironmentConfigPage));
            // Clearing IsAutoHeight stops AutoHeightAdjust from capping the height at its maximum
            // while this page is open.
            IsAutoHeight = false;
        }
        public void NavigateToEnvironmentConfig() => NavigateToDeviceSettings();
        internal void NavigateToVoiceSettings() => NavigateTo(typeof(TtsSettingPage));
        internal void NavigateToHistory() => NavigateTo(typeof(HistoryPage));

        void HomeBrand_Click(object sender, RoutedEventArgs e) => NavigateTo(typeof(CaptionPage));

        internal void RefreshAccountEmail()
        {
            MaskedAccountEmailText.Text = HomePresentation.MaskEmail(CommercialClient.Instance.AccountEmail);
        }

        /// <summary>
        /// The saved page is read and cleared before use, so each saved page is returned to only
        /// once; with none saved the caption page opens. The stored instance is navigated to as it
        /// is, not recreated, and the rail selection follows its type.
        /// </summary>
        internal void ReturnFromAccountPage()
        {
            var page = accountReturnPage;
            accountReturnPage = null;
            if (page is null)
            {
                NavigateTo(typeof(CaptionPage));
                return;
            }
            ApplyWorkspaceAppearance(page is EnvironmentConfigPage);
            MainFrame.Navigate(page);
            RestoreNavigationSelection(page.GetType());
        }

        internal void NavigateToRechargePage(bool offerReturnAndStart = false)
        {
            // If the recharge page is already open, only its return-and-start offer is triggered
            // and rechargeReturnPage is left alone, so it cannot end up pointing at the recharge
            // page itself.
            if (MainFrame.Content is RechargePage openRecharge)
            {
                if (offerReturnAndStart) openRecharge.OfferReturnAndStart();
                return;
            }
            // as Page gives null when the frame holds no Page, and ReturnFromRechargePage then
            // falls back to the caption page.
            rechargeReturnPage = MainFrame.Content as Page;
            ApplyWorkspaceAppearance(false);
            ClearNavigationSelection();
            MainFrame.Navigate(new RechargePage(this, offerReturnAndStart));
            IsAutoHeight = false;
        }

        /// <summary>
        /// Same single-use return as ReturnFromAccountPage, using the page saved by
        /// NavigateToRechargePage.
        /// </summary>
        internal void ReturnFromRechargePage()
        {
            var page = rechargeReturnPage;
            rechargeReturnPage = null;
            if (page is null)
            {
                NavigateTo(typeof(CaptionPage));
                return;
            }
            ApplyWorkspaceAppearance(page is EnvironmentConfigPage);
            MainFrame.Navigate(page);
            RestoreNavigationSelection(page.GetType());
        }

        void NavigationButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events before the window has loaded are ignored, as are senders that are not
            // a RadioButton with a string Tag. An unknown tag opens the caption page.
            if (!IsLoaded || sender is not RadioButton { Tag: string tag }) return;
            Type pageType = tag switch
            {
                "voice" => typeof(TtsSettingPage),
                "subtitle" => typeof(SubtitleSettingPage),
                "history" => typeof(HistoryPage),
                "settings" => typeof(EnvironmentConfigPage),
                _ => typeof(CaptionPage)
            };
            NavigateTo(pageType);
        }

        void NavigateTo(Type pageType)
        {
            ApplyWorkspaceAppearance(pageType == typeof(EnvironmentConfigPage));
            // A new page is created only when the frame shows a different type, so clicking the
            // current tab again keeps the existing page and its state. Re-checking a button here
            // raises Checked again, but that call finds the same type and does not navigate.
            if (MainFrame.Content?.GetType() != pageType) MainFrame.Navigate(Activator.CreateInstance(pageType));
            RestoreNavigationSelection(pageType);
        }

        void ClearNavigationSelection()
        {
            // SetCurrentValue unchecks each button without replacing a binding or style value on
            // IsChecked.
            foreach (var button in new[]
            {
                HomeNavigationButton, VoiceNavigationButton, SubtitleNavigationButton,
                HistoryNavigationButton, SettingsNavigationButton
            })
                button.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
        }

        void RestoreNavigationSelection(Type pageType)
        {
            // The account and recharge pages have no rail button, so every button is cleared
            // instead.
            if (pageType == typeof(AccountPage) || pageType == typeof(RechargePage))
            {
                ClearNavigationSelection();
                return;
            }
            // Any page type without its own button, the caption page included, selects the home
            // button.
            var selected = pageType == typeof(TtsSettingPage) ? VoiceNavigationButton :
                pageType == typeof(SubtitleSettingPage) ? SubtitleNavigationButton :
                pageType == typeof(HistoryPage) ? HistoryNavigationButton :
                pageType == typeof(EnvironmentConfigPage) ? SettingsNavigationButton : HomeNavigationButton;
            if (selected is null) return;
            selected.IsChecked = true;
        }

        void ApplyWorkspaceAppearance(bool settingsMode)
        {
            // Returns early while the grid is still null.
            if (WorkspaceGrid is null) return;
            WorkspaceGrid.Background = System.Windows.Media.Brushes.Transparent;
        }

        void OnAutoSaveCompleted(bool succeeded)
        {
            // When called off the UI thread, the method re-posts itself to the dispatcher with the
            // same result before touching any element.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnAutoSaveCompleted(succeeded)));
                return;
            }
            if (AutoSaveText is null || AutoSaveIcon is null) return;
            // Nothing is shown below 1250 px of width, matching ApplyCompactShell, which hides the
            // indicator at that width.
            if (IsCompactShell) return;
            var brush = (Brush)FindResource(succeeded ? "GameMutedTextBrush" : "GameDangerBrush");
            AutoSaveText.Text = succeeded ? "配置已自动保存" : "配置保存失败";
            AutoSaveText.Foreground = brush;
            AutoSaveIcon.Foreground = brush;
            AutoSaveIcon.Text = succeeded ? "✓" : "!";
            AutoSaveText.Visibility = Visibility.Visible;
            AutoSaveIcon.Visibility = Visibility.Visible;
            // Stop then Start resets the 2.5 s countdown, so the indicator stays up for a full
            // interval after the latest save.
            autoSaveIndicatorTimer.Stop();
            autoSaveIndicatorTimer.Start();
        }

        void HideAutoSaveIndicator()
        {
            if (AutoSaveText is null || AutoSaveIcon is null) return;
            AutoSaveText.Visibility = Visibility.Collapsed;
            AutoSaveIcon.Visibility = Visibility.Collapsed;
        }

        bool IsCompactShell => ActualWidth < 1250;

        void WindowDragRegion_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 防止拖拽区域吃掉内部按钮的点击事件
            if (e.OriginalSource is DependencyObject src)
            {
                // Walks up from the element actually pressed. Any ButtonBase ancestor, which
                // includes radio and toggle buttons, means the press belongs to that button and no
                // drag starts.
                var button = FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(src);
                if (button is not null) return;
            }
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; that case is ignored.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Returns the source itself when it is already a T, otherwise the nearest visual ancestor
        /// of that type, or null once the top of the tree is passed.
        /// </summary>
        static T? FindVisualParent<T>(DependencyObject source) where T : DependencyObject
        {
            while (source is not null)
            {
                if (source is T match) return match;
                source = VisualTreeHelper.GetParent(source);
            }
            return null;
        }

        void SetOverlayTopmost(bool enabled)
        {
            // Only acts on an overlay that exists and is visible; for such an overlay Topmost ends
            // up true.
            if (UnifiedOverlayWindow is null || !UnifiedOverlayWindow.IsVisible) return;
            UnifiedOverlayWindow.Topmost = true;
        }

        /// <summary>
        /// Saves under HomeWindowStateKey, the same key the constructor loads from.
        /// </summary>
        void MainWindow_LocationChanged(object sender, EventArgs e) =>
            WindowHandler.SaveState(sender as Window, Translator.Setting, HomeWindowStateKey);

        void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each resize re-applies the compact layout, saves the bounds through the location
            // handler and turns off automatic height.
            ApplyCompactShell(e.NewSize.Width);
            MainWindow_LocationChanged(sender, e);
            IsAutoHeight = false;
        }

        void ApplyCompactShell(double width)
        {
            // Returns until every named element has been created. Rail width and margins are the
            // same at every width. Only the email's maximum width varies, 104 below 900 px and 120
            // otherwise, and widths below 1250 also hide the auto-save indicator.
            if (NavigationColumn is null || NavigationRailContent is null || TopBarGrid is null || AudioEnvironmentBadge is null) return;
            bool compact = width < 1250;
            NavigationColumn.Width = new GridLength(66);
            NavigationRailContent.Margin = new Thickness(0, 16, 0, 16);
            TopBarGrid.Margin = new Thickness(2, 0, 0, 10);
            MaskedAccountEmailText.MaxWidth = width < 900 ? 104 : 120;
            if (compact) HideAutoSaveIndicator();
        }

        public void ToggleTopmost(bool enabled)
        {
            Topmost = enabled;
        }

        /// <summary>
        /// Shows the window and restores it from minimized. Setting Topmost to true and straight
        /// back to false lifts it above other windows once without leaving it always on top.
        /// </summary>
        public void BringToForegroundOnce()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        public void ToggleOverlayLock()
        {
            // With an overlay, the lock toggles through ApplySharedLock. Without one, only the
            // stored setting is flipped.
            if (UnifiedOverlayWindow is not null)
                UnifiedOverlayWindow.ApplySharedLock(!UnifiedOverlayWindow.IsOverlayLocked);
            else
                Translator.Setting.OverlayWindow.Locked = !Translator.Setting.OverlayWindow.Locked;
        }

        /// <summary>
        /// Returns true when recognition may start. Without an account session it goes straight to
        /// the sign-in gate. Each pass fetches the licence, installs the audio component the
        /// licence names, then checks activation status. A client that is disabled after the
        /// licence call counts as allowed.
        /// </summary>
        internal async Task<bool> EnsureCommercialLicenseAsync(Action<RecognitionStartupStage>? progress = null)
        {
            if (!CommercialClient.Instance.HasAccountSession)
            {
                ReturnToAccountGate();
                return false;
            }
            try
            {
                while (true)
                {
                    progress?.Invoke(RecognitionStartupStage.Authorizing);
                    var license = await CommercialClient.Instance.EnsureLicenseAsync();
                    if (!CommercialClient.Instance.Enabled) return true;
                    progress?.Invoke(RecognitionStartupStage.ReadingAudio);

                    if (license.AudioConfigFile is not null)
                    {
                        progress?.Invoke(RecognitionStartupStage.LoadingAudio);
                        // Each installer progress report repeats the LoadingAudio stage.
                        await ResourceBundleInstaller.EnsureAsync(license.AudioConfigFile, "音频识别组件", new Progress<double>(value =>
                            progress?.Invoke(RecognitionStartupStage.LoadingAudio)));
                        // Goes back to the ReadingAudio stage once the install finishes and before
                        // the status check.
                        progress?.Invoke(RecognitionStartupStage.ReadingAudio);
                    }
                    var status = await CommercialClient.Instance.CheckAudioStatusAsync();
                    DiagnosticLog.Info("startup", $"activation_status; outcome={(status.Allowed ? "allowed" : "restricted")}; interactive={status.ShowReactivation}");
                    if (status.Allowed) return true;
                    ActivationStatusWindow status_window;
                    // There are three dialog variants. Any action other than Recover shows a plain
                    // message. Recover without recovery rights also clears the account session and
                    // refreshes the masked email. Recover with rights passes today's date to the
                    // window.
                    if (status.ActionRequired != ActivationStatusFailureAction.Recover)
                        status_window = new ActivationStatusWindow(status.StartupMessage);
                    else if (!CommercialClient.Instance.CanRecoverActivation)
                    {
                        status_window = new ActivationStatusWindow(status.StartupMessage);
                        CommercialClient.Instance.ClearAccountSession();
                        RefreshAccountEmail();
                    }
                    else status_window = new ActivationStatusWindow(status.StartupMessage, statusCheckedOn: DateTime.Now.Date);
                    status_window.Owner = this;
                    var confirmed = await NonBlockingWindow.ShowDialogAsync($"activation:{status.ActionRequired}", () => status_window);
                    // Only a confirmed SignInAgain choice during recovery opens the restoring
                    // activation window. Every other outcome returns to the account gate and gives
                    // false.
                    if (status.ActionRequired == ActivationStatusFailureAction.Recover
                        && confirmed == true
                        && status_window.Action == ActivationStatusAction.SignInAgain)
                    {
                        var activation_window = new ActivationWindow(restoringActivation: true);
                        var activation = await NonBlockingWindow.ShowDialogAsync("activation-recovery",
                            () => activation_window);
                        // 充值 and 退出账号 also close the dialog: they open the recharge page or
                        // go back to the account gate instead of checking the licence again.
                        if (activation_window.SignOutRequested) ReturnToAccountGate();
                        else if (activation_window.OpenRechargeRequested) NavigateToRechargePage();
                        else if (activation == true && CommercialClient.Instance.Enabled) continue;
                        // Sign-out, recharge, and a failed or cancelled activation all end here
                        // with false. Only a successful activation with the client still enabled
                        // restarts the loop, which checks the licence, component and status again.
                        return false;
                    }
                    ReturnToAccountGate();
                    return false;
                }
            }
            catch (CommercialException ex)
            {
                // Any CommercialException raised in the loop ends here. The failed stage is
                // reported, a network-failure dialog is shown, and the result is false whichever
                // button is chosen; the choice is only logged.
                progress?.Invoke(RecognitionStartupStage.FailedCheckingAccount);
                var network_window = new ActivationStatusWindow(
                    "无法连接授权服务。请检查网络后重试；当前没有开始收听。",
                    isNetworkFailure: true);
                network_window.Owner = this;
                var status = await NonBlockingWindow.ShowDialogAsync("network-failure", () => network_window);
                DiagnosticLog.Info("startup", $"network_failure; userResult={(network_window.Action == ActivationStatusAction.CheckAgain ? "diagnostics_only" : "retry")}; dialog={status == true}");
                return false;
            }
        }

        void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Signed-out users go to the gate. An already open account page is left as it is.
            // Otherwise the current page is saved for ReturnFromAccountPage and the rail selection
            // is cleared.
            if (!CommercialClient.Instance.HasAccountSession)
            {
                ReturnToAccountGate();
                return;
            }
            if (MainFrame.Content is AccountPage) return;
            accountReturnPage = MainFrame.Content as Page;
            ApplyWorkspaceAppearance(false);
            ClearNavigationSelection();
            MainFrame.Navigate(new AccountPage(this));
        }

        async void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole await and is re-enabled in finally, so
            // repeated clicks cannot start overlapping loads.
            SupportNavigationButton.IsEnabled = false;
            try
            {
                string? instructions = null;
                string? contactUrl = null;
                try
                {
                    var settings = await CommercialClient.Instance.GetManualPurchaseSettingsAsync();
                    if (settings is not null && settings.Enabled)
                    {
                        instructions = settings.Instructions;
                        contactUrl = settings.ContactUrl;
                    }
                }
                catch (Exception ex)
                {
                    // A failed fetch is logged and the window still opens with null instructions
                    // and contact link; disabled settings give the same nulls.
                    DiagnosticLog.Warning("support", $"读取客服配置失败，仅显示二维码：{ex.Message}");
                }
                await NonBlockingWindow.ShowAsync("support", () => new SupportWindow(instructions, contactUrl) { Owner = this });
            }
            finally
            {
                SupportNavigationButton.IsEnabled = true;
            }
        }

        internal void ReturnToAccountGate()
        {
            // Outside an App instance the window just closes. Otherwise it stays hidden while
            // sign-in runs. A false result closes it, and success shows it and brings it forward.
            if (Application.Current is not App app) { Close(); return; }
            Hide();
            if (!app.EnsureStartupSignIn())
            {
                Close();
                return;
            }
            Show();
            BringToForegroundOnce();
        }

        internal Task<bool> CheckForUpdatesFromSettingsAsync() => CheckForUpdates(continueOnFailure: false, manualRequest: true);

        /// <summary>
        /// Returns whether startup should carry on; false means the window closes, either for an
        /// updater handoff or after a forced update was refused. continueOnFailure only sets the
        /// result when fetching the manifest throws. manualRequest adds the "no update" and "up to
        /// date" notices and bypasses the ignored-version check.
        /// </summary>
        async Task<bool> CheckForUpdates(bool continueOnFailure = false, bool manualRequest = false)
        {
            var commercial = CommercialClient.Instance;
            if (!commercial.Enabled) return true;
            UpdateManifest? manifest;
            try { manifest = await commercial.GetLatestUpdateAsync(); }
            catch (Exception ex)
            {
                SnackbarHost.Show("检查更新失败", ClientSafePresentation.Error(ex.Message),
                    SnackbarType.Error, 500, 8, true);
                return continueOnFailure;
            }
            if (manifest is null)
            {
                if (manualRequest)
                    SnackbarHost.Show("检查更新", "当前没有可用的更新。",
                        SnackbarType.Success, 500, null, null);
                return true;
            }
            string latestVersion = manifest.Version;
            string currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            var current = Version.TryParse(currentVersion, out var v) ? v : new Version();
            var latest = Version.TryParse(latestVersion, out var l) ? l : new Version();
            var minimum = Version.TryParse(manifest.MinimumVersion, out var m) ? m : new Version();
            bool forced = manifest.ForceUpdate || current < minimum;
            // && binds tighter than ||, so the prompt is skipped in two cases: an automatic,
            // unforced check finds the ignored version, or latest is not above current in any
            // mode. With current 2.0, latest 2.1 and 2.1 ignored, an automatic check skips the
            // prompt but a manual one shows it.
            if (!manualRequest && !forced && Translator.Setting.IgnoredUpdateVersion == latestVersion || latest <= current)
            {
                if (manualRequest)
                    SnackbarHost.Show("检查更新", "当前已是最新版本。",
                        SnackbarType.Success, 500, null, null);
                return true;
            }

            // ShowDialog blocks here. Only true installs. Any other result falls through to the
            // end, where a forced update closes the window and an optional one is recorded as
            // ignored.
            bool? result = new UpdatePromptWindow(latestVersion, currentVersion, manifest.Notes,
                forced, restartDownload: false) { Owner = this }.ShowDialog();
            if (result == true)
            {
                UpdateProgressWindow? progressWindow = null;
                // These using declarations dispose the download control and token source when the
                // block is left, after the finally below.
                using var downloadControl = new UpdateDownloadControl();
                using var downloadCancellation = new CancellationTokenSource();
                try
                {
                    progressWindow = new UpdateProgressWindow(manifest.Notes, downloadControl) { Owner = this };
                    // Cancelling from the progress window cancels this token. The filtered catch
                    // handles only that case, so any other cancellation falls into the general
                    // catch.
                    progressWindow.DownloadCancellationRequested += downloadCancellation.Cancel;
                    progressWindow.Show();
                    IsEnabled = false;
                    var progress = new Progress<UpdateDownloadProgress>(progressWindow.Report);
                    string package = await commercial.DownloadUpdateAsync(manifest, progress, downloadCancellation.Token, downloadControl);
                    string packageHash;
                    // The SHA-256 of the downloaded file is passed to the updater as an upper-case
                    // hex string.
                    await using (var stream = File.OpenRead(package))
                        packageHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, downloadCancellation.Token));
                    progressWindow.ShowLaunching();
                    string install = CommercialClient.InstallDirectory;
                    string updaterSource = Path.Combine(install, "GameVoiceCN.Updater.exe");
                    if (!File.Exists(updaterSource)) throw new FileNotFoundException("更新器不存在。", updaterSource);
                    // The updater is copied to a uniquely named temp file and run from there, so
                    // the running executable sits outside the target directory it is given.
                    string updater = Path.Combine(Path.GetTempPath(), $"GameVoiceCN.Updater-{Guid.NewGuid():N}.exe");
                    File.Copy(updaterSource, updater, true);
                    // Process.Start returns null when no process was started; that case is turned
                    // into an exception for the catch below. The updater gets the package, its
                    // hash, the install folder, this process id and the path to restart.
                    if (Process.Start(new ProcessStartInfo
                    {
                        FileName = updater,
                        UseShellExecute = false,
                        ArgumentList =
                        {
                            "--package", package, "--sha256", packageHash, "--target", install,
                            "--process-id", Environment.ProcessId.ToString(),
                            "--restart", Environment.ProcessPath ?? "GameVoiceCN.exe"
                        }
                    }) is null) throw new InvalidOperationException("无法启动更新器。");
                    progressWindow.CloseForHandoff();
                    // The main window closes and false tells callers to stop, leaving the install
                    // to the updater.
                    Close();
                    return false;
                }
                catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested)
                {
                    progressWindow?.CloseForHandoff();
                    IsEnabled = true;
                    // A cancelled forced update closes the window; a cancelled optional one
                    // re-enables it and carries on.
                    if (forced) { Close(); return false; }
                    return true;
                }
                catch (Exception ex)
                {
                    progressWindow?.CloseForHandoff();
                    IsEnabled = true;
                    SnackbarHost.Show("安装更新失败", ClientSafePresentation.Error(ex.Message),
                        SnackbarType.Error, 500, 8, true);
                    bool? retry = new UpdatePromptWindow(latestVersion, currentVersion, manifest.Notes,
                        forced, restartDownload: true) { Owner = this }.ShowDialog();
                    // A retry re-runs the whole check as a manual request, so the ignored-version
                    // rule cannot hide the prompt.
                    if (retry == true) return await CheckForUpdates(continueOnFailure, manualRequest: true);
                    if (forced) { Close(); return false; }
                    return true;
                }
                finally
                {
                    // Runs after the try and after either catch, so the progress window is closed
                    // on every path. The main window is re-enabled only if it is still visible.
                    progressWindow?.CloseForHandoff();
                    if (IsVisible) IsEnabled = true;
                }
            }
            if (forced) { Close(); return false; }
            // Declining an optional update records its version, so automatic checks skip it until
            // a newer one appears.
            Translator.Setting.IgnoredUpdateVersion = latestVersion;
            return true;
        }

        /// <summary>
        /// A bound of 0 or less, such as the default -1, is ignored. Reaching minHeight turns auto
        /// height on, and the maximum applies only while IsAutoHeight is true. Example: Height 500
        /// with min 600 and max 800 becomes 600.
        /// </summary>
        public void AutoHeightAdjust(int minHeight = -1, int maxHeight = -1)
        {
            if (minHeight > 0 && Height < minHeight)
            {
                Height = minHeight;
                IsAutoHeight = true;
            }

            if (IsAutoHeight && maxHeight > 0 && Height > maxHeight)
                Height = maxHeight;
        }
    }
}
