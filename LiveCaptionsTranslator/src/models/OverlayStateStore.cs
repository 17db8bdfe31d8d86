/*
 * Holds the latest overlay state in memory: the newest caption segment per channel, the live chat
 * records, and one UI state per recognition lane (Self or Teammate). Each Apply overload takes one
 * kind of input (caption segment, record change, translation update, recognition telemetry or TTS
 * telemetry) and picks the lane it belongs to. It then overwrites that lane's state with a phase
 * derived from the input and a UtcNow timestamp, and raises Changed. Changed is invoked
 * synchronously only after the dictionaries are written, so handlers that query the store see the
 * new state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Apply sets exactly the payload that matches Kind; the other payload properties stay null.
    /// </summary>
    public sealed record OverlayStateChange(
        OverlayStateChangeKind Kind,
        CaptionSegment? Segment = null,
        ChatRecordChange? RecordChange = null,
        TranslationUpdate? Translation = null,
        RecognitionTelemetry? RecognitionTelemetry = null,
        TtsTelemetry? TtsTelemetry = null);

    public sealed class OverlayStateStore
    {
        /// <summary>
        /// Keyed by ChatRecordIdentity.LiveKey over session and segment id; holds only records that
        /// have not been dismissed or dropped.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChatRecord> records = new();
        private readonly ConcurrentDictionary<RecognitionChannel, CaptionSegment> current = new();
        private readonly ConcurrentDictionary<RecognitionChannel, RecognitionLaneUiState> laneStates = new();
        public event Action<OverlayStateChange>? Changed;

        /// <summary>
        /// Copies the values into a new array, so a collection already returned does not change on
        /// later Apply calls.
        /// </summary>
        public IReadOnlyCollection<ChatRecord> Records => records.Values.ToArray();

        public CaptionSegment? Current(RecognitionChannel channel) =>
            current.TryGetValue(channel, out CaptionSegment? segment) ? segment : null;

        /// <summary>
        /// An unseen channel yields a fresh Disabled state with empty ids and message; it is
        /// returned but not stored.
        /// </summary>
        public RecognitionLaneUiState LaneState(RecognitionChannel channel) =>
            laneStates.TryGetValue(channel, out RecognitionLaneUiState? state)
                ? state
                : new RecognitionLaneUiState(channel, RecognitionLanePhase.Disabled, "", "", "", DateTimeOffset.UtcNow);

        public void Apply(CaptionSegment segment)
        {
            // Any speaker other than Self is treated as the Teammate lane.
            RecognitionChannel channel = segment.Speaker == SpeakerRole.Self
                ? RecognitionChannel.Self
                : RecognitionChannel.Teammate;
            // Stale revisions are ignored: if the stored segment has the same session and id with
            // revision 3, an incoming revision 2 keeps the old one, while revision 3 or higher, or
            // a different id or session, replaces it. The lane state and the event below still use
            // the incoming segment.
            current.AddOrUpdate(channel, segment, (_, old) =>
                segment.SessionId == old.SessionId && segment.Id == old.Id && segment.Revision < old.Revision
                    ? old
                    : segment);
            laneStates[channel] = new RecognitionLaneUiState(
                channel,
                segment.IsFinal ? RecognitionLanePhase.Recognizing : RecognitionLanePhase.Speaking,
                segment.SessionId,
                segment.Id,
                "",
                DateTimeOffset.UtcNow);
            Changed?.Invoke(new OverlayStateChange(OverlayStateChangeKind.Recognition, Segment: segment));
        }

        public void Apply(ChatRecordChange change)
        {
            string key = ChatRecordIdentity.LiveKey(change.Record.SessionId, change.Record.SegmentId);
            // Dismissed or dropped changes remove the entry; every other kind inserts or replaces
            // it by key, so repeated changes for one segment leave only the latest record.
            if (change.Kind is ChatRecordChangeKind.OverlayDismissed or ChatRecordChangeKind.Dropped)
            {
                records.TryRemove(key, out _);
            }
            else
            {
                records[key] = change.Record;
            }
            RecognitionChannel channel = change.Record.Speaker == ChatSpeaker.Self
                ? RecognitionChannel.Self
                : RecognitionChannel.Teammate;
            // Recognized maps to Translating, removals to Waiting, and any other kind to
            // Completed; the message is cleared.
            laneStates[channel] = new RecognitionLaneUiState(
                channel,
                change.Kind switch
                {
                    ChatRecordChangeKind.Recognized => RecognitionLanePhase.Translating,
                    ChatRecordChangeKind.OverlayDismissed or ChatRecordChangeKind.Dropped =>
                        RecognitionLanePhase.Waiting,
                    _ => RecognitionLanePhase.Completed
                },
                change.Record.SessionId,
                change.Record.SegmentId,
                "",
                DateTimeOffset.UtcNow);
            Changed?.Invoke(new OverlayStateChange(OverlayStateChangeKind.Record, RecordChange: change));
        }

        public void Apply(TranslationUpdate update)
        {
            // Only SelfToRoomLanguage maps to Self; every other direction goes to Teammate.
            RecognitionChannel channel = update.Direction == TranslationDirection.SelfToRoomLanguage
                ? RecognitionChannel.Self
                : RecognitionChannel.Teammate;
            // An error takes precedence over IsFinal, so a final update with an error still shows
            // TranslationFailed; a null error message becomes an empty string.
            laneStates[channel] = new RecognitionLaneUiState(
                channel,
                update.Error == TranslationError.None
                    ? update.IsFinal ? RecognitionLanePhase.Completed : RecognitionLanePhase.Translating
                    : RecognitionLanePhase.TranslationFailed,
                update.SessionId,
                update.SegmentId,
                update.ErrorMessage ?? "",
                DateTimeOffset.UtcNow);
            Changed?.Invoke(new OverlayStateChange(OverlayStateChangeKind.Translation, Translation: update));
        }

        public void Apply(RecognitionTelemetry telemetry)
        {
            // Session and segment ids are cleared because telemetry is not tied to a segment.
            // Loading with ReconnectCount 1 gives Reconnecting, while ReconnectCount 0 gives
            // Waiting.
            laneStates[telemetry.Channel] = new RecognitionLaneUiState(
                telemetry.Channel,
                telemetry.State switch
                {
                    RecognitionRunState.Stopped => RecognitionLanePhase.Disabled,
                    RecognitionRunState.Loading => telemetry.ReconnectCount > 0
                        ? RecognitionLanePhase.Reconnecting
                        : RecognitionLanePhase.Waiting,
                    RecognitionRunState.Listening => RecognitionLanePhase.Waiting,
                    RecognitionRunState.VoiceDetected => RecognitionLanePhase.Speaking,
                    RecognitionRunState.Recognizing => RecognitionLanePhase.Recognizing,
                    RecognitionRunState.Error => RecognitionLanePhase.RecognitionFailed,
                    _ => RecognitionLanePhase.Waiting
                },
                "",
                "",
                telemetry.Message,
                DateTimeOffset.UtcNow);
            Changed?.Invoke(new OverlayStateChange(
                OverlayStateChangeKind.RecognitionTelemetry,
                RecognitionTelemetry: telemetry));
        }

        public void Apply(TtsTelemetry telemetry)
        {
            // TTS only affects the Self lane and keeps its session and segment ids. If no Self
            // state exists yet, the default Disabled state is the base, and that state is stored
            // here. Unmapped TTS states keep the existing phase, but the message and timestamp are
            // still replaced.
            RecognitionLaneUiState existing = LaneState(RecognitionChannel.Self);
            laneStates[RecognitionChannel.Self] = existing with
            {
                Phase = telemetry.State switch
                {
                    TtsRunState.Generating => RecognitionLanePhase.GeneratingSpeech,
                    TtsRunState.Ready => RecognitionLanePhase.ReadyToSend,
                    TtsRunState.Error => RecognitionLanePhase.TranslationFailed,
                    _ => existing.Phase
                },
                Message = telemetry.Message,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            Changed?.Invoke(new OverlayStateChange(
                OverlayStateChangeKind.TtsTelemetry,
                TtsTelemetry: telemetry));
        }
    }
}
