/*
 * Runs a background loop that every 500 ms posts a read of the current page name to the UI
 * dispatcher at input priority and measures how long that takes to run. A delay over 900 ms logs a
 * ui-stall warning naming the page, at most once every 5 seconds. Dispose cancels the shared
 * token, which ends both the timer wait and any pending dispatcher call.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// 周期性地以输入优先级向界面线程排入一次当前页面读取，以调度延迟判定界面线程是否被阻塞，
/// 并限制警告的频率。
/// </summary>
public sealed class UiResponsivenessMonitor : IDisposable
{
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StallThreshold = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan WarningCooldown = TimeSpan.FromSeconds(5);

    private readonly Dispatcher dispatcher;
    private readonly Func<string> currentPage;
    private readonly Task monitorTask;
    private readonly CancellationTokenSource shutdown = new();

    private long lastWarningTimestamp;

    public UiResponsivenessMonitor(Dispatcher dispatcher, Func<string> currentPage)
    {
        this.dispatcher = dispatcher;
        this.currentPage = currentPage;
        // The loop starts here on the thread pool, so the dispatcher and page callback must
        // already be usable when the constructor runs.
        monitorTask = Task.Run(MonitorAsync);
    }

    /// <summary>
    /// Example: a 1,200 ms delay reports only if the last warning was at least 5 s ago; exactly 900
    /// ms never reports because the comparison is strict.
    /// </summary>
    internal static bool ShouldReport(TimeSpan dispatcherDelay, TimeSpan sinceLastWarning)
    {
        return dispatcherDelay > StallThreshold && sinceLastWarning >= WarningCooldown;
    }

    private async Task MonitorAsync()
    {
        using var timer = new PeriodicTimer(ProbeInterval);
        // Cancellation from Dispose and dispatcher-shutdown errors end the loop quietly; any other
        // exception faults the task.
        try
        {
            while (await timer.WaitForNextTickAsync(shutdown.Token).ConfigureAwait(false))
            {
                // Probing stops once the dispatcher is shutting down, since posted work would no
                // longer run.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                long postedAt = Stopwatch.GetTimestamp();
                string page = "未知页面";
                await dispatcher.InvokeAsync(
                        () => page = currentPage(),
                        DispatcherPriority.Input,
                        shutdown.Token)
                    .Task.ConfigureAwait(false);

                long completedAt = Stopwatch.GetTimestamp();
                // The measured delay covers both waiting in the queue and running currentPage.
                TimeSpan delay = Stopwatch.GetElapsedTime(postedAt, completedAt);
                // Zero means no warning has been logged yet, so the cooldown counts as elapsed and
                // the first stall is reported.
                TimeSpan sinceLastWarning = lastWarningTimestamp == 0
                    ? TimeSpan.MaxValue
                    : Stopwatch.GetElapsedTime(lastWarningTimestamp, completedAt);
                if (!ShouldReport(delay, sinceLastWarning))
                {
                    continue;
                }

                lastWarningTimestamp = completedAt;
                DiagnosticLog.Warning(
                    "ui-stall",
                    $"界面输入调度延迟={delay.TotalMilliseconds:F0}ms；当前页面={page}");
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
        }
        catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
        }
    }

    public void Dispose()
    {
        shutdown.Cancel();
        GC.SuppressFinalize(this);
    }
}
