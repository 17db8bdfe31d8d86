/*
 * Handles how the user works with the caption overlay: an appearance preview that fills the lanes
 * with sample rows, compact and expanded modes, the lock and close buttons, dragging the window,
 * mouse-wheel scrolling of the two history lists, and thumb-based resizing. All of these share
 * window state fields such as previewActive, expanded, compact, locked and draggingWindow, so one
 * handler often leaves another mode before changing its own. A drag starts on mouse-down with
 * mouse capture, moves the anchor on each mouse-move, and ends in FinishOverlayDrag, which saves
 * the anchor. Resize thumbs change the two history row heights stored in the settings, or the
 * window width, within fixed limits.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CsvHelper.Configuration;
using CsvHelper;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator
{
    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Fills the preview with sample text for the current language settings, building ten
        /// teammate rows plus the self lane.
        /// </summary>
        private void RefreshPreviewSamples()
        {
            var setting = Translator.Setting;
            // The key joins the source, teammate target, self recognition and pronunciation
            // settings, so a change to any of the four rebuilds the samples.
            var key = string.Join('|', setting.SourceLanguage,
                setting.CommercialTeammateTargetLanguage, setting.SelfRecognitionLanguage,
                setting.CommercialPronunciationMode);
            // Returns early when nothing relevant changed, so repeated calls with the same
            // settings leave the shown samples alone.
            if (key == previewLanguageKey) return;
            previewLanguageKey = key;
            var now = DateTimeOffset.Now;
            // Preserve an already shown history sample through an intermediate language
            // selection.
            if (!previewUsesHistory)
            {
                // Builds exactly ten sample rows, indexes 0 to 9.
                for (var index = 0; index < 10; index++)
                {
                    var original = presentation.SubtitlePreviewSamples.Text(setting.SourceLanguage,
                        false, index);
                    var translated = presentation.SubtitlePreviewSamples.Text(
                        setting.CommercialTeammateTargetLanguage, false, index);
                    var pronunciation = presentation.SubtitlePreviewSamples.Pronunciation(
                        setting.SourceLanguage, false, setting.CommercialPronunciationMode, index);
                    var identity = $"appearance-preview-{index}";
                    // A row is created only when the list is still short; later calls reuse the
                    // same row object and update it through ApplyRecord.
                    if (previewTeammateItems.Count <= index)
                        previewTeammateItems.Add(new OverlayChatItem(identity, now,
                            ChatSpeaker.Teammate, original, translated, 1L, true));
                    var row = previewTeammateItems[index];
                    // Timestamps are spaced one second apart and end at now: index 0 gets now
                    // minus 9 seconds and index 9 gets now. Only index 8 gets the ScreenChat
                    // source and team channel metadata.
                    var record = new ChatRecord
                    {
                        SessionId = "appearance-preview",
                        SegmentId = identity,
                        Revision = 1L,
                        TimestampUtc = now.AddSeconds(index - 9).ToUniversalTime(),
                        TimestampLocal = now.AddSeconds(index - 9),
                        Speaker = ChatSpeaker.Teammate,
                        SourceText = original,
                        TranslatedText = translated,
                        PronunciationText = pronunciation,
                        TranslationStatus = ChatTranslationStatus.Completed,
                        AudioSource = index == 8 ? "ScreenChat" : "",
                        ProcessingTrace = index == 8 ? new ChatProcessingTrace
                        {
                            ChatMetadata = new ScreenChatMetadata("[Team] MiKo (Sage):",
                                "[Team]", "MiKo", "Sage", "贤者") { ChannelKind = "team" }
                        } : null
                    };
                    row.ApplyRecord(record);
                }
            }
            // The self lane is refreshed even when history samples are kept. Its original text
            // uses the self recognition language and its translation uses the source language.
            SelfCurrentOriginalText.Text = presentation.SubtitlePreviewSamples.Text(
                setting.SelfRecognitionLanguage, true);
            SelfCurrentTranslatedText.Text = presentation.SubtitlePreviewSamples.Text(
                setting.SourceLanguage, true);
            SelfCurrentPronunciationText.Text = presentation.SubtitlePreviewSamples.Pronunciation(
                setting.SourceLanguage, true, setting.CommercialPronunciationMode);
            SelfCurrentStateText.Text = "字幕预览";
        }
        /// <summary>
        /// Ends a preview and puts back the lane texts and window state saved when it began.
        /// </summary>
        public void RestoreAfterPreview()
        {
            // The auto-close timer is stopped before the active check, so a pending tick cannot
            // fire after a manual restore.
            previewAutoCloseTimer.Stop();
            if (!previewActive) return;
            previewActive = false;
            // Expanded mode is left before the preview rows are cleared, and it is entered again
            // later only if it was on before the preview.
            if (expanded) SetExpanded(false);
            previewTeammateItems.Clear();
            previewUsesHistory = false;
            OnPropertyChanged(nameof(HistoryTitleText));
            TeammateCurrentOriginalText.Text = previewTeammateOriginal;
            TeammateCurrentTranslatedText.Text = previewTeammateTranslated;
            TeammateCurrentPronunciationText.Text = previewTeammatePronunciation;
            TeammateCurrentStateText.Text = previewTeammateState;
            SelfCurrentOriginalText.Text = previewSelfOriginal;
            SelfCurrentTranslatedText.Text = previewSelfTranslated;
            SelfCurrentPronunciationText.Text = previewSelfPronunciation;
            SelfCurrentStateText.Text = previewSelfState;
            ApplyCollapsedHistoryVisibility();
            RefreshCurrentLaneVisibility();
            if (previewWasExpanded) SetExpanded(true);
            // Compact mode comes back only when the window is not expanded and has no live content
            // to show.
            if (previewWasCompact && !expanded && !HasActiveOverlayContent()) SetCompact(true);
            if (!previewWasVisible) Hide();
        }
        /// <summary>
        /// Public entry that lets the lock state be set from outside the overlay.
        /// </summary>
        public void ApplySharedLock(bool value)
        {
            SetLocked(value);
        }
        /// <summary>
        /// Switches compact mode; calling it with the current value does nothing.
        /// </summary>
        private void SetCompact(bool value)
        {
            if (compact == value) return;
            if (value)
            {
                // Expanded and compact modes are mutually exclusive, so expanded mode is left
                // first and layout runs before the compact flag is set.
                if (expanded) SetExpanded(false);
                UpdateLayout();
                compact = true;
                TeammateHistoryRow.Height = new GridLength(0);
                SelfHistoryRow.Height = new GridLength(0);
                TeammateHistoryContainer.Visibility = Visibility.Collapsed;
                TeammateDividerThumb.Visibility = Visibility.Collapsed;
                SelfDividerThumb.Visibility = Visibility.Collapsed;
                SelfHistoryContainer.Visibility = Visibility.Collapsed;
                // With SizeToContent set to Manual, the window keeps an explicit size after the
                // history rows collapse.
                SizeToContent = SizeToContent.Manual;
                UpdateLayout();
            }
            else
            {
                compact = false;
                // Both rows start at zero; ApplyCollapsedHistoryVisibility and
                // RefreshCurrentLaneVisibility then decide what is shown again.
                TeammateHistoryRow.Height = new GridLength(0);
                SelfHistoryRow.Height = new GridLength(0);
                ApplyCollapsedHistoryVisibility();
                RefreshCurrentLaneVisibility();
                SizeToContent = SizeToContent.Manual;
                // Scrolling is queued at Loaded priority so it runs after the restored rows are
                // laid out.
                _ = Dispatcher.InvokeAsync(ScrollToLatest, DispatcherPriority.Loaded);
            }
            // Resizing stays tied to the lock state in both directions.
            SetResizeEnabled(!locked);
        }
        private void LockButton_Click(object sender, RoutedEventArgs e)
        {
            // Logs which input pressed the button before the lock is toggled.
            DiagnosticLog.Info("window-control", $"overlay_lock; input={PointerButtonFocus.TakeInput(LockButton)}");
            SetLocked(!locked);
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Info("window-control", $"overlay_close; input={PointerButtonFocus.TakeInput(CloseButton)}");
            // Preview state is restored and compact mode is left before hiding, so the next show
            // starts from normal state.
            RestoreAfterPreview();
            if (compact) SetCompact(false);
            if (Application.Current.MainWindow is MainWindow main)
                main.HideUnifiedOverlayTemporarily();
            else Hide();
        }
        /// <summary>
        /// Starts a window drag from a press on the overlay background.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // Presses on the control strip, scroll bars, buttons or any of the eight resize thumbs
            // are ignored so those controls keep their own behaviour.
            if (IsDescendantOf(source, ControlStrip)
                || FindAncestor<ScrollBar>(source) != null
                || FindAncestor<System.Windows.Controls.Button>(source) != null
                || IsDescendantOf(source, TopThumb)
                || IsDescendantOf(source, BottomThumb)
                || IsDescendantOf(source, LeftThumb)
                || IsDescendantOf(source, RightThumb)
                || IsDescendantOf(source, TopLeftThumb)
                || IsDescendantOf(source, TopRightThumb)
                || IsDescendantOf(source, BottomLeftThumb)
                || IsDescendantOf(source, BottomRightThumb))
                return;
            if (!locked && e.LeftButton == MouseButtonState.Pressed)
            {
                previousDragScreenPoint = PointToScreen(e.GetPosition(this));
                draggingWindow = true;
                // If capture fails the drag flag is cleared, but the press is still marked
                // handled.
                if (!CaptureMouse())
                    draggingWindow = false;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Moves the window by the pointer distance since the last move while a drag is active.
        /// </summary>
        private void OnOverlayDragMove(object sender, MouseEventArgs e)
        {
            if (!draggingWindow) return;
            // If the button was released without a mouse-up reaching the window, the drag is ended
            // here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FinishOverlayDrag();
                return;
            }
            var currentPoint = PointToScreen(e.GetPosition(this));
            // Pointer positions are in physical pixels, while Left and the anchor are in DIPs. For
            // example, at 150% scaling a 30 pixel move becomes 20 DIPs.
            var dpi = VisualTreeHelper.GetDpi(this);
            // The vertical move goes to the stable anchor rather than Top, and MoveVisibleAnchorTo
            // places the window from that anchor.
            MoveVisibleAnchorTo(
                Left + (currentPoint.X - previousDragScreenPoint.X) / dpi.DpiScaleX,
                stableAnchorScreenY + (currentPoint.Y - previousDragScreenPoint.Y)
                    / dpi.DpiScaleY);
            // Storing the current point makes each move apply only the new distance, not the total
            // since the press.
            previousDragScreenPoint = currentPoint;
        }
        /// <summary>
        /// Ends a drag, releases capture and saves the anchor; the flag check makes a second call
        /// do nothing.
        /// </summary>
        private void FinishOverlayDrag()
        {
            if (!draggingWindow) return;
            draggingWindow = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
            CaptureStableAnchorFromWindow();
            // The anchor is read back from the window before it is saved, so the saved value
            // matches where the window actually ended up.
            Translator.Setting.OverlayAnchorScreenY = stableAnchorScreenY;
            WindowHandler.SaveState(this, Translator.Setting, nameof(UnifiedOverlayWindow));
        }
        /// <summary>
        /// Returns the nearest element of type T, counting source itself, or null. Visuals are
        /// walked through visual parents and other elements, such as text content, through logical
        /// parents.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T match) return match;
                source = source is Visual ? VisualTreeHelper.GetParent(source)
                                           : LogicalTreeHelper.GetParent(source);
            }
            return null;
        }
        /// <summary>
        /// Scrolls a history list by wheel notches in expanded mode and loads older history when
        /// the top edge is reached.
        /// </summary>
        private async void UnifiedOverlayWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!expanded) return;
            var source = e.OriginalSource as DependencyObject;
            var overSelf = IsDescendantOf(source, SelfHistoryList);
            var overTeammate = IsDescendantOf(source, TeammateHistoryList);
            if (!overSelf && !overTeammate) return;
            var targetList = overSelf ? SelfHistoryList : TeammateHistoryList;
            var targetViewer = FindScrollViewer(targetList);
            var nestedViewer = FindAncestor<ScrollViewer>(source);
            // A scroll viewer nested inside a list item gets the wheel first, but only while it
            // can still move that way, with a 0.1 tolerance.
            if (nestedViewer != null
                && nestedViewer != targetViewer
                && nestedViewer.ScrollableHeight > 0.1
                && (e.Delta > 0 ? nestedViewer.VerticalOffset > 0.1
                                : nestedViewer.VerticalOffset < nestedViewer.ScrollableHeight - 0.1))
            {
                // One notch is 120 units: a Delta of -240 gives two LineDown calls. A Delta of 40
                // rounds to 0 and is raised to one line.
                var lines = Math.Max(1, (int)Math.Round(Math.Abs(e.Delta) / 120.0));
                for (var i = 0; i < lines; i++)
                {
                    if (e.Delta > 0) nestedViewer.LineUp(); else nestedViewer.LineDown();
                }
                e.Handled = true;
                return;
            }
            if (targetViewer != null)
            {
                var lines = Math.Max(1, (int)Math.Round(Math.Abs(e.Delta) / 120.0));
                for (var i = 0; i < lines; i++)
                {
                    if (e.Delta > 0) targetViewer.LineUp(); else targetViewer.LineDown();
                }
                // After the list scrolls, reaching the older edge of the chosen list asks for the
                // previous page of that side's history.
                if (OverlayHistoryViewport.ReachedOlderEdge(
                    targetViewer.VerticalOffset, targetViewer.ScrollableHeight, overSelf))
                    await LoadPreviousHistoryPageIfNeededAsync(overSelf);
            }
            e.Handled = true;
        }
        /// <summary>
        /// True when ancestor is current itself or one of its parents. Visual3D nodes also follow
        /// the visual tree.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject current, DependencyObject ancestor)
        {
            while (current != null)
            {
                if (ReferenceEquals(current, ancestor)) return true;
                current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }
        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found,
        /// counting root itself, or null.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer viewer) return viewer;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (child != null) return child;
            }
            return null;
        }
        /// <summary>
        /// Dragging the top edge upward gives a negative change, so it is negated to grow the
        /// teammate history.
        /// </summary>
        private void TopThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
            => AdjustTeammateHistoryHeight(-e.VerticalChange);
        private void BottomThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
            => AdjustSelfHistoryHeight(e.VerticalChange);
        private void TeammateDividerThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
            => AdjustTeammateHistoryHeight(e.VerticalChange);
        private void SelfDividerThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
            => AdjustSelfHistoryHeight(e.VerticalChange);
        /// <summary>
        /// Changes the stored teammate history height; this does nothing in expanded or compact
        /// mode.
        /// </summary>
        private void AdjustTeammateHistoryHeight(double change)
        {
            if (expanded || compact) return;
            var current = Translator.Setting.TeammateHistoryCollapsedHeight;
            // The value is kept between 0 and 360 and rounded: current 100 plus a change of 12.6
            // gives 113.
            var adjusted = (int)Math.Round(Math.Clamp(current + change, 0, 360));
            // An unchanged height skips the setting write and the layout work.
            if (adjusted == current) return;
            Translator.Setting.TeammateHistoryCollapsedHeight = adjusted;
            TeammateHistoryRow.Height = new GridLength(adjusted);
            ApplyCollapsedHistoryVisibility();
            SizeToContent = SizeToContent.Manual;
        }
        private void AdjustSelfHistoryHeight(double change)
        {
            if (expanded || compact) return;
            var current = Translator.Setting.SelfHistoryCollapsedHeight;
            // The self history row has a lower limit of 220.
            var adjusted = (int)Math.Round(Math.Clamp(current + change, 0, 220));
            if (adjusted == current) return;
            Translator.Setting.SelfHistoryCollapsedHeight = adjusted;
            SelfHistoryRow.Height = new GridLength(adjusted);
            ApplyCollapsedHistoryVisibility();
            SizeToContent = SizeToContent.Manual;
        }
        /// <summary>
        /// Left-edge resize: dragging right shrinks the width, and Left moves by the width actually
        /// changed so the right edge stays put even when clamped. For example, width 400 with a
        /// change of -50 gives 450 and moves Left 50 to the left.
        /// </summary>
        private void LeftThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            var previousWidth = Width;
            var adjustedWidth = Math.Clamp(previousWidth - e.HorizontalChange, MinWidth, MaxWidth);
            Left += previousWidth - adjustedWidth;
            Width = adjustedWidth;
        }
        private void RightThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
            => Width = Math.Clamp(Width + e.HorizontalChange, MinWidth, MaxWidth);
        /// <summary>
        /// In corner drags the vertical part changes a history row height, not the window height.
        /// </summary>
        private void TopLeftThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            TopThumb_OnDragDelta(sender, e);
            LeftThumb_OnDragDelta(sender, e);
        }
        private void TopRightThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            TopThumb_OnDragDelta(sender, e);
            RightThumb_OnDragDelta(sender, e);
        }
        private void BottomLeftThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            BottomThumb_OnDragDelta(sender, e);
            LeftThumb_OnDragDelta(sender, e);
        }
        private void BottomRightThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            BottomThumb_OnDragDelta(sender, e);
            RightThumb_OnDragDelta(sender, e);
        }
        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Pairs an operation name with the action that carries it out.
        /// </summary>
        private sealed record OverlayUpdateOperation(string Operation, Action Update);

        /// <summary>
        /// Carries a caption identity together with a generation number.
        /// </summary>
        private sealed record SelfCaptionExpiryRequest(CaptionDisplayIdentity Identity, long Generation);
    }
}
