/*
 * Watches the device catalog and, when the playback device chosen for TTS output goes from absent
 * to present, rebuilds its routing if configured and refreshes playback. Catalog events only push
 * a signal into a one-slot channel, and a single background worker drains it, so a burst of
 * changes collapses into one pass. SavedHeadsetPresence keeps the last seen id and connection
 * state that decide when a reconnect fires. Disposal unsubscribes, cancels and then waits for the
 * worker to finish.
 */
using System.Threading.Channels;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.audio;

public sealed class HeadsetReconnectService : IAsyncDisposable
{
    private readonly AudioDeviceCatalog catalog;
    private readonly Func<Setting?> settings;
    private readonly Func<Task> refreshPlayback;
    private readonly Func<string, string, CancellationToken, Task<VoiceMeeterRouteResult>> reconnect;
    /// <summary>
    /// With capacity one and DropOldest, writes never block or fail while the channel is open, and
    /// pending signals merge into one.
    /// </summary>
    private readonly Channel<bool> signals = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
    private readonly Task worker;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SavedHeadsetPresence presence = new();

    public HeadsetReconnectService(
        AudioDeviceCatalog catalog,
        Func<Setting?> settings,
        Func<Task> refreshPlayback,
        Func<string, string, CancellationToken, Task<VoiceMeeterRouteResult>>? reconnect = null)
    {
        this.catalog = catalog;
        this.settings = settings;
        this.refreshPlayback = refreshPlayback;
        // Callers may inject the reconnect step; the default creates a VoiceMeeterRemoteService
        // for each call.
        this.reconnect = reconnect ?? ReconnectAsync;
        catalog.Changed += OnChanged;
        worker = Task.Run(WatchAsync);
        // The initial signal records the current state as a baseline, because the first
        // observation of an id never triggers.
        OnChanged();
    }

    private void OnChanged()
    {
        signals.Writer.TryWrite(true);
    }

    private async Task WatchAsync()
    {
        try
        {
            while (await signals.Reader.WaitToReadAsync(lifetime.Token))
            {
                // Discards queued signals so that one pass covers all the changes seen so far.
                while (signals.Reader.TryRead(out _)) { }
                if (!catalog.IsInitialized) continue;
                var current = settings();
                if (current is null) continue;
                string id = current.TtsOutputDeviceId;
                var device = catalog.PlaybackDevices.FirstOrDefault(
                    d => d.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                // Continues only on an absent-to-present transition of the same saved id.
                if (!presence.Observe(id, device is not null)) continue;
                // Makes up to three attempts, two seconds apart, and stops early if the selection
                // changes or the device vanishes again.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(TimeSpan.FromSeconds(2), lifetime.Token);
                    if (settings()?.TtsOutputDeviceId != id) break;
                    if (!catalog.PlaybackDevices.Any(
                            d => d.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                        break;
                    try
                    {
                        using var gate = await VoiceMeeterOperationGate.EnterAsync(lifetime.Token);
                        var latest = settings();
                        // Checks again under the gate, since the settings may have changed while
                        // waiting for it.
                        if (latest?.TtsOutputDeviceId != id) break;
                        if (latest.VoiceMeeterEnvironment.BananaRouteConfigured)
                        {
                            // Observe returned true only when the device was found, so device is
                            // non-null here; its captured name is reused on retries.
                            var result = await reconnect(device!.Name, id, lifetime.Token);
                            if (!result.Success)
                            {
                                DiagnosticLog.Warning("headset-reconnect", result.Message);
                                // A failed route skips the refresh and moves on to the next
                                // attempt after the gate is released.
                                continue;
                            }
                        }
                        await refreshPlayback();
                        DiagnosticLog.Info("headset-reconnect", "原耳机恢复连接，保留设备选择、MME共享模式及原有路由。");
                        break;
                    }
                    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                    {
                        // Only cancellation caused by shutdown leaves the retry loop; the outer
                        // handler then ends the worker quietly.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Any other failure, including an unrelated cancellation, is logged, and
                        // the loop tries again.
                        DiagnosticLog.Warning("headset-reconnect", "自动恢复暂未完成：" + exception.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private static async Task<VoiceMeeterRouteResult> ReconnectAsync(
        string name,
        string id,
        CancellationToken token)
    {
        using var remote = new VoiceMeeterRemoteService();
        return await remote.ReconnectHeadsetAsync(name, id, token);
    }

    public async ValueTask DisposeAsync()
    {
        catalog.Changed -= OnChanged;
        lifetime.Cancel();
        signals.Writer.TryComplete();
        // Waits for the worker before disposing the token source it still reads.
        await worker;
        lifetime.Dispose();
    }
}

/// <summary>
/// Tracks the connection state of one device id across observations. A new id only resets the
/// baseline and returns false; for the same id, true is returned only when it was disconnected
/// before, is connected now and is not blank. For example, Observe("a", false) then Observe("a",
/// true) returns true, and a further Observe("a", true) returns false.
/// </summary>
public sealed class SavedHeadsetPresence
{
    private string savedId = "";
    private bool wasConnected;

    public bool Observe(string id, bool connected)
    {
        if (!string.Equals(savedId, id, StringComparison.OrdinalIgnoreCase))
        {
            savedId = id;
            wasConnected = connected;
            return false;
        }
        bool trigger = !wasConnected && connected && !string.IsNullOrWhiteSpace(id);
        wasConnected = connected;
        return trigger;
    }
}
