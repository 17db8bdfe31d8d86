using System.Collections.Concurrent;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Level meters of the audio environment page: teammate voice (VoiceMeeter Input), the player's
/// microphone, the player's headset (TTS audition) and the voice-send line (VoiceMeeter AUX). Each
/// meter captures its own device and reopens it after a failure until stopped.
/// </summary>
public sealed class AudioLevelMonitorService
{
    /// <summary>
    /// Reports are throttled to one per meter every 100 ms; chunks in between only raise the peak
    /// that the next report carries.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Wait after a failure or an ended stream before the device is opened again.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly Func<Setting> getSettings;
    private readonly object sync = new();
    /// <summary>
    /// One entry per meter id, overwritten by each report, so it always holds the newest state of
    /// the four meters.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioLevelSnapshot> latest = new(StringComparer.Ordinal);
    private CancellationTokenSource? lifetime;
    private Task[] meters = [];

    public AudioLevelMonitorService(Func<Setting> getSettings)
    {
        this.getSettings = getSettings;
    }

    public event Action<AudioLevelSnapshot>? LevelChanged;

    /// <summary>
    /// Returns a copy, so callers can enumerate it while the meters keep reporting.
    /// </summary>
    public IReadOnlyList<AudioLevelSnapshot> GetLatestSnapshots() => latest.Values.ToArray();

    /// <summary>
    /// A second call while the meters run does nothing.
    /// </summary>
    public void Start()
    {
        lock (sync)
        {
            // A non-null lifetime means the meters are running.
            if (lifetime is not null)
                return;
            lifetime = new CancellationTokenSource();
            var token = lifetime.Token;
            meters =
            [
                Task.Run(() => RunMeterAsync("teammate", RecognitionChannel.Teammate, (settings, connected) =>
                    new LoopbackAudioCaptureSource(settings.AudioDeviceId, AudioDevicePurpose.TeammateRecognition, settings.VoiceMeeterEnvironment, connected), token)),
                Task.Run(() => RunMeterAsync("self", RecognitionChannel.Self, (settings, connected) =>
                    new MicrophoneAudioCaptureSource(settings.MicrophoneDeviceId, connected), token)),
                Task.Run(() => RunMeterAsync("tts-audition", RecognitionChannel.Self, (settings, connected) =>
                    new LoopbackAudioCaptureSource(settings.TtsOutputDeviceId, AudioDevicePurpose.TtsAudition, settings.VoiceMeeterEnvironment, connected), token)),
                Task.Run(() => RunMeterAsync("tts-send", RecognitionChannel.Self, (settings, connected) =>
                    new LoopbackAudioCaptureSource(settings.TtsVirtualInputDeviceId, AudioDevicePurpose.TtsSend, settings.VoiceMeeterEnvironment, connected), token))
            ];
        }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? stopping;
        Task[] running;
        lock (sync)
        {
            // The state is swapped out under the lock, so a Start during this stop begins a fresh
            // set of meters and a second Stop finds nothing to stop.
            stopping = lifetime;
            running = meters;
            lifetime = null;
            meters = [];
        }
        if (stopping is null)
            return;
        stopping.Cancel();
        // Meter failures are ignored here so the token is always disposed and the snapshots
        // cleared.
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch { }
        stopping.Dispose();
        // Cleared only after every meter has finished, so no late report can put an entry back.
        latest.Clear();
    }

    private async Task RunMeterAsync(
        string meterId,
        RecognitionChannel channel,
        Func<Setting, Action<string>, IAudioCaptureSource> createSource,
        CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            IAudioCaptureSource? source = null;
            try
            {
                // Settings are read again on every attempt, so a newly chosen device is used after
                // the next failure or restart.
                source = createSource(getSettings(), name => Report(new AudioLevelSnapshot(channel, 0, name, true, "", meterId)));
                // MinValue makes the first chunk report at once.
                var reportedAt = DateTimeOffset.MinValue;
                var peak = 0;
                await foreach (var pcm in source.CaptureAsync(token).ConfigureAwait(false))
                {
                    peak = Math.Max(peak, AudioCaptureCoordinator.CalculateLevel(pcm));
                    var now = DateTimeOffset.UtcNow;
                    // With 20 ms chunks, about every fifth chunk reports the highest level of
                    // those five.
                    if (now - reportedAt < ReportInterval)
                        continue;
                    reportedAt = now;
                    Report(new AudioLevelSnapshot(channel, peak, source.Name, true, "", meterId));
                    peak = 0;
                }
                // A stream that ends without cancellation counts as a device stop and goes to the
                // retry delay.
                if (!token.IsCancellationRequested)
                    Report(new AudioLevelSnapshot(channel, 0, source.Name, false, "设备已停止输出声音，正在重新连接。", meterId));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // The source is null when creating it threw, so the name is then empty.
                Report(new AudioLevelSnapshot(channel, 0, source?.Name ?? "", false, exception.Message, meterId));
                DiagnosticLog.Warning("audio-level", $"音量监控不可用；仪表={meterId}；原因={exception.Message}");
            }
            finally
            {
                if (source is not null)
                {
                    // Dispose errors are ignored so that they cannot end the retry loop.
                    try { await source.DisposeAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
            // The delay observes the token, so a stop does not wait for the rest of the 2 seconds.
            try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Report(AudioLevelSnapshot snapshot)
    {
        latest[snapshot.MeterId] = snapshot;
        // Handlers run on the meter's worker thread, not on the caller of Start.
        LevelChanged?.Invoke(snapshot);
    }
}
