/*
 * Cuts a stream of audio frames into utterances. Each frame enters a rolling pre-roll window and a
 * local speech-activity observer. Once speech is confirmed, an utterance opens with the recent
 * pre-roll frames and then grows frame by frame. Local silence, a maximum duration or the end of
 * input seals it. A sequence watermark shared by sealing, resuming and restoring keeps frames
 * already owned by an utterance from being taken again. Small static policies decide when a queued
 * utterance is too old, which pending task to handle next, and which failure messages mean the
 * audio should be dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public sealed class DemandDrivenUtteranceBuffer {
    static readonly TimeSpan DefaultPreRoll = TimeSpan.FromMilliseconds(1200);
    static readonly TimeSpan DefaultMaximumUtterance = TimeSpan.FromSeconds(30);
    readonly TimeSpan preRoll;
    readonly TimeSpan maximumUtteranceDuration;
    readonly bool enableMaximumBoundary;
    readonly LinkedList<AudioFrame> rollingFrames = [];
    readonly LocalSpeechActivityObserver activity;
    DemandDrivenUtterance? active;
    /// <summary>
    /// Highest frame sequence already owned by a sealed or resumed utterance; Observe ignores
    /// frames at or below it, and pre-roll is filtered by it so a new utterance never repeats the
    /// previous one's audio.
    /// </summary>
    long lastSealedSequence;

    public DemandDrivenUtteranceBuffer(string sensitivity = LocalSpeechActivityObserver.StandardSensitivity, TimeSpan? preRoll = null, TimeSpan? confirmation = null, TimeSpan? endSilence = null,
                                       TimeSpan? maximumUtteranceDuration = null, bool enableMaximumBoundary = true) {
        this.preRoll = preRoll ?? DefaultPreRoll;
        this.maximumUtteranceDuration = maximumUtteranceDuration ?? DefaultMaximumUtterance;
        if (this.preRoll < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(preRoll));
        if (this.maximumUtteranceDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maximumUtteranceDuration));
        this.enableMaximumBoundary = enableMaximumBoundary;
        activity = new LocalSpeechActivityObserver(sensitivity, confirmation ?? TimeSpan.FromMilliseconds(80), endSilence ?? TimeSpan.FromMilliseconds(1000));
    }

    public DemandDrivenBufferUpdate Observe(AudioFrame frame) {
        // Replayed or already-consumed frames produce an empty update with a default observation
        // and touch neither the rolling buffer nor the observer.
        if (frame.Sequence <= lastSealedSequence)
            return new DemandDrivenBufferUpdate(null, null, default);
        AddToRollingBuffer(frame);
        var speech = activity.Observe(frame);
        DemandDrivenUtterance? started = null;
        DemandDrivenUtterance? ended = null;
        if (speech.SpeechStarted && active is null) {
            // The rolling buffer already holds the current frame, so the triggering frame is part
            // of the pre-roll; the clock starts when the candidate first became audible, or at
            // this frame's capture time if the observer gives none.
            var preRollFrames = rollingFrames.Where(value => value.Sequence > lastSealedSequence).ToArray();
            active = new DemandDrivenUtterance(preRollFrames) {
                InteractionClock = CaptionInteractionClock.FromAudioStart(speech.SpeechStartedAt ?? frame.CapturedAt)
            };
            started = active;
        } else if (active is not null) {
            active.Append(frame);
        }
        // Elapsed counts pre-roll frames too, so with the default 1.2 s pre-roll and 30 s cap a
        // forced boundary can come after roughly 28.8 s of audio past the start.
        if (active is not null && (speech.SpeechEnded || enableMaximumBoundary && active.Elapsed >= maximumUtteranceDuration)) {
            // After a forced cut the observer still thinks speech is ongoing; re-arming makes it
            // require fresh confirmation, otherwise it would never report another SpeechStarted.
            if (!speech.SpeechEnded && active.Elapsed >= maximumUtteranceDuration)
                activity.ReArmAfterForcedBoundary();
            ended = SealActive(speech.SpeechEnded ? "local_silence" : "maximum_duration");
        }
        return new DemandDrivenBufferUpdate(started, ended, speech);
    }

    public DemandDrivenUtterance? CompleteInput() => active is null ? null : SealActive("input_completed");

    /// <summary>
    /// Acts only on the exact active instance, returning false for any other. Clearing the rolling
    /// frames keeps discarded audio out of the next utterance's pre-roll.
    /// </summary>
    public bool Discard(DemandDrivenUtterance utterance, string reason) {
        ArgumentNullException.ThrowIfNull(utterance);
        if (!ReferenceEquals(active, utterance))
            return false;
        SealActive(reason);
        rollingFrames.Clear();
        activity.ReArmAfterForcedBoundary();
        return true;
    }

    /// <summary>
    /// Moving the watermark to the resumed utterance's last frame makes Observe drop frames it
    /// already holds, and the observer is put straight into speaking so the next long silence ends
    /// it.
    /// </summary>
    public DemandDrivenUtterance Resume(DemandDrivenUtterance interrupted) {
        ArgumentNullException.ThrowIfNull(interrupted);
        if (interrupted.IsSealed)
            throw new ArgumentException("A sealed utterance cannot be resumed.", nameof(interrupted));
        active = interrupted.Clone();
        lastSealedSequence = Math.Max(lastSealedSequence, active.LastSequence);
        activity.ResumeSpeaking();
        return active;
    }

    /// <summary>
    /// Clones every item; among unsealed ones, all but the last are sealed as reconnect_recovery
    /// and the last becomes active. For [sealed, open A, open B], A is sealed and B resumes. With
    /// an empty input the watermark stays where it was.
    /// </summary>
    public IReadOnlyList<DemandDrivenUtterance> RestoreInterrupted(IEnumerable<DemandDrivenUtterance> interrupted) {
        ArgumentNullException.ThrowIfNull(interrupted);
        var restored = interrupted.Select(item => item.Clone()).ToList();
        var unfinished = restored.Select((item, index) => (item, index)).Where(value => !value.item.IsSealed).Select(value => value.index).ToArray();
        foreach (var index in unfinished.SkipLast(1))
            restored[index].Seal("reconnect_recovery");
        var resumable = unfinished.LastOrDefault(-1);
        if (resumable >= 0)
            restored[resumable] = Resume(restored[resumable]);
        AdvanceSequenceWatermark(restored.Select(item => item.LastSequence).DefaultIfEmpty(0).Max());
        return restored;
    }

    public void AdvanceSequenceWatermark(long sequence) => lastSealedSequence = Math.Max(lastSealedSequence, sequence);

    DemandDrivenUtterance SealActive(string reason) {
        var utterance = active ?? throw new InvalidOperationException("No active utterance to seal.");
        utterance.Seal(reason);
        lastSealedSequence = Math.Max(lastSealedSequence, utterance.LastSequence);
        active = null;
        return utterance;
    }

    /// <summary>
    /// Keeps frames whose end reaches back to the current capture time minus preRoll; for a frame
    /// captured at 5.0 s with 1.2 s pre-roll, frames ending before 3.8 s are dropped from the
    /// front.
    /// </summary>
    void AddToRollingBuffer(AudioFrame frame) {
        rollingFrames.AddLast(frame);
        var minimum = frame.CapturedAt - preRoll;
        while (rollingFrames.First is { } first) {
            var value = first.Value;
            if (value.CapturedAt + value.Duration >= minimum)
                break;
            rollingFrames.RemoveFirst();
        }
    }
}

public sealed class DemandDrivenUtterance {
    readonly List<AudioFrame> frames;
    public string SealReason { get; private set; } = "";

    internal DemandDrivenUtterance(IEnumerable<AudioFrame> frames) => this.frames = [.. frames];
    public IReadOnlyList<AudioFrame> Frames => frames;
    public CaptionInteractionClock? InteractionClock { get; init; }
    public bool IsSealed { get; private set; }
    public long LastSequence => frames.Count == 0 ? 0 : frames[^1].Sequence;
    /// <summary>
    /// Sums frame durations rather than spanning capture times, so gaps between frames are not
    /// counted.
    /// </summary>
    public TimeSpan Elapsed => TimeSpan.FromTicks(frames.Aggregate(0L, (total, frame) => total + frame.Duration.Ticks));
    public AudioFrame? LatestFrame => frames.Count == 0 ? null : frames[^1];

    internal void Append(AudioFrame frame) {
        if (IsSealed)
            throw new InvalidOperationException("Cannot append to a sealed utterance.");
        // Duplicate or out-of-order frames are dropped silently, keeping sequences strictly
        // increasing.
        if (frames.Count > 0 && frame.Sequence <= frames[^1].Sequence)
            return;
        frames.Add(frame);
    }

    internal void Seal(string reason) {
        IsSealed = true;
        SealReason = reason;
    }

    /// <summary>
    /// Copies the frame list into a new list but shares the same InteractionClock, and keeps the
    /// seal state and reason.
    /// </summary>
    public DemandDrivenUtterance Clone() {
        var clone = new DemandDrivenUtterance(frames) {
            InteractionClock = InteractionClock
        };
        if (IsSealed)
            clone.Seal(SealReason);
        return clone;
    }
}

public readonly record struct DemandDrivenBufferUpdate(DemandDrivenUtterance? Started, DemandDrivenUtterance? Sealed, LocalSpeechActivityObservation Speech);

public static class DemandDrivenRealtimeQueuePolicy {
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(8);
    public const int MaximumQueuedUtterances = 4;
    /// <summary>
    /// Age is measured from the end of the latest frame: one ending 9 s before now is too old, one
    /// ending exactly 8 s before is not. An utterance with no frames never counts as too old.
    /// </summary>
    public static bool IsTooOld(DemandDrivenUtterance utterance, DateTimeOffset now) {
        var latest = utterance.LatestFrame;
        return latest is not null && now - (latest.CapturedAt + latest.Duration) > MaximumAge;
    }
}

public static class DemandTaskAwaitPolicy {
    /// <summary>
    /// An already completed server event is returned first so it takes priority over frames and
    /// timeouts; otherwise null tasks are left out and the first to finish wins.
    /// </summary>
    public static async Task<Task> WhenAnyAsync(Task nextFrame, Task nextServerEvent, Task startTimeout, Task finishTimeout) {
        ArgumentNullException.ThrowIfNull(nextServerEvent);
        if (nextServerEvent.IsCompleted)
            return nextServerEvent;
        return await Task.WhenAny(new Task[] { nextFrame, nextServerEvent, startTimeout, finishTimeout }.Where(task => task is not null)!);
    }
}

public static class DemandTaskFailurePolicy {
    /// <summary>
    /// True for the exact text EmptyAudio or any message containing "empty audio", ignoring case;
    /// blank messages are false, and RequiresFreshConnection applies the same test.
    /// </summary>
    public static bool ShouldDiscard(string message) => !string.IsNullOrWhiteSpace(message) && (message.Equals("EmptyAudio", StringComparison.OrdinalIgnoreCase) || message.Contains("empty audio", StringComparison.OrdinalIgnoreCase));
    public static bool RequiresFreshConnection(string message) => ShouldDiscard(message);
}
