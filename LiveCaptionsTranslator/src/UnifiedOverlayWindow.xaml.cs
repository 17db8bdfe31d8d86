/*
 * Routes setting changes, recognition segments and recognition telemetry into the overlay's
 * teammate and self caption lanes, and keeps the history lane sized to the space above the anchor.
 * Appearance-related setting changes are merged by QueueAppearanceRefresh into one ApplyAppearance
 * on the dispatcher. ApplyAppearance re-raises the computed bindings and then recomputes history
 * visibility through ApplyCollapsedHistoryVisibility, CollapsedHistoryHeight,
 * HistoryRoomAboveAnchor, PrepareHistoryCardHeight and MeasureRecentCards. Segment updates pass a
 * language hide check, start a new session when the id changes, and update the current row.
 * Teammate segments from the server model also enter the history lane. Session switches reset
 * per-lane state such as hold timers, expiry lists, current segment ids and caption state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LiveCaptionsTranslator.apis;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;
using WpfSize = System.Windows.Size;
using HotkeyGesture = LiveCaptionsTranslator.utils.HotkeyGesture;

namespace LiveCaptionsTranslator
{

    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Each branch that touches controls or lane collections posts its work to the dispatcher
        /// instead of running inline.
        /// </summary>
        private void OnSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            // SelfRecognitionLanguage also appears in the appearance list below, so a language
            // change runs this hide pass and also queues a full refresh.
            if (e.PropertyName == nameof(Setting.SelfRecognitionLanguage))
            {
                Dispatcher.InvokeAsync(() =>
                {
                    // An item can sit in both the history and the ephemeral lane, so Distinct
                    // visits it once. ToArray takes a snapshot before any hide call runs.
                    foreach (OverlayChatItem item in TeammateHistoryItems.Concat(TeammateEphemeralItems).Distinct().ToArray())
                    {
                        if (OverlayLanguagePolicy.ShouldHide(item, Translator.Setting.SelfRecognitionLanguage))
                        {
                            HideTeammateCaption(item.SessionId, item.SegmentId);
                        }
                    }
                    // The live current segment is checked separately here. Note that it passes the
                    // segment's Id, while list items pass their SegmentId.
                    CaptionSegment currentTeammate = Translator.OverlayState.Current(RecognitionChannel.Teammate);
                    if (currentTeammate is not null &&
                        OverlayLanguagePolicy.ShouldHide(currentTeammate, Translator.Setting.SelfRecognitionLanguage))
                    {
                        HideTeammateCaption(currentTeammate.SessionId, currentTeammate.Id);
                    }
                    // Runs whether or not anything was hidden.
                    ScheduleHistorySynchronization();
                });
            }

            // Only turning the expand shortcut off has an effect: the overlay collapses. Turning
            // it on changes nothing here.
            if (e.PropertyName == nameof(Setting.OverlayExpandShortcutEnabled) &&
                !Translator.Setting.OverlayExpandShortcutEnabled)
            {
                Dispatcher.InvokeAsync(() => SetExpanded(false));
            }

            // Each listed setting changes colors, spacing, hint text, lane visibility or size, and
            // they all share one merged refresh. A setting missing from this list does not update
            // the overlay until some other refresh runs.
            if (e.PropertyName is nameof(Setting.TeammateTextColorHex) or nameof(Setting.ChatTextColorHex)
                or nameof(Setting.SelfTextColorHex) or nameof(Setting.TeammateHistoryAccentColorHex)
                or nameof(Setting.ShowOverlayExpandShortcutHint)
                or nameof(Setting.SelfHistoryAccentColorHex) or nameof(Setting.ShowTeammatePronunciation)
                or nameof(Setting.ShowTtsReplayShortcutHint)
                or nameof(Setting.SubtitleBackgroundColorHex)
                or nameof(Setting.ShowSelfPronunciation) or nameof(Setting.TeammateCurrentHoldMs) or nameof(Setting.ShowOriginal)
                or nameof(Setting.TeammateHistoryExpandHeight)
                or nameof(Setting.ShowTtsRoomSendShortcutHint)
                or nameof(Setting.ShowOverlayLockShortcutHint)
                or nameof(Setting.CommercialPronunciationMode)
                or nameof(Setting.SelfHistoryExpandHeight) or nameof(Setting.ShowTtsSendShortcutHint)
                or nameof(Setting.SelfRecognitionLanguage)
                or nameof(Setting.RecentSubtitleMaxCount) or nameof(Setting.SubtitleSpacingPercent)
                or nameof(Setting.SelfCurrentHoldMs) or nameof(Setting.ShowSelfPushToTalkShortcutHint)
                or nameof(Setting.SourceLanguage) or nameof(Setting.CommercialTeammateTargetLanguage)
                or nameof(Setting.SubtitleWidth))
            {
                QueueAppearanceRefresh();
            }
        }

        /// <summary>
        /// Merges bursts of setting changes into one ApplyAppearance. The first caller swaps the
        /// flag from 0 to 1 and posts the work. Later callers see 1 and return until the posted
        /// work resets the flag. For example, five color settings saved together post only one
        /// refresh.
        /// </summary>
        private void QueueAppearanceRefresh()
        {
            if (Interlocked.Exchange(ref appearanceRefreshQueued, 1) != 0)
            {
                return;
            }
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The flag is cleared in finally, so an exception in ApplyAppearance cannot
                    // block every later refresh.
                    ApplyAppearance();
                }
                finally
                {
                    Interlocked.Exchange(ref appearanceRefreshQueued, 0);
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Public entry point that refreshes only the hint text and tooltips, not the full
        /// appearance.
        /// </summary>
        public void RefreshGameAndLanguage()
        {
            RefreshShortcutHint();
        }

        /// <summary>
        /// Pushes layout settings into named controls and raises PropertyChanged for every computed
        /// binding so the XAML re-reads them. It then recomputes the viewport, history and
        /// expansion sizes, so those sizes work from the new settings.
        /// </summary>
        private void ApplyAppearance()
        {
            OverlayWindowState layout = Translator.Setting.OverlayWindow;
            // Preview samples are rebuilt first, so later measuring sees preview cards built from
            // the new settings.
            if (previewActive)
            {
                RefreshPreviewSamples();
            }
            // MeasureRecentCards falls back to this same width when the list has not yet been laid
            // out.
            Width = Translator.Setting.SubtitleWidth;

            TeammateCurrentOriginalText.FontSize = layout.OriginalFontSize;
            TeammateCurrentTranslatedText.FontSize = layout.TranslatedFontSize;
            TeammateCurrentPronunciationText.FontSize = layout.PronunciationFontSize;

            SelfCurrentOriginalText.FontSize = layout.OriginalFontSize;
            SelfCurrentTranslatedText.FontSize = layout.TranslatedFontSize;
            SelfCurrentPronunciationText.FontSize = layout.PronunciationFontSize;
            Color background = ParseColor(Translator.Setting.SubtitleBackgroundColorHex);
            // BackgroundOpacity becomes the alpha byte, so it is expected to be in 0–255. Nothing
            // here clamps it.
            BorderBackground.Background = new SolidColorBrush(Color.FromArgb((byte)layout.BackgroundOpacity, background.R, background.G, background.B));
            // The window itself stays fully opaque. Background transparency comes only from the
            // alpha of the border brush.
            Opacity = 1;
            // These properties derive from spacing settings. Raising their names makes every
            // binding that uses them read the new values.
            foreach (string property in new[]
            {
                nameof(CaptionCardPadding), nameof(CaptionCardMargin), nameof(CaptionSectionMargin),
                nameof(CaptionHeadingMargin), nameof(CaptionTextMargin), nameof(CaptionSelfTextMargin),
                nameof(CaptionHistoryHeadingPadding), nameof(TranslatedLineHeight),
                nameof(OriginalLineHeight), nameof(PronunciationLineHeight), nameof(CaptionStatusHeight),
                nameof(CaptionStatusLineMargin), nameof(CaptionRecognitionPadding), nameof(CaptionSelfBodyMargin)
            })
            {
                OnPropertyChanged(property);
            }
            OnPropertyChanged(nameof(OriginalFontSize));
            OnPropertyChanged(nameof(TranslatedFontSize));
            OnPropertyChanged(nameof(PronunciationFontSize));
            OnPropertyChanged(nameof(ShowOriginal));
            OnPropertyChanged(nameof(ShowTeammatePronunciation));
            OnPropertyChanged(nameof(ShowSelfPronunciation));
            OnPropertyChanged(nameof(RecentSubtitleMaxCount));
            OnPropertyChanged(nameof(TextOpacity));
            OnPropertyChanged(nameof(TeammateAccentBrush));
            OnPropertyChanged(nameof(SelfAccentBrush));
            OnPropertyChanged(nameof(TeammateFontBrush));
            OnPropertyChanged(nameof(SelfFontBrush));
            OnPropertyChanged(nameof(ChatFontBrush));
            OnPropertyChanged(nameof(TeammatePanelBackground));
            OnPropertyChanged(nameof(TeammateItemBackground));
            OnPropertyChanged(nameof(RecognitionPanelBackground));
            OnPropertyChanged(nameof(SelfPanelBackground));
            OnPropertyChanged(nameof(SelfItemBackground));
            OnPropertyChanged(nameof(RecognitionStatusBrush));
            // The hint, history and self lanes have just changed font sizes and
            // padding. Move and cap the window for the new appearance.
            SetResizeEnabled(!locked);
            RefreshShortcutHint();
            RefreshCurrentLaneVisibility();
            // Manual sizing stops WPF from resizing the window to its content while this code
            // manages the height.
            SizeToContent = SizeToContent.Manual;
            // The viewport step needs a loaded window and a finite anchor. Until both hold, it is
            // skipped.
            if (IsLoaded && double.IsFinite(stableAnchorScreenY))
            {
                ConfigureStableViewport();
            }
            // HistoryRoomAboveAnchor reads Height, so this call runs after the viewport step.
            ApplyCollapsedHistoryVisibility();
            if (expanded)
            {
                ExpandWindowAroundAnchor();
            }
        }

        /// <summary>
        /// Picks the collection the teammate list shows. Preview samples come first, then the full
        /// history when expanded, otherwise the ephemeral tail. It also caps the container height.
        /// The self history is always hidden here: its container height is 0, its source is null,
        /// and showSelf is a constant false.
        /// </summary>
        private void ApplyCollapsedHistoryVisibility()
        {
            // Drops the oldest entries (index 0) first. For example, a maximum of 3 with 5 items
            // removes two from the front.
            while (TeammateEphemeralItems.Count > RecentSubtitleMaxCount)
            {
                TeammateEphemeralItems.RemoveAt(0);
            }
            var teammateItems = previewActive ? previewTeammateItems :
                expanded ? TeammateHistoryItems : TeammateEphemeralItems;
            // ItemsSource is reassigned only when the collection changes, because reassigning
            // makes the list regenerate all its item containers.
            if (!ReferenceEquals(TeammateHistoryList.ItemsSource, teammateItems))
            {
                TeammateHistoryList.ItemsSource = teammateItems;
            }
            // Expanded mode puts no cap on the container. Collapsed mode caps it to the cards that
            // fit above the anchor.
            TeammateHistoryContainer.MaxHeight = expanded
                ? double.PositiveInfinity
                : CollapsedHistoryHeight(teammateItems);
            SelfHistoryContainer.MaxHeight = 0;
            SelfHistoryList.ItemsSource = null;

            bool showTeammate = expanded || teammateItems.Count > 0;
            const bool showSelf = false;
            // Row heights are set only while collapsed. In expanded mode the existing row heights
            // stay as they are.
            if (!expanded)
            {
                TeammateHistoryRow.Height = showTeammate ? GridLength.Auto : new GridLength(0);
                SelfHistoryRow.Height = showSelf ? GridLength.Auto : new GridLength(0);
            }
            TeammateHistoryContainer.Visibility = showTeammate ? Visibility.Visible : Visibility.Collapsed;
            TeammateDividerThumb.Visibility = showTeammate ? Visibility.Visible : Visibility.Collapsed;
            SelfHistoryContainer.Visibility = showSelf ? Visibility.Visible : Visibility.Collapsed;
            SelfDividerThumb.Visibility = showSelf ? Visibility.Visible : Visibility.Collapsed;
            if (expanded)
            {
                ScheduleExpandedAnchorCorrection();
            }
        }

        /// <summary>
        /// Returns heights for the last count items in oldest-first order, with count below 1
        /// treated as 1. For example, 6 items and count 3 give heights for items 4, 5 and 6. Width
        /// comes from the list's scroll presenter, then the list, then the settings. A realized
        /// container is re-measured in place. Otherwise a temporary copy built from the item
        /// template is measured.
        /// </summary>
        private double[] MeasureRecentCards(IEnumerable<OverlayChatItem> items, int count)
        {
            double width = FindVisualChild<System.Windows.Controls.ScrollContentPresenter>(TeammateHistoryList)?.ActualWidth ??
                TeammateHistoryList.ActualWidth;
            // A width of 1 or less means layout has not run yet. A SubtitleWidth of 400 then gives
            // 364, and the result never drops below 100.
            if (width <= 1)
            {
                width = Math.Max(100, Translator.Setting.SubtitleWidth - 36);
            }
            return items.TakeLast(Math.Max(1, count)).Select(item =>
            {
                if (TeammateHistoryList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement existing
                    && existing.DesiredSize.Height > 0)
                {
                    // Measure skips work when the constraint is unchanged and the element is still
                    // valid, so the element is invalidated first to get a fresh height.
                    existing.InvalidateMeasure();
                    existing.Measure(new WpfSize(width, double.PositiveInfinity));
                    return existing.DesiredSize.Height;
                }
                var presenter = new ContentPresenter
                {
                    Content = item,
                    ContentTemplate = TeammateHistoryList.ItemTemplate,
                    Width = width,
                    IsHitTestVisible = false,
                    Opacity = 0
                };
                // The presenter is briefly added to the tree so inherited properties and resources
                // apply while it is measured. The finally block removes it even if measuring
                // throws.
                OverlayRoot.Children.Add(presenter);
                try
                {
                    presenter.Measure(new WpfSize(width, double.PositiveInfinity));
                    return presenter.DesiredSize.Height;
                }
                finally
                {
                    OverlayRoot.Children.Remove(presenter);
                }
            }).ToArray();
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the root itself when it matches, otherwise
        /// the first matching descendant.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is T typed)
            {
                return typed;
            }
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                T? child = FindVisualChild<T>(VisualTreeHelper.GetChild(root, index));
                if (child is not null)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the history lane's height limit: the smallest of three limits, never below 0.
        /// The first is the expand-height setting minus the visible self current card. The second
        /// is the space between the work-area top and the anchor, minus content kept below the
        /// history. The third is the window's remaining content budget.
        /// </summary>
        private double HistoryRoomAboveAnchor()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            MONITORINFO monitorInfo = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
            IntPtr monitor = WindowsAPI.MonitorFromWindow(handle, WindowsAPI.MONITOR_DEFAULTTONEAREST);
            double scaleY = VisualTreeHelper.GetDpi(this).DpiScaleY;
            // rcWork is in device pixels, and dividing by DpiScaleY converts it to WPF units. For
            // example, a top of 40 at 150% scale gives about 26.7. If the monitor lookup fails,
            // the primary work area is used.
            double workAreaTop = monitor != IntPtr.Zero && WindowsAPI.GetMonitorInfo(monitor, ref monitorInfo)
                ? monitorInfo.rcWork.Top / scaleY : SystemParameters.WorkArea.Top;
            // The anchor is the stable anchor when known, then the saved setting, otherwise 100
            // units above the work-area bottom.
            double anchor = double.IsFinite(stableAnchorScreenY)
                ? stableAnchorScreenY
                : Translator.Setting.OverlayAnchorScreenY ?? (SystemParameters.WorkArea.Bottom - 100);
            // Content below the history row: the anchor's offset in content minus the current
            // history row height. Before loading, 100 is assumed.
            double belowInContent = IsLoaded ? AnchorOffsetInContent() - TeammateHistoryRow.ActualHeight
                : 100;
            // For example, an anchor at 900, work-area top 0 and 200 below give 900 - 0 - 200 - 4
            // = 696.
            double availableAbove = anchor - workAreaTop - belowInContent - 4;
            double selfCurrentHeight = SelfCurrentBorder.Visibility == Visibility.Visible
                ? SelfCurrentBorder.ActualHeight + SelfCurrentBorder.Margin.Top + SelfCurrentBorder.Margin.Bottom
                : 0;
            // For example, an expand height of 300 with an 80-tall self card and 4 of margin
            // leaves 216.
            double settingCap = Math.Max(0, Translator.Setting.TeammateHistoryExpandHeight - selfCurrentHeight);
            double contentBudget = Height - OverlayRoot.Margin.Top - OverlayRoot.Margin.Bottom -
                OverlayFooter.ActualHeight - (belowInContent - OverlayRoot.Margin.Top);
            return Math.Max(0, Math.Min(settingCap, Math.Min(availableAbove, contentBudget)));
        }

        /// <summary>
        /// Adds cards from newest to oldest while they fit in the limit. For example, with a limit
        /// of 200 and heights 50, 80, 90 (oldest first), 90 and 80 fit for 170, then 50 would reach
        /// 220, so 170 is returned. It returns 0 when even a minimum card cannot fit.
        /// </summary>
        private double CollapsedHistoryHeight(IEnumerable<OverlayChatItem> items)
        {
            double available = HistoryRoomAboveAnchor();
            if (!PrepareHistoryCardHeight(available))
            {
                return 0;
            }
            double[] measuredHeights = MeasureRecentCards(items, RecentSubtitleMaxCount);
            double height = 0;
            foreach (double itemHeight in measuredHeights.Reverse())
            {
                // When the newest card alone is taller than the limit, the full limit is returned
                // so the lane stays visible and clipped.
                if (height + itemHeight > available)
                {
                    // A latest subtitle taller than one card must not
                    // disable collapsed history. Show the cap-limited tail.
                    return height > 0 ? height : available;
                }
                height += itemHeight;
            }
            return height;
        }

        /// <summary>
        /// With a positive limit and no history, the lane gets at most 88 for the empty state.
        /// Otherwise it takes the whole limit, but only if a minimum card fits below the heading.
        /// If not, it returns 0.
        /// </summary>
        private double ExpandedHistoryHeight(double available)
        {
            if (available <= 0) return 0;
            if ((previewActive ? previewTeammateItems : TeammateHistoryItems).Count == 0)
            {
                return Math.Min(88, available);
            }
            double heading = OverlayHistoryHeading.ActualHeight + OverlayHistoryHeading.Margin.Top
                + OverlayHistoryHeading.Margin.Bottom;
            return PrepareHistoryCardHeight(available - heading) ? available : 0;
        }

        private bool PrepareHistoryCardHeight(double available)
        {
            double minimumCardHeight = CaptionSpacing.VerticalPadding * 2 + 16 +
                CaptionSpacing.HeadingGap + TranslatedLineHeight;
            double cardMaximum = Math.Max(0, available - CaptionSpacing.CardGap);
            if (Math.Abs(cardMaximum - historyCardMaxHeight) > 0.1)
            {
                historyCardMaxHeight = cardMaximum;
                OnPropertyChanged(nameof(HistoryCardMaxHeight));
            }
            return cardMaximum >= minimumCardHeight;
        }

        /// <summary>
        /// Cancels and disposes every token source, then empties the dictionary so no disposed
        /// source is reused.
        /// </summary>
        private static void CancelAllHoldTimers(Dictionary<string, CancellationTokenSource> timers)
        {
            foreach (CancellationTokenSource cancellationTokenSource in timers.Values)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
            timers.Clear();
        }

        private static SolidColorBrush BrushFromHex(string value, Color fallback)
        {
            return new SolidColorBrush(ParseColor(value, fallback));
        }

        /// <summary>
        /// Blends the fixed dark base (10, 15, 30) toward the accent by a weight clamped to 0–1.
        /// For example, weight 0.25 with an accent red of 200 gives 7.5 + 50 = 57.5, which
        /// Math.Round rounds to 58.
        /// </summary>
        private static SolidColorBrush TintedBackground(Color accent, byte alpha, double accentWeight)
        {
            double weight = Math.Clamp(accentWeight, 0, 1);
            byte Mix(byte baseValue, byte accentValue) => (byte)Math.Round(baseValue * (1 - weight) + accentValue * weight);
            return new SolidColorBrush(Color.FromArgb(
                alpha,
                Mix(10, accent.R),
                Mix(15, accent.G),
                Mix(30, accent.B)));
        }

        /// <summary>
        /// Uses the dark gray (34, 39, 44) as the fallback when the text cannot be parsed.
        /// </summary>
        private static Color ParseColor(string value)
        {
            return ParseColor(value, Color.FromRgb(34, 39, 44));
        }

        /// <summary>
        /// ColorConverter accepts named colors and hex forms. Any exception, including one from
        /// null or empty text, returns the fallback.
        /// </summary>
        private static Color ParseColor(string value, Color fallback)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Builds the hint from the six visibility flags and the display form of each hotkey. An
        /// action error then replaces the text, or failing that a pending label does. The hint
        /// shows for an error, a pending label, or non-empty text in non-compact spacing. Two
        /// margins are re-raised because they are read after the visibility changes.
        /// </summary>
        private void RefreshShortcutHint()
        {
            OnPropertyChanged(nameof(HistoryTitleText));
            Setting setting = Translator.Setting;
            ShortcutHint.Text = OverlayShortcutHintComposer.Compose(
                new OverlayShortcutHintOptions(
                    setting.ShowSelfPushToTalkShortcutHint,
                    setting.ShowTtsReplayShortcutHint,
                    setting.ShowTtsSendShortcutHint,
                    setting.ShowTtsRoomSendShortcutHint,
                    setting.ShowOverlayExpandShortcutHint,
                    setting.ShowOverlayLockShortcutHint),
                DisplayShortcut(setting.MicrophonePushToTalkKey),
                DisplayShortcut(setting.TtsReplayHotkey),
                DisplayShortcut(setting.TtsSendHotkey),
                DisplayShortcut(setting.TtsRoomSendHotkey),
                DisplayShortcut(setting.OverlayWindow.ExpandShortcut),
                DisplayShortcut(setting.OverlayWindow.LockShortcut));
            if (!string.IsNullOrWhiteSpace(overlayActionError))
            {
                ShortcutHint.Text = overlayActionError;
            }
            else if (overlayPendingLabel.Length > 0)
            {
                // An exact match with the stopping label selects the stop message. Any other
                // pending label shows the preparing message.
                ShortcutHint.Text = overlayPendingLabel == "正在停止" ? "正在停止识别并保存记录…" : "正在准备识别资源，请稍候…";
            }
            bool showHint = !string.IsNullOrWhiteSpace(overlayActionError) || overlayPendingLabel.Length > 0
                || (!SubtitleSpacingMetrics.IsCompact(setting.SubtitleSpacingPercent)
                    && !string.IsNullOrWhiteSpace(ShortcutHint.Text));
            ShortcutHint.Visibility = showHint ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(CaptionStatusLineMargin));
            OnPropertyChanged(nameof(CaptionSelfBodyMargin));
            ShortcutHint.ToolTip = ShortcutHint.Text;
            LockButton.ToolTip = locked ? "解锁字幕窗" : "锁定字幕窗";
            // While an action is pending, its label replaces the start or pause tooltip.
            RecognitionButton.ToolTip = Translator.RecognitionController.IsRunning ? "暂停识别" : "开始识别";
            if (overlayPendingLabel.Length > 0)
            {
                RecognitionButton.ToolTip = overlayPendingLabel;
            }
        }

        /// <summary>
        /// A parsed gesture shows its display text. Blank text shows the unbound label. Text that
        /// cannot be parsed is shown as typed.
        /// </summary>
        private static string DisplayShortcut(string text)
        {
            return HotkeyGesture.TryParse(text, out HotkeyGesture gesture)
                ? gesture.DisplayText
                : string.IsNullOrWhiteSpace(text) ? "未绑定" : text;
        }

        /// <summary>
        /// The update key combines speaker, session and segment id, so each segment has its own
        /// key.
        /// </summary>
        private void OnRecognitionSegmentUpdated(CaptionSegment segment)
        {
            DispatchOverlayUpdate(
                $"recognition:{segment.Speaker}:{segment.SessionId}:{segment.Id}",
                () =>
                {
                    // Blank text is ignored completely: it neither clears the row nor hides
                    // anything.
                    if (string.IsNullOrWhiteSpace(segment.Text))
                    {
                        return;
                    }
                    if (OverlayLanguagePolicy.ShouldHide(segment, Translator.Setting.SelfRecognitionLanguage))
                    {
                        HideTeammateCaption(segment.SessionId, segment.Id);
                        return;
                    }
                    // Any caption that passes the checks takes the overlay out of compact mode.
                    if (compact)
                    {
                        SetCompact(false);
                    }
                    ChatSpeaker speaker = ToChatSpeaker(segment.Speaker);
                    if (speaker == ChatSpeaker.Teammate)
                    {
                        // The session check runs before the current-row update, so a new session's
                        // reset happens before its first segment is applied.
                        if (!string.IsNullOrWhiteSpace(segment.SessionId))
                        {
                            BeginTeammateSession(segment.SessionId);
                        }
                        UpdateTeammateCurrent(segment);
                        // Early partials stay in the current row. Only the
                        // server recognition source enters the live-history lane.
                        if (segment.RecognitionModelId == "fun-asr-realtime" &&
                            segment.AudioSource != AudioSourceKind.ScreenChat)
                        {
                            ShowTeammateRecognition(segment);
                        }
                    }
                    else if (speaker == ChatSpeaker.Self)
                    {
                        if (!string.IsNullOrWhiteSpace(segment.SessionId))
                        {
                            BeginSelfSession(segment.SessionId);
                        }
                        UpdateSelfCurrent(segment);
                    }
                });
        }

        /// <summary>
        /// Acts only on the segment now shown in the current row. When ApplyLiveTeammateRecognition
        /// reports no change, nothing is scheduled. Otherwise a move to history is scheduled with
        /// the current time, the entry joins the ephemeral lane when still active, and it is
        /// inserted once at its ordered position in history.
        /// </summary>
        private void ShowTeammateRecognition(CaptionSegment segment)
        {
            if (teammateCurrentSegmentId != segment.Id) return;
            OverlayChatItem entry = teammateRecordIndex.GetOrCreateLive(segment);
            if (!entry.ApplyLiveTeammateRecognition(segment))
            {
                return;
            }
            ScheduleTeammateMoveToHistory(segment.SessionId, segment.Id,
                teammateCaptionExpiryGuard.Show(segment.SessionId, segment.Id), DateTimeOffset.UtcNow);
            AddEphemeralIfActive(entry, TeammateEphemeralItems, teammateExpiry);
            if (!TeammateHistoryItems.Contains(entry))
            {
                TeammateHistoryItems.Insert(
                    OverlayHistoryOrdering.GetInsertIndex(TeammateHistoryItems, entry, false),
                    entry);
            }
            if (!expanded)
            {
                // Only collapsed mode scrolls to the newest item. Expanded mode keeps the user's
                // scroll position.
                ScrollToLatest();
            }
        }

        /// <summary>
        /// Drops late results: a segment ending before the latest final end is ignored when it is
        /// final or from the server model. For example, with the latest end at 10.0 s, a final
        /// ending at 9.5 s is ignored, while a non-final partial from another model still goes
        /// through. Only a final segment advances the latest end.
        /// </summary>
        private void UpdateTeammateCurrent(CaptionSegment segment)
        {
            if (segment.EndedAt < latestTeammateSpeechEnd &&
                (segment.IsFinal ||
                 segment.RecognitionModelId == "fun-asr-realtime"))
            {
                return;
            }
            ContinuousCaptionUpdate update = teammateCaptionState.Apply(segment);
            if (!update.Accepted)
            {
                return;
            }
            if (segment.IsFinal && segment.EndedAt > latestTeammateSpeechEnd)
            {
                latestTeammateSpeechEnd = segment.EndedAt;
            }
            bool isNewSegment = update.IsNewSegment;
            // When a new segment replaces an existing one, the router sees the new id before the
            // old id moves to history. In both branches the router observes the segment.
            if (!string.IsNullOrWhiteSpace(teammateCurrentSegmentId) && isNewSegment)
            {
                string retiredSegmentId = teammateCurrentSegmentId;
                teammateRecordRouter.ObserveSegment(segment.Id);
                MoveTeammateSegmentToHistory(activeTeammateSessionId, retiredSegmentId);
            }
            else
            {
                teammateRecordRouter.ObserveSegment(segment.Id);
            }

            if (isNewSegment)
            {
                teammateCurrentSegmentId = segment.Id;
                teammateCurrentRevision = 0;
                // A new segment is registered with the expiry guard under the active session.
                teammateCaptionExpiryGuard.Show(activeTeammateSessionId, segment.Id);
            }
            teammateCurrentRevision = update.Revision;

            // An unset StartedAt falls back to the current time. The time is shown as local HH:mm.
            TeammateCurrentTimeText.Text = (segment.StartedAt == default
                ? DateTimeOffset.Now
                : segment.StartedAt).ToLocalTime().ToString("HH:mm");
            if (isNewSegment)
            {
                // Text fields are cleared only for a new segment. Revisions of the same segment
                // keep their text.
                TeammateCurrentOriginalText.Text = "";
                TeammateCurrentTranslatedText.Text = "";
                TeammateCurrentPronunciationText.Text = "";
            }
            TeammateCurrentStateText.Text = segment.IsFinal ? "识别完成" : "发言中";
            RefreshCurrentLaneVisibility();
        }

        /// <summary>
        /// Same flow as the teammate lane but without the late-result check. A replaced self
        /// segment moves through MoveSelfCurrentToHistory. Each accepted revision is reported to
        /// the caption lifetime with its session, id and revision.
        /// </summary>
        private void UpdateSelfCurrent(CaptionSegment segment)
        {
            ContinuousCaptionUpdate update = selfCaptionState.Apply(segment);
            if (!update.Accepted)
            {
                return;
            }
            bool isNewSegment = update.IsNewSegment;
            if (!string.IsNullOrWhiteSpace(selfCurrentSegmentId) && isNewSegment)
            {
                MoveSelfCurrentToHistory();
            }

            if (isNewSegment)
            {
                selfCurrentSegmentId = segment.Id;
                selfCurrentRevision = 0;
            }
            selfCurrentRevision = update.Revision;
            selfCaptionLifetime.ShowRecognition(new CaptionDisplayIdentity(
                activeSelfSessionId, segment.Id, update.Revision));

            SelfCurrentTimeText.Text = (segment.StartedAt == default
                ? DateTimeOffset.Now
                : segment.StartedAt).ToLocalTime().ToString("HH:mm");
            if (isNewSegment)
            {
                SelfCurrentOriginalText.Text = "";
                SelfCurrentTranslatedText.Text = "";
                SelfCurrentPronunciationText.Text = "";
            }
            SelfCurrentStateText.Text = segment.IsFinal ? "识别完成" : "发言中";
            RefreshCurrentLaneVisibility();
        }

        private void OnRecognitionTelemetryChanged(RecognitionTelemetry telemetry)
        {
            DispatchOverlayUpdate(
                $"telemetry:{telemetry.Channel}",
                () => ApplyRecognitionTelemetry(telemetry));
        }

        /// <summary>
        /// Any running state, or telemetry other than Stopped, ends the preview. The teammate
        /// channel drives Level and the self channel drives SecondaryLevel, both clamped to 0–100,
        /// and both drop to 0 when not running.
        /// </summary>
        private void ApplyRecognitionTelemetry(RecognitionTelemetry telemetry)
        {
            bool running = Translator.RecognitionController.IsRunning;
            if (previewActive && (running || telemetry.State != RecognitionRunState.Stopped))
            {
                RestoreAfterPreview();
            }
            ListeningWave.Active = running;
            if (telemetry.Channel == RecognitionChannel.Teammate)
            {
                ListeningWave.Level = running ? Math.Clamp(telemetry.InputLevel, 0, 100) : 0;
            }
            else
            {
                ListeningWave.SecondaryLevel = running ? Math.Clamp(telemetry.InputLevel, 0, 100) : 0;
            }
            if (!running)
            {
                ListeningWave.Level = 0;
                ListeningWave.SecondaryLevel = 0;
            }
            bool self = telemetry.Channel == RecognitionChannel.Self;
            // When the teammate channel stops or fails, history items with RecordId 0 are hidden.
            if (!self && (telemetry.State == RecognitionRunState.Stopped ||
                          telemetry.State == RecognitionRunState.Error))
            {
                foreach (OverlayChatItem pending in TeammateHistoryItems.Where(item => item.RecordId == 0).ToArray())
                {
                    HideTeammateCaption(pending.SessionId, pending.SegmentId);
                }
            }
            if (self)
            {
                selfCaptionLifetime.ObserveRecognitionStatus(telemetry.State, DateTimeOffset.UtcNow);
            }
            // When the self channel stops and no recognition is running, the current self caption
            // is cleared. The method returns before any status text is written.
            if (self && telemetry.State == RecognitionRunState.Stopped &&
                !Translator.RecognitionController.IsRunning &&
                !string.IsNullOrWhiteSpace(selfCurrentSegmentId))
            {
                ClearSelfCurrent("recognition_stopped");
                return;
            }
            string text = RecognitionOverlayStatusText.Resolve(
                telemetry, Translator.RecognitionController.IsRunning);
            if (self && selfCaptionLifetime.ShouldKeepTerminalCaption(DateTimeOffset.UtcNow))
            {
                // Do not let a telemetry tick overwrite the per-caption
                // lifetime timer with a currently idle state.
            }
            else if (self)
            {
                SelfCurrentStateText.Text = text;
            }
            else
            {
                TeammateCurrentStateText.Text = text;
            }
            RefreshCurrentLaneVisibility();
        }

        /// <summary>
        /// An ordinal match with the active session does nothing. Otherwise the pending item is
        /// flushed into history. Hold timers, expiry entries, items with RecordId 0 and the
        /// ephemeral lane are cleared, and visibility is recomputed. Only then are the new session
        /// id and the per-session tracking set.
        /// </summary>
        private void BeginTeammateSession(string sessionId)
        {
            if (string.Equals(activeTeammateSessionId, sessionId, StringComparison.Ordinal)) return;
            if (teammatePendingItem is not null)
            {
                AddHistoryItem(teammatePendingItem, TeammateHistoryItems, teammateRecordIndex);
                teammatePendingItem = null;
            }
            CancelAllHoldTimers(teammateHoldCancellations);
            teammateExpiry.Clear();
            foreach (OverlayChatItem item in TeammateHistoryItems.Where(item => item.RecordId == 0).ToArray())
            {
                TeammateHistoryItems.Remove(item);
                teammateRecordIndex.RemoveUnpersisted(item.SessionId, item.SegmentId);
            }
            TeammateEphemeralItems.Clear();
            ApplyCollapsedHistoryVisibility();
            activeTeammateSessionId = sessionId;
            // Resetting the latest end keeps the late-result check from dropping the new session's
            // early segments, whose end times may be earlier.
            latestTeammateSpeechEnd = default;
            teammateRecordRouter.Reset();
            teammateCurrentSegmentId = "";
            teammateCurrentRevision = 0;
            teammateCaptionState.ResetIdentity();
            teammateCaptionExpiryGuard.Clear();
        }

        /// <summary>
        /// Unlike the teammate lane, a pending self item is dropped rather than added to history.
        /// Any shown self caption is cleared with the "new_session" reason first.
        /// </summary>
        private void BeginSelfSession(string sessionId)
        {
            if (string.Equals(activeSelfSessionId, sessionId, StringComparison.Ordinal)) return;
            if (!string.IsNullOrWhiteSpace(selfCurrentSegmentId))
            {
                ClearSelfCurrent("new_session");
            }
            selfPendingItem = null;
            CancelAllHoldTimers(selfHoldCancellations);
            selfExpiry.Clear();
            SelfEphemeralItems.Clear();
            activeSelfSessionId = sessionId;
            selfCurrentSegmentId = "";
            selfCurrentRevision = 0;
            selfCaptionState.ResetIdentity();
            selfCaptionLifetime.Clear();
        }
    }
}
