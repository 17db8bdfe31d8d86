/*
 * Sends text-to-speech audio to a VoiceMeeter virtual input, choosing among render devices that
 * are classified as TTS send targets using the verified map. Whole clips go through an inner
 * WASAPI backend. Streaming chunks get either a kept-open session player, leased under a lock, or
 * a fresh one-shot player. The id in prewarmedDeviceId is reused across calls until a failure, a
 * session change or a close clears it. A generation counter makes leases from a replaced or closed
 * session stop their player instead of parking it, so call PrepareSessionOutputAsync before
 * CreatePlayer to get reuse.
 */
using System.Diagnostics;

using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

/// <summary>VoiceMeeter AUX Input 发送后端。</summary>
public sealed class VoiceMeeterTtsPlaybackBackend : ITtsPlaybackBackend, IAsyncDisposable, IPreparableTtsPlaybackBackend, IPlaybackStartNotifier, IPreparedTtsPlaybackBackend, IStreamingTtsSendBackend
{
    /// <summary>
    /// The inner backend does the actual WASAPI output, and getVerifiedMap is read again each time
    /// the device list is built.
    /// </summary>
    private readonly WasapiTtsPlaybackBackend inner = new WasapiTtsPlaybackBackend();readonly Func<VoiceMeeterEnvironmentState?> getVerifiedMap;
    /// <summary>
    /// Handlers attach directly to the inner backend, so they fire for its playback, including
    /// PlayAsync.
    /// </summary>
    public event Action? PlaybackStarted { add => inner.PlaybackStarted += value; remove => inner.PlaybackStarted -= value; }
    /// <summary>
    /// An empty value means no device is remembered. Comparisons against it ignore case.
    /// </summary>
    private string prewarmedDeviceId = "";
    // 会话独占下行输出。首次发送按真实 PCM 指纹预热，避免 VoiceMeeter 选择 Invalid
    // 缓冲区，同时让同一任务内的组、行、重试复用同一条 AUX 输出流。
    private readonly object sessionOutputLock = new();
    /// <summary>
    /// This is the session key; CreatePlayer reuses the session only when the device id, volume and
    /// sample rate are all exactly equal.
    /// </summary>
    private (string DeviceId, float Volume, int SampleRate)? sessionOutput;
    /// <summary>
    /// This is null while the session player is leased out or when none has been prepared.
    /// </summary>
    private WasapiTtsChunkPlayer? idleSessionPlayer;
    /// <summary>
    /// The counter is incremented whenever the session is replaced or closed.
    /// </summary>
    private long sessionOutputGeneration;
    /// <summary>
    /// 创建 VoiceMeeter 发送后端。
    /// </summary>
    /// <param name="getVerifiedMap">只读取已验证映射；为 null 时不使用映射。</param>
    public VoiceMeeterTtsPlaybackBackend(Func<VoiceMeeterEnvironmentState?>? getVerifiedMap = null)
        => this.getVerifiedMap = getVerifiedMap ?? (static () => null);

    public string Name => "虚拟输入设备发送";
    /// <summary>
    /// The device list is enumerated afresh on every read.
    /// </summary>
    public bool IsAvailable => GetVirtualInputDevices(getVerifiedMap()).Count > 0;
    public string UnavailableReason => IsAvailable ? "" : "未检测到 VoiceMeeter AUX Input；请先完成音频配置。";

    /// <summary>返回首个可用的 VoiceMeeter AUX Input。</summary>
    public static AudioOutputDevice? FindAuxDevice() => GetVirtualInputDevices().FirstOrDefault();
    /// <summary>获取仅来自已验证 VoiceMeeter 映射的 VirtualCable TTS 发送设备。</summary>
    public static IReadOnlyList<AudioOutputDevice> GetVirtualInputDevices(VoiceMeeterEnvironmentState? verifiedMap = null)
        => AudioDeviceSelectionService.Classify(WasapiTtsPlaybackBackend.GetOutputDevices(), verifiedMap)
            .TtsSend.Select(option => new AudioOutputDevice(option.Id, option.Name, AudioEndpointDirection.Render, AudioDeviceType.Standard)).ToArray();

    /// <summary>判断指定 VoiceMeeter AUX Input 是否可用。</summary>
    public bool IsDeviceAvailable(string outputDeviceId)
        => !string.IsNullOrWhiteSpace(prewarmedDeviceId)
            && (string.IsNullOrWhiteSpace(outputDeviceId)
                || string.Equals(prewarmedDeviceId, outputDeviceId, StringComparison.OrdinalIgnoreCase))
            || ResolveDevice(outputDeviceId) is not null;

    public string DeviceStatus(string outputDeviceId)
    {
        // An empty request with a remembered device is answered without enumerating devices.
        if (string.IsNullOrWhiteSpace(outputDeviceId) && !string.IsNullOrWhiteSpace(prewarmedDeviceId))
            return "发送设备已预热并就绪。";
        var device = ResolveDevice(outputDeviceId);
        return device is null ? UnavailableReason : "发送设备已就绪：" + device.Name;
    }

    public async Task PlayAsync(TtsAudioResult audio, string outputDeviceId, float volume,
        CancellationToken cancellationToken = default)
    {
        var total = Stopwatch.StartNew();
        var deviceId = prewarmedDeviceId;
        // The remembered id is kept when the request is empty or matches it; a different request
        // is resolved and then replaces the remembered id.
        if (string.IsNullOrWhiteSpace(deviceId) ||
            !string.IsNullOrWhiteSpace(outputDeviceId) &&
            !string.Equals(outputDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            // This throws with UnavailableReason when no send device exists at all.
            var device = ResolveDevice(outputDeviceId)
                ?? throw new InvalidOperationException(UnavailableReason);
            deviceId = device.Id;
            prewarmedDeviceId = deviceId;
        }
        DiagnosticLog.Info("tts-playback", $"虚拟端点已确定；耗时={total.ElapsedMilliseconds}ms");
        await inner.PlayAsync(audio, deviceId, volume, cancellationToken);
    }

    public Task PrewarmAsync(string outputDeviceId, CancellationToken cancellationToken = default)
    {
        ResolveAndRememberDevice(outputDeviceId, cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancellation is checked again after enumeration, so a cancel that arrives during the lookup
    /// leaves the remembered id unchanged.
    /// </summary>
    private string ResolveAndRememberDevice(string outputDeviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var total = Stopwatch.StartNew();
        var device = ResolveDevice(outputDeviceId);
        cancellationToken.ThrowIfCancellationRequested();
        if (device is null)
            throw new InvalidOperationException(UnavailableReason);
        prewarmedDeviceId = device.Id;
        DiagnosticLog.Info(
            "tts-playback",
            $"虚拟输入已预热；设备={device.Name}；耗时={total.ElapsedMilliseconds}ms");
        return device.Id;
    }

    ITtsChunkPlayer IStreamingTtsSendBackend.CreatePlayer(string outputDeviceId, float volume, int sampleRate)
    {
        lock (sessionOutputLock)
        {
            // On a full key match, the parked player is taken, so at most one lease holds it at a
            // time.
            if (sessionOutput is var (id, savedVolume, savedRate)
                && id == outputDeviceId && savedVolume == volume && savedRate == sampleRate)
            {
                var player = idleSessionPlayer;
                idleSessionPlayer = null;
                // A parked player that is no longer ready is stopped, and the remembered id is
                // cleared so CreateSessionPlayer resolves the device again.
                if (player is { IsReady: false })
                {
                    player.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                    prewarmedDeviceId = "";
                    player = null;
                }
                var hit = player is not null;
                // When nothing usable was parked, a new kept-open player is created and prepared
                // synchronously while still holding the lock.
                player ??= CreateSessionPlayer(
                    outputDeviceId, volume, sampleRate, CancellationToken.None);
                DiagnosticLog.Info("tts-send", $"发送端点预热命中={hit}");
                // The lease records the current generation, so it can later tell whether its
                // session is still the live one.
                return new SessionPlayerLease(this, player!, sessionOutputGeneration);
            }
        }

        // With no matching session, a plain player is returned, without keepOpenAfterDrain and
        // without a lease.
        var deviceId = prewarmedDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId) ||
            !string.IsNullOrWhiteSpace(outputDeviceId) &&
            !string.Equals(outputDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            deviceId = ResolveAndRememberDevice(outputDeviceId, CancellationToken.None);
        }
        return new WasapiTtsChunkPlayer(deviceId, volume, sampleRate);
    }

    internal async Task PrepareSessionOutputAsync(
        string outputDeviceId, float volume, int sampleRate, CancellationToken cancellationToken)
    {
        var key = (outputDeviceId, volume, sampleRate);
        WasapiTtsChunkPlayer? stale = null;
        try
        {
            lock (sessionOutputLock)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The method returns early when the key matches and the parked player is either
                // absent, for example leased out, or ready.
                if (sessionOutput is var (id, savedVolume, savedRate)
                    && id == key.outputDeviceId && savedVolume == key.volume && savedRate == key.sampleRate
                    && (idleSessionPlayer is null || idleSessionPlayer.IsReady))
                {
                    return;
                }
                // The old player is detached here but stopped only in finally, outside the lock.
                stale = idleSessionPlayer;
                idleSessionPlayer = null;
                sessionOutput = null;
                // Bumping the generation makes outstanding leases stop their player instead of
                // parking it under the new key.
                sessionOutputGeneration++;
                // 阻止等待中的首个 chunk 在 PREWARM 完成后继续预热上一套设备，
                // 否则任务 2 的 PREWARM 会与任务 1 的 CreatePlayer 在同一锁内死锁。
                prewarmedDeviceId = "";
                // If creation throws, sessionOutput stays null and nothing is parked, but the
                // stale player is still stopped.
                var player = CreateSessionPlayer(outputDeviceId, volume, sampleRate, cancellationToken);
                idleSessionPlayer = player;
                sessionOutput = key;
            }
        }
        finally
        {
            if (stale is not null)
                await stale.StopAsync(CancellationToken.None);
        }
    }

    internal async Task CloseSessionOutputAsync(IReadOnlyList<AudioOutputDevice>? activeOutputs = null)
    {
        WasapiTtsChunkPlayer? player;
        lock (sessionOutputLock)
        {
            // Nothing is closed while the remembered device is still among the active outputs.
            if (activeOutputs is not null && activeOutputs.Any(device =>
                    device.Id.Equals(prewarmedDeviceId, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            player = idleSessionPlayer;
            idleSessionPlayer = null;
            sessionOutput = null;
            prewarmedDeviceId = "";
            sessionOutputGeneration++;
        }
        if (player is not null)
            await player.StopAsync(CancellationToken.None);
    }

    // 已持有 sessionOutputLock 时调用；首个 chunk 也复用会话预热端点。
    private WasapiTtsChunkPlayer CreateSessionPlayer(
        string outputDeviceId, float volume, int sampleRate, CancellationToken token)
    {
        var deviceId = prewarmedDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId) ||
            !string.IsNullOrWhiteSpace(outputDeviceId) &&
            !string.Equals(outputDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            deviceId = ResolveAndRememberDevice(outputDeviceId, token);
        }
        // keepOpenAfterDrain keeps the output stream open after the queued audio finishes, so the
        // next lease can reuse it.
        var player = new WasapiTtsChunkPlayer(deviceId, volume, sampleRate, keepOpenAfterDrain: true);
        try
        {
            player.PrepareAsync(token).GetAwaiter().GetResult();
            token.ThrowIfCancellationRequested();
            return player;
        }
        catch
        {
            player.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            // The remembered id is cleared only if it still holds the failed device, so a newer
            // value written concurrently survives.
            Interlocked.CompareExchange(ref prewarmedDeviceId, "", deviceId);
            throw;
        }
    }

    private Task ReleaseSessionPlayerAsync(WasapiTtsChunkPlayer player, long generation)
    {
        lock (sessionOutputLock)
        {
            // The player is parked only if its generation is current, no other player is parked
            // and the reset succeeds. For example, a lease from generation 3 returned after the
            // session moved to 4 is stopped.
            if (generation == sessionOutputGeneration &&
                idleSessionPlayer is null && player.TryResetForReuse())
            {
                idleSessionPlayer = player;
                return Task.CompletedTask;
            }
        }
        return player.StopAsync(CancellationToken.None);
    }

    private sealed class SessionPlayerLease(
        VoiceMeeterTtsPlaybackBackend owner,
        WasapiTtsChunkPlayer player,
        long generation) : ITtsChunkPlayer
    {
        private int released;
        public Task<Exception?> PlaybackStopped => player.PlaybackStopped;
        public Task PrepareAsync(CancellationToken token) => player.PrepareAsync(token);
        public void SetFirstChunkCallback(Action<long> callback)
            => player.SetFirstChunkCallback(callback);
        public Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken token)
            => player.PlayChunkAsync(chunk, token);
        public Task CompleteAsync(CancellationToken token) => player.CompleteAsync(token);
        public Task StopAsync(CancellationToken token)
        {
            // The first StopAsync releases the player; later calls complete without touching it.
            if (Interlocked.Exchange(ref released, 1) != 0)
                return Task.CompletedTask;
            return owner.ReleaseSessionPlayerAsync(player, generation);
        }
    }

    public async Task PrepareAudioAsync(TtsAudioResult audio, string outputDeviceId, float volume,
        CancellationToken cancellationToken = default)
    {
        var resolvedDeviceId = prewarmedDeviceId;
        if (string.IsNullOrWhiteSpace(resolvedDeviceId) ||
            !string.IsNullOrWhiteSpace(outputDeviceId) &&
            !string.Equals(outputDeviceId, resolvedDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            // This uses the same reuse-or-resolve rule as PlayAsync.
            resolvedDeviceId = ResolveAndRememberDevice(outputDeviceId, cancellationToken);
        }
        try
        {
            await inner.PrepareAudioAsync(audio, resolvedDeviceId, volume, cancellationToken);
        }
        catch
        {
            // A failed preparation forgets the device only if it is still the remembered one.
            Interlocked.CompareExchange(ref prewarmedDeviceId, "", resolvedDeviceId);
            throw;
        }
    }
    /// <summary>
    /// Only the inner backend is stopped; the session player and any lease are unaffected.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default) => inner.StopAsync(cancellationToken);
    public async ValueTask DisposeAsync()
    {
        // The session output is closed before the inner backend is disposed.
        await CloseSessionOutputAsync();
        await inner.DisposeAsync();
    }

    /// <summary>
    /// Devices are enumerated fresh on each call. A case-insensitive id match wins; otherwise the
    /// first device is returned, or null when there is none.
    /// </summary>
    private AudioOutputDevice? ResolveDevice(string outputDeviceId)
    {
        var devices = GetVirtualInputDevices(getVerifiedMap());
        if (!string.IsNullOrWhiteSpace(outputDeviceId))
        {
            var selected = devices.FirstOrDefault(device =>
                string.Equals(device.Id, outputDeviceId, StringComparison.OrdinalIgnoreCase));
            if (selected is not null)
                return selected;
        }
        return devices.FirstOrDefault();
    }
}
