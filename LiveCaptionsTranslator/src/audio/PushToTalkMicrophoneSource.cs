/*
 * Captures a WASAPI microphone and yields audio as 16 kHz mono Float32 chunks only while the key
 * gesture is held, the shortcut is enabled and global input actions are not suppressed. Audio also
 * keeps flowing for a 200 ms tail after release. CaptureAsync opens the device. Its DataAvailable
 * handler converts each buffer and writes it into an unbounded channel, which the async enumerator
 * drains. Once the tail after a release has passed, one block of zero samples is written so the
 * recognizer hears a pause. Cancellation or DisposeAsync stops recording, and RecordingStopped
 * completes the channel, which ends the enumeration.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.utils;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveCaptionsTranslator.audio;

public sealed class PushToTalkMicrophoneSource : IAudioCaptureSource, IAsyncDisposable
{
    private readonly HotkeyGesture gesture;
    private readonly string deviceId;
    private readonly int releaseSilenceMs;
    private readonly Func<bool> shortcutEnabled;
    private WasapiCapture? capture;
    private Channel<ReadOnlyMemory<byte>>? channel;
    private bool disposed;
    private DateTimeOffset tailUntil;
    private bool keyWasPressed;
    private bool releasePaddingPending;
    public string Name { get; private set; } = "默认麦克风（按键说话）";

    public PushToTalkMicrophoneSource(
        string keyName,
        string? deviceId = null,
        int releaseSilenceMs = 400,
        Func<bool>? shortcutEnabled = null)
    {
        if (!HotkeyGesture.TryParse(keyName, out gesture))
            throw new ArgumentException("按键名称无效。", nameof(keyName));
        this.deviceId = deviceId?.Trim() ?? "";
        this.shortcutEnabled = shortcutEnabled ?? (() => true);
        // Out-of-range values are pulled to the limits, so 50 becomes 200 and 10000 becomes 6000.
        this.releaseSilenceMs = Math.Clamp(releaseSilenceMs, 200, 6000);
    }

    public int SampleRate => 16000;
    public int Channels => 1;

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Each capture gets a new channel, and the handler writes to whichever channel the field
        // holds at that moment.
        channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        using var enumerator = new MMDeviceEnumerator();
        using var device = string.IsNullOrWhiteSpace(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDevice(deviceId);
        Name = device.FriendlyName;
        capture = new WasapiCapture(device);
        var format = capture.WaveFormat;
        capture.DataAvailable += (_, eventArgs) =>
        {
            if (channel is null || eventArgs.BytesRecorded == 0) return;

            var now = DateTimeOffset.UtcNow;
            var pressed = shortcutEnabled()
                          && !Translator.GlobalInputHook.ActionsSuppressed
                          && gesture.IsPressed();
            if (pressed)
            {
                // Every buffer taken while the key is held moves the tail deadline 200 ms ahead of
                // now.
                tailUntil = now + TimeSpan.FromMilliseconds(200);
                keyWasPressed = true;
            }
            else if (keyWasPressed)
            {
                // Only the first released buffer after a press arms the silence padding and
                // restarts the 200 ms tail.
                keyWasPressed = false;
                releasePaddingPending = true;
                tailUntil = now + TimeSpan.FromMilliseconds(200);
            }
            if (!pressed && now > tailUntil)
            {
                if (releasePaddingPending)
                {
                    releasePaddingPending = false;
                    // The padding is the release setting plus 100 ms at 16 kHz. For 400 ms that is
                    // 16000 * 500 / 1000 = 8000 samples, or 32000 zero bytes.
                    var silenceSamples = 16000 * (releaseSilenceMs + 100) / 1_000;
                    channel.Writer.TryWrite(new byte[silenceSamples * sizeof(float)]);
                }
                return;
            }

            var pcm = LoopbackAudioCaptureSource.ConvertTo16KhzMonoFloat(
                eventArgs.Buffer.AsSpan(0, eventArgs.BytesRecorded), format);
            if (pcm.Length > 0) channel.Writer.TryWrite(pcm);
        };
        capture.RecordingStopped += (_, eventArgs) =>
        {
            if (eventArgs.Exception is not null)
                channel?.Writer.TryComplete(eventArgs.Exception);
            else
                channel?.Writer.TryComplete();
        };
        // Cancelling stops recording, and RecordingStopped then completes the channel so the read
        // loop below finishes.
        using var registration = cancellationToken.Register(Stop);
        capture.StartRecording();
        await foreach (var chunk in channel.Reader.ReadAllAsync(cancellationToken))
            yield return chunk;
    }

    private void Stop()
    {
        try
        {
            capture?.StopRecording();
        }
        catch
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        Stop();
        capture?.Dispose();
        capture = null;
        // Completing the writer also ends a pending enumeration, and TryComplete returns false
        // rather than throwing if the writer is already complete.
        channel?.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
