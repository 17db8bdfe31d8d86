/*
 * Watches three health sources (self recognition, teammate recognition and translation) and raises
 * thresholdReached once when any of them has stayed in error for FailureThreshold. Fail records
 * when a source first failed, and Succeed clears that record; both then re-arm the single timer
 * for the oldest outstanding failure. Observations count only after Start, and after the callback
 * fires everything is ignored until Start or Stop resets the state. All state is guarded by gate.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.commercial;

internal sealed class CriticalServiceFailureMonitor : IDisposable
{
    internal static readonly TimeSpan FailureThreshold = TimeSpan.FromSeconds(60);

    private readonly object gate = new();
    private readonly TimeProvider clock;
    private readonly Action<string> thresholdReached;
    private readonly ITimer timer;
    private readonly Dictionary<string, DateTimeOffset> failures =
        new(StringComparer.Ordinal);
    private bool active;
    private bool fired;

    public CriticalServiceFailureMonitor(
        Action<string> thresholdReached,
        TimeProvider? clock = null)
    {
        this.thresholdReached = thresholdReached;
        this.clock = clock ?? TimeProvider.System;
        // The timer starts disarmed and is passed this as its state, so the static lambda can
        // reach the instance.
        timer = this.clock.CreateTimer(static state =>
        {
            var monitor = (CriticalServiceFailureMonitor)state!;
            monitor.CheckAt(monitor.clock.GetUtcNow());
        }, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        lock (gate)
        {
            active = true;
            fired = false;
            failures.Clear();
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            active = false;
            fired = false;
            failures.Clear();
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void ObserveRecognition(RecognitionTelemetry telemetry)
    {
        var key = telemetry.Channel == RecognitionChannel.Self
            ? "asr:self" : "asr:teammate";
        if (telemetry.State == RecognitionRunState.Error)
        {
            Fail(key);
        }
        else if (telemetry.State is RecognitionRunState.Listening or
            RecognitionRunState.Recognizing or RecognitionRunState.Paused)
        {
            // Listening, Recognizing and Paused count as healthy; any other non-error state leaves
            // an existing failure record as it is.
            Succeed(key);
        }
    }

    public void ObserveTranslation(TranslationTelemetry telemetry)
    {
        if (telemetry.Stage == TranslationStage.Error)
        {
            Fail("translation");
        }
        else if (telemetry.Stage == TranslationStage.Completed)
        {
            Succeed("translation");
        }
    }

    private void Fail(string key)
    {
        lock (gate)
        {
            // Keeping the first failure time means repeated errors don't push the deadline back.
            if (!active || fired || failures.ContainsKey(key)) return;
            failures[key] = clock.GetUtcNow();
            ScheduleLocked();
        }
    }

    private void Succeed(string key)
    {
        lock (gate)
        {
            if (!active || fired || !failures.Remove(key)) return;
            ScheduleLocked();
        }
    }

    private void ScheduleLocked()
    {
        if (failures.Count == 0)
        {
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            return;
        }
        var failedAt = failures.Values.Min();
        // For example, with a failure at 10:00:00 and now at 10:00:20, remaining is 40 s; an
        // overdue failure is clamped to zero so the timer fires at once.
        var remaining = FailureThreshold - (clock.GetUtcNow() - failedAt);
        timer.Change(
            remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
            Timeout.InfiniteTimeSpan);
    }

    internal void CheckAt(DateTimeOffset now)
    {
        string? key = null;
        lock (gate)
        {
            if (!active || fired || failures.Count == 0) return;
            var expired = failures.Where(pair => now - pair.Value >= FailureThreshold)
                .OrderBy(pair => pair.Value)
                .FirstOrDefault();
            // FirstOrDefault yields a pair with a null key when nothing has expired, since real
            // keys are never empty; the timer is then re-armed.
            if (string.IsNullOrEmpty(expired.Key))
            {
                ScheduleLocked();
                return;
            }
            // This latches the monitor so that only one notification is raised per Start.
            fired = true;
            key = expired.Key;
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        // The callback runs after the lock is released, so the handler never runs while holding
        // gate.
        thresholdReached(key);
    }

    public void Dispose() => timer.Dispose();
}
