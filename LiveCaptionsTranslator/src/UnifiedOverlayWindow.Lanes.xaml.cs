/*
 * Keeps the overlay's live caption lanes, history lists and window anchor in step with recognition
 * and translation events. Live updates arrive through DispatchOverlayUpdate, which queues them and
 * replays them in order on the UI thread, and each update fills the current self or teammate lane.
 * Finished records are matched to OverlayChatItem objects through a per-direction record index,
 * then placed into the teammate history list. The same history is loaded once in pages and later
 * re-checked against the store after a short delay. Lane content drives visibility, automatic mini
 * mode, history height limits and the anchor corrections that keep the window steady while it
 * resizes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator;

/// <summary>游戏内悬浮窗主窗口，展示队友识别翻译与自己的发言翻译。</summary>
public partial class UnifiedOverlayWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Shows a streaming translation preview in the matching current lane only while it still
    /// belongs to what is on screen. An update is dropped if it names a session other than the
    /// active one, targets another segment, or carries an older source revision. For example, with
    /// revision 3 shown, a preview for revision 2 is ignored and one for revision 3 or 4 is
    /// applied.
    /// </summary>
    private void ApplyPreviewTranslationToCurrent(TranslationUpdate update)
    {
        if (update.Direction == TranslationDirection.SelfToRoomLanguage)
        {
            // An empty or blank SessionId skips the session check, so only the segment and
            // revision tests apply.
            if (!string.IsNullOrWhiteSpace(update.SessionId) && activeSelfSessionId != update.SessionId ||
                selfCurrentSegmentId != update.SegmentId || update.SourceRevision < selfCurrentRevision)
                return;
            SelfCurrentTranslatedText.Text = update.TranslatedText;
            SelfCurrentPronunciationText.Text = update.PronunciationText;
            SelfCurrentStateText.Text = update.Error == TranslationError.None ? "翻译预览中" : "翻译预览失败";
            RefreshCurrentLaneVisibility();
            return;
        }
        // The teammate path does not call RefreshCurrentLaneVisibility, so the lane layout is not
        // recomputed here.
        if (!string.IsNullOrWhiteSpace(update.SessionId) && activeTeammateSessionId != update.SessionId ||
            teammateCurrentSegmentId != update.SegmentId || update.SourceRevision < teammateCurrentRevision)
            return;
        TeammateCurrentTranslatedText.Text = update.TranslatedText;
        TeammateCurrentPronunciationText.Text = update.PronunciationText;
        TeammateCurrentStateText.Text = update.Error == TranslationError.None ? "边识别边翻译" : "翻译预览失败";
    }

    /// <summary>
    /// Looks up or creates the shared item for a record in the index for its direction, so repeated
    /// events for one record reuse one item.
    /// </summary>
    private OverlayChatItem FindOrCreateItem(ChatRecord record) =>
        (record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? selfRecordIndex
            : teammateRecordIndex).GetOrCreate(record, CreateItem);

    /// <summary>
    /// Creates or refreshes the item from the record, then offers it to history. AddHistoryItem may
    /// still decline it.
    /// </summary>
    private OverlayChatItem UpsertHistoryRecord(ChatRecord record)
    {
        var target = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? SelfHistoryItems
            : TeammateHistoryItems;
        var index = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? selfRecordIndex
            : teammateRecordIndex;
        var item = index.GetOrCreate(record, CreateItem);
        item.ApplyRecord(record);
        AddHistoryItem(item, target, index);
        return item;
    }

    /// <summary>
    /// Offers an existing item to its direction's history without changing the item's content.
    /// </summary>
    private void EnsureHistoryContains(ChatRecord record, OverlayChatItem item)
    {
        var target = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? SelfHistoryItems
            : TeammateHistoryItems;
        var index = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? selfRecordIndex
            : teammateRecordIndex;
        AddHistoryItem(item, target, index);
    }

    /// <summary>
    /// The literal true is passed in the constructor position just after the revision.
    /// </summary>
    private static OverlayChatItem CreateItem(ChatRecord record) => new(record.SegmentId,
        record.TimestampLocal, record.Speaker, record.SourceText, record.TranslatedText, record.Revision, true,
        record.TranslationStatus, record.Id, record.SessionId);

    /// <summary>
    /// Resets the teammate lane and its expiry guard. Clearing the segment id and revision to empty
    /// and zero makes later previews for the old segment fail the checks in
    /// ApplyPreviewTranslationToCurrent. While preview is active, only the preview backing fields
    /// are reset and the visible controls are left alone.
    /// </summary>
    private void ClearTeammateCurrent()
    {
        teammateCaptionExpiryGuard.Clear();
        teammateCurrentSegmentId = "";
        teammateCurrentRevision = 0;
        if (previewActive)
        {
            previewTeammateOriginal = previewTeammateTranslated = previewTeammatePronunciation = "";
            previewTeammateState = IdleStateText(RecognitionChannel.Teammate);
            return;
        }
        TeammateCurrentTimeText.Text = "";
        TeammateCurrentOriginalText.Text = "";
        TeammateCurrentTranslatedText.Text = "";
        TeammateCurrentPronunciationText.Text = "";
        TeammateCurrentStateText.Text = IdleStateText(RecognitionChannel.Teammate);
        RefreshCurrentLaneVisibility();
    }

    /// <summary>
    /// Same reset for the self lane. It logs why and which session, segment and revision were
    /// cleared before resetting them.
    /// </summary>
    private void ClearSelfCurrent(string reason = "internal")
    {
        DiagnosticLog.Info("overlay-lifetime", $"清空自己字幕；原因={reason};session={activeSelfSessionId};" +
            $"segment={selfCurrentSegmentId};revision={selfCurrentRevision}");
        selfCaptionLifetime.Clear();
        selfCurrentSegmentId = "";
        selfCurrentRevision = 0;
        if (previewActive)
        {
            previewSelfOriginal = previewSelfTranslated = previewSelfPronunciation = "";
            previewSelfState = IdleStateText(RecognitionChannel.Self);
            return;
        }
        SelfCurrentTimeText.Text = "";
        SelfCurrentOriginalText.Text = "";
        SelfCurrentTranslatedText.Text = "";
        SelfCurrentPronunciationText.Text = "";
        SelfCurrentStateText.Text = IdleStateText(RecognitionChannel.Self);
        RefreshCurrentLaneVisibility();
    }

    /// <summary>
    /// Recomputes which parts of both current lanes are shown from their text and the display
    /// settings, then updates dependent layout, the idle status line and mini mode. Call it after
    /// any change to lane text.
    /// </summary>
    private void RefreshCurrentLaneVisibility()
    {
        // Once recognition is running, an earlier startup error message no longer applies, so it
        // is cleared and the shortcut hint is rebuilt.
        if (Translator.RecognitionController.IsRunning && overlayActionError.Length > 0)
        {
            overlayActionError = "";
            RefreshShortcutHint();
        }
        OnPropertyChanged(nameof(RecognitionStatusBrush));
        // The teammate current border is always collapsed here. Only the self border is shown or
        // hidden based on its content.
        TeammateCurrentBorder.Visibility = Visibility.Collapsed;
        ChannelAnchor.Visibility = Visibility.Visible;
        var teammateOriginalVisible = Translator.Setting.ShowOriginal &&
            !string.IsNullOrWhiteSpace(TeammateCurrentOriginalText.Text);
        var teammateTranslatedVisible = !string.IsNullOrWhiteSpace(TeammateCurrentTranslatedText.Text);
        var teammatePronunciationVisible = Translator.Setting.ShowTeammatePronunciation &&
            !string.IsNullOrWhiteSpace(TeammateCurrentPronunciationText.Text);
        var teammateHasContent = teammateOriginalVisible || teammateTranslatedVisible || teammatePronunciationVisible;
        var selfOriginalVisible = Translator.Setting.ShowOriginal && !string.IsNullOrWhiteSpace(SelfCurrentOriginalText.Text);
        var selfTranslatedVisible = !string.IsNullOrWhiteSpace(SelfCurrentTranslatedText.Text);
        var selfPronunciationVisible = Translator.Setting.ShowSelfPronunciation &&
            !string.IsNullOrWhiteSpace(SelfCurrentPronunciationText.Text);
        TeammateCurrentOriginalText.Visibility = Translator.Setting.ShowOriginal && teammateOriginalVisible
            ? Visibility.Visible : Visibility.Collapsed;
        TeammateCurrentTranslatedText.Visibility = teammateTranslatedVisible
            ? Visibility.Visible : Visibility.Collapsed;
        TeammateCurrentPronunciationText.Visibility = teammatePronunciationVisible
            ? Visibility.Visible : Visibility.Collapsed;
        SelfCurrentOriginalText.Visibility = Translator.Setting.ShowOriginal && selfOriginalVisible
            ? Visibility.Visible : Visibility.Collapsed;
        SelfCurrentTranslatedText.Visibility = selfTranslatedVisible ? Visibility.Visible : Visibility.Collapsed;
        SelfCurrentPronunciationText.Visibility = selfPronunciationVisible ? Visibility.Visible : Visibility.Collapsed;
        var selfHasContent = selfOriginalVisible || selfTranslatedVisible || selfPronunciationVisible;
        SelfCurrentBorder.Visibility = selfHasContent ? Visibility.Visible : Visibility.Collapsed;
        OnPropertyChanged(nameof(CaptionRecognitionPadding));
        OnPropertyChanged(nameof(CaptionSelfBodyMargin));
        OnPropertyChanged(nameof(CaptionStatusLineMargin));
        LimitSelfBodyHeight();
        LimitRealtimeHistoryHeight();
        // Priority for the idle line: a startup error shows "启动失败", otherwise a pending action
        // label, otherwise the idle text of the self channel while running or the teammate channel
        // when stopped.
        IdleStatusText.Text = IdleStateText(Translator.RecognitionController.IsRunning ? RecognitionChannel.Self : RecognitionChannel.Teammate);
        if (overlayActionError.Length > 0)
            IdleStatusText.Text = "启动失败";
        else if (overlayPendingLabel.Length > 0)
            IdleStatusText.Text = overlayPendingLabel;
        IdleStatusRow.Visibility = Visibility.Visible;
        IdleStatusText.Visibility = Visibility.Visible;
        if (!teammateHasContent)
            TeammateCurrentStateText.Text = IdleStateText(RecognitionChannel.Teammate);
        if (!selfHasContent)
            SelfCurrentStateText.Text = IdleStateText(RecognitionChannel.Self);
        ApplyAutomaticMiniMode();
    }

    /// <summary>
    /// Builds a channel's status text from its telemetry. While recognition runs and the channel is
    /// idle it reads "正在识别". Otherwise it uses the resolved text, replacing "未开启" with "未启动".
    /// </summary>
    private static string IdleStateText(RecognitionChannel channel)
    {
        var telemetry = channel == RecognitionChannel.Self
            ? Translator.RecognitionController.SelfTelemetry : Translator.RecognitionController.TeammateTelemetry;
        var statusText = RecognitionOverlayStatusText.Resolve(telemetry, Translator.RecognitionController.IsRunning);
        if (Translator.RecognitionController.IsRunning && telemetry.State == RecognitionRunState.Idle)
            return "正在识别";
        return !string.Equals(statusText, "未开启", StringComparison.Ordinal)
            ? statusText : "未启动";
    }

    /// <summary>
    /// True when the self lane shows original or translated text, shows pronunciation with that
    /// setting on, or either ephemeral list holds an item. Teammate current text is not checked.
    /// </summary>
    private bool HasActiveOverlayContent() =>
        !string.IsNullOrWhiteSpace(SelfCurrentOriginalText.Text) ||
        !string.IsNullOrWhiteSpace(SelfCurrentTranslatedText.Text) ||
        (Translator.Setting.ShowSelfPronunciation && !string.IsNullOrWhiteSpace(SelfCurrentPronunciationText.Text)) ||
        TeammateEphemeralItems.Count > 0 || SelfEphemeralItems.Count > 0;

    /// <summary>
    /// Switches compact mode on when nothing is active and off when content appears. It is skipped
    /// while expanded or previewing, and SetCompact is called only when the state actually changes.
    /// </summary>
    private void ApplyAutomaticMiniMode()
    {
        if (expanded || previewActive)
            return;
        var shouldCompact = !HasActiveOverlayContent();
        if (shouldCompact != compact)
            SetCompact(shouldCompact);
    }

    /// <summary>
    /// Adds an item to history only if it passes several filters. It is skipped when the language
    /// policy hides it, when the target is the self list or the speaker is Self, when its status is
    /// Waiting, or when it is Translating with no translated text yet.
    /// </summary>
    private void AddHistoryItem(OverlayChatItem item, ObservableCollection<OverlayChatItem> target,
        OverlayRecordIndex index)
    {
        if (OverlayLanguagePolicy.ShouldHide(item, Translator.Setting.SelfRecognitionLanguage) ||
            ReferenceEquals(target, SelfHistoryItems) || item.Speaker == ChatSpeaker.Self ||
            item.TranslationStatus == ChatTranslationStatus.Waiting ||
            (item.TranslationStatus == ChatTranslationStatus.Translating &&
                string.IsNullOrWhiteSpace(item.TranslatedText)))
            return;
        // If the index already holds a persisted item under the same key, that item takes the
        // recognition data and the new item is dropped, so history never gets a duplicate.
        var registered = index.RegisterPersisted(item);
        if (!ReferenceEquals(registered, item))
        {
            registered.ApplyRecognition(item.Revision, item.OriginalText, item.IsFinal);
            return;
        }
        if (target.Contains(item))
            return;
        // Inserts at an ordered position instead of appending, so records that arrive late still
        // land in order.
        var insertIndex = OverlayHistoryOrdering.GetInsertIndex(target, item, ReferenceEquals(target, SelfHistoryItems));
        target.Insert(insertIndex, item);
    }

    /// <summary>
    /// Loads the newest page of each direction in parallel, records the oldest entry of each as the
    /// paging cursor, and adds records oldest-first by UTC time, then by id. A full page means
    /// older history may remain.
    /// </summary>
    private async Task LoadLatestHistoryAsync()
    {
        var teammateTask = ReadOverlayHistoryPageAsync(null, null, self: false);
        var selfTask = ReadOverlayHistoryPageAsync(null, null, self: true);
        await Task.WhenAll(teammateTask, selfTask);
        RememberHistoryCursor(teammateTask.Result.Records, self: false);
        RememberHistoryCursor(selfTask.Result.Records, self: true);
        foreach (var record in teammateTask.Result.Records.OrderBy(record => record.TimestampUtc).ThenBy(record => record.Id))
            AddLoadedRecord(record);
        foreach (var record in selfTask.Result.Records.OrderBy(record => record.TimestampUtc).ThenBy(record => record.Id))
            AddLoadedRecord(record);
        hasMoreTeammateHistory = teammateTask.Result.Records.Count >= HistoryPageSize;
        hasMoreSelfHistory = selfTask.Result.Records.Count >= HistoryPageSize;
    }

    /// <summary>
    /// Debounces history checks. Each call cancels and disposes the previous token source, so only
    /// the latest scheduled check survives its 300 ms delay.
    /// </summary>
    private void ScheduleHistorySynchronization()
    {
        historySyncCancellation?.Cancel();
        historySyncCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        historySyncCancellation = cancellation;
        _ = SynchronizeLatestHistoryAsync(cancellation.Token);
    }

    /// <summary>
    /// After the delay, reloads the newest page of both speakers and reconciles every record on the
    /// UI thread. Cancellation and disposal end it quietly, and other failures are only logged,
    /// because the next record schedules another check.
    /// </summary>
    private async Task SynchronizeLatestHistoryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(300, cancellationToken);
            var teammateTask = historyStore.LoadBeforeAsync(null, null, HistoryPageSize,
                ChatSpeaker.Teammate, cancellationToken);
            var selfTask = historyStore.LoadBeforeAsync(null, null, HistoryPageSize,
                ChatSpeaker.Self, cancellationToken);
            await Task.WhenAll(teammateTask, selfTask);
            await Dispatcher.InvokeAsync(() =>
            {
                foreach (var record in teammateTask.Result.Records)
                    ReconcileRecord(record);
                foreach (var record in selfTask.Result.Records)
                    ReconcileRecord(record);
                if (!expanded)
                    ScrollToLatest();
            });
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception exception)
        {
            DiagnosticLog.Error("overlay-sync", "悬浮字幕与字幕记录自动校验失败；下一条记录会再次校验。", exception);
        }
    }

    /// <summary>
    /// Applies a stored record to its live item. Records the language policy hides are removed from
    /// the teammate lane and history instead.
    /// </summary>
    private void ReconcileRecord(ChatRecord record)
    {
        if (OverlayLanguagePolicy.ShouldHide(record, Translator.Setting.SelfRecognitionLanguage))
        {
            HideTeammateCaption(record.SessionId, record.SegmentId);
            return;
        }
        var item = FindOrCreateItem(record);
        item.ApplyRecord(record);
        if (record.TranslationDirection == TranslationDirection.SelfToRoomLanguage)
        {
            // An item still pending in its lane stays out of history until it is finished.
            if (selfPendingItem?.PersistentKey == item.PersistentKey)
                return;
        }
        else if (teammatePendingItem?.PersistentKey == item.PersistentKey)
        {
            return;
        }
        EnsureHistoryContains(record, item);
    }

    /// <summary>
    /// Like UpsertHistoryRecord, but it drops hidden records before any item is created.
    /// </summary>
    private void AddLoadedRecord(ChatRecord record)
    {
        if (OverlayLanguagePolicy.ShouldHide(record, Translator.Setting.SelfRecognitionLanguage))
            return;
        var target = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? SelfHistoryItems
            : TeammateHistoryItems;
        var index = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage
            ? selfRecordIndex
            : teammateRecordIndex;
        var item = index.GetOrCreate(record, CreateItem);
        item.ApplyRecord(record);
        AddHistoryItem(item, target, index);
    }

    /// <summary>
    /// Stores the oldest record's UTC time and id as the cursor for the next older page. An empty
    /// page leaves the cursor unchanged.
    /// </summary>
    private void RememberHistoryCursor(IReadOnlyList<ChatRecord> records, bool self)
    {
        var oldest = records.OrderBy(r => r.TimestampUtc).ThenBy(r => r.Id).FirstOrDefault();
        if (oldest is null)
            return;
        if (self)
            selfHistoryCursor = (oldest.TimestampUtc, oldest.Id);
        else
            teammateHistoryCursor = (oldest.TimestampUtc, oldest.Id);
    }

    /// <summary>
    /// Reads one page older than the given cursor. For teammates, a full page whose records are all
    /// hidden by language policy is skipped, and the next older page is read from the cursor just
    /// updated. The loop stops at the first page with a visible record or a short page. The self
    /// direction always returns the first page.
    /// </summary>
    private async Task<ChatHistoryPage> ReadOverlayHistoryPageAsync(DateTimeOffset? beforeUtc,
        long? beforeId, bool self)
    {
        while (true)
        {
            var page = await historyStore.LoadBeforeAsync(beforeUtc, beforeId, HistoryPageSize,
                self ? ChatSpeaker.Self : ChatSpeaker.Teammate);
            RememberHistoryCursor(page.Records, self);
            if (self || page.Records.Count < HistoryPageSize ||
                page.Records.Any(record => !OverlayLanguagePolicy.ShouldHide(
                    record, Translator.Setting.SelfRecognitionLanguage)))
            {
                return page;
            }
            (beforeUtc, beforeId) = teammateHistoryCursor;
        }
    }

    /// <summary>
    /// Removes every trace of a teammate segment. This covers the hold timer, expiry entries,
    /// ephemeral and history items, the unpersisted index entry and the pending item. The current
    /// lane is cleared only if it shows that exact session and segment.
    /// </summary>
    private void HideTeammateCaption(string sessionId, string segmentId)
    {
        var key = EphemeralKey(sessionId, segmentId);
        CancelHoldTimer(teammateHoldCancellations, key);
        teammateExpiry.Remove(key);
        pendingTeammateExpiry.Remove(key);
        RemoveEphemeral(TeammateEphemeralItems, sessionId, segmentId);
        teammateRecordIndex.RemoveUnpersisted(sessionId, segmentId);
        foreach (var item in TeammateHistoryItems
            .Where(item => item.SessionId == sessionId && item.SegmentId == segmentId).ToArray())
            TeammateHistoryItems.Remove(item);
        var pending = teammatePendingItem;
        if (pending is not null && pending.SessionId == sessionId && pending.SegmentId == segmentId)
            teammatePendingItem = null;
        if (activeTeammateSessionId == sessionId && teammateCurrentSegmentId == segmentId)
            ClearTeammateCurrent();
        ApplyCollapsedHistoryVisibility();
    }

    /// <summary>
    /// Scrolls both lists to the newest item now and again once layout reaches Loaded priority. A
    /// generation counter lets a newer call or expanding the window cancel the deferred second
    /// pass.
    /// </summary>
    private void ScrollToLatest()
    {
        if (expanded)
            return;
        var generation = ++historyViewportGeneration;
        ScrollToLatestCore();
        Dispatcher.InvokeAsync(() =>
        {
            if (generation != historyViewportGeneration || expanded) return;
            ScrollToLatestCore();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Picks the visible source for each list: preview items while previewing, full history when
    /// expanded, otherwise the ephemeral items. The self list has no preview branch.
    /// </summary>
    private void ScrollToLatestCore()
    {
        var teammateItems = previewActive ? previewTeammateItems :
            expanded ? TeammateHistoryItems : TeammateEphemeralItems;
        var selfItems = expanded ? SelfHistoryItems : SelfEphemeralItems;
        var teammateIndex = OverlayHistoryViewport.LatestIndex(teammateItems.Count, self: false);
        if (teammateIndex >= 0) TeammateHistoryList.ScrollIntoView(teammateItems[teammateIndex]);
        var selfIndex = OverlayHistoryViewport.LatestIndex(selfItems.Count, self: true);
        if (selfIndex >= 0) SelfHistoryList.ScrollIntoView(selfItems[selfIndex]);
        // ScrollIntoView alone may land short of the end before layout runs. Updating layout first
        // gives a current ScrollableHeight for the final offset.
        TeammateHistoryList.UpdateLayout();
        SelfHistoryList.UpdateLayout();
        var teammateScroll = FindScrollViewer(TeammateHistoryList);
        teammateScroll?.ScrollToVerticalOffset(
            OverlayHistoryViewport.LatestOffset(teammateScroll.ScrollableHeight, self: false));
        var selfScroll = FindScrollViewer(SelfHistoryList);
        selfScroll?.ScrollToVerticalOffset(
            OverlayHistoryViewport.LatestOffset(selfScroll.ScrollableHeight, self: true));
    }

    /// <summary>
    /// Any role other than Teammate or Self maps to Unknown.
    /// </summary>
    private static ChatSpeaker ToChatSpeaker(SpeakerRole speaker) => speaker switch
    {
        SpeakerRole.Teammate => ChatSpeaker.Teammate,
        SpeakerRole.Self => ChatSpeaker.Self,
        _ => ChatSpeaker.Unknown
    };

    /// <summary>
    /// Captions arrive from recognition callbacks at real-time rate. Updates are queued and only one
    /// background drain is scheduled; its inner loop preserves order, and a failing update does not
    /// stop the rest of the queue.
    /// </summary>
    private void DispatchOverlayUpdate(string operation, Action update)
    {
        // Updates that arrive after dispatcher shutdown begins are discarded.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        pendingOverlayUpdates.Enqueue(new OverlayUpdateOperation(operation, update));
        // Only the caller that flips the flag from 0 to 1 schedules a drain. Other callers just
        // enqueue and rely on the running drain's loop.
        if (Interlocked.Exchange(ref overlayDrainScheduled, 1) != 0)
            return;
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                while (pendingOverlayUpdates.TryDequeue(out var pending))
                {
                    try
                    {
                        // A live record, recognition or translation update ends preview mode
                        // first, so real data replaces preview content.
                        if (previewActive &&
                            (pending.Operation.StartsWith("record:", StringComparison.Ordinal) ||
                             pending.Operation.StartsWith("recognition:", StringComparison.Ordinal) ||
                             pending.Operation.StartsWith("translation:", StringComparison.Ordinal)))
                            RestoreAfterPreview();
                        pending.Update();
                    }
                    catch (Exception exception)
                    {
                        DiagnosticLog.Error("overlay-ui",
                            pending.Operation + " update failed; the record remains in history.", exception);
                    }
                }
            }
            finally
            {
                // After the flag resets, any item queued between the last dequeue and the reset
                // would be stranded. A no-op update is posted to start a new drain for it.
                Interlocked.Exchange(ref overlayDrainScheduled, 0);
                if (!pendingOverlayUpdates.IsEmpty)
                    DispatchOverlayUpdate("overlay-drain", () => { });
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Handles global hotkey edges on the UI thread. The lock shortcut toggles on key-down only.
    /// The expand shortcut works as hold-to-expand: down expands and up collapses.
    /// </summary>
    private void OnGlobalGestureStateChanged(HotkeyGesture incoming, bool isDown)
    {
        Dispatcher.InvokeAsync(() =>
    {
        // Suppression blocks only key-down, so a release still reaches the expand check below.
        if (isDown && Translator.GlobalInputHook.ActionsSuppressed)
            return;
        if (Translator.Setting.OverlayLockShortcutEnabled &&
            HotkeyGesture.TryParse(Translator.Setting.OverlayWindow.LockShortcut, out var lockShortcut) &&
            lockShortcut.Matches(incoming) && isDown)
            SetLocked(!locked);
        // Key-up passes even when the expand shortcut is disabled, so releasing it always
        // collapses.
        if ((Translator.Setting.OverlayExpandShortcutEnabled || !isDown) &&
            HotkeyGesture.TryParse(Translator.Setting.OverlayWindow.ExpandShortcut, out var expandShortcut) &&
            expandShortcut.Matches(incoming))
            SetExpanded(isDown);
    });
    }

    /// <summary>
    /// A size change of the self border also resets the teammate history height limit. Anchor
    /// correction is deferred while a layout transaction is running.
    /// </summary>
    private void OnAnchorPrecedingContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ReferenceEquals(sender, SelfCurrentBorder)) LimitRealtimeHistoryHeight();
        if (!layoutTransaction)
        {
            if (expanded) ScheduleExpandedAnchorCorrection();
            else ScheduleStableAnchorCorrection();
        }
    }

    /// <summary>
    /// Caps teammate history at the configured expand height minus the height of the visible self
    /// border and its margins, with a floor of 0. For example, a setting of 300 with a self border
    /// 80 high and 4 and 4 margins gives 212, unless the current cap is already lower.
    /// </summary>
    private void LimitRealtimeHistoryHeight()
    {
        if (expanded)
        {
            ScheduleExpandedAnchorCorrection();
            return;
        }
        var selfHeight = SelfCurrentBorder.Visibility == Visibility.Visible
            ? SelfCurrentBorder.ActualHeight + SelfCurrentBorder.Margin.Top + SelfCurrentBorder.Margin.Bottom : 0;
        TeammateHistoryContainer.MaxHeight = Math.Min(TeammateHistoryContainer.MaxHeight,
            Math.Max(0, Translator.Setting.TeammateHistoryExpandHeight - selfHeight));
        ScheduleStableAnchorCorrection();
    }

    /// <summary>
    /// Re-pins the window after layout passes. It skips transactions, re-entry from anchor
    /// positioning, dragging and unloaded windows. When expanded with a finite saved anchor Y it
    /// returns to that screen position, otherwise it applies the stable anchor.
    /// </summary>
    private void OnOverlayLayoutUpdated(object? sender, EventArgs e)
    {
        if (layoutTransaction || applyingStableAnchor || draggingWindow || !IsLoaded)
            return;
        if (expanded && double.IsFinite(expandedAnchorScreenY))
        {
            PositionAnchorAt(expandedAnchorScreenY);
            return;
        }
        ApplyStableAnchor();
    }

    /// <summary>
    /// Visibility changes to content above the anchor shift the anchor just like size changes, so
    /// they schedule the same correction.
    /// </summary>
    private void OnAnchorPrecedingContentVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!layoutTransaction)
        {
            if (expanded) ScheduleExpandedAnchorCorrection();
            else ScheduleStableAnchorCorrection();
        }
    }
}
