/*
 * Keeps background WebSocket connections warm for models that pass IsQwenAudio. Configure adds,
 * refreshes or clears per-model entries under a lock and wakes the worker. One background loop
 * snapshots the entries, hands their ids to the adapter, then preconnects each due entry. A
 * success schedules the next try after checkInterval, and a failure schedules it after an
 * exponential backoff. Configure can cancel the in-flight attempt through a shared token source,
 * and Dispose cancels the loop and blocks until it exits.
 */
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

internal sealed class TtsConnectionPrewarmer : IDisposable
{
    /// <summary>
    /// Next is the earliest time of the next preconnect and Failures counts consecutive failures;
    /// the worker loop writes both outside the lock.
    /// </summary>
    private sealed class Entry(TtsModelRuntimeProfile profile)
    {
        public TtsModelRuntimeProfile Profile = profile;
        public DateTimeOffset Next;
        public int Failures;
    }

    private readonly AlibabaAudioTtsWebSocketAdapter adapter;
    private readonly Task worker;
    private readonly TimeSpan checkInterval;
    /// <summary>
    /// Token source of the preconnect in progress, or null between attempts.
    /// </summary>
    private CancellationTokenSource? attempt;
    private bool disposed;
    private readonly object sync = new();
    /// <summary>
    /// Ids differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Its maximum count is 1, so many Configure calls collapse into one pending wakeup.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource lifetime = new();

    internal TtsConnectionPrewarmer(AlibabaAudioTtsWebSocketAdapter adapter, TimeSpan? checkInterval = null)
    {
        this.adapter = adapter;
        this.checkInterval = checkInterval ?? TimeSpan.FromSeconds(5);
        worker = Task.Run(RunAsync);
    }

    public void Configure(TtsModelRuntimeProfile? profile)
    {
        lock (sync)
        {
            if (disposed) return;
            if (profile == null || profile.Protocol != TtsProtocol.WebSocket)
            {
                // An already empty set needs neither a clear nor a wakeup.
                if (entries.Count == 0) return;
                entries.Clear();
                attempt?.Cancel();
            }
            else
            {
                if (!TtsModelRuntimeProfile.IsQwenAudio(profile.ModelId)) return;
                // A known id keeps its schedule and failure count, and no wakeup is sent.
                if (entries.TryGetValue(profile.ModelId, out var value)) { value.Profile = profile; return; }
                entries.Add(profile.ModelId, new Entry(profile));
            }
            if (wake.CurrentCount == 0) wake.Release();
        }
    }

    /// <summary>
    /// For example, 1 failure gives 2s, 3 gives 8s, and 6 or more gives 64s capped to 60s.
    /// </summary>
    internal static TimeSpan RetryDelay(int failures) => TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(6, failures))));

    private async Task RunAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                KeyValuePair<string, Entry>[] snapshot;
                // Copied under the lock so Configure can change the dictionary while the loop
                // awaits.
                lock (sync) snapshot = [.. entries];
                await adapter.RetainConnectionsAsync(snapshot.Select(x => x.Key).ToArray(), lifetime.Token);
                foreach (var pair in snapshot)
                {
                    TtsModelRuntimeProfile profile;
                    CancellationTokenSource current;
                    lock (sync)
                    {
                        // Skips entries removed, not yet due, or replaced since the snapshot; the
                        // reference check catches an id that was cleared and then re-added.
                        if (!entries.TryGetValue(pair.Key, out var entry) || !ReferenceEquals(entry, pair.Value) || entry.Next > DateTimeOffset.UtcNow) continue;
                        profile = entry.Profile;
                        // Linked, so both Dispose and a clearing Configure cancel this attempt.
                        current = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                        attempt = current;
                    }
                    try
                    {
                        await adapter.PreconnectAsync(profile, current.Token);
                        pair.Value.Failures = 0;
                        pair.Value.Next = DateTimeOffset.UtcNow + checkInterval;
                    }
                    catch (OperationCanceledException) when (current.IsCancellationRequested) { }
                    catch (Exception ex)
                    {
                        var delay = RetryDelay(++pair.Value.Failures);
                        pair.Value.Next = DateTimeOffset.UtcNow + delay;
                        DiagnosticLog.Warning("tts", $"TTS后台预连接失败；模型={profile.ModelId};" +
                            $"错误={ex.GetType().Name};底层={ex.GetBaseException().GetType().Name};重试间隔={delay.TotalSeconds}s");
                    }
                    finally
                    {
                        // Leaves attempt alone if a newer attempt has already replaced it.
                        lock (sync) if (ReferenceEquals(attempt, current)) attempt = null;
                        current.Dispose();
                    }
                }
                // Waits up to checkInterval, or less if Configure releases wake.
                await wake.WaitAsync(checkInterval, lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
        }
        // Runs outside the lock so the loop can still take it while finishing.
        worker.GetAwaiter().GetResult();
        // Disposed only after the worker has stopped using them.
        lifetime.Dispose();
        wake.Dispose();
    }
}
