/*
 * Serializes start and stop requests for recognition into a single background transition loop.
 * Callers record the desired state under a lock, and all concurrent callers share the one running
 * transition task. The loop compares actual and desired state and repeats while requests keep
 * changing mid-transition. It clears the pending state once things settle or a start fails.
 */
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.recognition;

internal sealed class RecognitionToggleCoordinator
{
    private readonly object sync = new();
    /// <summary>
    /// Null means no pending request, and the current state then comes from isRunning.
    /// </summary>
    private bool? desiredRunning;
    private Task? transition;
    private bool reprepareRequested;

    public bool IsTransitioning
    {
        get { lock (sync) return transition is not null; }
    }

    public Task ToggleAsync(Func<bool> isRunning, Func<Task<bool>> startAsync, Func<Task> stopAsync)
    {
        ArgumentNullException.ThrowIfNull(isRunning);
        ArgumentNullException.ThrowIfNull(startAsync);
        ArgumentNullException.ThrowIfNull(stopAsync);
        lock (sync)
        {
            // Flips the pending target rather than the actual state. Two quick toggles while
            // running set false, then true, so recognition ends up still running.
            desiredRunning = !(desiredRunning ?? isRunning());
            // Joins an existing transition if there is one, and the callbacks passed by later
            // callers are then ignored.
            transition ??= RunAsync(isRunning, startAsync, stopAsync);
            return transition;
        }
    }

    public Task EnsureRunningAsync(Func<bool> isRunning, Func<Task<bool>> startAsync, Func<Task> stopAsync)
    {
        ArgumentNullException.ThrowIfNull(isRunning);
        ArgumentNullException.ThrowIfNull(startAsync);
        ArgumentNullException.ThrowIfNull(stopAsync);
        lock (sync)
        {
            desiredRunning = true;
            transition ??= RunAsync(isRunning, startAsync, stopAsync);
            return transition;
        }
    }

    /// <summary>
    /// Returns at once when nothing is running and no start is pending. Otherwise it asks for a
    /// stop followed by a start.
    /// </summary>
    public Task ReprepareIfRunningAsync(Func<bool> isRunning, Func<Task<bool>> startAsync, Func<Task> stopAsync)
    {
        lock (sync)
        {
            if (!(desiredRunning ?? isRunning())) return Task.CompletedTask;
            reprepareRequested = true;
            desiredRunning = true;
            transition ??= RunAsync(isRunning, startAsync, stopAsync);
            return transition;
        }
    }

    private async Task RunAsync(Func<bool> isRunning, Func<Task<bool>> startAsync, Func<Task> stopAsync)
    {
        // RunAsync is invoked inside the lock. Yielding makes its body run only after the caller
        // has stored the task and released the lock.
        await Task.Yield();
        try
        {
            while (true)
            {
                bool target;
                bool reprepare;
                lock (sync)
                {
                    target = desiredRunning ?? isRunning();
                    reprepare = reprepareRequested;
                    reprepareRequested = false;
                }

                // For a restart, stop first and then re-read the desired state. A toggle-off made
                // during the stop gives false, and the normal path below then leaves recognition
                // stopped.
                if (reprepare && target && isRunning())
                {
                    await stopAsync();
                    lock (sync) target = desiredRunning == true;
                }

                if (isRunning() != target)
                {
                    if (target)
                    {
                        // A failed start ends the loop, drops every pending request, and completes
                        // the task without an exception.
                        if (!await startAsync()) { Complete(); return; }
                    }
                    else await stopAsync();
                }

                lock (sync)
                {
                    // Exits only when no new restart was requested and both the desired and actual
                    // states still equal the target. Any change made during the awaits runs the
                    // loop again.
                    if (!reprepareRequested && desiredRunning == target && isRunning() == target)
                    {
                        desiredRunning = null;
                        transition = null;
                        return;
                    }
                }
            }
        }
        catch
        {
            // Resets the state so the next call starts a fresh transition, then rethrows the error
            // to everyone awaiting the shared task.
            Complete();
            throw;
        }
    }

    private void Complete()
    {
        lock (sync)
        {
            desiredRunning = null;
            reprepareRequested = false;
            transition = null;
        }
    }
}
