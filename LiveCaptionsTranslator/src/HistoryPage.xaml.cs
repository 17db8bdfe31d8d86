/*
 * Shows the locally stored caption history as a scrolling list with the newest record at the
 * bottom. LoadHistory reads the newest page from the SQLite history logger, and scrolling near the
 * top pulls older pages in above it. Live record changes from the caption service are queued and
 * applied on the dispatcher only while the user is at the bottom and not searching. A version
 * counter shared by full loads, older-page loads and Unloaded makes superseded loads drop their
 * results. Each row is a HistoryMessage that finds its saved source and TTS audio, which the page
 * plays one at a time or attaches to feedback reports.
 */
namespace LiveCaptionsTranslator
{
    using LiveCaptionsTranslator.feedback;
    using LiveCaptionsTranslator.history;
    using LiveCaptionsTranslator.models;
    using LiveCaptionsTranslator.presentation;
    using LiveCaptionsTranslator.tts;
    using LiveCaptionsTranslator.utils;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;
    using System.Linq;
    using Clipboard = System.Windows.Clipboard;

    public partial class HistoryPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Bound list in display order: oldest loaded row first, newest last, because pages arrive
        /// newest first and are reversed or inserted at index 0.
        /// </summary>
        private readonly ObservableCollection<HistoryMessage> historyMessages = new();
        /// <summary>
        /// Filled by OnRecordChanged from the caption service's thread and drained only on the UI
        /// thread.
        /// </summary>
        private readonly ConcurrentQueue<ChatRecordChange> pendingRecordChanges = new();
        private readonly CaptionAudioStore captionAudioStore = new();
        private readonly CaptionFeedbackService feedbackService = new();
        private readonly ChatHistoryStore feedbackHistoryStore = new();
        /// <summary>
        /// Highest page number loaded so far. Page 1 holds the newest records, so older loads ask
        /// for oldestLoadedPage + 1 until it reaches totalPages.
        /// </summary>
        private int oldestLoadedPage = 1;
        private int totalPages = 1;
        /// <summary>
        /// Bumped on every full load and on Unloaded. An async load keeps the value it started with
        /// and discards its result if the counter has moved since.
        /// </summary>
        private int historyLoadVersion;
        private const int InitialHistoryPageSize = 100;
        /// <summary>
        /// A 0 or 1 flag set through Interlocked.Exchange, so at most one drain is queued on the
        /// dispatcher at a time.
        /// </summary>
        private int recordDrainScheduled;
        private bool loadingOlderHistory;
        /// <summary>
        /// Cancels whichever local playback is running. Together with playingMessage and playingTts
        /// it records which row and which track (source or TTS) is playing.
        /// </summary>
        private CancellationTokenSource? playbackCancellation;
        private HistoryMessage? playingMessage;
        private bool playingTts;
        public string SearchText { get; set; } = string.Empty;

        public HistoryPage()
        {
            InitializeComponent();
            // The cleanup task is discarded, not awaited, so construction does not wait for it.
            _ = captionAudioStore.CleanupAsync();
            Loaded += async (_, _) =>
            {
                // Removing before adding keeps a single subscription when the page is loaded again
                // after being unloaded.
                Translator.TtsTelemetryChanged -= OnTtsTelemetryChanged;
                Translator.TtsTelemetryChanged += OnTtsTelemetryChanged;
                await LoadHistory();
                // The page may have been unloaded while history was loading. Subscribing then
                // would leave a handler that Unloaded has already tried to remove.
                if (!IsLoaded) return;
                Translator.CaptionService.RecordChanged -= OnRecordChanged;
                Translator.CaptionService.RecordChanged += OnRecordChanged;
            };
            Unloaded += (_, _) =>
            {
                // Invalidates any in-flight load so its result is not written into an unloaded
                // page.
                Interlocked.Increment(ref historyLoadVersion);
                playbackCancellation?.Cancel();
                Translator.TtsTelemetryChanged -= OnTtsTelemetryChanged;
                // Detaches the list; LoadHistory assigns it again on the next load.
                HistoryStreamList.ItemsSource = null;
                Translator.CaptionService.RecordChanged -= OnRecordChanged;
            };
        }

        private void OnTtsTelemetryChanged(TtsTelemetry telemetry)
        {
            // Only first-playback latency with a positive value is shown; all other telemetry is
            // ignored.
            if (!telemetry.IsFirstPlaybackLatency || telemetry.LatencyMs <= 0) return;
            Dispatcher.InvokeAsync(() =>
            {
                // Rows match when the live key ends with their segment id, ignoring case. Each
                // matching row takes the latency and rechecks its audio files, since the TTS file
                // may exist by now.
                foreach (var item in historyMessages.Where(item => telemetry.LiveKey.EndsWith(item.SegmentId, StringComparison.OrdinalIgnoreCase)))
                {
                    item.SetTtsLatency(telemetry.LatencyMs);
                    item.RefreshAudioAvailability();
                }
            });
        }

        /// <summary>
        /// May be called off the UI thread. It only queues the change and schedules a single
        /// background drain.
        /// </summary>
        private void OnRecordChanged(ChatRecordChange change)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            pendingRecordChanges.Enqueue(change);
            // A drain is already scheduled and will pick this change up, so no second dispatch is
            // queued.
            if (Interlocked.Exchange(ref recordDrainScheduled, 1) != 0) return;
            Dispatcher.InvokeAsync(DrainRecordChanges, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs on the UI thread at Background priority and applies every queued change in one
        /// batch.
        /// </summary>
        private void DrainRecordChanges()
        {
            try
            {
                // Changes that arrive while unloaded are thrown away; the next LoadHistory reads
                // the full state from storage.
                if (!IsLoaded)
                {
                    while (pendingRecordChanges.TryDequeue(out _)) { }
                    return;
                }
                // With a search active or the user scrolled away from the bottom, the queue is
                // discarded and the new-records button offers a full reload instead of rows
                // shifting under the user.
                if (!string.IsNullOrWhiteSpace(SearchText) || !IsNearBottom())
                {
                    while (pendingRecordChanges.TryDequeue(out _)) { }
                    NewRecordsButton.Visibility = Visibility.Visible;
                    return;
                }

                while (pendingRecordChanges.TryDequeue(out var change))
                    ApplyRecordChange(change);
                UpdateEmptyHistoryState();
                ScrollToLatestAsync();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("history-ui", "识别记录增量刷新失败，已保留当前页面。", ex);
                NewRecordsButton.Visibility = Visibility.Visible;
            }
            finally
            {
                // Clearing the flag and then rechecking the queue catches changes enqueued while
                // this drain ran. Their OnRecordChanged saw the flag still set and did not
                // schedule, so a drain is queued here, and the exchange keeps it to one.
                Interlocked.Exchange(ref recordDrainScheduled, 0);
                if (!pendingRecordChanges.IsEmpty && Interlocked.Exchange(ref recordDrainScheduled, 1) == 0)
                    Dispatcher.InvokeAsync(DrainRecordChanges, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Finds the row with the same session id and segment id, then removes, replaces or appends
        /// it. Example: a change for a segment already listed replaces that row in place, while an
        /// unseen segment is appended at the bottom.
        /// </summary>
        private void ApplyRecordChange(ChatRecordChange change)
        {
            var index = -1;
            for (var i = 0; i < historyMessages.Count; i++)
            {
                var existing = historyMessages[i];
                if (existing.SessionId != change.Record.SessionId || existing.SegmentId != change.Record.SegmentId) continue;
                index = i;
                break;
            }

            // The index search has already run, but overlay-only changes return without touching
            // the list.
            if (change.IsOverlayOnly) return; // 中间预览不进入完整历史列表
            if (change.RemovesPersistentHistory)
            {
                if (index >= 0) historyMessages.RemoveAt(index);
                return;
            }
            // The record is converted to the legacy entry that HistoryMessage wraps. A new row
            // object replaces the old one instead of the old one being updated.
            var item = new HistoryMessage(SQLiteHistoryLogger.ToLegacyEntry(change.Record));
            if (index >= 0) historyMessages[index] = item;
            else historyMessages.Add(item);
        }

        private async void Refresh_click(object sender, RoutedEventArgs e)
        {
            await LoadHistory();
        }

        private async void Clear_click(object sender, RoutedEventArgs e)
        {
            // If the confirmation window is already open, it is brought forward instead of opening
            // a second one.
            if (NonBlockingWindow.ActivateExisting("clear-history")) return;
            var confirmed = await NonBlockingWindow.ShowAsync("clear-history", () =>
                new ClearHistoryWindow { Owner = Window.GetWindow(this) });
            if (confirmed != true) return;
            try
            {
                // Playback stops before any audio file is deleted.
                playbackCancellation?.Cancel();
                // The .wav and .mp3 files are listed before the database is cleared and deleted
                // only after ClearHistory succeeds. A failure at any step shows an error and
                // reloads, so the list matches what remains.
                var audioFiles = Directory.Exists(CaptionAudioStore.DefaultDirectory)
                                 ? Directory.GetFiles(CaptionAudioStore.DefaultDirectory)
                                            .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".wav" or ".mp3").ToArray()
                                 : Array.Empty<string>();
                await SQLiteHistoryLogger.ClearHistory();
                foreach (var file in audioFiles) File.Delete(file);
                await LoadHistory();
                SnackbarHost.Show("已清空", "本机识别记录及对应音频已清空。", SnackbarType.Success);
            }
            catch (Exception ex)
            {
                SnackbarHost.Show("清空未完成", ex.Message, SnackbarType.Error);
                await LoadHistory();
            }
        }

        private async void HistorySearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // The search applies only on Enter; typing alone does not reload.
            SearchText = HistorySearchBox.Text ?? string.Empty;
            await LoadHistory();
            e.Handled = true;
        }

        private async void HistorySearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Reloads only when the box turns blank while a search is active, so emptying the box
            // restores the unfiltered list without pressing Enter.
            if (!string.IsNullOrWhiteSpace(HistorySearchBox.Text) || SearchText.Length == 0) return;
            SearchText = string.Empty;
            await LoadHistory();
        }

        private void CopyText_click(object sender, RoutedEventArgs e)
        {
            // The text comes from the button's Tag. A blank or non-string tag does nothing.
            if (sender is not Button { Tag: string text } || string.IsNullOrWhiteSpace(text))
                return;

            try
            {
                // Failures from the clipboard are reported in a snackbar instead of being allowed
                // to propagate.
                Clipboard.SetText(text);
                SnackbarHost.Show("已复制", "内容已复制到剪贴板。", SnackbarType.Success);
            }
            catch (Exception ex)
            {
                SnackbarHost.Show("复制失败", ex.Message, SnackbarType.Error);
            }
        }

        private async void PlayAudio_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: HistoryMessage item } && item.HasSourceAudio)
                await PlayLocalAudioAsync(item, tts: false);
        }

        private async void PlayTtsAudio_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: HistoryMessage item } && item.HasTtsAudio)
                await PlayLocalAudioAsync(item, tts: true);
        }

        /// <summary>
        /// Plays a row's saved source or TTS audio through the WASAPI backend. Pressing the same
        /// button on the playing row stops it, and starting any other track cancels the current one
        /// first.
        /// </summary>
        private async Task PlayLocalAudioAsync(HistoryMessage item, bool tts)
        {
            // The same row and the same track, with a live source, means this click is a stop
            // request.
            if (ReferenceEquals(playingMessage, item) && playingTts == tts && playbackCancellation is not null)
            {
                playbackCancellation.Cancel();
                return;
            }

            playbackCancellation?.Cancel();
            var source = new CancellationTokenSource();
            playbackCancellation = source;
            playingMessage = item;
            playingTts = tts;
            // Exactly one flag is set, so only the pressed button's label switches to its stop
            // text.
            item.SourcePlaying = !tts;
            item.TtsPlaying = tts;
            item.RefreshPlayback();
            try
            {
                var path = tts ? item.TtsAudioPath : item.SourceAudioPath;
                // The MIME type follows the extension: .mp3 maps to audio/mpeg and anything else
                // to audio/wav. Reading and playback observe the same token, so cancelling stops
                // either stage.
                var audio = new TtsAudioResult(await CaptionAudioStore.ReadAudioAsync(path, source.Token),
                    Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ? "audio/mpeg" : "audio/wav", "本地记录", "local-history", "", "", "", TimeSpan.Zero);
                await using var player = new WasapiTtsPlaybackBackend();
                // An empty device id is passed when no output device is configured.
                await player.PlayAsync(audio, Translator.Setting.TtsOutputDeviceId ?? "", 1, source.Token);
            }
            catch (OperationCanceledException)
            {
                // 用户停止，或切换到另一条本地记录音频时安全中断当前播放。
            }
            catch (Exception ex)
            {
                SnackbarHost.Show("播放失败", ex.Message, SnackbarType.Error);
            }
            finally
            {
                // Resets this row's labels unless a newer playback on the same row has taken over.
                // If another row took over, playingMessage no longer points here, so this row
                // still gets reset.
                if (!ReferenceEquals(playingMessage, item) || ReferenceEquals(playbackCancellation, source))
                {
                    item.SourcePlaying = false;
                    item.TtsPlaying = false;
                    item.RefreshPlayback();
                }
                // Shared state is cleared only when no newer playback has replaced it.
                if (ReferenceEquals(playbackCancellation, source))
                {
                    playbackCancellation = null;
                    playingMessage = null;
                }
                // Each playback disposes its own source. The shared field has either just been
                // cleared or already points to a newer one.
                source.Dispose();
            }
        }

        /// <summary>
        /// Opens the feedback dialog for a row and lets the dialog run the submission through
        /// SubmitAsync, so the outcome is known when the dialog closes.
        /// </summary>
        private async void SubmitFeedback_Click(object sender, RoutedEventArgs e)
        {
            if (NonBlockingWindow.ActivateExisting("caption-feedback")) return;
            if (sender is not Button { DataContext: HistoryMessage item } button) return;
            // The first argument tells the dialog whether any source audio is found for this
            // segment.
            var dialog = new CaptionFeedbackWindow(captionAudioStore.Find(item.SessionId, item.SegmentId, false) is not null,
                                                   item.HasTtsAudio, item.SourceText, item.TranslatedText, item.PronunciationText)
            {
                Owner = Window.GetWindow(this)
            };
            CaptionFeedbackSubmissionResult? submitted = null;
            dialog.SubmitAsync = async token =>
            {
                // The record is read again from storage. A missing row fails the submission with
                // an error instead of sending the on-screen data.
                var record = await feedbackHistoryStore.GetAsync(item.SessionId, item.SegmentId, token)
                             ?? throw new InvalidOperationException("本机找不到这条历史记录，反馈未提交。");
                // Surrounding records are loaded with a 15-second window and a limit argument of
                // 2, then mapped through ContextSnapshot for the draft.
                var context = await feedbackHistoryStore.LoadFeedbackContextAsync(record.SessionId, record.SegmentId, record.TimestampUtc, TimeSpan.FromSeconds(15), 2, token);
                submitted = await feedbackService.SubmitAsync(new CaptionFeedbackDraft(item.SessionId, item.SegmentId,
                    CaptionFeedbackKind.UnifiedReport, item.SourceText, item.TranslatedText, "", item.Speaker,
                    DateTimeOffset.UtcNow, dialog.Reason), token, record.ProcessingTrace, context.Select(ContextSnapshot).ToArray(),
                    dialog.IncludeSourceAudio, dialog.IncludeTtsAudio);
            };
            // The button stays disabled while the dialog is open, so this row cannot start a
            // second submission.
            button.IsEnabled = false;
            try
            {
                // Success is reported only when the dialog returns true and the callback produced
                // a result.
                if (await NonBlockingWindow.ShowAsync("caption-feedback", () => dialog) == true && submitted is not null)
                {
                    // Audio that was ticked but is missing from the result is reported as no
                    // longer available.
                    var sourceMissing = dialog.IncludeSourceAudio && !submitted.SourceAudioIncluded;
                    var ttsMissing = dialog.IncludeTtsAudio && !submitted.TtsAudioIncluded;
                    var audioNote = submitted.SourceAudioIncluded && submitted.TtsAudioIncluded ? "另已附上本机原声和 TTS 译音。"
                                    : submitted.SourceAudioIncluded ? "另已附上本机原声。"
                                    : submitted.TtsAudioIncluded ? "另已附上 TTS 译音。" : "";
                    SnackbarHost.Show("反馈已提交",
                        "已提交识别内容、译文与原因。" + audioNote + (sourceMissing || ttsMissing ? "有勾选的音频已不可用。" : ""),
                        SnackbarType.Success);
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the raw and final originals from the processing trace when present, and falls back
        /// to the stored source text for both.
        /// </summary>
        private static CaptionFeedbackContextSnapshot ContextSnapshot(ChatRecord record) => new(
            record.SessionId,
            record.SegmentId,
            record.TimestampUtc,
            record.Speaker.ToString(),
            record.ProcessingTrace?.RawOriginal ?? record.SourceText,
            record.ProcessingTrace?.FinalOriginal ?? record.SourceText,
            record.TranslatedText);

        /// <summary>
        /// Reloads the newest page, replacing every row, resetting paging and hiding the
        /// new-records button, then scrolls to the latest row. Calls from other threads are
        /// marshalled to the dispatcher and awaited.
        /// </summary>
        public async Task LoadHistory()
        {
            if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(LoadHistory).Task.Unwrap(); return; }
            var version = Interlocked.Increment(ref historyLoadVersion);
            ShowHistoryState("正在读取记录…", "记录较多时，请稍等片刻。");
            try
            {
                var historyPage = await SQLiteHistoryLogger.LoadHistoryPageAsync(1, InitialHistoryPageSize, SearchText, default);
                // A later load or an unload has bumped the version, so this result is stale and
                // the newer operation decides what is shown.
                if (version != Volatile.Read(ref historyLoadVersion)) return;
                historyMessages.Clear();
                // Pages come newest first; reversing puts the oldest record at the top and the
                // newest at the bottom.
                foreach (var record in historyPage.Records.Reverse())
                    historyMessages.Add(new(record));
                HistoryStreamList.ItemsSource = historyMessages;
                oldestLoadedPage = 1;
                totalPages = historyPage.TotalPages;
                NewRecordsButton.Visibility = Visibility.Collapsed;
                UpdateEmptyHistoryState();
                await ScrollToLatestAsync();
            }
            catch (Exception ex)
            {
                // Errors from superseded loads are ignored so they do not cover a newer load's
                // result.
                if (version != Volatile.Read(ref historyLoadVersion)) return;
                ShowHistoryState("记录暂时无法加载", "本机记录仍然保留，请重试。", retry: true);
                DiagnosticLog.Error("history-ui", "读取记录失败", ex);
            }
        }

        /// <summary>
        /// Shows the shared placeholder panel used for the loading, empty and error states; the
        /// retry button appears only for errors.
        /// </summary>
        private void ShowHistoryState(string title, string detail, bool retry = false)
        {
            EmptyHistoryTitle.Text = title;
            EmptyHistoryDetail.Text = detail;
            EmptyHistoryPanel.Visibility = Visibility.Visible;
            HistoryRetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Besides the empty state, recomputes the date separators: a row shows its date only when
        /// it differs from the row above. Example: rows dated A, A, B get true, false, true.
        /// </summary>
        private void UpdateEmptyHistoryState()
        {
            string? previousDate = null;
            foreach (var item in historyMessages)
            {
                item.ShowDate = !string.Equals(previousDate, item.DateLabel, StringComparison.Ordinal);
                previousDate = item.DateLabel;
            }
            // Clearing is enabled only while rows are loaded, which under a search means only
            // while there are matches.
            ClearHistoryButton.IsEnabled = historyMessages.Count > 0;
            if (historyMessages.Count == 0)
            {
                ShowHistoryState(
                    string.IsNullOrWhiteSpace(SearchText) ? "还没有识别记录" : "没有匹配的记录",
                    string.IsNullOrWhiteSpace(SearchText) ? "开始识别后，原文和译文会出现在这里。" : "试试其他关键词，或清除搜索内容。");
                return;
            }
            EmptyHistoryPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the list pinned to the bottom when content grows while the user was at the bottom,
        /// and loads older history when scrolling up near the top.
        /// </summary>
        private async void HistoryStreamList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var contentHeightChange = e.ExtentHeightChange;
            // Rebuilds the distance from the bottom before this change by subtracting each delta.
            // Example: the extent grew by 100 to 1100, with viewport 400 and offset 600 unchanged:
            // 1100 - 100 - 400 - 600 = 0, so the view was at the bottom.
            var distanceFromBottom = e.ExtentHeight - contentHeightChange - (e.ViewportHeight - e.ViewportHeightChange)
                                     - (e.VerticalOffset - e.VerticalChange);
            if (contentHeightChange != 0 && e.VerticalChange >= 0 && distanceFromBottom <= 24)
            {
                var scroll = FindScrollViewer(HistoryStreamList);
                if (scroll is not null)
                {
                    // Captures the offset at the time of the change. The deferred scroll is
                    // skipped if the user moves more than half a pixel in between.
                    var offsetAtChange = scroll.VerticalOffset;
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (IsLoaded && Math.Abs(scroll.VerticalOffset - offsetAtChange) < 0.5)
                            scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                    }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
            // Only upward scrolling within 80 pixels of the top triggers a load, and the guard in
            // LoadOlderHistoryAsync drops repeated triggers.
            if (e.VerticalChange < 0 && e.VerticalOffset < 80) await LoadOlderHistoryAsync();
        }

        private async void NewRecordsButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadHistory();
        }

        /// <summary>
        /// Fetches the next older page, puts its rows at the top and restores the scroll position,
        /// so the content being read stays in place on screen.
        /// </summary>
        private async Task LoadOlderHistoryAsync()
        {
            // The flag blocks overlapping loads, and nothing is loaded once the last page has been
            // reached.
            if (loadingOlderHistory || oldestLoadedPage >= totalPages) return;
            loadingOlderHistory = true;
            OlderLoadingText.Visibility = Visibility.Visible;
            try
            {
                var scroll = FindScrollViewer(HistoryStreamList);
                var previousOffset = scroll?.VerticalOffset ?? 0;
                var previousExtent = scroll?.ExtentHeight ?? 0;
                // The anchor is the first row whose realized container has its top inside the
                // viewport. Its Y offset is saved so the view can be realigned after insertion.
                var anchor = historyMessages.Select(item => (Item: item, Element: HistoryStreamList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement))
                    .FirstOrDefault(value => value.Element is not null && scroll is not null
                        && value.Element.TranslatePoint(new(), scroll).Y >= 0
                        && value.Element.TranslatePoint(new(), scroll).Y < scroll.ViewportHeight);
                var anchorY = anchor.Element is not null && scroll is not null ? anchor.Element.TranslatePoint(new(), scroll).Y : 0;
                var page = oldestLoadedPage + 1;
                // Reads the version without incrementing it. This load does not cancel a full
                // reload, but a full reload started meanwhile discards this load's result.
                var version = Volatile.Read(ref historyLoadVersion);
                var historyPage = await SQLiteHistoryLogger.LoadHistoryPageAsync(page, InitialHistoryPageSize, SearchText, default);
                if (version != Volatile.Read(ref historyLoadVersion)) return;
                foreach (var record in historyPage.Records)
                {
                    // Live appends shift page offsets, so the older page can repeat rows already shown.
                    if (historyMessages.Any(item => item.SessionId == record.SessionId && item.SegmentId == record.SegmentId)) continue;
                    // Each record goes in at index 0. Records arrive newest first, so the oldest
                    // one ends up at the very top.
                    historyMessages.Insert(0, new(record));
                }
                oldestLoadedPage = page;
                totalPages = historyPage.TotalPages;
                UpdateEmptyHistoryState();
                // Realignment runs at Render priority after the new rows are in the list.
                await Dispatcher.InvokeAsync(() =>
                {
                    // Without an anchor row, the fallback below adds the growth in extent height
                    // to the previous offset.
                    if (scroll is null) return;
                    HistoryStreamList.UpdateLayout();
                    if (anchor.Item is not null)
                    {
                        HistoryStreamList.ScrollIntoView(anchor.Item);
                        HistoryStreamList.UpdateLayout();
                        // Shifts the offset by how far the anchor moved from its saved Y, which
                        // returns it to the same place on screen. Example: saved at 40 and now at
                        // 2040, so the offset grows by 2000.
                        if (HistoryStreamList.ItemContainerGenerator.ContainerFromItem(anchor.Item) is FrameworkElement element)
                            scroll.ScrollToVerticalOffset(scroll.VerticalOffset + element.TranslatePoint(new(), scroll).Y - anchorY);
                    }
                    else scroll.ScrollToVerticalOffset(previousOffset + Math.Max(0, scroll.ExtentHeight - previousExtent));
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("history-ui", "读取更早记录失败", ex);
                SnackbarHost.Show("加载失败", "当前记录仍然保留，请向上滚动重试。", SnackbarType.Error);
            }
            finally
            {
                loadingOlderHistory = false;
                OlderLoadingText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True when the last row is fully visible or the offset is within 24 pixels of the end.
        /// Also true when no scroll viewer is found.
        /// </summary>
        private bool IsNearBottom()
        {
            var scroll = FindScrollViewer(HistoryStreamList);
            if (scroll is not null && HistoryStreamList.Items.Count > 0)
            {
                if (HistoryStreamList.ItemContainerGenerator.ContainerFromIndex(HistoryStreamList.Items.Count - 1) is FrameworkElement last)
                {
                    var lastTop = last.TranslatePoint(new(), scroll).Y;
                    // The extra pixel tolerates rounding at the viewport edge.
                    if (lastTop >= 0 && lastTop + last.ActualHeight <= scroll.ViewportHeight + 1) return true;
                }
            }
            return scroll is null || scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
        }

        /// <summary>
        /// Runs two passes at ContextIdle because the first ScrollIntoView can leave the last row
        /// laid out at a different size than it finally takes. The second pass corrects the final
        /// offset.
        /// </summary>
        private async Task ScrollToLatestAsync()
        {
            for (var pass = 0; pass < 2; pass++)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded || HistoryStreamList.Items.Count == 0) return;
                    HistoryStreamList.ScrollIntoView(HistoryStreamList.Items[HistoryStreamList.Items.Count - 1]);
                    HistoryStreamList.UpdateLayout();
                    if (HistoryStreamList.ItemContainerGenerator.ContainerFromIndex(HistoryStreamList.Items.Count - 1) is FrameworkElement element)
                        element.BringIntoView(new(0, Math.Max(0, element.ActualHeight - 1), Math.Max(1, element.ActualWidth), 1));
                    HistoryStreamList.UpdateLayout();
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree, the root included. Returns the first ScrollViewer
        /// found, or null when there is none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer viewer) return viewer;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (result is not null) return result;
            }
            return null;
        }

        private void HistoryPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips the layout changes while the toolbar element is not yet available.
            if (HistoryToolbar is null) return;
            // Below 900 pixels wide, the actions move to a second row under a full-width search
            // box.
            var compact = e.NewSize.Width < 900;
            Grid.SetRow(HistoryActions, compact ? 1 : 0);
            Grid.SetColumn(HistoryActions, compact ? 0 : 2);
            Grid.SetColumnSpan(HistorySearchBox, compact ? 3 : 1);
            HistoryActions.Margin = compact ? new System.Windows.Thickness(0, 12, 0, 0) : new System.Windows.Thickness(0);
            // The search box width is the page width minus 20, clamped to 120..420. Example: a
            // 300-wide page gives 280, and a 1000-wide page gives 420.
            HistorySearchBox.Width = Math.Min(420, Math.Max(120, e.NewSize.Width - 20));
        }

        /// <summary>
        /// 历史记录消息模型
        /// </summary>
        private sealed class HistoryMessage : INotifyPropertyChanged
        {
            /// <summary>
            /// Both audio paths are resolved once here; RefreshAudioAvailability repeats the lookup
            /// later.
            /// </summary>
            public HistoryMessage(TranslationHistoryEntry entry)
            {
                Entry = entry;
                var store = new CaptionAudioStore();
                SourceAudioPath = store.Find(entry.SessionId, entry.SegmentId, true);
                TtsAudioPath = store.FindTts(entry.SessionId, entry.SegmentId);
            }

            public string? SourceAudioPath { get; private set; }
            public string? TtsAudioPath { get; private set; }
            /// <summary>
            /// A path alone is not enough: the file must also pass IsPlayableTtsFile, a check
            /// applied to source audio as well.
            /// </summary>
            public bool HasSourceAudio => SourceAudioPath is not null && CaptionAudioStore.IsPlayableTtsFile(SourceAudioPath);
            public bool HasTtsAudio => TtsAudioPath is not null && CaptionAudioStore.IsPlayableTtsFile(TtsAudioPath);
            public bool IsSelf => Speaker is "自己" or "Self" or "我";
            /// <summary>
            /// Rows whose segment id starts with "ocr-" are text-chat rows. They get the chat icon
            /// and report OCR rather than ASR latency.
            /// </summary>
            public bool IsChat => SegmentId.StartsWith("ocr-", StringComparison.OrdinalIgnoreCase);
            public string SpeakerLabel => IsChat ? "文字" : IsSelf ? "我" : "队友";
            public string AvatarBackground => IsSelf ? "#20201E" : "#2D3C5A";
            public double SpeakerIconSize => IsSelf ? 16 : 20;
            public ImageSource? SpeakerIcon => HomeIconSources.Svg("pack://application:,,,/GameVoiceCN;component/src/assets/pages/beta13-vh-"
                                                                   + (IsChat ? "chat" : IsSelf ? "self" : "mic") + ".svg");
            public string ChatIdentity => Entry.ChatMetadata?.DisplayLabel ?? "文字聊天";
            public string PronunciationText => Entry.PronunciationText;
            public bool HasPronunciation => !string.IsNullOrWhiteSpace(PronunciationText) && !IsFailed;
            /// <summary>
            /// The date is the first ten characters of the full timestamp; a shorter value falls
            /// back to Timestamp.
            /// </summary>
            public string DateLabel => Entry.TimestampFull.Length >= 10
                ? Entry.TimestampFull[..10] : Entry.Timestamp;
            private bool showDate;
            public bool ShowDate
            {
                get => showDate;
                // Raises a notification on every set, even when the value is unchanged;
                // UpdateEmptyHistoryState sets it on every row.
                set { showDate = value; PropertyChanged?.Invoke(this, new(nameof(ShowDate))); }
            }
            /// <summary>
            /// Raises no notification. Callers set both flags and then call RefreshPlayback to
            /// update the labels.
            /// </summary>
            public bool SourcePlaying { get; set; }
            public bool TtsPlaying { get; set; }
            public string SourcePlayLabel => IsChat ? "无原声" : HasSourceAudio ? SourcePlaying ? "停止原声" : "播放原声" : "原声不可用";
            public string TtsPlayLabel => HasTtsAudio ? TtsPlaying ? "停止译文" : "播放译文" : "译音不可用";
            public string SourceAudioHint => HasSourceAudio ? "播放本机原声" : "原声未保存或已清理";
            public string TtsAudioHint => HasTtsAudio ? "播放本机译音" : "没有生成译音或已清理";
            public void RefreshPlayback()
            {
                PropertyChanged?.Invoke(this, new(nameof(SourcePlayLabel)));
                PropertyChanged?.Invoke(this, new(nameof(TtsPlayLabel)));
            }

            /// <summary>
            /// Re-resolves both paths, notifies every property that depends on audio availability,
            /// then refreshes the play labels.
            /// </summary>
            public void RefreshAudioAvailability()
            {
                var store = new CaptionAudioStore();
                SourceAudioPath = store.Find(SessionId, SegmentId, true);
                TtsAudioPath = store.FindTts(SessionId, SegmentId);
                foreach (var property in new[] { nameof(HasSourceAudio), nameof(HasTtsAudio), nameof(SourceAudioHint), nameof(TtsAudioHint) })
                    PropertyChanged?.Invoke(this, new(property));
                RefreshPlayback();
            }
            public TranslationHistoryEntry Entry { get; }
            public string Speaker => Entry.Speaker;
            /// <summary>
            /// The time is the last eight characters of the full timestamp, or all of it when
            /// shorter.
            /// </summary>
            public string Timestamp => Entry.TimestampFull.Length >= 8 
                ? Entry.TimestampFull[^8..]
                : Entry.TimestampFull;
            public string SourceText => Entry.SourceText;
            /// <summary>
            /// A failed or interrupted status replaces the translation with a fixed notice, while
            /// the source text stays shown.
            /// </summary>
            public string TranslatedText => Entry.Status == "失败"
                                            ? "翻译失败 · 原文已保留"
                                            : Entry.Status == "中断"
                                              ? "翻译已中断"
                                              : Entry.TranslatedText;
            /// <summary>
            /// A zero or negative latency shows as "--", and the TTS part appears only when
            /// positive. Example: 850 and 1234 ms become "850 ms" and "1.23 s".
            /// </summary>
            public string LatencySummary =>
                $"{(IsChat ? "OCR" : "ASR")} {FormatLatency(Entry.RecognitionLatencyMs)} · 翻译 {FormatLatency(Entry.TranslationLatencyMs)}" +
                    (Entry.TtsLatencyMs > 0 ? $" · TTS {FormatLatency(Entry.TtsLatencyMs)}" : "");
            public bool IsFailed => Entry.Status is "失败" or "中断";
            public bool HasInteractionLatency => false;
            public string InteractionLatencySummary =>
                IsSelf
                    ? $"松键→首播 {FormatInteractionLatency(Entry.KeyReleaseToFirstPlaybackMs)}"
                    : $"语音→首字 {FormatInteractionLatency(Entry.SpeechToFirstTranslationMs)}";
            /// <summary>
            /// Null shows a not-recorded label; 1000 ms or more uses seconds with two decimals.
            /// Example: 1500 becomes "1.50 s".
            /// </summary>
            private static string FormatInteractionLatency(long? milliseconds) =>
                milliseconds switch
                {
                    >= 1000 => $"{milliseconds.Value / 1000.0:0.00} s",
                    { } value => $"{value} ms",
                    _ => "未记录"
                };

            public string SessionId => Entry.SessionId;
            public string SegmentId => Entry.SegmentId;
            public TranslationHistoryEntry Record => Entry;

            public void SetTtsLatency(long latency)
            {
                // Ignores non-positive and unchanged values, so only real updates notify. The
                // wrapped entry is changed in place.
                if (latency <= 0 || Entry.TtsLatencyMs == latency) return;
                Entry.TtsLatencyMs = latency;
                PropertyChanged?.Invoke(this, new(nameof(LatencySummary)));
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private static string FormatLatency(long milliseconds) =>
                milliseconds > 0
                    ? (milliseconds >= 1000 ? $"{milliseconds / 1000.0:0.00} s" : $"{milliseconds} ms")
                    : "--";
        }
    }
}
