/*
 * Plays synthesized speech on a chosen WASAPI render endpoint and can build the player silently
 * ahead of time. PrepareAudioAsync opens the device, decodes the bytes and initializes a
 * shared-mode player. PlayAsync reuses that player when it matches, starts it and waits on a
 * completion task. StopAsync and the PlaybackStopped handler both tear down through CleanupCore
 * and settle that task. A lock guards player state, and a semaphore keeps preparations from
 * overlapping across awaits.
 */
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Diagnostics;
using System.IO;

namespace LiveCaptionsTranslator.tts;

public sealed class WasapiTtsPlaybackBackend : ITtsPlaybackBackend, IAsyncDisposable,
    IPlaybackStartNotifier, IPreparedTtsPlaybackBackend
{
    private WasapiOut? output;
    private readonly object sync = new();
    private MMDevice? device;
    private MemoryStream? stream;
    private WaveStream? reader;
    private TaskCompletionSource? completion;
    private TtsAudioResult? preparedAudio;
    private string preparedDevice = string.Empty;
    private float preparedVolume;
    /// <summary>
    /// Serializes whole preparations, which await and so cannot run inside the sync lock.
    /// </summary>
    private readonly SemaphoreSlim preparationGate = new(1, 1);
    /// <summary>
    /// Set once playback begins, so a started player is never handed out again as a prepared one.
    /// </summary>
    private bool started;

    public event Action? PlaybackStarted;
    #nullable disable

    public string Name => "耳机试听";
    public bool IsAvailable => true;
    public string UnavailableReason => string.Empty;

    /// <summary>
    /// Lists active render endpoints sorted by friendly name, ignoring case; ToArray materializes
    /// the results before the enumerator is disposed.
    /// </summary>
    public static IReadOnlyList<AudioOutputDevice> GetOutputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(item => new AudioOutputDevice(
                item.ID,
                item.FriendlyName,
                AudioEndpointDirection.Render,
                AudioDeviceType.Standard))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public async Task PlayAsync(TtsAudioResult audio, string outputDeviceId, float volume,
        CancellationToken cancellationToken = default)
    {
        await PrepareAudioAsync(audio, outputDeviceId, volume, cancellationToken);

        Task completionTask;
        lock (sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Another preparation can replace the player between the awaited prepare and this
            // lock, so the prepared audio is checked by reference before playing.
            if (output == null || !ReferenceEquals(preparedAudio, audio))
                throw new OperationCanceledException("准备的语音已经被替换。");
            started = true;
            output.Play();
            PlaybackStarted?.Invoke();
            completionTask = completion!.Task;
        }

        // On cancellation the player is stopped without awaiting; StopAsync also cancels the
        // completion task.
        using var cancellationRegistration = cancellationToken.Register(state
            => _ = ((WasapiTtsPlaybackBackend)state!).StopAsync(), this);
        await completionTask.WaitAsync(cancellationToken);
    }

    public async Task PrepareAudioAsync(TtsAudioResult audio, string outputDeviceId, float volume,
        CancellationToken cancellationToken = default)
    {
        await preparationGate.WaitAsync(cancellationToken);
        try
        {
            lock (sync)
            {
                // Reuse requires the very same audio object, an identical device id string, an
                // exactly equal volume and a player not yet started; anything else rebuilds.
                if (!started && output != null && ReferenceEquals(preparedAudio, audio)
                    && preparedDevice == outputDeviceId && preparedVolume == volume)
                    return;
            }
            await PrepareCoreAsync(audio, outputDeviceId, volume, cancellationToken);
        }
        finally { preparationGate.Release(); }
    }

    private async Task PrepareCoreAsync(TtsAudioResult audio, string outputDeviceId, float volume,
        CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        // Tears down any previous player first; a token that is already cancelled throws here
        // before anything is opened.
        await StopAsync(cancellationToken);
        lock (sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var deviceEnumerator = new MMDeviceEnumerator();
                // A blank device id selects the default multimedia render endpoint.
                device = string.IsNullOrWhiteSpace(outputDeviceId)
                    ? deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : deviceEnumerator.GetDevice(outputDeviceId);
                DiagnosticLog.Info("tts-playback", "WASAPI端点已打开；耗时=" + timer.ElapsedMilliseconds + "ms");

                stream = new MemoryStream(audio.Audio, writable: false);
                reader = CreateReader(stream, audio.ContentType);
                DiagnosticLog.Info(
                    "tts-playback",
                    "音频解码已准备；耗时=" + timer.ElapsedMilliseconds + "ms");
                // Volume is clamped to the range 0 to 1, so 1.5 plays at 1.0.
                ISampleProvider provider = new VolumeSampleProvider(reader.ToSampleProvider())
                    { Volume = Math.Clamp(volume, 0f, 1f) };

                output = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
                // Continuations run asynchronously, so code awaiting playback does not resume
                // inside the lock where the task is settled.
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                output.PlaybackStopped += OnPlaybackStopped;
                output.Init(provider.ToWaveProvider());
                cancellationToken.ThrowIfCancellationRequested();
                DiagnosticLog.Info(
                    "tts-playback",
                    "WASAPI播放器已初始化；耗时=" + timer.ElapsedMilliseconds + "ms");
                preparedAudio = audio;
                preparedDevice = outputDeviceId;
                preparedVolume = volume;
                started = false;
                DiagnosticLog.Info(
                    "tts-playback",
                    "发送音频已静默准备；耗时=" + timer.ElapsedMilliseconds + "ms");
            }
            catch
            {
                // Any failure, including cancellation after Init, disposes the partly built player
                // so no half-prepared state remains.
                CleanupCore();
                throw;
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        WasapiOut? current;
        TaskCompletionSource? currentCompletion;
        lock (sync)
        {
            current = output;
            currentCompletion = completion;
        }
        if (current == null) return Task.CompletedTask;
        // Stop is called outside the lock, so the PlaybackStopped handler, which takes the same
        // lock, is not blocked while it runs.
        try { current.Stop(); }
        catch { /* The state is cleaned below even if the native device is gone. */ }
        lock (sync)
        {
            // Skips cleanup if the stop handler already ran or a new player replaced this one in
            // the meantime.
            if (ReferenceEquals(output, current))
            {
                CleanupCore();
                currentCompletion?.TrySetCanceled();
            }
        }
        return Task.CompletedTask;
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (sync)
        {
            // Ignores late events from a player that has already been replaced or disposed.
            if (!ReferenceEquals(sender, output)) return;
            var signal = completion;
            CleanupCore();
            if (e.Exception == null) signal?.TrySetResult();
            else signal?.TrySetException(e.Exception);
        }
    }

    internal static WaveStream CreateReader(Stream source, string contentType)
    {
        // Example: "audio/pcm; rate=24000" gives 24000 Hz, mono, 16-bit, with the missing
        // parameters taking their defaults.
        if (contentType.StartsWith("audio/pcm", StringComparison.OrdinalIgnoreCase))
        {
            int sampleRate = ContentTypeInteger(contentType, "rate", 22050);
            int channels = ContentTypeInteger(contentType, "channels", 1);
            int bits = ContentTypeInteger(contentType, "bits", 16);
            return new RawSourceWaveStream(source, new WaveFormat(sampleRate, bits, channels));
        }
        if (contentType.Equals("audio/mpeg", StringComparison.OrdinalIgnoreCase))
            return new Mp3FileReader(source);
        // Any other type is tried as WAV, then as MP3 after rewinding, because the failed WAV
        // parse may have moved the stream position.
        try { return new WaveFileReader(source); }
        catch
        {
            source.Position = 0;
            return new Mp3FileReader(source);
        }
    }

    private static int ContentTypeInteger(string contentType, string name, int fallback)
    {
        // Skips the media type and reads parameters as name=value pairs; the first positive
        // integer for the name wins, so "rate=0; rate=16000" gives 16000, and no match gives the
        // fallback.
        foreach (string part in contentType.Split(';').Skip(1))
        {
            string[] values = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (values.Length == 2 && values[0].Equals(name, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(values[1], out int value) && value > 0) return value;
        }
        return fallback;
    }

    /// <summary>
    /// Callers hold the sync lock. Clearing preparedAudio and started makes the next preparation
    /// rebuild instead of reusing.
    /// </summary>
    private void CleanupCore()
    {
        // Unsubscribing before Dispose keeps any stop event raised during disposal from reaching
        // the handler.
        if (output != null) output.PlaybackStopped -= OnPlaybackStopped;
        output?.Dispose();
        reader?.Dispose();
        stream?.Dispose();
        device?.Dispose();
        output = null;
        reader = null;
        stream = null;
        device = null;
        completion = null;
        preparedAudio = null;
        started = false;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
