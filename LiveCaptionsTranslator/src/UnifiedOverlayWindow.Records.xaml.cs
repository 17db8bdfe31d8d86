/*
 * Routes chat-record, translation and speech-synthesis events into the overlay's two lanes, self
 * and teammate. Each lane has a current caption area, a history collection and a short-lived
 * ephemeral collection. Every handler defers its work through DispatchOverlayUpdate under a key
 * built from the event's session and segment. Inside, it updates the shared OverlayChatItem from
 * FindOrCreateItem and then decides which area shows it. When a caption is placed, a background
 * timer waits for a deadline based on when speech ended and then queues an expiry request;
 * FlushExpiryBatch later applies all queued requests in one layout pass. Per-lane dictionaries
 * keyed by EphemeralKey hold the timers' cancellation sources and deadlines, and revisions, router
 * marks, latestTeammateSpeechEnd and the lifetime and guard objects stop stale events from
 * clearing newer captions.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace LiveCaptionsTranslator
{
    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        // MARK: VIEW UPDATE
        private void OnRecordChanged(ChatRecordChange change)
        {
            // Language filtering runs before routing. A hidden record still has its item created
            // and updated, but the item is checked again after ApplyRecord, and the teammate
            // caption is hidden only if the merged item also fails the policy.
            if (OverlayLanguagePolicy.ShouldHide(change.Record, Translator.Setting.SelfRecognitionLanguage))
            {
                DispatchOverlayUpdate($"language-filter:{change.Record.SessionId}:{change.Record.SegmentId}", () =>
                {
                    var item = FindOrCreateItem(change.Record);
                    item.ApplyRecord(change.Record);
                    if (OverlayLanguagePolicy.ShouldHide(item, Translator.Setting.SelfRecognitionLanguage))
                    {
                        HideTeammateCaption(change.Record.SessionId, change.Record.SegmentId);
                        return;
                    }
                });
                return;
            }

            // Each of the five resolved actions has its own handler. Any other resolved value
            // matches no case, so the change is ignored.
            switch (OverlayRecordChangeRoute.Resolve(change.Kind))
            {
                case OverlayRecordChangeAction.Recognize:
                    OnRecordRecognized(change.Record);
                    break;
                case OverlayRecordChangeAction.CompleteTranslation:
                    OnRecordCompleted(change.Record);
                    break;
                case OverlayRecordChangeAction.RefreshMetadata:
                    OnRecordMetadataUpdated(change.Record);
                    break;
                case OverlayRecordChangeAction.Dismiss:
                    OnRecordDismissed(change.Record);
                    break;
                case OverlayRecordChangeAction.Drop:
                    OnRecordDropped(change.Record);
                    break;
            }
        }

        /// <summary>
        /// Refreshes only the item's fields. Lanes, timers and the current areas are left as they
        /// are.
        /// </summary>
        private void OnRecordMetadataUpdated(ChatRecord record)
        {
            DispatchOverlayUpdate($"record:{record.SessionId}:{record.SegmentId}:metadata", () =>
            {
                FindOrCreateItem(record).ApplyRecord(record);
            });
        }

        /// <summary>
        /// A dismissed record stays in history through the upsert. It leaves its lane's ephemeral
        /// list, loses its hold timer and deadline, and clears the current area only while that
        /// area still shows this exact session and segment.
        /// </summary>
        private void OnRecordDismissed(ChatRecord record)
        {
            DispatchOverlayUpdate($"record:{record.SessionId}:{record.SegmentId}:dismissed", () =>
            {
                UpsertHistoryRecord(record);
                // Here the lane comes from the translation direction alone, while recognition and
                // completion also treat Speaker Self as the self lane.
                var isSelf = record.TranslationDirection == TranslationDirection.SelfToRoomLanguage;
                RemoveEphemeral(isSelf ? SelfEphemeralItems : TeammateEphemeralItems, record.SessionId, record.SegmentId);
                var key = EphemeralKey(record.SessionId, record.SegmentId);
                CancelHoldTimer(isSelf ? selfHoldCancellations : teammateHoldCancellations, key);
                (isSelf ? selfExpiry : teammateExpiry).Remove(key);
                if (isSelf
                    && activeSelfSessionId == record.SessionId
                    && selfCurrentSegmentId == record.SegmentId)
                {
                    ClearSelfCurrent("overlay_dismissed");
                }
                else if (!isSelf
                    && activeTeammateSessionId == record.SessionId
                    && teammateCurrentSegmentId == record.SegmentId)
                {
                    ClearTeammateCurrent();
                }
                // Collections have changed, so the collapsed-mode history visibility is recomputed
                // once at the end.
                ApplyCollapsedHistoryVisibility();
            });
        }

        /// <summary>
        /// Dropping undoes everything a record may hold: the history entry, the ephemeral entry,
        /// the hold timer, the deadline, the record index entry and, if it still owns it, the
        /// current area.
        /// </summary>
        private void OnRecordDropped(ChatRecord record)
        {
            DispatchOverlayUpdate(
                $"record:{record.SessionId}:{record.SegmentId}:dropped", () =>
                {
                    var isSelfLane = record.TranslationDirection
                                   == TranslationDirection.SelfToRoomLanguage;
                    var history = isSelfLane
                                ? SelfHistoryItems : TeammateHistoryItems;
                    var ephemeral = isSelfLane
                                  ? SelfEphemeralItems : TeammateEphemeralItems;
                    // Matches on the session and segment pair, and only the first match is
                    // removed.
                    var historyItem = history.FirstOrDefault(item =>
                        item.SessionId == record.SessionId
                        && item.SegmentId == record.SegmentId);
                    if (historyItem is not null) history.Remove(historyItem);
                    RemoveEphemeral(ephemeral, record.SessionId,
                                    record.SegmentId);

                    var holdKey = EphemeralKey(record.SessionId, record.SegmentId);
                    if (isSelfLane)
                    {
                        CancelHoldTimer(selfHoldCancellations, holdKey);
                        selfExpiry.Remove(holdKey);
                        // Once the index entry is gone, later translation updates for this record
                        // miss the index in OnTranslationSegmentUpdated and only touch the
                        // current-area preview.
                        selfRecordIndex.Remove(record);
                        if (activeSelfSessionId == record.SessionId
                            && selfCurrentSegmentId == record.SegmentId)
                        {
                            ClearSelfCurrent("record_dropped");
                        }
                    }
                    else
                    {
                        CancelHoldTimer(teammateHoldCancellations, holdKey);
                        teammateExpiry.Remove(holdKey);
                        teammateRecordIndex.Remove(record);
                        if (activeTeammateSessionId == record.SessionId
                            && teammateCurrentSegmentId == record.SegmentId)
                        {
                            ClearTeammateCurrent();
                        }
                    }
                    ApplyCollapsedHistoryVisibility();
                });
        }

        private void OnRecordRecognized(ChatRecord record)
        {
            DispatchOverlayUpdate($"record:{record.SessionId}:{record.SegmentId}:recognized", () =>
            {
                // A record belongs to the self lane if either the speaker is Self or the direction
                // is self-to-room. Either test alone is enough.
                var isSelf = record.Speaker == ChatSpeaker.Self
                    || record.TranslationDirection == TranslationDirection.SelfToRoomLanguage;
                if (isSelf)
                    BeginSelfSession(record.SessionId);
                else
                    BeginTeammateSession(record.SessionId);
                var item = FindOrCreateItem(record);
                item.ApplyRecord(record);
                // Screen chat records never occupy the current area. They go straight to history
                // with a hold timer whose display identity uses revision 0.
                if (record.AudioSource == "ScreenChat")
                {
                    EnsureHistoryContains(record, item);
                    ScheduleTeammateMoveToHistory(
                        record.SessionId,
                        record.SegmentId,
                        new OverlayCaptionDisplayIdentity(
                            record.SessionId, record.SegmentId, 0),
                        record.TimestampUtc);
                    return;
                }
                if (isSelf)
                {
                    // While a different self segment holds the current area, a new recognition is
                    // not made pending. For example, with current "s1", a recognition for "s2"
                    // returns here, while a repeat recognition for "s1" becomes pending and is
                    // shown.
                    if (!string.IsNullOrWhiteSpace(selfCurrentSegmentId)
                        && !string.Equals(
                            selfCurrentSegmentId,
                            item.SegmentId,
                            StringComparison.Ordinal))
                    {
                        return;
                    }
                    selfPendingItem = item;
                    if (selfCurrentSegmentId == item.SegmentId)
                        ApplyRecordToSelfCurrent(record);
                    return;
                }
                // A teammate event is late when its timestamp is before the newest speech end seen
                // so far. For example, with latest 10:00:05, a record at 10:00:03 is forced to
                // history, while one at 10:00:07 advances the mark and asks the router. An equal
                // timestamp neither counts as late nor advances the mark.
                var isLateTeammateEvent = record.TimestampUtc < latestTeammateSpeechEnd;
                if (record.TimestampUtc > latestTeammateSpeechEnd)
                    latestTeammateSpeechEnd = record.TimestampUtc;
                var route = isLateTeammateEvent
                    ? OverlayRecordRoute.History
                    : teammateRecordRouter.RouteRecord(record.SegmentId);
                // Order matters here. ScheduleTeammateMoveToHistory writes the deadline into
                // teammateExpiry, and AddEphemeralIfActive returns early unless that deadline
                // exists and is still in the future.
                if (route == OverlayRecordRoute.History)
                {
                    EnsureHistoryContains(record, item);
                    teammateRecordRouter.MarkHistoryDelivered(record.SegmentId);
                    ScheduleTeammateMoveToHistory(
                        record.SessionId, record.SegmentId,
                        new OverlayCaptionDisplayIdentity(
                            record.SessionId, record.SegmentId, 0),
                        record.TimestampUtc);
                    AddEphemeralIfActive(item, TeammateEphemeralItems,
                                         teammateExpiry);
                    // Clearing the pending item stops MoveTeammateSegmentToHistory from adding
                    // this segment to history a second time.
                    if (teammatePendingItem?.SegmentId == record.SegmentId)
                        teammatePendingItem = null;
                    if (!expanded) ScrollToLatest();
                    return;
                }
                // On the current route this segment takes over the teammate current area. Using
                // Math.Max means the stored revision never goes backwards.
                teammateCurrentSegmentId = record.SegmentId;
                teammateCurrentRevision = Math.Max(
                    teammateCurrentRevision, record.Revision);
                teammatePendingItem = item;
                ApplyRecordToTeammateCurrent(record);
                // The guard's display identity travels with the timer, so ExpireTeammateItemCore
                // can later ask whether this showing may still clear the current area.
                var teammateDisplay = teammateCaptionExpiryGuard.Show(
                    record.SessionId, record.SegmentId);
                ScheduleTeammateMoveToHistory(
                    record.SessionId, record.SegmentId,
                    teammateDisplay,
                    record.TimestampUtc);
            });
        }

        private void OnRecordCompleted(ChatRecord record)
        {
            DispatchOverlayUpdate($"record:{record.SessionId}:{record.SegmentId}:completed", () =>
            {
                var item = FindOrCreateItem(record);
                item.ApplyRecord(record);
                // Screen chat completions skip the current area, as in recognition. Only
                // passthrough or failed results go to the ephemeral list here.
                if (record.AudioSource == "ScreenChat")
                {
                    EnsureHistoryContains(record, item);
                    ScheduleTeammateMoveToHistory(
                        record.SessionId,
                        record.SegmentId,
                        new OverlayCaptionDisplayIdentity(
                            record.SessionId, record.SegmentId, 0),
                        record.TimestampUtc);
                    if (record.TranslationStatus is ChatTranslationStatus.ChinesePassthrough or ChatTranslationStatus.Failed)
                        AddEphemeralIfActive(item, TeammateEphemeralItems, teammateExpiry);
                    ApplyCollapsedHistoryVisibility();
                    if (!expanded) ScrollToLatest();
                    return;
                }
                if (record.Speaker == ChatSpeaker.Self
                    || record.TranslationDirection == TranslationDirection.SelfToRoomLanguage)
                {
                    // A self completion is shown only while the current area still shows the same
                    // session and segment.
                    if (activeSelfSessionId == record.SessionId
                        && selfCurrentSegmentId == record.SegmentId)
                    {
                        // Older revisions are logged and ignored. For example, with current
                        // revision 3, a completion at revision 2 returns here, while revision 3 or
                        // 4 is applied.
                        if (record.Revision < selfCurrentRevision)
                        {
                            DiagnosticLog.Info(
                                "overlay-lifetime",
                                $"忽略过期自己翻译事件；原因=stale_revision;" +
                                $"session={record.SessionId};" +
                                $"segment={record.SegmentId};" +
                                $"revision={record.Revision};" +
                                $"current={selfCurrentRevision}");
                            return;
                        }
                        selfCurrentRevision = Math.Max(
                            selfCurrentRevision, record.Revision);
                        selfPendingItem = item;
                        ApplyRecordToSelfCurrent(record);
                        // The hold starts from the record's speech end and carries the merged
                        // revision, so the lifetime object can match the later expiry against this
                        // showing.
                        ScheduleSelfMoveToHistory(
                            record.SessionId, record.SegmentId,
                            selfCurrentRevision, record.TimestampUtc);
                        return;
                    }
                    // A completion for a segment that is not current is kept as the pending item
                    // but is not displayed.
                    selfPendingItem = item;
                    DiagnosticLog.Info(
                        "overlay-lifetime",
                        $"忽略过期自己翻译事件；原因=stale_translation;" +
                        $"session={record.SessionId};" +
                        $"segment={record.SegmentId};" +
                        $"revision={record.Revision}");
                    return;
                }
                // The teammate current area is refreshed if it shows this segment, and routing
                // then continues below.
                if (activeTeammateSessionId == record.SessionId
                    && teammateCurrentSegmentId == record.SegmentId)
                    ApplyRecordToTeammateCurrent(record);
                // An item already in teammate history needs no further placement.
                if (TeammateHistoryItems.Contains(item))
                    return;
                // Completions from a session other than the active one only go into history, with
                // no timer and no ephemeral entry.
                if (activeTeammateSessionId != record.SessionId)
                {
                    EnsureHistoryContains(record, item);
                    return;
                }
                var route = record.TimestampUtc < latestTeammateSpeechEnd
                    ? OverlayRecordRoute.History
                    : teammateRecordRouter.RouteRecord(record.SegmentId);
                // On the current route the completion is shown and then moved at once.
                // MoveTeammateSegmentToHistory adds the pending item to history and clears the
                // current area, because teammateCurrentSegmentId was just set to this segment.
                if (route == OverlayRecordRoute.Current)
                {
                    teammateCurrentSegmentId = record.SegmentId;
                    teammateCurrentRevision = Math.Max(
                        teammateCurrentRevision, record.Revision);
                    teammatePendingItem = item;
                    ApplyRecordToTeammateCurrent(record);
                    MoveTeammateSegmentToHistory(record.SessionId, record.SegmentId);
                    return;
                }
                // The history route matches the one in recognition, including the required order
                // of scheduling before AddEphemeralIfActive.
                EnsureHistoryContains(record, item);
                teammateRecordRouter.MarkHistoryDelivered(record.SegmentId);
                ScheduleTeammateMoveToHistory(
                    record.SessionId, record.SegmentId,
                    new OverlayCaptionDisplayIdentity(
                        record.SessionId, record.SegmentId, 0),
                    record.TimestampUtc);
                AddEphemeralIfActive(item, TeammateEphemeralItems, teammateExpiry);
                if (!expanded) ScrollToLatest();
            });
        }

        private void OnTranslationSegmentUpdated(TranslationUpdate update)
        {
            DispatchOverlayUpdate("translation:" + update.LiveKey, () =>
            {
                // For teammate updates, the overlay state's current teammate record is checked
                // first. If it is the same session and segment, has a revision at or above the
                // update's source revision (for example record 5 against source 4), and fails the
                // language policy, the caption is hidden and the update is dropped.
                if (update.Direction != TranslationDirection.SelfToRoomLanguage)
                {
                    var teammateRecord = Translator.OverlayState.Current(
                        RecognitionChannel.Teammate);
                    if (teammateRecord is not null
                        && teammateRecord.SessionId == update.SessionId
                        && teammateRecord.Id == update.SegmentId
                        && teammateRecord.Revision >= update.SourceRevision
                        && OverlayLanguagePolicy.ShouldHide(
                            teammateRecord,
                            Translator.Setting.SelfRecognitionLanguage))
                    {
                        HideTeammateCaption(update.SessionId, update.SegmentId);
                        return;
                    }
                }
                var index = update.Direction == TranslationDirection.SelfToRoomLanguage
                    ? selfRecordIndex : teammateRecordIndex;
                // Without an indexed item, the update can only feed the current-area preview.
                if (!index.TryGet(update, out var item) || item is null)
                {
                    ApplyPreviewTranslationToCurrent(update);
                    return;
                }
                // When ApplyTranslation returns false the item was not changed, and nothing else
                // is touched.
                if (!item.ApplyTranslation(update)) return;
                if (OverlayLanguagePolicy.ShouldHide(
                        item, Translator.Setting.SelfRecognitionLanguage))
                {
                    HideTeammateCaption(item.SessionId, item.SegmentId);
                    return;
                }
                if (update.Direction != TranslationDirection.SelfToRoomLanguage
                    && update.IsSuccess
                    && item.Speaker != ChatSpeaker.Self)
                {
                    // Items with RecordId 0 are not added to history here. These are the same
                    // unpersisted items that ExpireTeammateItemCore removes from history.
                    if (item.RecordId == 0) return;
                    AddHistoryItem(item, TeammateHistoryItems, teammateRecordIndex);
                    AddEphemeralIfActive(item, TeammateEphemeralItems, teammateExpiry);
                    if (!expanded) ScrollToLatest();
                }
                // Every update that gets this far, self or teammate, also refreshes the
                // current-area preview.
                ApplyPreviewTranslationToCurrent(update);
            });
        }

        private void OnTtsTelemetryChanged(TtsTelemetry telemetry)
        {
            DispatchOverlayUpdate($"tts:{telemetry.LiveKey}", () =>
            {
                // Telemetry counts only for the self segment now shown. A blank LiveKey is treated
                // as applying to it, and any other key must match exactly.
                var currentKey = ChatRecordIdentity.LiveKey(activeSelfSessionId, selfCurrentSegmentId);
                if (!string.IsNullOrWhiteSpace(telemetry.LiveKey)
                    && !string.Equals(telemetry.LiveKey, currentKey, StringComparison.Ordinal))
                {
                    return;
                }
                // States not listed keep whatever status text is already shown.
                SelfCurrentStateText.Text = telemetry.State switch
                {
                    TtsRunState.Generating => "语音生成中",
                    TtsRunState.Previewing => "正在耳机试听",
                    TtsRunState.Ready => TtsSendReadyText(),
                    TtsRunState.Sending => "正在发送",
                    TtsRunState.Error => TtsOverlayStatusPresenter.ErrorLabel(telemetry),
                    _ => SelfCurrentStateText.Text
                };
            });
        }

        private void OnTtsEligibilityChanged(TtsSendEligibility eligibility)
        {
            DispatchOverlayUpdate($"tts-eligibility:{eligibility.LiveKey}", () =>
            {
                // Unlike telemetry, eligibility needs an exact key match. A blank key matches only
                // if the current key is also blank.
                var currentKey = ChatRecordIdentity.LiveKey(activeSelfSessionId, selfCurrentSegmentId);
                if (!string.Equals(eligibility.LiveKey, currentKey, StringComparison.Ordinal))
                    return;
                if (!eligibility.IsEligible)
                {
                    // Losing eligibility leaves the current progress text alone
                    // unless recognition has stopped.
                    if (!Translator.RecognitionController.IsRunning)
                        SelfCurrentStateText.Text =
                            IdleStateText(RecognitionChannel.Self);
                    return;
                }
                SelfCurrentStateText.Text = TtsSendReadyText();
                // The lifetime object is told when the current revision became sendable, stamped
                // with the present time.
                selfCaptionLifetime.ObserveTtsEligibility(
                    new CaptionDisplayIdentity(
                        activeSelfSessionId,
                        selfCurrentSegmentId,
                        selfCurrentRevision),
                    DateTimeOffset.UtcNow);
            });
        }

        /// <summary>
        /// Builds the send hint from configured hotkeys. With no room hotkey it names only the
        /// teammate hotkey; otherwise it names both.
        /// </summary>
        private static string TtsSendReadyText()
        {
            var teammate = DisplayShortcut(Translator.Setting.TtsSendHotkey);
            var room = Translator.Setting.TtsRoomSendHotkey;
            return string.IsNullOrWhiteSpace(room) ? $"{teammate}可发送队友" : $"队友 {teammate} / 房间 {DisplayShortcut(room!)}";
        }

        // MARK: LANE UPDATE
        private void ApplyRecordToTeammateCurrent(ChatRecord record)
        {
            // Only terminal statuses replace the caption texts. Any other status changes just the
            // state text and leaves the previous text visible.
            switch (record.TranslationStatus)
            {
                case ChatTranslationStatus.Completed:
                case ChatTranslationStatus.ChinesePassthrough:
                case ChatTranslationStatus.Failed:
                    // Passthrough puts the source text in the translated slot and empties the
                    // original slot, so the same text is not shown twice.
                    var isPassthrough = record.TranslationStatus == ChatTranslationStatus.ChinesePassthrough;
                    TeammateCurrentOriginalText.Text = isPassthrough ? "" : record.SourceText;
                    TeammateCurrentTranslatedText.Text = isPassthrough ? record.SourceText : record.TranslatedText;
                    TeammateCurrentPronunciationText.Text = record.PronunciationText;
                    TeammateCurrentStateText.Text = record.TranslationStatus switch
                    {
                        ChatTranslationStatus.Completed => "翻译完成",
                        ChatTranslationStatus.ChinesePassthrough => "",
                        ChatTranslationStatus.Failed => "翻译失败",
                        _ => "正在翻译"
                    };
                    break;
                default:
                    TeammateCurrentStateText.Text = "正在翻译";
                    break;
            }
            RefreshCurrentLaneVisibility();
        }

        private void ApplyRecordToSelfCurrent(ChatRecord record)
        {
            switch (record.TranslationStatus)
            {
                case ChatTranslationStatus.Completed:
                case ChatTranslationStatus.ChinesePassthrough:
                case ChatTranslationStatus.Failed:
                    // Terminal statuses fill the self lane the same way as the teammate lane,
                    // including the passthrough swap.
                    var isPassthrough = record.TranslationStatus == ChatTranslationStatus.ChinesePassthrough;
                    SelfCurrentOriginalText.Text = isPassthrough ? "" : record.SourceText;
                    SelfCurrentTranslatedText.Text = isPassthrough ? record.SourceText : record.TranslatedText;
                    SelfCurrentPronunciationText.Text = record.PronunciationText;
                    // Keep speech synthesis progress visible while it still
                    // belongs to the now-current record.
                    var currentRecordKey = ChatRecordIdentity.LiveKey(
                        record.SessionId,
                        record.SegmentId);
                    // The status text is overwritten only when the current speech synthesis
                    // telemetry does not claim this record.
                    if (!TtsOverlayStatusPresenter.ShouldPreserveForRecord(
                            Translator.CurrentTtsTelemetry,
                            currentRecordKey))
                    {
                        SelfCurrentStateText.Text = record.TranslationStatus switch
                        {
                            ChatTranslationStatus.Completed => "翻译完成",
                            ChatTranslationStatus.ChinesePassthrough => "",
                            ChatTranslationStatus.Failed => "翻译失败",
                            _ => "正在翻译"
                        };
                    }
                    break;
                default:
                    SelfCurrentStateText.Text = "正在翻译";
                    break;
            }
            RefreshCurrentLaneVisibility();
        }

        private void ScheduleTeammateMoveToHistory(
            string sessionId,
            string segmentId,
            OverlayCaptionDisplayIdentity display,
            DateTimeOffset speechEndedAt)
        {
            // Any earlier timer for the same segment is cancelled and replaced, so rescheduling
            // restarts the hold from the new deadline.
            var key = EphemeralKey(sessionId, segmentId);
            CancelHoldTimer(teammateHoldCancellations, key);
            var source = new CancellationTokenSource();
            teammateHoldCancellations[key] = source;
            var holdTime = TimeSpan.FromMilliseconds(Translator.Setting.TeammateCurrentHoldMs);
            // The deadline is derived from when speech ended, not from now, and the remaining wait
            // is measured against the clock at run time. A deadline already in the past skips the
            // delay.
            var deadline = CaptionSpeechDeadline.At(speechEndedAt, holdTime);
            teammateExpiry[key] = deadline;
            _ = Task.Run(async () =>
            {
                try
                {
                    var remaining = deadline - DateTimeOffset.UtcNow;
                    if (remaining > TimeSpan.Zero)
                        await Task.Delay(remaining, source.Token).ConfigureAwait(false);
                    // The cancellation check also covers the case where no delay was awaited, or a
                    // cancel landed just after the delay finished.
                    if (!source.IsCancellationRequested) QueueTeammateExpiry(display);
                }
                catch (OperationCanceledException) { }
            });
        }

        private void ScheduleSelfMoveToHistory(
            string sessionId,
            string segmentId,
            long revision,
            DateTimeOffset speechEndedAt)
        {
            var key = EphemeralKey(sessionId, segmentId);
            CancelHoldTimer(selfHoldCancellations, key);
            var source = new CancellationTokenSource();
            selfHoldCancellations[key] = source;
            var holdTime = TimeSpan.FromMilliseconds(
                Translator.Setting.SelfCurrentHoldMs);
            var identity = new CaptionDisplayIdentity(
                sessionId, segmentId, revision);
            var deadline = CaptionSpeechDeadline.At(speechEndedAt, holdTime);
            // The generation returned by the lifetime object is passed to the expiry request, so
            // ExpireSelfItemCore can tell whether a newer showing has taken over this caption.
            var generation = selfCaptionLifetime.ShowTerminalTranslation(
                identity, speechEndedAt, holdTime);
            selfExpiry[key] = deadline;
            _ = Task.Run(async () =>
            {
                try
                {
                    var remaining = deadline - DateTimeOffset.UtcNow;
                    if (remaining > TimeSpan.Zero)
                        await Task.Delay(remaining, source.Token).ConfigureAwait(false);
                    if (!source.IsCancellationRequested)
                        QueueSelfExpiry(identity, generation);
                }
                catch (OperationCanceledException) { }
            });
        }

        private static string EphemeralKey(string sessionId, string segmentId)
            => $"{sessionId}\u001F{segmentId}";

        private static void CancelHoldTimer(
            Dictionary<string, CancellationTokenSource> timers,
            string key)
        {
            // Does nothing for an unknown key. The entry is removed before cancelling, so the map
            // never holds a disposed source.
            if (!timers.Remove(key, out var source)) return;
            source.Cancel();
            source.Dispose();
        }

        private void QueueTeammateExpiry(
            OverlayCaptionDisplayIdentity display)
        {
            // Keyed per segment, so repeated requests for one segment before a flush collapse into
            // the latest one.
            pendingTeammateExpiry[
                EphemeralKey(display.SessionId, display.SegmentId)] = display;
            expiryBatchTimer.Start();
        }

        private void QueueSelfExpiry(
            CaptionDisplayIdentity identity,
            long generation)
        {
            pendingSelfExpiry[
                EphemeralKey(identity.SessionId, identity.SegmentId)] =
                new SelfCaptionExpiryRequest(identity, generation);
            expiryBatchTimer.Start();
        }

        private void FlushExpiryBatch()
        {
            expiryBatchTimer.Stop();
            // Both queues are snapshotted and cleared before processing, so the loops do not
            // iterate the dictionaries being emptied.
            var teammateRequests = pendingTeammateExpiry.Values.ToArray();
            var selfRequests = pendingSelfExpiry.Values.ToArray();
            pendingTeammateExpiry.Clear();
            pendingSelfExpiry.Clear();
            // The layout-transaction flag suppresses per-item visibility refreshes, and finally
            // resets it even if an expiry throws. One refresh and layout pass then follow for the
            // whole batch.
            layoutTransaction = true;
            try
            {
                foreach (var display in teammateRequests)
                    ExpireTeammateItemCore(display, refreshLayout: false);
                foreach (var request in selfRequests)
                    ExpireSelfItemCore(request, refreshLayout: false);
            }
            finally
            {
                layoutTransaction = false;
            }
            ApplyCollapsedHistoryVisibility();
            UpdateLayout();
            // In collapsed mode the anchor is reapplied after layout so the window position stays
            // steady while items disappear.
            if (!expanded) ApplyStableAnchor();
        }

        private void ExpireTeammateItemCore(
            OverlayCaptionDisplayIdentity display,
            bool refreshLayout = true)
        {
            var sessionId = display.SessionId;
            var segmentId = display.SegmentId;
            var key = EphemeralKey(sessionId, segmentId);
            CancelHoldTimer(teammateHoldCancellations, key);
            teammateExpiry.Remove(key);
            RemoveEphemeral(TeammateEphemeralItems, sessionId, segmentId);
            // Only unpersisted history items (RecordId 0) are removed on expiry. Persisted ones
            // stay in history.
            var historyItem = TeammateHistoryItems.FirstOrDefault(item =>
                item.RecordId == 0
                && item.SessionId == sessionId
                && item.SegmentId == segmentId);
            if (historyItem is not null) TeammateHistoryItems.Remove(historyItem);
            teammateRecordIndex.RemoveUnpersisted(sessionId, segmentId);
            // The current area is cleared only if the guard still accepts this display identity
            // and the area still shows this segment, so an older timer cannot clear a newer
            // caption.
            if (teammateCaptionExpiryGuard.CanExpire(display)
                && activeTeammateSessionId == sessionId
                && teammateCurrentSegmentId == segmentId)
            {
                ClearTeammateCurrent();
            }
            // Called from a flush with refreshLayout false. The layout-transaction flag also
            // blocks the refresh while a batch is running.
            if (refreshLayout && !layoutTransaction) ApplyCollapsedHistoryVisibility();
        }

        private void ExpireSelfItemCore(
            SelfCaptionExpiryRequest request,
            bool refreshLayout = true)
        {
            var sessionId = request.Identity.SessionId;
            var segmentId = request.Identity.SegmentId;
            var key = EphemeralKey(sessionId, segmentId);
            CancelHoldTimer(selfHoldCancellations, key);
            selfExpiry.Remove(key);
            RemoveEphemeral(SelfEphemeralItems, sessionId, segmentId);
            var now = DateTimeOffset.UtcNow;
            // The lifetime object decides, using the generation and the present time, whether this
            // request still owns the self caption.
            if (selfCaptionLifetime.CanExpire(request.Identity,
                    request.Generation, now)
                && activeSelfSessionId == sessionId
                && selfCurrentSegmentId == segmentId)
            {
                ClearSelfCurrent("hold_expired");
            }
            if (refreshLayout && !layoutTransaction)
                ApplyCollapsedHistoryVisibility();
        }

        private static void RemoveEphemeral(ObservableCollection<OverlayChatItem> items,
            string sessionId, string segmentId)
        {
            // Matches on session and segment and removes only the first match.
            var item = items.FirstOrDefault(existing => existing.SessionId == sessionId && existing.SegmentId == segmentId);
            if (item is not null) items.Remove(item);
        }

        private void AddEphemeralIfActive(
            OverlayChatItem item,
            ObservableCollection<OverlayChatItem> items,
            Dictionary<string, DateTimeOffset> expiry)
        {
            // Only non-self items qualify: completed, passthrough, translating with non-blank
            // text, or showing the untranslated original.
            var eligible = item.Speaker != ChatSpeaker.Self && (item.TranslationStatus == ChatTranslationStatus.Completed
                || item.TranslationStatus == ChatTranslationStatus.ChinesePassthrough
                || (item.TranslationStatus == ChatTranslationStatus.Translating
                    && !string.IsNullOrWhiteSpace(item.TranslatedText))
                || item.ShowsUntranslatedOriginal);
            if (!eligible) return;
            var key = EphemeralKey(item.SessionId, item.SegmentId);
            // The item must also pass the language policy, have a deadline in the map that is
            // still in the future, and not already be listed under the same PersistentKey.
            if (OverlayLanguagePolicy.ShouldHide(item,
                    Translator.Setting.SelfRecognitionLanguage)
                || !expiry.TryGetValue(key, out var itemExpiresAt)
                || itemExpiresAt <= DateTimeOffset.UtcNow
                || items.Any(existing => existing.PersistentKey == item.PersistentKey)) return;
            // A completed self item belongs only in SelfHistoryItems.
            if (ReferenceEquals(items, SelfEphemeralItems)) return;
            // The item is inserted at its chronological position, oldest first. The teammate list
            // is then trimmed from the front; for example, with a maximum of 3 and 3 items
            // present, inserting a fourth removes the item at index 0.
            var index = OverlayHistoryOrdering.GetInsertIndex(items, item, newestFirst: false);
            items.Insert(index, item);
            if (ReferenceEquals(items, TeammateEphemeralItems))
            {
                while (items.Count > RecentSubtitleMaxCount) items.RemoveAt(0);
            }
            ApplyCollapsedHistoryVisibility();
        }

        private void MoveTeammateCurrentToHistory()
        {
            MoveTeammateSegmentToHistory(activeTeammateSessionId, teammateCurrentSegmentId);
        }

        private void MoveTeammateSegmentToHistory(
            string sessionId,
            string segmentId)
        {
            // Only a pending item for this exact session and segment is added to history and
            // marked delivered. Otherwise the router just records that the current segment moved.
            if (teammatePendingItem is not null
                && teammatePendingItem.SessionId == sessionId
                && teammatePendingItem.SegmentId == segmentId)
            {
                AddHistoryItem(teammatePendingItem, TeammateHistoryItems, teammateRecordIndex);
                AddEphemeralIfActive(teammatePendingItem, TeammateEphemeralItems, teammateExpiry);
                teammateRecordRouter.MarkCurrentMoved(segmentId);
                teammateRecordRouter.MarkHistoryDelivered(segmentId);
                teammatePendingItem = null;
                if (!expanded) ScrollToLatest();
            }
            else
            {
                teammateRecordRouter.MarkCurrentMoved(segmentId);
            }
            // Release the shared slot only when the expiring segment still
            // owns it. A later recognition may have already superseded it.
            if (teammateCurrentSegmentId == segmentId) ClearTeammateCurrent();
        }

        /// <summary>
        /// Self captions are not added to history on this path. The pending item is discarded and
        /// the current area is cleared with the "new_segment" reason.
        /// </summary>
        private void MoveSelfCurrentToHistory()
        {
            selfPendingItem = null;
            ClearSelfCurrent("new_segment");
        }
    }

}
