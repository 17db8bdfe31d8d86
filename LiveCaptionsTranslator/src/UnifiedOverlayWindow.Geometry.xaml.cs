/*
 * Keeps the overlay's channel anchor, the vertical midpoint of ChannelAnchor, at a chosen screen Y
 * while the window resizes, expands, collapses, moves or shows a preview. It does this in two
 * ways: it moves the window's Top, snapped to a physical pixel, or it shifts OverlayRoot's
 * TranslateTransform so the content moves inside a window that stays put. A stable anchor serves
 * the collapsed layout and an expanded anchor serves the expanded one, and the stable value is
 * stored in Translator.Setting.OverlayAnchorScreenY. The applyingStableAnchor, layoutTransaction
 * and queued flags stop the steps from running again inside themselves. The same partial also
 * handles locking, click-through, resize thumbs, the recognition toggle button and the sample
 * preview.
 */
using LiveCaptionsTranslator.apis;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LiveCaptionsTranslator
{
    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Merges repeated requests into a single callback at Render priority, since the queued
        /// flag blocks a second one. The finally block clears the flag even if layout throws, so
        /// later calls can queue again.
        /// </summary>
        private void ScheduleStableAnchorCorrection()
        {
            // Nothing to do before load, while expanded (the expanded anchor is corrected
            // elsewhere), while the user drags, when a correction is already queued, or before an
            // anchor has been captured.
            if (!IsLoaded || expanded || draggingWindow
                || stableAnchorCorrectionQueued || !double.IsFinite(stableAnchorScreenY))
            {
                return;
            }

            stableAnchorCorrectionQueued = true;
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // State can change between queuing and running, so the check is repeated
                    // inside the callback.
                    if (expanded || draggingWindow)
                    {
                        return;
                    }

                    // A long preview may have grown the history scroller;
                    // return it to its compact size before measuring.
                    TeammateHistoryContainer.MaxHeight = CollapsedHistoryHeight(previewActive
                        ? previewTeammateItems
                        : TeammateEphemeralItems);
                    // Layout must finish after the MaxHeight change so that ApplyStableAnchor
                    // measures the anchor at its new offset.
                    UpdateLayout();
                    ApplyStableAnchor();
                }
                finally
                {
                    stableAnchorCorrectionQueued = false;
                }
            }, DispatcherPriority.Render);
        }
        /// <summary>
        /// Expanded-mode version of the coalescing above: after render it runs
        /// ExpandWindowAroundAnchor once more and logs how far the anchor ended up from its target.
        /// </summary>
        private void ScheduleExpandedAnchorCorrection()
        {
            if (!IsLoaded || !expanded || expandedAnchorCorrectionQueued
                || !double.IsFinite(expandedAnchorScreenY))
            {
                return;
            }

            expandedAnchorCorrectionQueued = true;
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (!expanded)
                    {
                        return;
                    }

                    ExpandWindowAroundAnchor();
                    LogAnchorGeometry("expand-after-render", expandedAnchorScreenY);
                }
                finally
                {
                    expandedAnchorCorrectionQueued = false;
                }
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// TranslatePoint includes OverlayRoot's RenderTransform, so this is where the anchor is
        /// actually drawn. Example: anchor top at 120 with height 10 gives 125, and Top + 125 is
        /// the anchor's screen Y.
        /// </summary>
        private double AnchorOffsetInWindow()
        {
            return ChannelAnchor.TranslatePoint(
                new Point(0, ChannelAnchor.ActualHeight / 2),
                this).Y;
        }

        /// <summary>
        /// Measured in OverlayRoot's own space and then shifted by its top margin, so OverlayRoot's
        /// translate offset is left out and the result is the plain layout position.
        /// </summary>
        private double AnchorOffsetInContent()
        {
            return OverlayRoot.Margin.Top + ChannelAnchor.TranslatePoint(
                new Point(0, ChannelAnchor.ActualHeight / 2),
                OverlayRoot).Y;
        }

        /// <summary>
        /// Finds the monitor work area in DIPs and passes it, the anchor, the configured expand
        /// height and the fixed top and footer sizes to OverlayViewportGeometry.Resolve. It then
        /// applies the resulting anchor, height and top. It does nothing until a finite stable
        /// anchor exists.
        /// </summary>
        private void ConfigureStableViewport()
        {
            if (!IsLoaded || !double.IsFinite(stableAnchorScreenY))
            {
                return;
            }

            IntPtr monitor = WindowsAPI.MonitorFromWindow(
                new WindowInteropHelper(this).Handle,
                WindowsAPI.MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO();
            // GetMonitorInfo requires cbSize to be set to the struct size before the call.
            info.cbSize = Marshal.SizeOf<MONITORINFO>();
            // Work area is measured in physical pixels, not DIPs.
            double scale = Math.Max(1d, VisualTreeHelper.GetDpi(this).DpiScaleY);
            // Falls back to the primary work area when the monitor cannot be found or queried.
            Rect work = monitor != IntPtr.Zero
                && WindowsAPI.GetMonitorInfo(monitor, ref info)
                ? new Rect(
                    info.rcWork.Left / scale,
                    info.rcWork.Top / scale,
                    (info.rcWork.Right - info.rcWork.Left) / scale,
                    (info.rcWork.Bottom - info.rcWork.Top) / scale)
                : SystemParameters.WorkArea;
            // Only StatusHeight comes from the page-size metrics; the card gap below always uses
            // the 100% metrics.
            var metrics = SubtitleSpacingMetrics
                .FromPercent(HistoryPageSize);
            // Fixed space above the history: root top margin, status line and one card gap.
            double size = OverlayRoot.Margin.Top + metrics.StatusHeight
                          + SubtitleSpacingMetrics.FromPercent(100).CardGap;
            // Measure the footer only; OverlayRoot owns all of its margins.
            double footerSize = OverlayFooter.ActualHeight + OverlayRoot.Margin.Bottom + 0.5;
            // The AnchorY that Resolve returns replaces the stored anchor, so the caller's
            // requested Y is not always the one that is kept.
            OverlayViewportBounds bounds = OverlayViewportGeometry.Resolve(
                work,
                stableAnchorScreenY,
                Translator.Setting.TeammateHistoryExpandHeight,
                size,
                footerSize);

            // While this flag is set, ApplyStableAnchor and PositionAnchorAt's window move do not
            // react to the Height and Top changes below.
            applyingStableAnchor = true;
            try
            {
                // With content sizing turned off, the explicit Height below is kept.
                SizeToContent = SizeToContent.Manual;
                stableAnchorScreenY = bounds.AnchorY;
                if (expanded) expandedAnchorScreenY = bounds.AnchorY;
                // Rounds the height up to whole physical pixels. Example: 300.3 DIPs at scale 1.5
                // is 450.45 px, rounded up to 451, which gives 300.67 DIPs. The result never goes
                // below MinHeight.
                Height = Math.Max(MinHeight, Math.Ceiling(bounds.Height * scale) / scale);
                // Must follow the Height assignment, because LimitSelfBodyHeight reads Height.
                LimitSelfBodyHeight();
                Top = bounds.Top;
                // Preserve left position after resize; only keep it on screen.
                Left = Math.Clamp(
                    Left,
                    work.Left + 4,
                    Math.Max(work.Left + 4, work.Right - ActualWidth - 4));
                // Lays out again so that later anchor measurements see the new size and position.
                UpdateLayout();
            }
            finally
            {
                applyingStableAnchor = false;
            }
        }

        /// <summary>
        /// Caps the self card at the smaller of the configured expand height and the window height
        /// left after the fixed parts, less the body margins, and never below 0. Example: Height
        /// 400, fixedSize 150, chrome 20, setting 300 gives min(280, 230) = 230.
        /// </summary>
        private void LimitSelfBodyHeight()
        {
            double chrome = CaptionSelfBodyMargin.Top + CaptionSelfBodyMargin.Bottom;
            double fixedSize = OverlayRoot.Margin.Top + CaptionStatusHeight
                               + SubtitleSpacingMetrics.FromPercent(100).CardGap + OverlayFooter.ActualHeight
                               + OverlayRoot.Margin.Bottom + 0.5;
            SelfCurrentBorder.MaxHeight = Math.Max(
                0,
                Math.Min(Translator.Setting.TeammateHistoryExpandHeight - chrome,
                         Height - fixedSize - chrome));
        }

        /// <summary>
        /// Uses the saved anchor if there is one, and otherwise the anchor's current screen Y.
        /// ConfigureStableViewport may adjust that value.
        /// </summary>
        private void InitializeStableAnchor()
        {
            UpdateLayout();
            double? restored = Translator.Setting.OverlayAnchorScreenY;
            stableAnchorScreenY = restored
                ?? Top + AnchorOffsetInWindow();
            ConfigureStableViewport();

            // When no anchor was saved, restored is null and the comparison is true, so the first
            // computed anchor is stored.
            if (restored != stableAnchorScreenY)
            {
                Translator.Setting.OverlayAnchorScreenY = stableAnchorScreenY;
            }

            // Moves the window itself, not just the content offset, so the anchor lands on the
            // target Y.
            PositionAnchorAt(stableAnchorScreenY, moveWindow: true);
        }

        /// <summary>
        /// Keeps a Y value 8 DIPs inside the virtual desktop's vertical span. Example: top 0 and
        /// height 1080 give the range 8 to 1072, so 1500 becomes 1072. A non-finite value or a span
        /// under 16 DIPs returns half the primary screen height.
        /// </summary>
        private static double ClampAnchorToVirtualDesktop(double value)
        {
            double min = SystemParameters.VirtualScreenTop + 8;
            double max = SystemParameters.VirtualScreenTop
                         + SystemParameters.VirtualScreenHeight - 8;
            if (!double.IsFinite(value) || max < min)
            {
                return SystemParameters.PrimaryScreenHeight / 2;
            }

            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// Used only in the collapsed layout, outside drags and outside viewport configuration. It
        /// corrects the anchor by shifting the content, never by moving the window.
        /// </summary>
        private void ApplyStableAnchor()
        {
            if (!IsLoaded || expanded || draggingWindow
                || applyingStableAnchor || !double.IsFinite(stableAnchorScreenY))
            {
                return;
            }

            PositionAnchorAt(stableAnchorScreenY);
        }

        /// <summary>
        /// In the default mode the window stays still and OverlayRoot's translation absorbs the
        /// error. With moveWindow the translation is reset and Top changes instead. The cast
        /// assumes OverlayRoot.RenderTransform is a TranslateTransform.
        /// </summary>
        private void PositionAnchorAt(
            double screenY, bool moveWindow = false)
        {
            var transform = (TranslateTransform)OverlayRoot.RenderTransform;
            // Clearing the translation first means current is the untranslated layout offset, so
            // Top alone places the anchor.
            if (moveWindow) transform.Y = 0;
            double current = AnchorOffsetInWindow();
            if (!double.IsFinite(current)) return;

            if (!moveWindow)
            {
                // current already includes the existing translation, so the difference is added to
                // it. Example: screenY 500, Top 300, current 190 gives +10.
                double compensation = screenY - Top - current;
                if (Math.Abs(compensation) > 0.001) transform.Y += compensation;
                return;
            }

            // Move the stationary anchor to a physical-pixel boundary.
            double scale = Math.Max(1, VisualTreeHelper.GetDpi(this).DpiScaleY);
            // Example: screenY 500, current 125.3, scale 1.25: 374.7 × 1.25 = 468.375 px, which
            // rounds to 468, so Top is 374.4.
            double expectedTop = Math.Round(
                (screenY - current) * scale,
                MidpointRounding.AwayFromZero) / scale;
            // Differences under 0.75 physical pixels are rounding noise, so Top is not reassigned.
            if (Math.Abs(Top - expectedTop) * scale < 0.75) return;

            applyingStableAnchor = true;
            try { Top = expectedTop; }
            finally { applyingStableAnchor = false; }
        }

        /// <summary>
        /// Reads the anchor from where the window sits now, lets ConfigureStableViewport adjust it,
        /// and saves the adjusted value.
        /// </summary>
        private void CaptureStableAnchorFromWindow()
        {
            if (!IsLoaded)
            {
                return;
            }

            UpdateLayout();
            stableAnchorScreenY = Top + AnchorOffsetInWindow();
            ConfigureStableViewport();
            Translator.Setting.OverlayAnchorScreenY = stableAnchorScreenY;
        }

        /// <summary>
        /// The order matters: the viewport is configured before the final window move, so the move
        /// uses the final height and top. When expanded, the expanded layout is rebuilt around the
        /// new anchor first.
        /// </summary>
        internal void MoveVisibleAnchorTo(double left, double anchorY)
        {
            applyingStableAnchor = true;
            try { Left = left; }
            finally { applyingStableAnchor = false; }
            stableAnchorScreenY = anchorY;
            ConfigureStableViewport();
            ApplyCollapsedHistoryVisibility();
            if (expanded) ExpandWindowAroundAnchor();
            PositionAnchorAt(stableAnchorScreenY, moveWindow: true);
        }

        /// <summary>
        /// Places the anchor 28 DIPs in from the left edge of the primary work area at its vertical
        /// middle, then saves both the anchor and the window state.
        /// </summary>
        internal void ResetVisiblePosition()
        {
            Rect work = SystemParameters.WorkArea;
            MoveVisibleAnchorTo(work.Left + 28, work.Top + work.Height / 2);
            Translator.Setting.OverlayAnchorScreenY = stableAnchorScreenY;
            WindowHandler.SaveState(this, Translator.Setting, nameof(UnifiedOverlayWindow));
        }

        /// <summary>
        /// Uses invariant formatting with two decimals; delta is the actual anchor Y minus the
        /// target, so 0 means no drift.
        /// </summary>
        private void LogAnchorGeometry(string stage, double targetScreenY)
        {
            double offset = AnchorOffsetInWindow();
            double actual = Top + offset;
            DiagnosticLog.Info("overlay-anchor", FormattableString.Invariant(
                $"{stage};targetY={targetScreenY:F2};actualY={actual:F2};delta={actual - targetScreenY:F2};top={Top:F2};offset={offset:F2};height={ActualHeight:F2}"));
        }

        /// <summary>
        /// While a preview is showing, the request is only stored in previewWasExpanded and nothing
        /// changes now.
        /// </summary>
        private void SetExpanded(bool value)
        {
            if (previewActive)
            {
                previewWasExpanded = value;
                return;
            }

            if (expanded == value)
            {
                return;
            }

            if (value)
            {
                expanded = true;
                if (compact) SetCompact(false);
                // A new viewport generation starts before the history is scrolled to its latest
                // item.
                historyViewportGeneration++;
                ScrollToLatestCore();
                UpdateLayout();
                // The expanded anchor is taken from the stable one, so the anchor must exist
                // first. Collapsing later returns to the same point.
                if (!double.IsFinite(stableAnchorScreenY)) CaptureStableAnchorFromWindow();
                expandedAnchorScreenY = stableAnchorScreenY;
                LogAnchorGeometry("expand-before", expandedAnchorScreenY);
                // Marks the multi-step layout change as one transaction; the finally block clears
                // the flag.
                layoutTransaction = true;
                try
                {
                    OnPropertyChanged(nameof(IsHistoryExpanded));
                    OnPropertyChanged(nameof(IsHistoryEmptyExpanded));
                    // Lifts the collapsed height caps and switches both lists to the full history
                    // collections.
                    TeammateHistoryContainer.MaxHeight = double.PositiveInfinity;
                    SelfHistoryContainer.MaxHeight = double.PositiveInfinity;
                    TeammateHistoryList.ItemsSource = TeammateHistoryItems;
                    SelfHistoryList.ItemsSource = SelfHistoryItems;
                    SizeToContent = SizeToContent.Manual;
                    ExpandWindowAroundAnchor();
                    UpdateLayout();
                    // New rows can be added/latest-item alignment happens during
                    // this final measure; reveal the bottom after the same layout.
                    ScrollToLatestCore();
                    // Final content-offset correction so the anchor stays at its expanded target.
                    PositionAnchorAt(expandedAnchorScreenY);
                }
                finally
                {
                    layoutTransaction = false;
                }
                // The expanded layout never passes clicks through, and SetResizeEnabled(false)
                // disables every thumb.
                ApplyClickThrough(false);
                SetResizeEnabled(false);
                return;
            }

            layoutTransaction = true;
            try
            {
                // expanded is cleared first, because ApplyCollapsedHistoryVisibility and the
                // property readers see the collapsed state.
                expanded = false;
                OnPropertyChanged(nameof(IsHistoryExpanded));
                OnPropertyChanged(nameof(IsHistoryEmptyExpanded));
                ApplyCollapsedHistoryVisibility();
                SizeToContent = SizeToContent.Manual;
                UpdateLayout();
                PositionAnchorAt(stableAnchorScreenY);
            }
            finally
            {
                layoutTransaction = false;
            }
            LogAnchorGeometry("collapse-after", stableAnchorScreenY);
            // Click-through and resizing go back to whatever the lock state calls for.
            ApplyClickThrough(locked);
            SetResizeEnabled(!locked);
            ScrollToLatest();
        }

        /// <summary>
        /// Needs a window handle and monitor info, and returns without change if either is missing.
        /// The history height is the room between the work-area top (plus 4 DIPs) and the anchor,
        /// less the content above the anchor, capped by HistoryRoomAboveAnchor. Example: anchor
        /// 700, work top 40, offset 100 gives 556.
        /// </summary>
        private void ExpandWindowAroundAnchor()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            IntPtr monitor = WindowsAPI.MonitorFromWindow(handle, WindowsAPI.MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO();
            info.cbSize = Marshal.SizeOf<MONITORINFO>();
            if (monitor == IntPtr.Zero || !WindowsAPI.GetMonitorInfo(monitor, ref info))
            {
                return;
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Converts the work-area top from physical pixels to DIPs.
            double workAreaTop = info.rcWork.Top / dpi.DpiScaleY;
            if (!double.IsFinite(expandedAnchorScreenY)) expandedAnchorScreenY = Top + AnchorOffsetInWindow();
            // Subtracts the current teammate row height so the offset is the one the anchor would
            // have with that row empty.
            double currentAnchorOffset = AnchorOffsetInContent() - TeammateHistoryRow.ActualHeight;
            double preferredHeight = Math.Max(
                0,
                Math.Min(expandedAnchorScreenY - workAreaTop - currentAnchorOffset - 4,
                         HistoryRoomAboveAnchor()));
            ScrollViewer? teammateViewport = FindScrollViewer(TeammateHistoryList);
            // A viewport scrolled up is being read; don't pull it to the latest.
            bool followLatest = previewActive || teammateViewport == null
                || teammateViewport.ScrollableHeight - teammateViewport.VerticalOffset < 1;

            double teammateTarget = ExpandedHistoryHeight(preferredHeight);
            double selfTarget = 0;
            // The caller's flag is restored afterwards, so a call from inside SetExpanded leaves
            // the transaction open.
            bool priorLayoutTransaction = layoutTransaction;
            layoutTransaction = true;
            try
            {
                // One full layout avoids intermediate reveal/geometry flicker.
                TeammateHistoryRow.Height = new GridLength(teammateTarget);
                // The self history row is always zero-height and collapsed in this layout.
                SelfHistoryRow.Height = new GridLength(selfTarget);
                TeammateHistoryContainer.Visibility = teammateTarget > 0 ? Visibility.Visible : Visibility.Collapsed;
                TeammateDividerThumb.Visibility = teammateTarget > 0 ? Visibility.Visible : Visibility.Collapsed;
                SelfHistoryContainer.Visibility = selfTarget > 0 ? Visibility.Visible : Visibility.Collapsed;
                SelfDividerThumb.Visibility = selfTarget > 0 ? Visibility.Visible : Visibility.Collapsed;
                SizeToContent = SizeToContent.Manual;
                UpdateLayout();
                // Reveal the latest record at the viewport bottom and trim the
                // history to complete cards.
                if (followLatest && teammateTarget > 0
                    && TeammateHistoryList.Items.Count > 0)
                {
                    double headingHeight = OverlayHistoryHeading.ActualHeight
                        + OverlayHistoryHeading.Margin.Top
                        + OverlayHistoryHeading.Margin.Bottom;
                    // The cards are sized to the room left after the heading and its margins.
                    PrepareHistoryCardHeight(preferredHeight - headingHeight);
                    ScrollToLatestCore();
                    SnapExpandedHistoryToCompleteCards();
                }
                // Shifts the content so the anchor stays at the expanded target after the row
                // heights change.
                PositionAnchorAt(expandedAnchorScreenY);
            }
            finally
            {
                layoutTransaction = priorLayoutTransaction;
            }
        }

        /// <summary>
        /// Adds up the heights of the item containers that lie fully inside the viewport, with 0.5
        /// DIP tolerance, and sets the row to the heading plus that sum, rounded up to a physical
        /// pixel. It does nothing if no complete card is found or the change is under 0.5.
        /// </summary>
        private void SnapExpandedHistoryToCompleteCards()
        {
            ScrollContentPresenter? presenter = FindVisualChild<ScrollContentPresenter>(TeammateHistoryList);
            if (presenter == null || presenter.ActualHeight <= 0)
            {
                return;
            }

            // The first row can be a clipped continuation card.
            // Measure only complete cards inside the viewport.
            double completeHistoryHeight = 0;
            foreach (object item in TeammateHistoryList.Items)
            {
                // Items without a container, or with zero height, add nothing.
                if (TeammateHistoryList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container
                    || container.ActualHeight <= 0)
                {
                    continue;
                }

                Point containerTop = container.TranslatePoint(new Point(0, 0), presenter);
                double top = containerTop.Y;
                double bottom = top + container.ActualHeight;
                if (top >= -0.5 && bottom <= presenter.ActualHeight + 0.5)
                {
                    completeHistoryHeight += container.ActualHeight;
                }
            }

            if (completeHistoryHeight <= 0)
            {
                return;
            }

            double outerHistoryHeight = OverlayHistoryHeading.ActualHeight
                + OverlayHistoryHeading.Margin.Top + OverlayHistoryHeading.Margin.Bottom;
            double scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
            // Example: heading 30 plus cards 212.2 at scale 1.25 gives 303.25 px, rounded up to
            // 304, which is 243.2 DIPs.
            double adjusted = Math.Ceiling((outerHistoryHeight + completeHistoryHeight) * scale) / scale;
            if (Math.Abs(TeammateHistoryRow.ActualHeight - adjusted) < 0.5)
            {
                return;
            }

            TeammateHistoryRow.Height = new GridLength(adjusted);
            UpdateLayout();
            ScrollToLatestCore();
        }

        /// <summary>
        /// The fade and lock feedback animate only when the lock state actually changes.
        /// </summary>
        private void SetLocked(bool value)
        {
            // Stay topmost, but hide the pointer controls while locked.
            bool animate = locked != value;
            locked = value;
            Translator.Setting.OverlayWindow.Locked = value;
            Topmost = true;
            double from = ControlStrip.Opacity;
            // Any running fade is stopped first; from was read before that, so a new fade starts
            // where the old one was.
            ControlStrip.BeginAnimation(OpacityProperty, null);
            ControlStrip.IsHitTestVisible = !value;
            ControlStrip.Visibility = Visibility.Visible;
            double to = value ? 0 : 1;
            if (animate && IsLoaded && !EchoMotion.Reduced && !EchoMotion.GetReducedMotion(this))
            {
                var fade = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = EchoMotion.EaseOut
                };
                // With FillBehavior.Stop the animation releases the property at the end, and the
                // base Opacity set next keeps the final value. The completion handler hides the
                // strip only if the window is still locked, since unlocking during the fade should
                // leave it shown.
                fade.FillBehavior = FillBehavior.Stop;
                if (value) fade.Completed += (_, _) => { if (locked) ControlStrip.Visibility = Visibility.Hidden; };
                ControlStrip.Opacity = to;
                ControlStrip.BeginAnimation(OpacityProperty, fade);
            }
            else
            {
                ControlStrip.Opacity = to;
                ControlStrip.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
            UpdateLockFeedback(value, animate && IsLoaded);
            OnPropertyChanged(nameof(IsOverlayLocked));
            SetResizeEnabled(!value);
            // Only the collapsed, locked overlay passes clicks through.
            ApplyClickThrough(value && !expanded);
            ChannelAnchor.Opacity = value ? 0.22 : 0.72;
            RefreshShortcutHint();
        }

        /// <summary>
        /// Final values are set first and the animations run from the previous values with
        /// FillBehavior.Stop, so when they end the final values remain. A call with animate false,
        /// or under reduced motion, just snaps to the end state.
        /// </summary>
        private void UpdateLockFeedback(bool value, bool animate)
        {
            double closedAngle = value ? 0 : 25;
            double beforeAngle = LockShackleRotation.Angle;
            LockShackleRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            LockIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            LockIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            LockShackleRotation.Angle = closedAngle;
            LockIconScale.ScaleX = LockIconScale.ScaleY = 1;

            // A new brush is made on every call, and its colour animates from the previous brush
            // colour.
            Color beforeColor = (LockButton.BorderBrush as SolidColorBrush)?.Color ?? Colors.Transparent;
            var afterBrush = new SolidColorBrush(value
                ? Color.FromArgb(0x96, 0xAA, 0xBB, 0xDD)
                : Color.FromArgb(0x1A, 0xD9, 0xDD, 0xE1));
            LockButton.BorderBrush = afterBrush;
            if (!animate || EchoMotion.Reduced || EchoMotion.GetReducedMotion(this)) return;

            var duration = TimeSpan.FromMilliseconds(180);
            var rotate = new DoubleAnimation(beforeAngle, closedAngle, duration)
            {
                EasingFunction = EchoMotion.EaseOut
            };
            rotate.FillBehavior = FillBehavior.Stop;
            LockShackleRotation.BeginAnimation(RotateTransform.AngleProperty, rotate);

            foreach (DependencyProperty scale in new[]
            {
                ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty
            })
            {
                // Each axis of the icon settles from 0.88 to full size over the same 180 ms.
                var settle = new DoubleAnimation(0.88, 1, duration)
                {
                    EasingFunction = EchoMotion.EaseOut
                };
                settle.FillBehavior = FillBehavior.Stop;
                LockIconScale.BeginAnimation(scale, settle);
            }

            var hueShift = new ColorAnimation(beforeColor, afterBrush.Color, duration)
            {
                EasingFunction = EchoMotion.EaseOut
            };
            hueShift.FillBehavior = FillBehavior.Stop;
            afterBrush.BeginAnimation(SolidColorBrush.ColorProperty, hueShift);
        }

        /// <summary>
        /// The button stays disabled until the toggle finishes, so a second click cannot start
        /// another toggle. The pending label depends on whether recognition was running when the
        /// click arrived. The finally block clears the label and enables the button again on every
        /// path.
        /// </summary>
        private async void RecognitionButton_Click(object sender, RoutedEventArgs e)
        {
            string input = PointerButtonFocus.TakeInput(RecognitionButton);
            RecognitionButton.IsEnabled = false;
            overlayActionError = "";
            overlayPendingLabel = Translator.RecognitionController.IsRunning ? "正在停止" : "正在启动";
            RefreshShortcutHint();
            RefreshCurrentLaneVisibility();
            try
            {
                await CaptionPage.ToggleRecognitionAsync("overlay_button", input);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("overlay-recognition", "字幕窗切换识别失败。", ex);
                // If the error leads to the recharge page, a fixed message is shown; otherwise the
                // exception message is passed through ClientSafePresentation.Error.
                overlayActionError = CaptionPage.TryNavigateToRechargeForNoBalance(ex)
                    ? "识别时长不足，已打开充值页。"
                    : "操作失败：" + ClientSafePresentation.Error(ex.Message);
            }
            finally
            {
                overlayPendingLabel = "";
                RecognitionButton.IsEnabled = true;
                RefreshShortcutHint();
                RefreshCurrentLaneVisibility();
            }
        }

        /// <summary>
        /// Sets or clears only the WS_EX_TRANSPARENT bit and keeps the other extended styles. It
        /// does nothing before the window has a handle.
        /// </summary>
        private void ApplyClickThrough(bool enabled)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int extendedStyle = WindowsAPI.GetWindowLong(handle, WindowsAPI.GWL_EXSTYLE);
            extendedStyle = enabled
                ? extendedStyle | WindowsAPI.WS_EX_TRANSPARENT
                : extendedStyle & ~WindowsAPI.WS_EX_TRANSPARENT;
            WindowsAPI.SetWindowLong(handle, WindowsAPI.GWL_EXSTYLE, extendedStyle);
        }

        /// <summary>
        /// The left and right thumbs follow enabled alone. Every thumb that changes height, and
        /// both dividers, also need the window to be neither expanded nor compact.
        /// </summary>
        private void SetResizeEnabled(bool enabled)
        {
            bool verticalEnabled = enabled && !expanded && !compact;
            TopThumb.IsHitTestVisible = verticalEnabled;
            BottomThumb.IsHitTestVisible = verticalEnabled;
            LeftThumb.IsHitTestVisible = enabled;
            RightThumb.IsHitTestVisible = enabled;
            TopLeftThumb.IsHitTestVisible = verticalEnabled;
            TopRightThumb.IsHitTestVisible = verticalEnabled;
            BottomLeftThumb.IsHitTestVisible = verticalEnabled;
            BottomRightThumb.IsHitTestVisible = verticalEnabled;
            TeammateDividerThumb.IsHitTestVisible = verticalEnabled;
            SelfDividerThumb.IsHitTestVisible = verticalEnabled;
        }

        /// <summary>
        /// 未在识别时展开字幕窗，展示一组样例预览。
        /// </summary>
        public void ShowPreview()
        {
            // No preview appears while recognition is running or a recognition task is active.
            if (Translator.RecognitionController.IsRunning || HasActiveRecognitionTask)
            {
                return;
            }

            // Each call restarts the auto-close timer, so calling it again while a preview is
            // showing only extends the preview.
            previewAutoCloseTimer.Stop();
            previewAutoCloseTimer.Start();
            if (previewActive)
            {
                return;
            }

            // The current mode, visibility and current-lane texts are saved into the preview
            // fields before RefreshPreviewSamples writes the sample text.
            previewWasCompact = compact;
            previewWasExpanded = expanded;
            previewWasVisible = IsVisible;
            previewTeammateOriginal = TeammateCurrentOriginalText.Text;
            previewTeammateTranslated = TeammateCurrentTranslatedText.Text;
            previewTeammatePronunciation = TeammateCurrentPronunciationText.Text;
            previewTeammateState = TeammateCurrentStateText.Text;
            previewSelfOriginal = SelfCurrentOriginalText.Text;
            previewSelfTranslated = SelfCurrentTranslatedText.Text;
            previewSelfPronunciation = SelfCurrentPronunciationText.Text;
            previewSelfState = SelfCurrentStateText.Text;
            previewActive = true;
            // Existing teammate history entries, when there are any, are copied into the preview
            // list.
            previewUsesHistory = TeammateHistoryItems.Any(item =>
                item.Speaker == ChatSpeaker.Teammate);
            previewTeammateItems.Clear();
            if (previewUsesHistory)
            {
                foreach (OverlayChatItem item in TeammateHistoryItems.Where(item =>
                    item.Speaker == ChatSpeaker.Teammate))
                {
                    previewTeammateItems.Add(item);
                }
            }

            previewLanguageKey = "";
            RefreshPreviewSamples();
            // expanded is set directly because SetExpanded only records the request while
            // previewActive is true.
            expanded = true;
            OnPropertyChanged(nameof(IsHistoryExpanded));
            OnPropertyChanged(nameof(IsHistoryEmptyExpanded));
            OnPropertyChanged(nameof(HistoryTitleText));
            if (compact)
            {
                SetCompact(false);
            }

            if (!IsVisible)
            {
                Show();
            }

            // The expanded layout is built around the stable anchor, so it is captured first if it
            // has not been yet.
            if (!double.IsFinite(stableAnchorScreenY))
            {
                CaptureStableAnchorFromWindow();
            }

            expandedAnchorScreenY = stableAnchorScreenY;
            ApplyCollapsedHistoryVisibility();
            RefreshCurrentLaneVisibility();
            ExpandWindowAroundAnchor();
            ApplyClickThrough(false);
            SetResizeEnabled(false);
            // Start a new viewport generation and pin the newest sample at the bottom.
            historyViewportGeneration++;
            ScrollToLatestCore();
            // A second scroll at Loaded priority runs after the queued layout passes and pins the
            // newest sample again, provided the preview is still showing.
            Dispatcher.InvokeAsync(() =>
            {
                if (previewActive) ScrollToLatestCore();
            }, DispatcherPriority.Loaded);

            Topmost = true;
        }
    }
}
