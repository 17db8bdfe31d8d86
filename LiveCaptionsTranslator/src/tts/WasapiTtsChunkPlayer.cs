/*
 * Streams PCM chunks to a WASAPI shared-mode output as they arrive, through a two-second buffer
 * and a volume stage, opening the device lazily on PrepareAsync or the first chunk. PlayChunkAsync
 * writes what fits and polls until space frees, CompleteAsync stops intake and waits for the
 * buffer to empty plus a short tail, and StopAsync tears down at once. One lock guards all state,
 * and a device stop that StopAsync did not request is recorded so later calls throw. With
 * keepOpenAfterDrain, a clean drain leaves the device open for TryResetForReuse.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using CoreAudioApi = NAudio.CoreAudioApi;

namespace LiveCaptionsTranslator.tts;

/// <summary>Plays PCM chunks immediately so Realtime TTS does not wait for a complete clip.</summary>
public sealed class WasapiTtsChunkPlayer : ITtsChunkPlayer
{
    private const int OutputLatencyMilliseconds = 80;
    /// <summary>
    /// After the buffer empties, samples already handed to the device still need this long to
    /// render before the device is closed.
    /// </summary>
    private static readonly TimeSpan RenderTailPadding = TimeSpan.FromMilliseconds(160);
    private readonly string deviceId;
    private readonly float volume;
    private readonly WaveFormat format;
    private readonly bool keepOpenAfterDrain;
    private readonly object sync = new();
    /// <summary>
    /// Baseline for first-chunk latency; it runs from construction or from the last
    /// SetFirstChunkCallback.
    /// </summary>
    private readonly Stopwatch latency = Stopwatch.StartNew();
    /// <summary>
    /// Completes with null on a requested stop or with the error of an unexpected one;
    /// continuations run asynchronously so they never execute inline on the thread that completes
    /// it.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> playbackStopped = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private Action<long>? onFirstChunk;
    private WasapiOut? output;
    private BufferedWaveProvider? buffer;
    private CoreAudioApi.MMDevice? device;
    private Exception? playbackFailure;
    private bool acceptingChunks = true;
    private Task? completionTask;
    /// <summary>
    /// An int so Interlocked can claim the single first-chunk report per session.
    /// </summary>
    private int firstChunkReported;
    /// <summary>
    /// Never reset: after StopAsync the player cannot reopen the device.
    /// </summary>
    private bool stopRequested;
    public Task<Exception?> PlaybackStopped => playbackStopped.Task;
    public WasapiTtsChunkPlayer(string deviceId, float volume, int sampleRate = 22050, int channels = 1,
        int bits = 16, Action<long>? onFirstChunk = null, bool keepOpenAfterDrain = false)
    { this.deviceId = deviceId ?? ""; this.volume = Math.Clamp(volume, 0, 1);
        // The defaults give 22,050 Hz mono 16-bit PCM, which is 44,100 bytes per second.
        format = new WaveFormat(sampleRate, bits, channels); this.onFirstChunk = onFirstChunk;
        this.keepOpenAfterDrain = keepOpenAfterDrain; }

    public Task PrepareAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        lock (sync)
        {
            if (output != null) return Task.CompletedTask;
            EnsureStarted();
        }
        DiagnosticLog.Info("tts", $"TTS声卡初始化完成；耗时={stopwatch.ElapsedMilliseconds}ms");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Also restarts the latency clock so the next report measures from here.
    /// </summary>
    public void SetFirstChunkCallback(Action<long>? callback)
    { onFirstChunk = callback; latency.Restart(); }

    internal bool TryResetForReuse()
    {
        lock (sync)
        {
            // Reuse needs keep-open mode, a previous session that either played nothing or
            // finished its drain successfully, a live device and an empty buffer.
            if (!keepOpenAfterDrain ||
                ((completionTask != null || firstChunkReported != 0) &&
                 completionTask?.IsCompletedSuccessfully != true) ||
                !IsReadyCore() || buffer?.BufferedBytes != 0)
                return false;
            completionTask = null; onFirstChunk = null;
            firstChunkReported = 0; acceptingChunks = true; return true;
        }
    }
    internal bool IsReady { get { lock (sync) return IsReadyCore(); } }
    private bool IsReadyCore() => !stopRequested && playbackFailure == null && output != null &&
        output.PlaybackState != PlaybackState.Stopped;

    public async Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (chunk.Length == 0) return;
        // AddSamples takes a byte array, so the chunk is copied once and written piecewise.
        var bytes = chunk.ToArray();
        var offset = 0;
        var reportFirstChunk = false;
        while (offset < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var accepted = 0;
            lock (sync)
            {
                // Checked on every pass, so a chunk caught mid-write by CompleteAsync or StopAsync
                // throws with its remainder unwritten.
                if (!acceptingChunks) throw new InvalidOperationException("TTS播放会话已结束。");
                EnsureStarted(); ThrowIfPlaybackFailed();
                if (output!.PlaybackState == PlaybackState.Stopped)
                    throw new InvalidOperationException("TTS播放设备意外停止，请检查所选输出设备是否仍然可用。");
                // Only free space is written because the buffer does not discard overflow: with
                // 60,000 of 88,200 bytes buffered, a 40,000-byte chunk writes 28,200 now and the
                // rest later.
                var free = buffer!.BufferLength - buffer.BufferedBytes;
                if (free > 0)
                {
                    accepted = Math.Min(free, bytes.Length - offset);
                    buffer.AddSamples(bytes, offset, accepted);
                    offset += accepted;
                    reportFirstChunk = Interlocked.Exchange(ref firstChunkReported, 1) == 0;
                }
            }
            if (reportFirstChunk)
            {
                var elapsed = latency.ElapsedMilliseconds;
                DiagnosticLog.Info("tts", $"TTS流式播放器收到首块；延迟={elapsed}ms");
                onFirstChunk?.Invoke(elapsed);
                DiagnosticLog.Info("tts", $"TTS首个PCM已送入播放缓冲；累计={elapsed}ms;" +
                    $"播放状态={output?.PlaybackState}");
                reportFirstChunk = false;
            }
            // Buffer full: wait 10 ms for playback to free space; cancellation ends the wait with
            // an exception.
            if (accepted == 0) await Task.Delay(10, cancellationToken);
        }
    }

    public async Task CompleteAsync(CancellationToken cancellationToken)
    {
        Task completion;
        // The ??= makes repeated calls share one drain; WaitAsync cancels only this wait, not the
        // drain.
        lock (sync) { acceptingChunks = false; completionTask ??= DrainAndStopAsync();
            completion = completionTask; }
        await completion.WaitAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        WasapiOut? stoppingOutput;
        CoreAudioApi.MMDevice? stoppingDevice;
        lock (sync)
        {
            acceptingChunks = false;
            stopRequested = true;
            stoppingOutput = output;
            stoppingDevice = device;
            output = null;
            buffer = null;
            device = null;
            // Unsubscribed before Stop so the stop below is not recorded as a device failure.
            if (stoppingOutput != null) stoppingOutput.PlaybackStopped -= OnPlaybackStopped;
        }
        playbackStopped.TrySetResult(null);
        try { stoppingOutput?.Stop(); } catch { }
        stoppingOutput?.Dispose();
        stoppingDevice?.Dispose();
        return Task.CompletedTask;
    }

    private async Task DrainAndStopAsync()
    {
        // Returns control to CompleteAsync at once, so the drain continues on another thread
        // instead of inside the caller's locked block.
        await Task.Yield();
        var drained = false;
        try
        {
            TimeSpan timeout;
            lock (sync)
            {
                if (stopRequested || buffer == null) return;
                // The timeout is buffered audio plus 2 s, with a floor of 2 s: 88,200 bytes at
                // 44,100 B/s gives 4 s, and Math.Max guards against a zero byte rate.
                var audioSeconds = buffer.BufferedBytes / (double)Math.Max(1, format.AverageBytesPerSecond);
                timeout = TimeSpan.FromSeconds(Math.Max(2.0, audioSeconds + 2.0));
            }
            var drain = Stopwatch.StartNew();
            while (true)
            {
                int buffered;
                lock (sync)
                {
                    if (stopRequested || buffer == null || output == null) return;
                    ThrowIfPlaybackFailed();
                    if (output.PlaybackState == PlaybackState.Stopped)
                        throw new InvalidOperationException("TTS播放设备意外停止，请检查所选输出设备是否仍然可用。");
                    buffered = buffer.BufferedBytes;
                }
                // Polled every 5 ms; zero means every buffered sample has been read out for
                // playback.
                if (buffered == 0) break;
                if (drain.Elapsed >= timeout)
                    throw new TimeoutException("TTS播放缓冲区未能及时排空，请检查所选输出设备。");
                await Task.Delay(5);
            }
            // Give the final samples time to finish the shared-mode render cycle.
            var tail = Task.Delay(RenderTailPadding);
            var completed = await Task.WhenAny(tail, playbackStopped.Task);
            // The device stopping during the tail is an error unless StopAsync caused it.
            if (ReferenceEquals(completed, playbackStopped.Task))
            {
                lock (sync) { if (stopRequested) return; ThrowIfPlaybackFailed(); }
                throw new InvalidOperationException("TTS播放设备在语音结束前停止。");
            }
            await tail;
            drained = true;
        }
        finally
        {
            // The device stays open only after a full drain in keep-open mode; failures and early
            // returns close it.
            if (!drained || !keepOpenAfterDrain) await StopAsync(CancellationToken.None);
        }
    }

    private void EnsureStarted()
    {
        if (output != null) return;
        if (stopRequested) throw new InvalidOperationException("TTS播放会话已停止。");
        using var enumerator = new CoreAudioApi.MMDeviceEnumerator();
        device = string.IsNullOrWhiteSpace(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(CoreAudioApi.DataFlow.Render, CoreAudioApi.Role.Multimedia)
            : enumerator.GetDevice(deviceId);
        // ReadFully makes an empty buffer yield silence, so playback keeps running between chunks
        // instead of stopping.
        buffer = new BufferedWaveProvider(format)
        {
            DiscardOnBufferOverflow = false, ReadFully = true,
            BufferDuration = TimeSpan.FromSeconds(2)
        };
        var volumeProvider = new VolumeSampleProvider(buffer.ToSampleProvider()) { Volume = volume };
        output = new WasapiOut(device, CoreAudioApi.AudioClientShareMode.Shared, true, OutputLatencyMilliseconds);
        // Subscribed before Init and Play so that a stop during startup is seen.
        output.PlaybackStopped += OnPlaybackStopped;
        try { output.Init(new SampleToWaveProvider(volumeProvider)); output.Play(); }
        catch { output.PlaybackStopped -= OnPlaybackStopped; output.Dispose(); device.Dispose();
            output = null; buffer = null; device = null; throw; }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        Exception? failure = null;
        lock (sync)
        {
            // Ignores events from an output already detached by StopAsync, or that arrive after a
            // requested stop; a stop without an exception still counts as a failure.
            if (!ReferenceEquals(sender, output) || stopRequested) return;
            failure = e.Exception ?? new InvalidOperationException(
                "TTS播放设备意外停止，请检查所选输出设备是否仍然可用。");
            playbackFailure = failure;
        }
        playbackStopped.TrySetResult(failure);
    }

    private void ThrowIfPlaybackFailed()
    {
        if (playbackFailure != null)
            throw new InvalidOperationException("TTS播放设备已断开或停止。", playbackFailure);
    }
}
