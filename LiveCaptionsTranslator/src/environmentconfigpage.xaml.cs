/*
 * Runs a settings page for the audio environment, audio devices, global hotkeys and the chat OCR
 * region, all backed by the shared Translator.Setting object. On load it subscribes to chat OCR
 * status, device catalog and owner window events. At ContextIdle priority it then starts the level
 * meters, binds the device boxes and runs an environment inspection; OnUnloaded removes those
 * subscriptions and stops the level monitor. Hotkey recording is driven by recordingAction: the
 * record button sets it, key, mouse and global-hook handlers feed SaveHotkey, and
 * FinishHotkeyRecording clears it. Inspection, check and repair run on the thread pool through the
 * voiceMeeter coordinator, and event callbacks are marshalled onto the UI thread through the
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator
{
    /// <summary>环境与设备。</summary>
    public partial class EnvironmentConfigPage : Page
    {
        /// <summary>
        /// One coordinator instance is shared by the inspection, manual check and repair paths;
        /// each of them calls it inside Task.Run so the UI thread is not blocked.
        /// </summary>
        private readonly VoiceMeeterEnvironmentCoordinator voiceMeeter = new();
        /// <summary>
        /// Holds the Tag of the hotkey row being recorded, such as "self" or "lock", or null when
        /// nothing is recording. Every recording handler returns early while it is null, and
        /// SaveHotkey uses it to choose which setting to write and which binding to leave out of
        /// the conflict check.
        /// </summary>
        private string? recordingAction;
        /// <summary>
        /// Holds the handle from SuppressActions for as long as a recording runs; disposing it ends
        /// the suppression, and FinishHotkeyRecording disposes it and clears it.
        /// </summary>
        private IDisposable? hotkeySuppression;
        /// <summary>
        /// Set after a failed repair so that the next Repair click opens the audio setup guide
        /// instead of repairing again. ShowEnvironmentResult resets it to false, which is why the
        /// repair handler sets it only after its last ShowEnvironmentResult call.
        /// </summary>
        private bool repairNeedsConfiguration;
        /// <summary>
        /// Stores the window the handlers were attached to on load, so OnUnloaded removes them from
        /// that same instance even if Window.GetWindow would no longer find it.
        /// </summary>
        private Window? settingsOwner;
        /// <summary>
        /// True while RefreshAudioDeviceCenterAsync rebinds the device boxes. Setting ItemsSource
        /// or SelectedValue raises SelectionChanged, and this flag makes
        /// AudioDeviceBox_SelectionChanged ignore those programmatic changes. It also makes
        /// AudioDeviceCatalog_Changed drop catalog changes that arrive while a refresh is running.
        /// </summary>
        private bool refreshing;

        /// <summary>
        /// Moving focus away from the settings window cancels any recording in progress, which also
        /// detaches the global gesture listener and restores the hotkey labels.
        /// </summary>
        private void SettingsWindow_Deactivated(object? sender, EventArgs e)
        {
            FinishHotkeyRecording();
        }

        /// <summary>
        /// The button label reflects the mixer window's visibility at the moment it is read, so it
        /// is read again whenever the settings window regains focus.
        /// </summary>
        private void SettingsWindow_Activated(object? sender, EventArgs e)
        {
            RefreshVoiceMeeterWindowLabel();
        }

        public EnvironmentConfigPage()
        {
            // The hotkey labels are filled here and again in OnLoaded, so they are current both
            // when the page is constructed and each time it is shown.
            InitializeComponent();
            ClientVersionText.Text = "当前版本 " + AppVersion.Display;
            DataContext = Translator.Setting;
            RefreshHotkeyLabels();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        internal static bool HotkeysConflict(string a, string b)
        {
            // Returns true only when both strings parse as gestures. Empty or unparseable bindings
            // therefore never conflict with anything. Matches is tried in both directions, so a
            // match that holds only one way still counts as a conflict.
            return HotkeyGesture.TryParse(a, out var ga) && HotkeyGesture.TryParse(b, out var gb)
                && (ga.Matches(gb) || gb.Matches(ga));
        }

        private async void ShortcutEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The IsLoaded guard ignores Checked and Unchecked events raised while bindings are
            // applied during initialization.
            if (!IsLoaded) return;
            // Unchecking the row tagged "self" first releases push-to-talk with false, before
            // polling is refreshed to match the new set of enabled shortcuts.
            if (sender is CheckBox item && Equals(item.Tag, "self") && item.IsChecked == false)
                await Translator.RecognitionController.HandlePushToTalkAsync(false);
            Translator.RecognitionController.RefreshGlobalInputPolling();
        }

        private void SettingsPage_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Returns when the grid does not exist yet. OnLoaded also calls this method with null
            // event args, which the method never reads.
            if (SettingsGrid == null) return;
            // Below 1050 px the page stacks: the gap and right column shrink to zero, and
            // RightPanel moves to column 0, row 1 with a 16 px top margin. At 1050 px or more it
            // sits in column 2, row 0 with no margin. For example, a width of 900 stacks the
            // panels.
            var stacked = ActualWidth < 1050;
            LeftColumn.Width = new GridLength(1, GridUnitType.Star);
            ColumnGap.Width = new GridLength(stacked ? 0 : 16);
            RightColumn.Width = new GridLength(stacked ? 0 : 1, GridUnitType.Star);
            Grid.SetColumn(RightPanel, stacked ? 0 : 2);
            Grid.SetRow(RightPanel, stacked ? 1 : 0);
            RightPanel.Margin = new Thickness(0, stacked ? 16 : 0, 0, 0);
        }

        // ---- 环境状态 ----

        private void ShowEnvironmentResult(string title, string message, bool issue)
        {
            EnvironmentResultTitle.Text = title;
            // The status line shows the message flattened onto one line, while the tooltip keeps
            // the original line breaks.
            VbCableStatusText.Text = message.Replace("\r", " ").Replace("\n", " ");
            VbCableStatusText.ToolTip = message;
            IssueStatusText.Text = issue
                ? "需要处理，查看检查详情"
                : "暂无需要处理的问题";
            IssueStatusText.ToolTip = message;
            // The repair button is visible only while the result reports an issue.
            RepairAudioEnvironmentButton.Visibility = issue
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Every new result clears the pending configure mode. The Repair label is restored
            // only when the button is enabled, so the in-progress label set during a running
            // repair, while the button is disabled, stays in place.
            repairNeedsConfiguration = false;
            if (RepairAudioEnvironmentButton.IsEnabled)
                RepairAudioEnvironmentButton.Content = "修复";
        }

        private void ApplyEnvironmentInspection(VoiceMeeterEnvironmentInspection status)
        {
            // Builds one readable label per problem. Not installed and not running are exclusive:
            // a missing install reports only the install issue. The three virtual-device flags
            // share a single label.
            var issues = new List<string>();
            if (!status.BananaInstalled) issues.Add("VoiceMeeter 未安装");
            else if (!status.BananaRunning) issues.Add("VoiceMeeter 未运行");
            if (!status.MainAvailable || !status.AuxAvailable || !status.B1Available)
                issues.Add("虚拟音频设备不可用");
            if (!status.HeadsetAvailable) issues.Add("耳机未配置或不可用");
            if (!status.MicrophoneAvailable) issues.Add("麦克风未配置或不可用");
            if (!status.EndpointNamesHealthy) issues.Add("设备名称需要修复");
            if (!status.RouteHealthy) issues.Add("音频线路需要配置");

            // Example: a mixer that is not running plus a missing microphone gives 2 issues. The
            // title then reports problems, the summary names the count of 2, and the issue text
            // joins both labels with a full-width semicolon.
            var healthy = issues.Count == 0;
            ShowEnvironmentResult(healthy ? "当前检查结果" : "发现问题",
                healthy
                    ? "未检测到问题，音频环境正常"
                    : $"检测完成，发现 {issues.Count} 项问题",
                !healthy);
            // These assignments overwrite the generic tooltips and issue text that
            // ShowEnvironmentResult just set, replacing them with the detailed inspection message
            // and the list of specific issues.
            VbCableStatusText.ToolTip = status.Message;
            IssueStatusText.Text = healthy
                ? "暂无需要处理的问题"
                : string.Join("；", issues);
            IssueStatusText.ToolTip = status.Message;
            RefreshVoiceMeeterWindowLabel();
        }

        private void RefreshVoiceMeeterWindowLabel()
        {
            VoiceMeeterButtonText.Text = VoiceMeeterSetupService.IsBananaWindowVisible()
                ? "隐藏 VoiceMeeter"
                : "打开 VoiceMeeter";
        }

        private void ToggleVoiceMeeterButton_Click(object sender, RoutedEventArgs e)
        {
            // The toggle checks the window's live visibility rather than the button label, so a
            // stale label still leads to the right action.
            if (VoiceMeeterSetupService.IsBananaWindowVisible())
                HideVoiceMeeterButton_Click(sender, e);
            else
                ShowVoiceMeeterButton_Click(sender, e);
        }

        private void ShowActionStatus(string text)
        {
            ActionStatusText.Text = text;
            ActionStatusText.Visibility = Visibility.Visible;
        }

        // ---- 操作 ----

        private void OpenHelpButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current as App)?.OpenGameSetupInstructions();
        }

        private async void OpenCommunityButton_Click(object sender, RoutedEventArgs e)
        {
            // NonBlockingWindow is keyed by "community", the same key-based helper this page uses
            // for the support and region preview windows.
            await NonBlockingWindow.ShowAsync("community", () => new SupportWindow(
                "请添加客服 QQ 获取社区邀请。", null)
            {
                Owner = Window.GetWindow(this),
                Title = "加入社区"
            });
        }

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            // The check runs only when the page is hosted in MainWindow; in any other host the
            // click does nothing.
            if (Window.GetWindow(this) is not MainWindow window) return;
            var button = (Button)sender;
            // The button stays disabled until the check ends, so checks cannot overlap; finally
            // re-enables it even when the check throws.
            button.IsEnabled = false;
            ShowActionStatus("正在检查更新…");
            try
            {
                var checkedNow = await window.CheckForUpdatesFromSettingsAsync();
                ShowActionStatus(checkedNow
                    ? "检查完成；有可用更新时会弹出安装窗口。"
                    : "检查未完成，请查看更新提示。");
            }
            catch (Exception ex)
            {
                ShowActionStatus("检查更新失败：" + ex.Message);
            }
            finally { button.IsEnabled = true; }
        }

        // ---- 快捷键 ----

        private void RecordHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a string can start a recording. Any earlier recording is
            // finished first, so only one action records at a time.
            if (sender is not Button { Tag: string action }) return;
            FinishHotkeyRecording();
            recordingAction = action;
            hotkeySuppression?.Dispose();
            // Suppression is acquired again for each recording; the existing handle is disposed
            // first so only one handle is held at a time.
            hotkeySuppression = Translator.GlobalInputHook.SuppressActions("Hotkey recording");
            // Removing the handler before adding it keeps exactly one subscription, even if the
            // handler was already attached.
            Translator.GlobalInputHook.PhysicalGestureObserved -= OnPhysicalGestureObserved;
            Translator.GlobalInputHook.PhysicalGestureObserved += OnPhysicalGestureObserved;
            SetHotkeyText(action, "录制中…");
            // Keyboard focus moves to the page so that the next key press reaches OnRecordKeyDown.
            Focus();
            Keyboard.Focus(this);
        }

        private void OnRecordKeyDown(object sender, KeyEventArgs e)
        {
            if (recordingAction == null) return;
            // The key is marked handled before any check, so while recording no key reaches other
            // controls, even a key that is then rejected.
            e.Handled = true;
            var pressed = ResolveRecordedKey(e.Key, e.SystemKey, e.ImeProcessedKey);
            if (pressed == Key.None)
            {
                ShowHotkeyStatus("没有识别到有效按键，请切换输入法后重试。");
                return;
            }
            // Escape cancels without changing the binding. Backspace saves an empty string, which
            // DisplayHotkey shows as unbound and the conflict check never matches.
            if (pressed == Key.Escape) { FinishHotkeyRecording(); return; }
            if (pressed == Key.Back) { SaveHotkey(""); return; }
            // Combines the resolved key with the modifiers currently held. A modifier-only gesture
            // is not bindable, so recording stays active until a main key arrives.
            var gesture = HotkeyGesture.FromKey(pressed, Keyboard.Modifiers);
            if (!HotkeyRecordingPolicy.IsBindable(gesture)) return;   // 修饰键按下：继续等待主键
            SaveHotkey(gesture.ToString());
        }

        private static Key ResolveRecordedKey(Key key, Key systemKey, Key imeProcessedKey)
        {
            // With Alt held, WPF reports Key.System and carries the real key in SystemKey; keys
            // taken by an input method arrive as ImeProcessed with the real key in
            // ImeProcessedKey. For example, Alt+F arrives as System with SystemKey F and resolves
            // to F.
            var actual = key switch
            {
                Key.System => systemKey,
                Key.ImeProcessed => imeProcessedKey,
                _ => key
            };
            // If the substitute is still a placeholder value, Key.None is returned so that the
            // caller asks the user to switch input method.
            return actual is Key.None or Key.ImeProcessed or Key.System
                ? Key.None
                : actual;
        }

        private void OnRecordMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (recordingAction == null) return;
            // Only the two extra mouse buttons can be bound. Other clicks stay unhandled, so the
            // page's buttons keep working during a recording.
            if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2))
                return;
            e.Handled = true;
            SaveHotkey(HotkeyGesture.FromMouse(e.ChangedButton, Keyboard.Modifiers).ToString());
        }

        private void OnPhysicalGestureObserved(HotkeyGesture gesture, bool down)
        {
            // Key-up events are ignored, and nothing happens unless a recording is active.
            if (!down || recordingAction == null) return;
            // The work is queued onto the dispatcher so that the controls are touched on the UI
            // thread. recordingAction is checked again inside because recording may have ended
            // before the queued callback runs.
            Dispatcher.InvokeAsync(() =>
            {
                if (recordingAction == null) return;
                // For keyboard gestures, one fixed key code cancels the recording and another
                // saves an empty binding. Mouse gestures skip both checks.
                if (!gesture.IsMouse && gesture.VirtualKey == 0x1B) { FinishHotkeyRecording(); return; }
                if (!gesture.IsMouse && gesture.VirtualKey == 0x08) { SaveHotkey(""); return; }
                if (!HotkeyRecordingPolicy.IsBindable(gesture)) return;
                SaveHotkey(gesture.ToString());
            });
        }

        private async void SaveHotkey(string value)
        {
            var s = Translator.Setting;
            // A snapshot of all eight current bindings, keyed by action tag and compared without
            // regard to case. The lock and expand entries are read only from OverlayWindow.
            var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["self"] = s.MicrophonePushToTalkKey,
                ["replay"] = s.TtsReplayHotkey,
                ["send"] = s.TtsSendHotkey,
                ["room-send"] = s.TtsRoomSendHotkey,
                ["room-ptt"] = s.TtsRoomPushToTalkKey,
                ["ptt"] = s.TtsGamePushToTalkKey,
                ["lock"] = s.OverlayWindow.LockShortcut,
                ["expand"] = s.OverlayWindow.ExpandShortcut
            };
            // An empty value skips the conflict check, so clearing a binding is always allowed.
            // The action being recorded is left out, so recording its current key again is
            // accepted. Example: recording "send" while "replay" is F1 and pressing F1 is
            // rejected.
            if (!string.IsNullOrWhiteSpace(value)
                && all.Where(item => item.Key != recordingAction)
                    .Any(item => HotkeysConflict(item.Value, value)))
            {
                // Returning here skips FinishHotkeyRecording, so the recording stays active and
                // the user can press another key.
                ShowHotkeyStatus("快捷键不能重复，请重新录制。");
                return;
            }
            switch (recordingAction)
            {
                case "self":
                    s.MicrophonePushToTalkKey = value;
                    // When recognition is running, the Self recognition lane is restarted so the
                    // new push-to-talk key takes effect. A startup failure is shown through
                    // CaptionPage's error display instead of propagating out of this async void
                    // method.
                    try
                    {
                        if (Translator.RecognitionController.IsRunning)
                            await Translator.RecognitionController.RestartRecognitionLaneAsync(RecognitionChannel.Self, true);
                    }
                    catch (Exception ex)
                    {
                        CaptionPage.ShowRecognitionStartupError(ex);
                    }
                    break;
                case "replay": s.TtsReplayHotkey = value; break;
                case "send": s.TtsSendHotkey = value; break;
                case "room-send": s.TtsRoomSendHotkey = value; break;
                case "room-ptt": s.TtsRoomPushToTalkKey = value; break;
                case "ptt": s.TtsGamePushToTalkKey = value; break;
                // Lock and expand are written to both overlay settings so that they stay equal.
                // Only the OverlayWindow copy feeds the labels and the conflict map.
                case "lock":
                    s.OverlayWindow.LockShortcut = value;
                    s.SelfOverlayWindow.LockShortcut = value;
                    break;
                case "expand":
                    s.OverlayWindow.ExpandShortcut = value;
                    s.SelfOverlayWindow.ExpandShortcut = value;
                    break;
            }
            // For "self", this line runs only after the restart has completed.
            FinishHotkeyRecording();
        }

        private void FinishHotkeyRecording()
        {
            // Can be called repeatedly: removing an absent handler and disposing a null handle
            // both do nothing.
            Translator.GlobalInputHook.PhysicalGestureObserved -= OnPhysicalGestureObserved;
            recordingAction = null;
            hotkeySuppression?.Dispose();
            hotkeySuppression = null;
            // Refreshing the labels replaces the "recording" placeholder and clears any status
            // message.
            if (IsInitialized)
                RefreshHotkeyLabels();
        }

        private void RefreshHotkeyLabels()
        {
            var s = Translator.Setting;
            // Each label shows its setting through DisplayHotkey. Lock and expand are read from
            // OverlayWindow only.
            SelfPushToTalkHotkeyText.Text = DisplayHotkey(s.MicrophonePushToTalkKey);
            TtsReplayHotkeyText.Text = DisplayHotkey(s.TtsReplayHotkey);
            TtsSendHotkeyText.Text = DisplayHotkey(s.TtsSendHotkey);
            TtsRoomSendHotkeyText.Text = DisplayHotkey(s.TtsRoomSendHotkey);
            ExpandHotkeyText.Text = DisplayHotkey(s.OverlayWindow.ExpandShortcut);
            LockHotkeyText.Text = DisplayHotkey(s.OverlayWindow.LockShortcut);
            GamePushToTalkHotkeyText.Text = DisplayHotkey(s.TtsGamePushToTalkKey);
            RoomPushToTalkHotkeyText.Text = DisplayHotkey(s.TtsRoomPushToTalkKey);
            HotkeyStatusText.Text = string.Empty;
            HotkeyStatusText.Visibility = Visibility.Collapsed;
        }

        private void ShowHotkeyStatus(string message)
        {
            HotkeyStatusText.Text = message;
            HotkeyStatusText.Visibility = Visibility.Visible;
        }

        private void SetHotkeyText(string action, string value)
        {
            // An unknown action tag maps to null and leaves every label unchanged.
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
            if (target != null)
                target.Text = value;
        }

        private async void RestoreDefaultHotkeys_Click(object sender, RoutedEventArgs e)
        {
            var s = Translator.Setting;
            // Six shortcut enable flags are switched on; the game and room push-to-talk enable
            // flags are not changed here. The eight default keys are all distinct, so they pass
            // the conflict rule that SaveHotkey enforces.
            s.SelfPushToTalkShortcutEnabled = true;
            s.TtsReplayShortcutEnabled = true;
            s.TtsSendShortcutEnabled = true;
            s.TtsRoomSendShortcutEnabled = true;
            s.OverlayExpandShortcutEnabled = true;
            s.OverlayLockShortcutEnabled = true;
            s.MicrophonePushToTalkKey = "N";
            s.TtsReplayHotkey = "F1";
            s.TtsSendHotkey = "F2";
            s.TtsRoomSendHotkey = "F5";
            s.OverlayWindow.ExpandShortcut = "F4";
            s.SelfOverlayWindow.ExpandShortcut = "F4";
            s.OverlayWindow.LockShortcut = "F3";
            s.SelfOverlayWindow.LockShortcut = "F3";
            s.TtsGamePushToTalkKey = "V";
            s.TtsRoomPushToTalkKey = "U";
            // Ends any recording so that the labels show the restored defaults.
            FinishHotkeyRecording();
            // The microphone push-to-talk key has just changed, so a running Self lane is
            // restarted for it to take effect.
            if (Translator.RecognitionController.IsRunning)
                await Translator.RecognitionController.RestartRecognitionLaneAsync(RecognitionChannel.Self, true);
        }

        private static string DisplayHotkey(string value)
        {
            // An empty value shows the unbound label. A parseable value shows the gesture's
            // DisplayText, and an unparseable value is shown exactly as stored.
            return string.IsNullOrWhiteSpace(value)
                ? "未绑定"
                : HotkeyGesture.TryParse(value, out var gesture) ? gesture.DisplayText : value;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The layout is applied once on load because SizeChanged may not fire before the first
            // render.
            SettingsPage_SizeChanged(this, null!);
            RefreshHotkeyLabels();
            RefreshVoiceMeeterWindowLabel();
            Translator.ChatOcr.StatusChanged += ChatOcrStatusChanged;
            Translator.AudioDevices.Changed += AudioDeviceCatalog_Changed;
            // The handler is called directly with the current status so the text is filled without
            // waiting for the next change.
            ChatOcrStatusChanged(Translator.ChatOcr.Status);
            // The owner window is known only once the page is loaded, so its handlers are attached
            // here and removed in OnUnloaded.
            settingsOwner = Window.GetWindow(this);
            if (settingsOwner != null)
            {
                settingsOwner.Deactivated += SettingsWindow_Deactivated;
                settingsOwner.Activated += SettingsWindow_Activated;
            }
            // Device enumeration and inspection are deferred to ContextIdle priority so that the
            // page renders first. The returned task is discarded, and the method guards itself
            // with IsLoaded.
            Dispatcher.BeginInvoke(new Action(() => _ = LoadEnvironmentDataAsync()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private async Task LoadEnvironmentDataAsync()
        {
            // IsLoaded is checked both before and after the device refresh, because the page can
            // be unloaded during the deferral or during the await.
            if (!IsLoaded) return;
            Translator.AudioLevelMonitor.Start();
            Translator.AudioLevelMonitor.LevelChanged += OnLevelChanged;
            // The latest snapshots are replayed so the meters show current values without waiting
            // for the next level change.
            foreach (var snapshot in Translator.AudioLevelMonitor.GetLatestSnapshots())
                OnLevelChanged(snapshot);
            await RefreshAudioDeviceCenterAsync(false);
            if (!IsLoaded) return;
            await RefreshStrictStatusAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Undoes OnLoaded in reverse: it ends any recording, removes the event handlers, and
            // starts stopping the level monitor without awaiting it.
            FinishHotkeyRecording();
            Translator.ChatOcr.StatusChanged -= ChatOcrStatusChanged;
            Translator.AudioDevices.Changed -= AudioDeviceCatalog_Changed;
            if (settingsOwner != null)
            {
                settingsOwner.Deactivated -= SettingsWindow_Deactivated;
                settingsOwner.Activated -= SettingsWindow_Activated;
            }
            settingsOwner = null;
            Translator.AudioLevelMonitor.LevelChanged -= OnLevelChanged;
            _ = Translator.AudioLevelMonitor.StopAsync();
        }

        private void ChatOcrStatusChanged(string status)
        {
            // Status changes may be raised off the UI thread, so they are queued onto the
            // dispatcher. The tooltip shows the same text for long messages.
            Dispatcher.InvokeAsync(() =>
            {
                ChatOcrStatusText.Text = status;
                ChatOcrStatusText.ToolTip = status;
            });
        }

        private async void ViewChatRegion_Click(object sender, RoutedEventArgs e)
        {
            // If a preview window is already open, it is activated and nothing else happens.
            if (NonBlockingWindow.ActivateExisting("chat-region-preview")) return;
            var region = Translator.Setting.ChatOcrRegion;
            // Works only with a region saved for the active game; a region saved for another game
            // is treated as missing.
            if (region == null || region.GameId != Translator.Setting.ActiveGame)
            {
                ChatOcrStatusChanged("当前游戏还没有保存聊天区域，请先选择聊天区域。");
                return;
            }
            var owner = Window.GetWindow(this);
            var previous = owner?.WindowState;
            var reselect = false;
            try
            {
                // The settings window is minimized, and 300 ms pass before the target window is
                // located. The failure text asks the user to keep that window behind the client.
                if (owner != null) owner.WindowState = WindowState.Minimized;
                await Task.Delay(300);
                if (!ChatWindowCapture.TryLocate(region,
                    out var actual, out var failure))
                {
                    ChatOcrStatusChanged(failure +
                        " 请将对应窗口放在客户端后面，再查看识别区域。");
                    return;
                }
                // The preview uses the located position together with the saved width and height,
                // so the frame follows the window's current position on screen.
                var preview = new ChatRegionPreviewWindow(new Rect(
                    actual.X, actual.Y, region.Width, region.Height));
                await NonBlockingWindow.ShowAsync("chat-region-preview", () => preview);
                reselect = preview.ReselectRequested;
            }
            catch (Exception ex) { ChatOcrStatusChanged(ex.Message); }
            finally
            {
                // Runs on every path, including the early return when locating fails, so the
                // window state is always restored.
                if (owner != null)
                {
                    owner.WindowState = previous ?? WindowState.Normal;
                    owner.Activate();
                }
            }
            // Reselection starts only after the window has been restored, so
            // SelectChatRegion_Click minimizes it again from its previous state.
            if (reselect) SelectChatRegion_Click(sender, e);
        }

        private async void SelectChatRegion_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var previous = owner?.WindowState;
            try
            {
                if (owner != null) owner.WindowState = WindowState.Minimized;
                await Task.Delay(200);
                var selection = new ChatRegionSelectionWindow();
                // If the dialog is cancelled or returns no rectangle, the method returns; finally
                // still restores the window.
                if (selection.ShowDialog() != true ||
                    selection.SelectedScreenPixels is not Rect rect) return;
                // A second 150 ms pause follows the closing of the dialog before the region is
                // captured.
                await Task.Delay(150);
                // The pixel rectangle is rounded to integers, for example 10.6 becomes 11.
                var region = ChatWindowCapture.Select(
                    Translator.Setting.ActiveGame,
                    (int)Math.Round(rect.X),
                    (int)Math.Round(rect.Y),
                    (int)Math.Round(rect.Width),
                    (int)Math.Round(rect.Height));
                // A selection wider than 2500 or taller than 1500 throws before anything is saved,
                // for example a 2600 by 400 selection. The catch shows the message as OCR status.
                if (region.Width > 2500 || region.Height > 1500)
                    throw new InvalidOperationException("区域太大，请只选择聊天框。");
                Translator.Setting.ChatOcrRegion = region;
                ChatOcrStatusChanged("聊天区域已保存，开启后随识别运行");
            }
            catch (Exception ex) { ChatOcrStatusChanged(ex.Message); }
            finally
            {
                if (owner != null)
                {
                    owner.WindowState = previous ?? WindowState.Normal;
                    owner.Activate();
                }
            }
        }

        private void OnLevelChanged(AudioLevelSnapshot snapshot)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Any meter id other than the three listed ones updates the teammate meter.
                var (bar, text, label) = snapshot.MeterId switch
                {
                    "self" => (SelfLevelBar, SelfLevelText, "麦克风"),
                    "tts-audition" => (TtsAuditionLevelBar, TtsAuditionLevelText, "我的耳机"),
                    "tts-send" => (TtsSendLevelBar, TtsSendLevelText, "语音发送"),
                    _ => (TeammateLevelBar, TeammateLevelText, "队友语音")
                };
                // The bar animates to the new level over 100 ms. A disconnected meter animates to
                // 0 and shows a dash. The "0" format rounds, so a level of 42.6 is shown as 43%.
                bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    snapshot.IsConnected ? snapshot.Level : 0, TimeSpan.FromMilliseconds(100)));
                text.Text = snapshot.IsConnected ? $"{snapshot.Level:0}%" : "—";
                bar.ToolTip = snapshot.IsConnected
                    ? $"{label}实时音量：{snapshot.Level:0}%"
                    : $"{label}监控不可用：{snapshot.Message}";
                // The connection state is updated together with each level change.
                SetMeterStatus(snapshot.MeterId, snapshot.IsConnected);
            });
        }

        private void SetMeterStatus(string meterId, bool isConnected)
        {
            var (text, dot) = meterId switch
            {
                "self" => (SelfStatusText, SelfStatusDot),
                "tts-audition" => (TtsAuditionStatusText, TtsAuditionStatusDot),
                "tts-send" => (TtsSendStatusText, TtsSendStatusDot),
                _ => (TeammateStatusText, TeammateStatusDot)
            };
            // Falls back to gray when the theme resource cannot be found.
            var resourceKey = isConnected ? "GameSuccessBrush" : "GameMutedTextBrush";
            var brush = TryFindResource(resourceKey)as Brush??System.Windows.Media.Brushes.Gray;
            text.Text = isConnected ? "已连接" : "不可用";
            text.Foreground = brush;
            dot.Fill = brush;
        }

        private async Task RefreshAudioDeviceCenterAsync(bool forceRefresh)
        {
            // The flag stays set for the whole refresh and is cleared in finally, so
            // SelectionChanged events raised by the rebinding are ignored.
            refreshing = true;
            try
            {
                // A forced refresh calls RefreshAsync on the catalog; the load path calls
                // InitializeAsync.
                if (forceRefresh)
                    await Translator.AudioDevices.RefreshAsync(default);
                else
                    await Translator.AudioDevices.InitializeAsync(default);
                // The recognition devices are classified against the saved environment settings.
                // The teammate and voice-send boxes are fixed to a single resolved device; the
                // microphone and headset boxes offer a list with the saved choice selected.
                var selection = AudioDeviceSelectionService.Classify(
                    Translator.AudioDevices.RecognitionDevices,
                    Translator.Setting.VoiceMeeterEnvironment);
                BindFixedDeviceBox(TeammateRecognitionDeviceBox,
                    selection.ResolveTeammate(Translator.Setting.AudioDeviceId),
                    "VoiceMeeter Input · 未连接");
                BindDeviceBox(SelfMicrophoneDeviceBox, "请选择游戏麦克风",
                    selection.SelfMicrophones, Translator.Setting.MicrophoneDeviceId,
                    Translator.Setting.MicrophoneDeviceName);
                BindDeviceBox(TtsAuditionDeviceBox, "请选择游戏耳机或扬声器",
                    selection.TtsAudition, Translator.Setting.TtsOutputDeviceId, Translator.Setting.TtsOutputDeviceName);
                BindFixedDeviceBox(TtsSendDeviceBox,
                    selection.ResolveTtsSend(Translator.Setting.TtsVirtualInputDeviceId),
                    "VoiceMeeter AUX Input · 未连接");
                AudioCenterStatusText.Text =
                    "队友接收与语音发送线路已固定；麦克风和耳机与音频配置同步。";
            }
            catch (Exception ex)
            {
                // Failures are both logged and shown in the status line; the device boxes keep
                // whatever they held before.
                AudioCenterStatusText.Text = "读取音频设备失败：" + ex.Message;
                DiagnosticLog.Error("audio-devices", "读取统一音频设备失败。", ex);
            }
            finally
            {
                refreshing = false;
            }
        }

        private void AudioDeviceCatalog_Changed()
        {
            // The catalog change is handled on the UI thread. A change that arrives while a
            // refresh is running is dropped, not queued.
            Dispatcher.InvokeAsync(async () =>
            {
                if (IsLoaded && !refreshing)
                    await RefreshAudioDeviceCenterAsync(false);
            });
        }

        private static void BindFixedDeviceBox(
            ComboBox box, AudioDeviceOption? device, string missingLabel)
        {
            // When no device resolves, a placeholder with an empty Id and the missing label is
            // used, so the box always holds exactly one selected item.
            var item = device ?? new AudioDeviceOption(
                "", missingLabel, missingLabel, AudioEndpointDirection.Render, true,
                "unavailable", AudioDevicePurpose.TeammateRecognition);
            box.ItemsSource = new[] { item };
            box.SelectedIndex = 0;
            box.ToolTip = device == null
                ? "设备未连接，请完成音频配置。" : device.Name;
        }

        private static void BindDeviceBox(ComboBox box, string automaticLabel,
            IReadOnlyList<AudioDeviceOption> devices, string? selectedId,
            string rememberedName = "")
        {
            // The first item is an automatic entry with an empty Id. Its Purpose is copied from
            // the first device, or falls back to TeammateRecognition when the list is empty.
            var auto = new AudioDeviceOption("", automaticLabel, automaticLabel,
                AudioEndpointDirection.Render, false, "automatic",
                devices.FirstOrDefault()?.Purpose ?? AudioDevicePurpose.TeammateRecognition);
            var items = new[] { auto }.Concat(devices).ToList();
            // A saved device that is not in the list is appended as a copy of the automatic entry
            // with the saved Id, so the saved choice can stay selected. Its label is the
            // remembered name, or a generic saved-device label when the name is blank, followed by
            // a waiting suffix.
            if (!string.IsNullOrWhiteSpace(selectedId) && !devices.Any(d => d.Id == selectedId))
                items.Add(auto with
                {
                    Id = selectedId,
                    Name = rememberedName,
                    DisplayName = (string.IsNullOrWhiteSpace(rememberedName) ? "已保存的设备" : rememberedName) + " · 未连接，等待设备恢复"
                });
            box.ItemsSource = items;
            box.SelectedValue = selectedId;
            // If nothing ends up selected, for example when the saved id is null, the automatic
            // entry is selected.
            if (box.SelectedIndex < 0) box.SelectedIndex = 0;
        }

        private async Task RefreshStrictStatusAsync()
        {
            try
            {
                // The inspection runs on the thread pool; the timestamp is written only after it
                // succeeds.
                var status = await Task.Run(() => voiceMeeter.InspectAsync(Translator.Setting, default));
                ApplyEnvironmentInspection(status);
                VoiceMeeterLastCheckText.Text = $"最近检查：{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
            }
            catch (Exception ex) { ShowEnvironmentResult("检查失败", ex.Message, true); }
        }

        private async void AudioDeviceBox_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
        {
            // Programmatic rebinding, an unloaded page and selections without a string value are
            // all ignored.
            if (refreshing || !IsLoaded || sender is not ComboBox box) return;
            var tag = box.Tag as string;
            if (box.SelectedValue is not string id) return;
            // For the microphone and headset boxes the pick is not saved here. The guide opens at
            // device selection, and the boxes are then rebound from settings, which puts back the
            // saved selection.
            if (tag is "self" or "tts-audition")
            {
                AudioCenterStatusText.Text =
                    "游戏耳机和游戏麦克风请在音频配置指南中选择。";
                (Application.Current as App)?.OpenAudioSetupGuide(true);
                await RefreshAudioDeviceCenterAsync(false);
            }
        }

        private async void DetectButton_Click(object sender, RoutedEventArgs e)
        {
            // The Detect button stays disabled while the check runs. The placeholder result
            // reports no issue, so the repair button is hidden until the real result arrives.
            DetectButton.IsEnabled = false;
            try
            {
                ShowEnvironmentResult("检查中", "正在检查设备与线路，可能播放短测试音…", false);
                var status = await Task.Run(() => voiceMeeter.CheckAsync(Translator.Setting, default));
                ShowEnvironmentResult(status.Success ? "检查完成" : "发现问题",
                    status.Message, !status.Success);
                RefreshVoiceMeeterWindowLabel();
            }
            catch (Exception ex)
            {
                ShowEnvironmentResult("检查失败", ex.Message, true);
                DiagnosticLog.Error("voicemeeter", "用户主动检测音频环境失败。", ex);
            }
            finally { DetectButton.IsEnabled = true; }
        }

        private async void AutoConfigureVoiceMeeterButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the guide at device selection; nothing is configured from this page.
            ShowActionStatus("请在音频配置指南中确认设备并继续自动配置。");
            (Application.Current as App)?.OpenAudioSetupGuide(true);
            await Task.CompletedTask;
        }

        private async void RepairAudioEnvironmentButton_Click(object sender, RoutedEventArgs e)
        {
            // In configure mode, entered after a failed repair, the click goes to the guide
            // instead of repairing again.
            if (repairNeedsConfiguration)
            {
                AutoConfigureVoiceMeeterButton_Click(sender, e);
                return;
            }
            // Both buttons are disabled, so the check and the repair cannot overlap. Because the
            // Repair button is disabled, ShowEnvironmentResult leaves its in-progress label in
            // place.
            RepairAudioEnvironmentButton.IsEnabled = false;
            DetectButton.IsEnabled = false;
            RepairAudioEnvironmentButton.Content = "修复中";
            try
            {
                ShowEnvironmentResult("修复中",
                    "正在修复设备与音频线路…", true);
                var result = await Task.Run(() => voiceMeeter.RepairAsync(Translator.Setting, default));
                ShowActionStatus(result.Message);
                // The result phase decides which guide mode opens: a missing headset or microphone
                // opens the guide at device selection (true), and a missing VoiceMeeter or an audio
                // engine failure open it from the start (false).
                if (result.Phase == VoiceMeeterEnvironmentPhase.NotInstalled)
                    (Application.Current as App)?.OpenAudioSetupGuide(false);
                else if (result.Phase is VoiceMeeterEnvironmentPhase.NeedsHeadset
                    or VoiceMeeterEnvironmentPhase.NeedsMicrophone)
                    (Application.Current as App)?.OpenAudioSetupGuide(true);
                else if (result.FailureStage == VoiceMeeterFailureStage.A1AudioEngine)
                    (Application.Current as App)?.OpenAudioSetupGuide(false);
                // Devices are enumerated again before the result is shown, so the boxes reflect
                // the state after the repair.
                await RefreshAudioDeviceCenterAsync(true);
                ShowEnvironmentResult(result.Success ? "修复成功" : "修复失败",
                    result.Message, !result.Success);
                // These lines must follow ShowEnvironmentResult, which has just reset the flag.
                // Failure switches the button into configure mode.
                RepairAudioEnvironmentButton.Content = result.Success ? "修复" : "音频配置";
                repairNeedsConfiguration = !result.Success;
                RefreshVoiceMeeterWindowLabel();
            }
            catch (Exception ex)
            {
                ShowEnvironmentResult("修复失败", ex.Message, true);
                // An exception also switches the button into configure mode.
                repairNeedsConfiguration = true;
                RepairAudioEnvironmentButton.Content = "音频配置";
                DiagnosticLog.Error("voicemeeter", "手动修复音频环境失败。", ex);
            }
            finally
            {
                RepairAudioEnvironmentButton.IsEnabled = true;
                DetectButton.IsEnabled = true;
            }
        }

        private async void RefreshAudioDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            // A forced refresh; the button is re-enabled in finally even when the refresh fails.
            RefreshAudioDevicesButton.IsEnabled = false;
            try { await RefreshAudioDeviceCenterAsync(true); }
            finally { RefreshAudioDevicesButton.IsEnabled = true; }
        }

        private async void OpenVbCableButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the guide from the start rather than at device selection.
            ShowActionStatus("请在音频配置指南中继续安装或修复 VoiceMeeter。");
            (Application.Current as App)?.OpenAudioSetupGuide(false);
            await Task.CompletedTask;
        }

        private void ShowGameSetupInstructionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowActionStatus("正在打开游戏画面和语音设备设置方法。");
            (Application.Current as App)?.OpenGameSetupInstructions();
        }

        /// <summary>
        /// Both folder buttons go through OpenFolder, which creates the folder first so it can be
        /// opened even before anything has been written to it.
        /// </summary>
        private void OpenDiagnosticLogsButton_Click(object sender, RoutedEventArgs e)
            => OpenFolder(DiagnosticLog.DirectoryPath, "识别日志");

        private void OpenHistoryFolderButton_Click(object sender, RoutedEventArgs e)
            => OpenFolder(ChatHistoryStore.DefaultHistoryDirectory, "记录文件夹");

        private async void OpenSupportButton_Click(object sender, RoutedEventArgs e)
        {
            string? instructions = null;
            string? contactUrl = null;
            try
            {
                // Manual purchase instructions and the contact address are used only when the
                // returned settings are enabled. A failed read is logged as a warning, and the
                // window opens with both values null.
                var manualPurchase = await CommercialClient.Instance.GetManualPurchaseSettingsAsync(default);
                if (manualPurchase?.Enabled == true)
                {
                    instructions = manualPurchase.Instructions;
                    contactUrl = manualPurchase.ContactUrl;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("support", "读取客服配置失败，仅显示二维码：" + ex.Message);
            }
            var owner = Window.GetWindow(this);
            // The window is keyed by "support", so the same helper that opens it is also used for
            // the community window.
            await NonBlockingWindow.ShowAsync("support", () => new SupportWindow(instructions, contactUrl)
            {
                Owner = owner
            });
        }

        private void OpenFolder(string path, string label)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists. Any failure is
                // reported in the action status line.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowActionStatus("打开" + label + "失败：" + ex.Message);
            }
        }

        private async void ShowVoiceMeeterButton_Click(object sender, RoutedEventArgs e)
        {
            // Both window buttons are disabled until the attempt ends, so show and hide cannot
            // overlap.
            SetVoiceMeeterWindowButtonsEnabled(false);
            try
            {
                // The attempt to start or show the window is bounded by a 15-second token.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var shown = await VoiceMeeterSetupService
                    .EnsureBananaRunningVisibleAsync(timeout.Token);
                ShowActionStatus(shown
                    ? "VoiceMeeter 设置窗口已打开。"
                    : "无法打开 VoiceMeeter；请确认已安装并按需要重启 Windows。");
                RefreshVoiceMeeterWindowLabel();
            }
            catch (Exception ex) { ShowActionStatus("切换 VoiceMeeter 窗口失败：" + ex.Message); }
            finally { SetVoiceMeeterWindowButtonsEnabled(true); }
        }

        private void HideVoiceMeeterButton_Click(object sender, RoutedEventArgs e)
        {
            SetVoiceMeeterWindowButtonsEnabled(false);
            try
            {
                // Hiding happens synchronously on the UI thread, unlike showing.
                var hidden = VoiceMeeterSetupService.HideBananaWindowByUser();
                ShowActionStatus(hidden
                    ? "VoiceMeeter 已隐藏，后台音频处理仍在继续。"
                    : "无法隐藏 VoiceMeeter；请确认它正在运行。");
                RefreshVoiceMeeterWindowLabel();
            }
            catch (Exception ex) { ShowActionStatus("隐藏 VoiceMeeter 失败：" + ex.Message); }
            finally { SetVoiceMeeterWindowButtonsEnabled(true); }
        }

        private void SetVoiceMeeterWindowButtonsEnabled(bool enabled)
        {
            ShowVoiceMeeterButton.IsEnabled = enabled;
            HideVoiceMeeterButton.IsEnabled = enabled;
        }

        private async void TtsEnabledCheckBox_Changed(
            object sender, RoutedEventArgs e)
        {
            // The guard ignores the event raised while the binding is applied. The setting is
            // written before the coordinator is told of the change.
            if (!IsLoaded) return;
            var enabled = TtsEnabledCheckBox.IsChecked == true;
            Translator.Setting.TtsEnabled = enabled;
            await Translator.TtsCoordinator.SetEnabledAsync(enabled);
        }

        private void PageScrollViewer_PreviewMouseWheel(
            object sender, MouseWheelEventArgs e)
        {
            // The event is marked handled only when the router has taken it, so the wheel does not
            // also scroll this page.
            if (WheelScrollRouter.TryRoute(e)) e.Handled = true;
        }
    }
}
