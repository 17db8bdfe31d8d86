using System.Diagnostics;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Pause and resume for one update download. Pause cancels the current token, which stops the
/// transfer in flight; Resume re-arms a fresh token and releases a download waiting for it.
/// PausedTime adds up the time spent paused, so the speed shown leaves it out.
/// </summary>
public sealed class UpdateDownloadControl : IDisposable
{
    private readonly object gate = new();
    private CancellationTokenSource current = new();
    private TaskCompletionSource resumed = new();
    /// <summary>Stopwatch timestamp of the pause in progress, or 0 while running.</summary>
    private long pausedAt;
    private TimeSpan pausedTotal;

    public UpdateDownloadControl() => resumed.SetResult();

    public CancellationToken Cancellation
    {
        get { lock (gate) return current.Token; }
    }

    public bool IsCancellationRequested
    {
        get { lock (gate) return current.IsCancellationRequested; }
    }

    public bool IsPaused
    {
        get { lock (gate) return pausedAt != 0; }
    }

    /// <summary>Paused time so far, the pause in progress included.</summary>
    public TimeSpan PausedTime
    {
        get
        {
            lock (gate)
                return pausedTotal + (pausedAt != 0 ? Stopwatch.GetElapsedTime(pausedAt) : TimeSpan.Zero);
        }
    }

    /// <summary>A second pause while paused changes nothing.</summary>
    public void Pause()
    {
        lock (gate)
        {
            if (pausedAt != 0) return;
            pausedAt = Stopwatch.GetTimestamp();
            resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            current.Cancel();
        }
    }

    /// <summary>
    /// Re-arms a cancelled token and ends a pause; the downloader also calls it before each
    /// attempt, where it only re-arms.
    /// </summary>
    public void Resume()
    {
        TaskCompletionSource waiting;
        lock (gate)
        {
            if (current.IsCancellationRequested)
            {
                current.Dispose();
                current = new();
            }
            if (pausedAt != 0)
            {
                pausedTotal += Stopwatch.GetElapsedTime(pausedAt);
                pausedAt = 0;
            }
            waiting = resumed;
        }
        waiting.TrySetResult();
    }

    /// <summary>Completes at once unless a pause is in progress.</summary>
    public Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        lock (gate) return resumed.Task.WaitAsync(cancellationToken);
    }

    public void Dispose()
    {
        lock (gate) current.Dispose();
    }
}
