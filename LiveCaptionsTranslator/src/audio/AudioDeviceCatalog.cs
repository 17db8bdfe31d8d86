/*
 * Keeps a cached snapshot of Windows playback, capture and microphone endpoints and publishes it
 * through read-only properties and the Changed event. RefreshAsync rebuilds the snapshot on a
 * worker thread under a one-slot semaphore, classifies it into an AudioDeviceSelectionService, and
 * writes current device names back into settings. InitializeAsync does the first refresh and then
 * starts a Core Audio watcher. Each endpoint notification posts to a one-slot channel, and a
 * background loop waits 300 ms, drains extra signals and refreshes again. DisposeAsync stops that
 * loop and unregisters the callback before disposing the enumerator.
 */
using System.Threading.Channels;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace LiveCaptionsTranslator.audio;

/// <summary>本地 Windows 音频设备目录；设备变化时由系统通知触发刷新。</summary>
public sealed class AudioDeviceCatalog : IAsyncDisposable
{
    private readonly Func<Setting>? getSettings;
    private MMDeviceEnumerator? watcher;
    private EndpointNotifications? notifications;
    private Task? watchTask;
    private bool initialized;
    private IReadOnlyList<AudioOutputDevice> knownDevices = Array.Empty<AudioOutputDevice>();
    /// <summary>
    /// Capacity 1 with DropOldest collapses any burst of notifications into at most one pending
    /// signal, and TryWrite never blocks the Core Audio callback thread.
    /// </summary>
    private readonly Channel<bool> refreshSignals = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource lifetime = new();
    private readonly object watcherSync = new();
    /// <summary>
    /// Serialises refreshes so a manual refresh and a watcher-driven refresh cannot interleave
    /// their assignments to the device fields.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IReadOnlyList<AudioOutputDevice> playback = Array.Empty<AudioOutputDevice>();
    private IReadOnlyList<AudioOutputDevice> allPlaybackAndCapture = Array.Empty<AudioOutputDevice>();
    private IReadOnlyList<AudioOutputDevice> microphones = Array.Empty<AudioOutputDevice>();
    /// <summary>
    /// Starts as an empty classification, so Selection is not null before the first refresh.
    /// </summary>
    private AudioDeviceSelectionService selection = AudioDeviceSelectionService.Classify(Array.Empty<AudioOutputDevice>());

    public AudioDeviceCatalog(Func<Setting>? getSettings = null) { this.getSettings = getSettings; }

    public event Action? Changed;
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // After a successful refresh, a repeat call skips enumeration and only re-syncs saved
        // names and makes sure the watcher runs. StartWatching ignores the second start.
        if (initialized) { RememberDeviceNames(); StartWatching(); return; }
        await RefreshAsync(cancellationToken); StartWatching();
    }
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Enumeration runs on the thread pool and any failure is rethrown as
            // AudioDeviceCatalogException. Because the fields are assigned only after success, the
            // previous lists stay in place on error.
            var result = await Task.Run(() =>
            {
                try
                {
                    return (LoopbackAudioCaptureSource.GetActiveDevices(), LoopbackAudioCaptureSource.GetAllActiveDevices(),
                        MicrophoneAudioCaptureSource.GetActiveDevices(), LoopbackAudioCaptureSource.GetKnownDevices());
                }
                catch (Exception exception) { throw new AudioDeviceCatalogException("读取 Windows 音频设备失败。", exception); }
            }, cancellationToken);
            (playback, allPlaybackAndCapture, microphones, knownDevices) = result;
            // Classification uses the combined playback-and-capture list (Item2) and passes no
            // verified map, so channels come from device names alone.
            selection = AudioDeviceSelectionService.Classify(result.Item2);
            RememberDeviceNames();
            initialized = true;
        }
        finally { gate.Release(); }
        // Raised after the gate is released, so a handler may call RefreshAsync again without
        // deadlocking. It is not raised when enumeration throws.
        Changed?.Invoke();
    }
    /// <summary>每次刷新都把可识别设备名写回用户偏好。</summary>
    private void RememberDeviceNames()
    {
        // With no settings provider, or a null result, nothing is written.
        var setting = getSettings?.Invoke();
        if (setting == null) return;
        // Saved ids are matched case-insensitively against knownDevices, not the active lists,
        // with direction checked so a playback id cannot pick a capture endpoint.
        var playback = knownDevices.FirstOrDefault(d => d.Direction == AudioEndpointDirection.Render &&
            d.Id.Equals(setting.TtsOutputDeviceId, StringComparison.OrdinalIgnoreCase));
        var microphone = knownDevices.FirstOrDefault(d => d.Direction == AudioEndpointDirection.Capture &&
            d.Id.Equals(setting.MicrophoneDeviceId, StringComparison.OrdinalIgnoreCase));
        var changed = false;
        if (playback != null && setting.TtsOutputDeviceName != playback.Name)
        {
            setting.TtsOutputDeviceName = playback.Name;
            changed = true;
        }
        if (microphone != null && setting.MicrophoneDeviceName != microphone.Name)
        {
            setting.MicrophoneDeviceName = microphone.Name;
            changed = true;
        }
        // Saves only when a name actually differs, so an unchanged refresh causes no write.
        if (changed) setting.Save();
    }
    /// <summary>系统麦克风/播放设备属性变化可能是一连串事件；合并 300ms 再刷新，避免无意义重扫。</summary>
    private void StartWatching()
    {
        lock (watcherSync)
        {
            // The lock and the watchTask check allow only one registration, and none once disposal
            // has begun.
            if (watchTask != null || lifetime.IsCancellationRequested) return;
            watcher = new MMDeviceEnumerator();
            notifications = new EndpointNotifications(() => refreshSignals.Writer.TryWrite(true));
            watcher.RegisterEndpointNotificationCallback(notifications);
            watchTask = Task.Run(async () =>
            {
                try
                {
                    // Returns false after DisposeAsync completes the writer, which ends the loop.
                    // Token cancellation throws instead and is caught below.
                    while (await refreshSignals.Reader.WaitToReadAsync(lifetime.Token))
                    {
                        // Example: five notifications within 100 ms wake the loop once; after 300
                        // ms the channel holds at most one leftover signal, which is drained, so
                        // one refresh runs.
                        await Task.Delay(300, lifetime.Token);
                        while (refreshSignals.Reader.TryRead(out _)) { }
                        // A failed automatic refresh is logged and the earlier device lists are
                        // kept; the loop keeps waiting for the next signal.
                        try { await RefreshAsync(lifetime.Token); }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                        catch (Exception exception) { DiagnosticLog.Warning("audio-devices", "自动刷新设备失败，保留原设备选择：" + exception.Message); }
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            });
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop's waits throw. Completing the writer makes later
        // callback writes fail rather than queue.
        lifetime.Cancel(); refreshSignals.Writer.TryComplete();
        if (watcher != null && notifications != null) watcher.UnregisterEndpointNotificationCallback(notifications);
        // The loop is awaited before lifetime is disposed, so it never touches a disposed token
        // source.
        if (watchTask != null) await watchTask;
        watcher?.Dispose(); lifetime.Dispose();
    }
    public IReadOnlyList<AudioOutputDevice> PlaybackDevices => playback;
    public bool IsInitialized => initialized;
    public IReadOnlyList<AudioOutputDevice> RecognitionDevices => allPlaybackAndCapture;
    public IReadOnlyList<AudioOutputDevice> Microphones => microphones;
    public AudioDeviceSelectionService Selection => selection;
    /// <summary>Core Audio 通知要求同步实现和常驻引用，避免被 GC 后失去自动刷新能力。</summary>
    private sealed class EndpointNotifications : IMMNotificationClient
    {
        private readonly Action onChanged;
        public EndpointNotifications(Action changed) { onChanged = changed; }
        /// <summary>
        /// Every notification kind, including property changes, triggers the same refresh signal.
        /// The endpoint id and state are not inspected.
        /// </summary>
        public void OnDeviceStateChanged(string id, DeviceState state) => onChanged();
        public void OnDeviceAdded(string id) => onChanged();
        public void OnDeviceRemoved(string id) => onChanged();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string id) => onChanged();
        public void OnPropertyValueChanged(string id, PropertyKey key) => onChanged();
    }
}

/// <summary>Windows 设备枚举失败的语义化异常，供界面展示维持原有状态。</summary>
public sealed class AudioDeviceCatalogException : Exception { public AudioDeviceCatalogException(string message, Exception innerException) : base(message, innerException) { } }
