/*
 * Plays a generated test signal on one output device while recording each requested endpoint, then
 * checks every recording for that signal. MeasureAsync runs on a thread-pool task: it opens one
 * capture per endpoint id, waits briefly, plays the signal through AudioTestPlayback, waits for
 * the tail, stops the captures and matches each capture's samples against the same signal
 * instance. SignalCapture converts incoming buffers with LoopbackAudioCaptureSource, keeps at most
 * 64000 samples under a lock, and stores capture errors so they are rethrown when samples are
 * read. Captures and playback are disposed in finally blocks on success, failure or cancellation.
 */
using LiveCaptionsTranslator.utils;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Result for one observed endpoint, in the same order as the captures were opened.
/// </summary>
internal sealed record AudioTestSignalObservation(
    string EndpointId,
    AudioTestSignalMatch Match);

internal static class AudioTestSignalProbe
{
    public static async Task<AudioTestSignalObservation[]> MeasureAsync(
        string outputDeviceId,
        IReadOnlyList<string> observeEndpointIds,
        CancellationToken cancellationToken)
    {
        return await Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            SoftAudioTestSignal signal = SoftAudioTestSignal.Create();
            using AudioTestPlayback playback = new(outputDeviceId, signal);
            List<SignalCapture> captures = new();
            try
            {
                // Ids that differ only in case get a single capture. Each capture is added to the
                // list before Start, so the finally block disposes it even if Start throws.
                foreach (string endpointId in observeEndpointIds.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SignalCapture capture = new(endpointId);
                    captures.Add(capture);
                    capture.Start();
                }
                // The 150 ms lead lets every capture begin receiving data before the signal
                // starts.
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                await playback.PlayAsync(cancellationToken).ConfigureAwait(false);
                // After playback (signal duration plus 160 ms), another 650 ms lets late buffers
                // from slower endpoints arrive before stopping.
                await Task.Delay(650, cancellationToken).ConfigureAwait(false);
                foreach (SignalCapture capture in captures)
                {
                    capture.Stop();
                }
                // GetSamples throws if a capture recorded a failure, which aborts the whole
                // measurement rather than skipping that endpoint.
                return captures.Select((capture, index) =>
                {
                    float[] samples = capture.GetSamples();
                    AudioTestSignalMatch match = signal.Match(samples, cancellationToken);
                    DiagnosticLog.Info(
                        "audio-test",
                        $"采集索引={index}；样本数={samples.Length}；提示音匹配={match.Found}；匹配度={match.Confidence:F4}；幅度={match.Amplitude:F6}");
                    return new AudioTestSignalObservation(capture.EndpointId, match);
                }).ToArray();
            }
            finally
            {
                // Each capture is disposed in its own try, so one failing device does not leave
                // later captures open; only the exception type is logged.
                foreach (SignalCapture capture in captures)
                {
                    try
                    {
                        capture.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Warning("audio-test", "关闭测试采集设备时发生异常：" + ex.GetType().Name);
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Records one endpoint; OnData runs on the capture's callback thread, so samples, failure and
    /// the disposed flag are shared under sync.
    /// </summary>
    private sealed class SignalCapture : IDisposable
    {
        private readonly MMDevice device;
        private readonly IWaveIn capture;
        private readonly MMDeviceEnumerator enumerator = new();
        private readonly object sync = new();
        private readonly List<float> samples = new();
        private Exception? failure;
        private bool disposed;

        public SignalCapture(string endpointId)
        {
            EndpointId = endpointId;
            try
            {
                device = enumerator.GetDevice(endpointId);
                // Render endpoints are recorded through loopback, so the played signal can be
                // observed on the output itself; other endpoints are recorded directly.
                capture = device.DataFlow != DataFlow.Render
                    ? new WasapiCapture(device)
                    : new WasapiLoopbackCapture(device);
                capture.DataAvailable += OnData;
                capture.RecordingStopped += OnStopped;
            }
            catch
            {
                // Fields may still be null here if GetDevice or the capture constructor threw.
                capture?.Dispose();
                device?.Dispose();
                enumerator.Dispose();
                throw;
            }
        }

        public string EndpointId { get; }

        public void Start()
        {
            capture.StartRecording();
        }

        public void Stop()
        {
            capture.StopRecording();
        }

        /// <summary>
        /// A normal stop has no exception and is ignored; only an error stop is kept.
        /// </summary>
        private void OnStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception is null)
            {
                return;
            }
            lock (sync) failure = e.Exception;
        }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            try
            {
                byte[] converted = LoopbackAudioCaptureSource.ConvertTo16KhzMonoFloat(
                    e.Buffer.AsSpan(0, e.BytesRecorded), capture.WaveFormat);
                Span<float> incoming = MemoryMarshal.Cast<byte, float>(converted.AsSpan());
                lock (sync)
                {
                    // Once Dispose has cleared the list, late callbacks must not refill it.
                    if (disposed) return;
                    // Caps the buffer at 64000 samples: with 63900 stored and 320 incoming, only
                    // 100 are kept; once full, the slice is empty.
                    int remaining = 64000 - samples.Count;
                    Span<float> retained = incoming[..Math.Min(remaining, incoming.Length)];
                    foreach (float sample in retained)
                    {
                        samples.Add(sample);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are kept instead of thrown on the callback thread and surface from
                // GetSamples.
                lock (sync) failure = ex;
            }
        }

        public float[] GetSamples()
        {
            lock (sync)
            {
                // A stored failure takes precedence over any samples collected before it.
                if (failure is not null)
                {
                    throw new InvalidOperationException("读取测试音信号失败。", failure);
                }
                return samples.ToArray();
            }
        }

        public void Dispose()
        {
            // Repeat calls return early.
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                capture.StopRecording();
            }
            finally
            {
                // Handlers are detached even if StopRecording throws, and the nested finally
                // blocks release the device and enumerator in every case.
                capture.DataAvailable -= OnData;
                capture.RecordingStopped -= OnStopped;
                try { capture.Dispose(); }
                finally
                {
                    try { device.Dispose(); }
                    finally
                    {
                        enumerator.Dispose();
                        lock (sync) samples.Clear();
                    }
                }
            }
        }
    }
}

internal sealed class AudioTestPlayback : IDisposable
{
    private readonly MMDeviceEnumerator enumerator = new();
    private readonly MMDevice device;
    private readonly WasapiOut output;

    public AudioTestPlayback(string deviceId, SoftAudioTestSignal signal)
    {
        try
        {
            device = enumerator.GetDevice(deviceId);
            // Shared mode with event-driven buffering and 60 ms latency.
            output = new WasapiOut(device, AudioClientShareMode.Shared, true, 60);
            output.Init(new SampleToWaveProvider(signal));
        }
        catch
        {
            output?.Dispose();
            device?.Dispose();
            enumerator.Dispose();
            throw;
        }
    }

    public async Task PlayAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        output.Play();
        try
        {
            // The signal's duration plus 160 ms gives the output time to drain; Stop runs even
            // when the delay is cancelled.
            await Task.Delay(SoftAudioTestSignal.Duration + TimeSpan.FromMilliseconds(160), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            output.Stop();
        }
    }

    public void Dispose()
    {
        try
        {
            // Stop may run a second time after PlayAsync; the nested finally blocks still dispose
            // output, device and enumerator if an earlier step throws.
            output.Stop();
        }
        finally
        {
            try { output.Dispose(); }
            finally
            {
                try { device.Dispose(); }
                finally { enumerator.Dispose(); }
            }
        }
    }
}
