/*
 * Captures microphone audio through WASAPI and streams it as 16 kHz mono float packets.
 * CaptureAsync opens the chosen device, or the default communications capture device. Its
 * DataAvailable handler converts each buffer and pushes it into a channel, and the method yields
 * packets from that channel until the channel completes. Cancelling the token or disposing stops
 * recording, and the RecordingStopped handler then completes the channel. GetActiveDevices lists
 * active capture endpoints to choose from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.utils;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveCaptionsTranslator.audio
{
    public sealed class MicrophoneAudioCaptureSource : IAudioCaptureSource, IAsyncDisposable
    {
        private readonly string deviceId;
        private readonly Action<string>? onConnected;
        private WasapiCapture? capture;
        private Channel<ReadOnlyMemory<byte>>? channel;
        private bool disposed;
        public string Name { get; private set; } = "默认通信麦克风";

        public MicrophoneAudioCaptureSource(string? deviceId = null, Action<string>? onConnected = null)
        {
            // A null or blank id becomes an empty string, which CaptureAsync treats as "use the
            // default communications microphone".
            this.deviceId = deviceId?.Trim() ?? "";
            this.onConnected = onConnected;
        }

        public int SampleRate => 16000;
        public int Channels => 1;

        public static IReadOnlyList<AudioOutputDevice> GetActiveDevices()
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(device => new AudioOutputDevice(device.ID, device.FriendlyName, AudioEndpointDirection.Render, AudioDeviceType.Standard))
                .ToArray();
        }

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Each call replaces the channel. Only the capture callback writes to it and only this
            // enumerator reads from it, which matches the single-reader and single-writer options.
            channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true,
            });

            using var enumerator = new MMDeviceEnumerator();
            using var device = string.IsNullOrWhiteSpace(deviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : enumerator.GetDevice(deviceId);
            Name = device.FriendlyName;
            capture = new WasapiCapture(device);
            var format = capture.WaveFormat;
            capture.DataAvailable += (_, eventArgs) =>
            {
                // Empty callbacks are dropped. A missing channel also drops the buffer.
                if (eventArgs.BytesRecorded == 0 || channel == null)
                    return;
                // Only the first BytesRecorded bytes of the buffer hold data. Conversion uses the
                // device's own format so that output matches SampleRate and Channels.
                var packet = LoopbackAudioCaptureSource.ConvertTo16KhzMonoFloat(eventArgs.Buffer.AsSpan(0, eventArgs.BytesRecorded), format);
                if (packet.Length > 0)
                    channel.Writer.TryWrite(packet);
            };
            // Completing the writer here ends the read loop below. A capture error is carried to
            // the consumer as the completion exception.
            capture.RecordingStopped += (_, eventArgs) =>
            {
                if (eventArgs.Exception != null)
                    channel?.Writer.TryComplete(eventArgs.Exception);
                else
                    channel?.Writer.TryComplete();
            };

            // Cancellation stops the device, and its stop event completes the channel.
            using var registration = cancellationToken.Register(Stop);
            capture.StartRecording();
            onConnected?.Invoke(Name);
            // ReadAllAsync already observes the token, so the enumerator gets no second one.
            await using var reader = channel.Reader.ReadAllAsync(cancellationToken).GetAsyncEnumerator(default);
            while (await reader.MoveNextAsync())
                yield return reader.Current;
        }

        private void Stop()
        {
            try { capture?.StopRecording(); }
            catch { }
        }

        /// <summary>
        /// A second call does nothing. Completing the writer lets a pending reader finish even if
        /// no stop event arrives.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (disposed)
                return ValueTask.CompletedTask;
            disposed = true;
            Stop();
            try { capture?.Dispose(); }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                DiagnosticLog.Warning("audio", $"释放麦克风时 Windows 返回异常，已忽略：0x{exception.HResult:X8}");
            }
            capture = null;
            channel?.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
