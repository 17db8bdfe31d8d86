/*
 * Holds the state and bindable view values for a caption overlay with two lanes, teammate and
 * self: history lists, ephemeral current captions, per-segment hold and expiry tracking, anchor
 * and drag flags, and a snapshot used while an appearance preview is shown. The window is its own
 * DataContext, so the computed properties below read Translator.Setting on each access and feed
 * the XAML. Appearance edits only queue a refresh. Overlay state events enter through
 * OnOverlayStateChanged, which first ends any preview once real activity appears and then hands
 * the payload to a per-kind handler. OnLoaded restores lock, telemetry, anchor and history;
 * OnClosed stops timers, unhooks the settings, overlay-state, TTS, gesture and layout handlers,
 * and disposes the history store.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator
{
    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Disposed asynchronously as the last step of OnClosed, after every handler that could
        /// still use it has been detached.
        /// </summary>
        private readonly ChatHistoryStore historyStore = new(null, null);
        /// <summary>
        /// Each lane keeps its own index, caption state and expiry helper, so teammate and self
        /// segments never share bookkeeping; only the teammate lane has a router.
        /// </summary>
        private readonly OverlayRecordIndex teammateRecordIndex = new();
        private readonly OverlayRecordIndex selfRecordIndex = new();
        private readonly OverlayRecordRouter teammateRecordRouter = new();
        private readonly ContinuousCaptionState teammateCaptionState = new();
        private readonly ContinuousCaptionState selfCaptionState = new();
        private readonly OverlayCaptionExpiry teammateCaptionExpiryGuard = new();
        private readonly SelfCaptionDisplayLifetime selfCaptionLifetime = new();
        private string activeTeammateSessionId = string.Empty;
        private string activeSelfSessionId = string.Empty;
        private string teammateCurrentSegmentId = string.Empty;
        private string selfCurrentSegmentId = string.Empty;
        /// <summary>
        /// Cancellation sources for hold timers, keyed by segment id with ordinal comparison;
        /// OnClosed cancels every entry in both dictionaries.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> teammateHoldCancellations = new(StringComparer.Ordinal);
        private readonly Dictionary<string, CancellationTokenSource> selfHoldCancellations = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTimeOffset> teammateExpiry = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTimeOffset> selfExpiry = new(StringComparer.Ordinal);
        /// <summary>
        /// Expiries waiting to be applied, keyed like the dictionaries above; they are drained by
        /// expiryBatchTimer rather than one at a time.
        /// </summary>
        private readonly Dictionary<string, OverlayCaptionDisplayIdentity> pendingTeammateExpiry = new(StringComparer.Ordinal);
        private readonly Dictionary<string, SelfCaptionExpiryRequest> pendingSelfExpiry = new(StringComparer.Ordinal);
        /// <summary>
        /// Each tick calls FlushExpiryBatch, so pending expiries are handled in groups at most
        /// about 80 ms apart; the timer is stopped in OnClosed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer expiryBatchTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(80.0)
        };
        /// <summary>
        /// Fires 8 seconds after it starts; a tick that finds the left mouse button held does
        /// nothing, leaving the preview open for a later tick.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer previewAutoCloseTimer = new()
        {
            Interval = TimeSpan.FromSeconds(8.0)
        };
        private const int HistoryPageSize = 50;
        private long teammateCurrentRevision;
        private long selfCurrentRevision;
        /// <summary>
        /// Both lanes start out assuming older history may exist, so the first load is allowed to
        /// page.
        /// </summary>
        private bool hasMoreTeammateHistory = true;
        private bool hasMoreSelfHistory = true;
        private DateTimeOffset latestTeammateSpeechEnd;
        private OverlayChatItem teammatePendingItem;
        private OverlayChatItem selfPendingItem;
        private CancellationTokenSource historySyncCancellation;
        private long historyViewportGeneration;
        private bool expanded;
        private bool compact;
        private bool locked;
        private bool loadingTeammateHistory;
        private bool loadingSelfHistory;
        /// <summary>
        /// Paging cursor pairing a creation time with an id; the default tuple leaves both parts
        /// null until a page has been read.
        /// </summary>
        private (DateTimeOffset? CreatedAt, long? Id) teammateHistoryCursor;
        private (DateTimeOffset? CreatedAt, long? Id) selfHistoryCursor;
        private bool applyingStableAnchor;
        private bool draggingWindow;
        private Point previousDragScreenPoint;
        /// <summary>
        /// NaN means no anchor position has been recorded yet; the queued flags below track
        /// correction passes separately for the collapsed and expanded layouts.
        /// </summary>
        private double stableAnchorScreenY = double.NaN;
        private double expandedAnchorScreenY = double.NaN;
        private bool stableAnchorCorrectionQueued;
        private bool expandedAnchorCorrectionQueued;
        private bool layoutTransaction;
        private int overlayDrainScheduled;
        /// <summary>
        /// Overlay updates can be enqueued from threads other than the dispatcher;
        /// overlayDrainScheduled is an int rather than a bool.
        /// </summary>
        private readonly ConcurrentQueue<OverlayUpdateOperation> pendingOverlayUpdates = new();
        private string overlayActionError = string.Empty;
        private string overlayPendingLabel = string.Empty;
        private int appearanceRefreshQueued;
        /// <summary>
        /// Volatile because OnOverlayStateChanged reads it before checking whether it is on the
        /// dispatcher thread.
        /// </summary>
        private volatile bool previewActive;
        /// <summary>
        /// The window's compact, expanded and visible states as they were before preview, kept so
        /// the preview can be undone.
        /// </summary>
        private bool previewWasCompact;
        private bool previewWasExpanded;
        private bool previewWasVisible;
        private string previewLanguageKey = string.Empty;
        private bool previewUsesHistory;
        /// <summary>
        /// Unbounded until a finite limit is assigned; exposed to bindings through
        /// HistoryCardMaxHeight.
        /// </summary>
        private double historyCardMaxHeight = double.PositiveInfinity;
        private readonly ObservableCollection<OverlayChatItem> previewTeammateItems = [];
        private string previewTeammateOriginal = string.Empty;
        private string previewTeammateTranslated = string.Empty;
        private string previewTeammatePronunciation = string.Empty;
        private string previewTeammateState = string.Empty;
        private string previewSelfOriginal = string.Empty;
        private string previewSelfTranslated = string.Empty;
        private string previewSelfPronunciation = string.Empty;
        private string previewSelfState = string.Empty;
        public ObservableCollection<OverlayChatItem> TeammateHistoryItems { get; } = [];

        public ObservableCollection<OverlayChatItem> SelfHistoryItems { get; } = [];

        public ObservableCollection<OverlayChatItem> TeammateEphemeralItems { get; } = [];

        public ObservableCollection<OverlayChatItem> SelfEphemeralItems { get; } = [];
        /// <summary>
        /// True when either lane is reconnecting, speaking or recognizing; idle and other phases do
        /// not count.
        /// </summary>
        public bool HasActiveRecognitionTask =>
            IsBusy(Translator.OverlayState.LaneState(RecognitionChannel.Self))
            || IsBusy(Translator.OverlayState.LaneState(RecognitionChannel.Teammate));

        private static bool IsBusy(RecognitionLaneUiState state) =>
            state.Phase is RecognitionLanePhase.Reconnecting or RecognitionLanePhase.Speaking
                or RecognitionLanePhase.Recognizing;

        public int OriginalFontSize => Translator.Setting.OverlayWindow.OriginalFontSize;

        public int TranslatedFontSize => Translator.Setting.OverlayWindow.TranslatedFontSize;

        public int PronunciationFontSize => Translator.Setting.OverlayWindow.PronunciationFontSize;

        /// <summary>
        /// Rebuilt from the spacing percentage on every access, so each property below reflects the
        /// current setting without caching.
        /// </summary>
        private SubtitleSpacingMetrics CaptionSpacing =>
            SubtitleSpacingMetrics.FromPercent(Translator.Setting.SubtitleSpacingPercent);

        public Thickness CaptionCardPadding => new(16, CaptionSpacing.VerticalPadding, 16, CaptionSpacing.VerticalPadding);

        public Thickness CaptionCardMargin => new(0, 0, 0, CaptionSpacing.CardGap);

        public Thickness CaptionSectionMargin => new(0);

        public double HistoryCardMaxHeight => historyCardMaxHeight;

        public Thickness CaptionHeadingMargin => new(0, 0, 0, CaptionSpacing.HeadingGap);

        public Thickness CaptionTextMargin => new(0, CaptionSpacing.TextGap, 0, 0);

        public Thickness CaptionSelfTextMargin => new(0, CaptionSpacing.SelfTextGap, 0, 0);

        public Thickness CaptionHistoryHeadingPadding =>
            new(16, CaptionSpacing.HistoryHeadingPadding, 16, CaptionSpacing.HistoryHeadingPadding);

        public double CaptionStatusHeight => CaptionSpacing.StatusHeight;

        /// <summary>
        /// Vertical padding appears only while the self current caption border is visible;
        /// otherwise the recognition area has no padding.
        /// </summary>
        public Thickness CaptionRecognitionPadding =>
            SelfCurrentBorder.Visibility == Visibility.Visible
                ? new(0, CaptionSpacing.VerticalPadding, 0, CaptionSpacing.VerticalPadding)
                : new(0);

        /// <summary>
        /// The bottom gap is added only when the shortcut hint is shown, separating the self body
        /// from the hint.
        /// </summary>
        public Thickness CaptionSelfBodyMargin =>
            new(0, CaptionSpacing.CardGap, 0,
                ShortcutHint.Visibility == Visibility.Visible ? CaptionSpacing.CardGap : 0);

        /// <summary>
        /// Adds a bottom gap only when the hint is shown and the self border is hidden. Example:
        /// hint visible and self border visible gives 0 here, because CaptionSelfBodyMargin already
        /// supplies the gap, so it is never doubled.
        /// </summary>
        public Thickness CaptionStatusLineMargin =>
            new(0, 0, 0,
                ShortcutHint.Visibility == Visibility.Visible &&
                SelfCurrentBorder.Visibility != Visibility.Visible
                    ? CaptionSpacing.CardGap : 0);

        public double TranslatedLineHeight => CaptionSpacing.LineHeight(TranslatedFontSize);

        public double OriginalLineHeight => CaptionSpacing.LineHeight(OriginalFontSize);

        public double PronunciationLineHeight => CaptionSpacing.LineHeight(PronunciationFontSize);

        public bool ShowOriginal => Translator.Setting.ShowOriginal;

        public bool ShowTeammatePronunciation => Translator.Setting.ShowTeammatePronunciation;

        public bool ShowSelfPronunciation => Translator.Setting.ShowSelfPronunciation;

        public int RecentSubtitleMaxCount => Translator.Setting.RecentSubtitleMaxCount;

        /// <summary>
        /// Maps the 0–255 opacity setting to 0–1 with a floor of 0.15: 255 gives 1.0, 128 gives
        /// about 0.50, and 20 (about 0.08) is raised to 0.15 so text never vanishes.
        /// </summary>
        public double TextOpacity => Math.Clamp(Translator.Setting.OverlayWindow.Opacity / 255.0, 0.15, 1.0);

        /// <summary>
        /// Each color brush falls back to white when BrushFromHex cannot use the configured value.
        /// </summary>
        public SolidColorBrush TeammateAccentBrush =>
            BrushFromHex(Translator.Setting.TeammateHistoryAccentColorHex, Colors.White);

        public SolidColorBrush SelfAccentBrush =>
            BrushFromHex(Translator.Setting.SelfHistoryAccentColorHex, Colors.White);

        public SolidColorBrush TeammateFontBrush =>
            BrushFromHex(Translator.Setting.TeammateTextColorHex, Colors.White);

        public SolidColorBrush SelfFontBrush =>
            BrushFromHex(Translator.Setting.SelfTextColorHex, Colors.White);

        public SolidColorBrush ChatFontBrush =>
            BrushFromHex(Translator.Setting.ChatTextColorHex, Colors.White);

        /// <summary>
        /// Panels and items use the same accent and alpha but different tint strengths, 0.1 for the
        /// panel and 0.13 for items, so items stand out slightly from their panel.
        /// </summary>
        public SolidColorBrush TeammatePanelBackground =>
            TintedBackground(TeammateAccentBrush.Color, (byte)Translator.Setting.OverlayWindow.BackgroundOpacity, 0.1);

        public SolidColorBrush TeammateItemBackground =>
            TintedBackground(TeammateAccentBrush.Color, (byte)Translator.Setting.OverlayWindow.BackgroundOpacity, 0.13);

        public SolidColorBrush RecognitionPanelBackground
        {
            get
            {
                // Only the RGB channels of the configured color are used; alpha always comes from
                // the background opacity setting.
                var color = ParseColor(Translator.Setting.SubtitleBackgroundColorHex);
                return new SolidColorBrush(Color.FromArgb(
                    (byte)Translator.Setting.OverlayWindow.BackgroundOpacity, color.R, color.G, color.B));
            }
        }

        public SolidColorBrush SelfPanelBackground =>
            TintedBackground(SelfAccentBrush.Color, (byte)Translator.Setting.OverlayWindow.BackgroundOpacity, 0.1);

        public SolidColorBrush SelfItemBackground =>
            TintedBackground(SelfAccentBrush.Color, (byte)Translator.Setting.OverlayWindow.BackgroundOpacity, 0.13);

        public SolidColorBrush RecognitionStatusBrush
        {
            get
            {
                // Priority order: an action error gives amber; then a stopped controller gives
                // grey; then any reconnecting lane gives amber; otherwise the teammate text color
                // is used.
                if (!string.IsNullOrWhiteSpace(overlayActionError))
                    return new SolidColorBrush(Color.FromRgb(216, 154, 74));
                if (!Translator.RecognitionController.IsRunning)
                    return new SolidColorBrush(Color.FromRgb(163, 173, 184));

                var selfState = Translator.RecognitionController.SelfTelemetry;
                var teammateState = Translator.RecognitionController.TeammateTelemetry;
                // A lane in Error, or Loading after at least one reconnect, counts as
                // reconnecting; a first Loading with ReconnectCount 0 does not.
                var reconnecting = selfState.State == RecognitionRunState.Error
                    || (selfState.State == RecognitionRunState.Loading && selfState.ReconnectCount > 0)
                    || teammateState.State == RecognitionRunState.Error
                    || (teammateState.State == RecognitionRunState.Loading && teammateState.ReconnectCount > 0);
                return reconnecting
                    ? new SolidColorBrush(Color.FromRgb(216, 154, 74))
                    : TeammateFontBrush;
            }
        }

        public bool IsOverlayLocked => locked;

        public bool IsHistoryExpanded => expanded;

        /// <summary>
        /// During preview the empty check counts preview items instead of the real teammate
        /// history; self history is never counted.
        /// </summary>
        public bool IsHistoryEmptyExpanded => expanded &&
            ((previewActive ? previewTeammateItems.Count : TeammateHistoryItems.Count) == 0);

        /// <summary>
        /// During preview the title shows a fixed preview label; otherwise it embeds the configured
        /// expand shortcut as shown by DisplayShortcut.
        /// </summary>
        public string HistoryTitleText =>
            previewActive
                ? "字幕窗记录 · 外观预览"
                : "字幕窗记录 · " + DisplayShortcut(Translator.Setting.OverlayWindow.ExpandShortcut) + " 收起";

        /// <summary>
        /// Also true while the window is being dragged, so drag movement is reported the same way
        /// as an anchor adjustment.
        /// </summary>
        public bool IsApplyingStableAnchor => applyingStableAnchor || draggingWindow;

        public event PropertyChangedEventHandler PropertyChanged;

        public UnifiedOverlayWindow()
        {
            InitializeComponent();
            // A TranslateTransform is installed up front so later code can offset the root
            // content.
            OverlayRoot.RenderTransform = new TranslateTransform();
            expiryBatchTimer.Tick += (_, _) => FlushExpiryBatch();
            previewAutoCloseTimer.Tick += (_, _) =>
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                    return;
                RestoreAfterPreview();
            };
            // Bindings resolve against the window itself, so the properties above are the binding
            // sources.
            DataContext = this;
            // Only teammate history changes raise IsHistoryEmptyExpanded, matching the fact that
            // the property counts only that list.
            TeammateHistoryItems.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsHistoryEmptyExpanded));
            Topmost = true;
            ApplyAppearance();
            Loaded += OnLoaded;
            Closed += OnClosed;
            PreviewMouseMove += OnOverlayDragMove;
            // Both mouse-up and capture loss end a drag, so a drag cannot stay active if capture
            // is lost without a button release.
            PreviewMouseLeftButtonUp += (_, _) => FinishOverlayDrag();
            LostMouseCapture += (_, _) => FinishOverlayDrag();
            RecognitionContainer.SizeChanged += OnAnchorPrecedingContentSizeChanged;
            SelfCurrentBorder.SizeChanged += OnAnchorPrecedingContentSizeChanged;
            OverlayRoot.LayoutUpdated += OnOverlayLayoutUpdated;
            TeammateHistoryContainer.SizeChanged += OnAnchorPrecedingContentSizeChanged;
            TeammateDividerThumb.IsVisibleChanged += OnAnchorPrecedingContentVisibilityChanged;
            Translator.Setting.OverlayWindow.PropertyChanged += OnAppearanceChanged;
            Translator.Setting.PropertyChanged += OnSettingChanged;
            // Width is saved to settings only while collapsed and at least MinWidth wide; expanded
            // resizes and widths below the minimum are not saved.
            SizeChanged += (_, e) =>
            {
                if (!expanded && e.WidthChanged && ActualWidth >= MinWidth)
                    Translator.Setting.SubtitleWidth = (int)Math.Round(ActualWidth);
            };
            Translator.OverlayState.Changed += OnOverlayStateChanged;
            Translator.TtsCoordinator.EligibilityChanged += OnTtsEligibilityChanged;
        }

        /// <summary>
        /// Async void handler; the gesture hook is attached here rather than in the constructor and
        /// detached in OnClosed.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Translator.GlobalInputHook.GestureStateChanged += OnGlobalGestureStateChanged;
            RefreshShortcutHint();
            RefreshGameAndLanguage();
            SetLocked(Translator.Setting.OverlayWindow.Locked);
            ApplyRecognitionTelemetry(Translator.RecognitionController.TeammateTelemetry);
            ApplyRecognitionTelemetry(Translator.RecognitionController.SelfTelemetry);
            // The anchor is set before history loads, and scrolling waits for the load so it
            // targets the loaded items.
            InitializeStableAnchor();
            await LoadLatestHistoryAsync();
            ScrollToLatest();
            // The window falls back to compact mode only if nothing is displayed after history has
            // loaded.
            if (!HasActiveOverlayContent())
                SetCompact(true);
        }

        private async void OnClosed(object sender, EventArgs e)
        {
            // Passing null clears any running opacity animation on the control strip.
            ControlStrip.BeginAnimation(UIElement.OpacityProperty, null);
            UpdateLockFeedback(locked, false);
            CancelAllHoldTimers(teammateHoldCancellations);
            CancelAllHoldTimers(selfHoldCancellations);
            expiryBatchTimer.Stop();
            previewAutoCloseTimer.Stop();
            // Cancel comes before Dispose so any in-flight history sync sees cancellation rather
            // than a disposed token source.
            historySyncCancellation?.Cancel();
            historySyncCancellation?.Dispose();
            Translator.Setting.OverlayWindow.PropertyChanged -= OnAppearanceChanged;
            Translator.Setting.PropertyChanged -= OnSettingChanged;
            Translator.GlobalInputHook.GestureStateChanged -= OnGlobalGestureStateChanged;
            Translator.OverlayState.Changed -= OnOverlayStateChanged;
            Translator.TtsCoordinator.EligibilityChanged -= OnTtsEligibilityChanged;
            RecognitionContainer.SizeChanged -= OnAnchorPrecedingContentSizeChanged;
            SelfCurrentBorder.SizeChanged -= OnAnchorPrecedingContentSizeChanged;
            OverlayRoot.LayoutUpdated -= OnOverlayLayoutUpdated;
            TeammateHistoryContainer.SizeChanged -= OnAnchorPrecedingContentSizeChanged;
            TeammateDividerThumb.IsVisibleChanged -= OnAnchorPrecedingContentVisibilityChanged;
            await historyStore.DisposeAsync();
        }

        private void OnOverlayStateChanged(OverlayStateChange change)
        {
            // Only while a preview is active is the call moved to the dispatcher; otherwise the
            // handlers below run on whatever thread raised the event.
            if (previewActive && !Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => OnOverlayStateChanged(change));
                return;
            }

            // The preview ends as soon as recognition is running, any lane is busy, a recognition,
            // record or translation change arrives, or telemetry reports a non-idle state; TTS
            // changes alone never end it.
            var restorePreview = previewActive
                && (Translator.RecognitionController.IsRunning
                    || HasActiveRecognitionTask
                    || change.Kind is OverlayStateChangeKind.Recognition
                        or OverlayStateChangeKind.Record
                        or OverlayStateChangeKind.Translation
                    || (change.RecognitionTelemetry != null
                        && change.RecognitionTelemetry.State != RecognitionRunState.Idle));
            if (restorePreview)
                RestoreAfterPreview();

            // Kinds not listed here are ignored, and a matching kind with a null payload does
            // nothing.
            switch (change.Kind)
            {
                case OverlayStateChangeKind.Recognition:
                    if (change.Segment != null)
                        OnRecognitionSegmentUpdated(change.Segment);
                    break;
                case OverlayStateChangeKind.Record:
                    if (change.RecordChange != null)
                        OnRecordChanged(change.RecordChange);
                    break;
                case OverlayStateChangeKind.Translation:
                    if (change.Translation != null)
                        OnTranslationSegmentUpdated(change.Translation);
                    break;
                case OverlayStateChangeKind.RecognitionTelemetry:
                    if (change.RecognitionTelemetry != null)
                        OnRecognitionTelemetryChanged(change.RecognitionTelemetry);
                    break;
                case OverlayStateChangeKind.TtsTelemetry:
                    if (change.TtsTelemetry != null)
                        OnTtsTelemetryChanged(change.TtsTelemetry);
                    break;
            }
        }

        private void OnAppearanceChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to Locked skips the appearance refresh; every other overlay setting change
            // queues one.
            if (e.PropertyName == "Locked")
                return;
            QueueAppearanceRefresh();
        }
    }
}
