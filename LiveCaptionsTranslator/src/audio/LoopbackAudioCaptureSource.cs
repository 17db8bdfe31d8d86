/*
 * Streams audio from a Windows endpoint through NAudio WASAPI as 16 kHz mono 32-bit float PCM
 * chunks. Render endpoints are recorded by loopback and capture endpoints are recorded directly.
 * CaptureAsync picks the device and converts each recorded buffer in the DataAvailable callback.
 * It pushes the results into an unbounded channel and yields them until the channel completes.
 * Cancellation, a change of the default render device, a stopped recording or DisposeAsync each
 * complete that channel. The static helpers list endpoints and tag VB-CABLE devices by name.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiveCaptionsTranslator.contracts;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveCaptionsTranslator.audio;

public sealed class LoopbackAudioCaptureSource : IAudioCaptureSource
{
	private readonly string? requestedDeviceId;
	private readonly bool strictRequestedDevice;
	private readonly AudioDevicePurpose? fixedPurpose;
	private readonly models.VoiceMeeterEnvironmentState? verifiedMap;
	private readonly Action<string>? onConnected;
	private IWaveIn? capture;
	private Channel<ReadOnlyMemory<byte>>? channel;
	private bool disposed;
	public string Name { get; private set; } = "默认播放设备";
	public string DeviceId { get; private set; } = "";

	/// <summary>
	/// Only the three listed purposes, or null, are accepted. A blank device id becomes null, and
	/// any remaining id makes selection strict, so it is used as given.
	/// </summary>
	public LoopbackAudioCaptureSource(string? deviceId = null, AudioDevicePurpose? fixedPurpose = null, models.VoiceMeeterEnvironmentState? verifiedMap = null, Action<string>? onConnected = null)
	{ if (fixedPurpose is not null and not AudioDevicePurpose.TeammateRecognition and not AudioDevicePurpose.TtsSend and not AudioDevicePurpose.TtsAudition) throw new ArgumentOutOfRangeException(nameof(fixedPurpose)); this.fixedPurpose=fixedPurpose; this.verifiedMap=verifiedMap; this.onConnected=onConnected; requestedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId; strictRequestedDevice = requestedDeviceId is not null; }
	public int SampleRate => 16000;
	public int Channels => 1;

	public static IReadOnlyList<AudioOutputDevice> GetActiveDevices()
	{
		using var enumerator = new MMDeviceEnumerator();
		return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
			.Select(device => new AudioOutputDevice(device.ID, device.FriendlyName, AudioEndpointDirection.Render, DetectType(device.FriendlyName, AudioEndpointDirection.Render)))
			.OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}

	public static IReadOnlyList<AudioOutputDevice> GetActiveCaptureDevices()
	{
		using var enumerator = new MMDeviceEnumerator();
		return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(device => new AudioOutputDevice(device.ID, device.FriendlyName, AudioEndpointDirection.Capture, DetectType(device.FriendlyName, AudioEndpointDirection.Capture))).OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
	}
	public static IReadOnlyList<AudioOutputDevice> GetAllActiveDevices() => GetActiveDevices().Concat(GetActiveCaptureDevices()).ToArray();
	/// <summary>
	/// Unlike the active lists, this includes endpoints in every state, is not sorted, and always
	/// reports the Standard type.
	/// </summary>
	public static IReadOnlyList<AudioOutputDevice> GetKnownDevices() { using var enumerator = new MMDeviceEnumerator(); return enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.All).Select(device => new AudioOutputDevice(device.ID, device.FriendlyName, device.DataFlow==DataFlow.Render ? AudioEndpointDirection.Render : AudioEndpointDirection.Capture, AudioDeviceType.Standard)).ToArray(); }

	/// <summary>
	/// Both the substring and the direction must match, so a capture device named "CABLE Input"
	/// stays Standard.
	/// </summary>
	private static AudioDeviceType DetectType(string name, AudioEndpointDirection direction)
	{
		if (direction == AudioEndpointDirection.Render && name.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase))
		{
			return AudioDeviceType.VbCableInput;
		}
		if (direction == AudioEndpointDirection.Capture && name.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase))
		{
			return AudioDeviceType.VbCableOutput;
		}
		return AudioDeviceType.Standard;
	}

	public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		// A new channel is created on each call. SingleWriter is false because the capture
		// callback, the stop handler, the monitor and DisposeAsync can all write to or complete
		// it. Disabling synchronous continuations keeps the consumer off the capture thread.
		channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false, AllowSynchronousContinuations = false });
		// With a fixed purpose, only render devices are classified, and a missing match throws
		// with a purpose-specific message. Otherwise a strict id is taken as is, or the teammate
		// resolver searches both render and capture devices. A null or blank result falls through
		// to the default multimedia render endpoint.
		string? resolvedId; if (fixedPurpose is { } purpose) { resolvedId = AudioDeviceSelectionService.Classify(GetActiveDevices(), verifiedMap).Resolve(purpose, requestedDeviceId)?.Id ?? throw new InvalidOperationException(purpose switch { AudioDevicePurpose.TeammateRecognition=>"未检测到 VoiceMeeter Input，请完成音频配置。", AudioDevicePurpose.TtsSend=>"未检测到 VoiceMeeter AUX Input，请完成音频配置。", _=>"尚未选择耳机或已保存的耳机不可用，请完成音频配置。" }); } else resolvedId = strictRequestedDevice ? requestedDeviceId : AudioDeviceSelectionService.ResolveTeammateDeviceId(GetAllActiveDevices(), requestedDeviceId);
		using var enumerator = new MMDeviceEnumerator();
		using var device = string.IsNullOrWhiteSpace(resolvedId)
			? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
			: enumerator.GetDevice(resolvedId);
		DeviceId = device.ID;
		Name = device.FriendlyName;
		capture = device.DataFlow == DataFlow.Render ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
		var format = capture.WaveFormat;
		// The format is read once before recording. Buffers that are empty or that convert to
		// nothing are dropped, and TryWrite fails silently only after the channel is completed.
		capture.DataAvailable += (_, e) =>
		{
			if (e.BytesRecorded <= 0 || channel is null)
			{
				return;
			}

			byte[] converted = ConvertTo16KhzMonoFloat(e.Buffer.AsSpan(0, e.BytesRecorded), format);
			if (converted.Length > 0)
			{
				channel.Writer.TryWrite(converted);
			}
		};
		capture.RecordingStopped += (_, e) =>
		{
			if (e.Exception is not null)
			{
				channel?.Writer.TryComplete(e.Exception);
				return;
			}

			channel?.Writer.TryComplete();
		};

		// Cancellation stops recording, which raises RecordingStopped and completes the channel.
		// The registration ends when the iterator finishes.
		using var registration = cancellationToken.Register(StopCapture);
		capture.StartRecording();
		onConnected?.Invoke(Name);
		using var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The default device is watched only when no id and no fixed purpose were given, so the
		// source follows the system default.
		Task monitor = requestedDeviceId is null && fixedPurpose is null ? MonitorDefaultDeviceAsync(DeviceId, monitorCts.Token) : Task.CompletedTask;
		try
		{
			// When the channel was completed with an exception, such as
			// AudioDeviceChangedException or a capture error, reading rethrows it here to the
			// consumer.
			await foreach (ReadOnlyMemory<byte> chunk in channel.Reader.ReadAllAsync(cancellationToken))
			{
				yield return chunk;
			}
		}
		finally
		{
			// The monitor is cancelled and awaited so it never outlives the iteration. Its
			// Task.Delay cancellation is swallowed.
			try
			{
				monitorCts.Cancel();
				await monitor.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
		}
	}

	/// <summary>
	/// Channels are averaged and clamped to [-1, 1], then resampled by linear interpolation. For
	/// example, 1920 bytes of 48 kHz stereo 16-bit audio has blockAlign 4, giving 480 frames and
	/// round(480·16000/48000) = 160 targets. The ratio is 3, so output i takes mono[3i] with
	/// fraction 0, producing 640 bytes.
	/// </summary>
	public static byte[] ConvertTo16KhzMonoFloat(ReadOnlySpan<byte> input, WaveFormat format)
	{
		int sampleBytes = format.BitsPerSample / 8;
		int blockAlign = sampleBytes * format.Channels;
		// Input shorter than one frame, or a bit depth under 8, yields an empty array.
		if (sampleBytes <= 0 || blockAlign <= 0 || input.Length < blockAlign)
		{
			return [];
		}

		int sourceFrames = input.Length / blockAlign;
		float[] mono = new float[sourceFrames];
		for (int frame = 0; frame < sourceFrames; frame++)
		{
			double sum = 0;
			for (int channel = 0; channel < format.Channels; channel++)
			{
				int offset = frame * blockAlign + channel * sampleBytes;
				sum += ReadSample(input, offset, format);
			}

			mono[frame] = (float)Math.Clamp(sum / format.Channels, -1d, 1d);
		}

		// At least one sample is produced. Positions past the last frame clamp to it, so the tail
		// repeats the final sample.
		int targetFrames = Math.Max(1, (int)Math.Round(sourceFrames * 16000d / format.SampleRate));
		byte[] pcm = new byte[targetFrames * sizeof(float)];
		// Floats are written straight into the byte array in machine byte order.
		Span<float> output = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm.AsSpan());
		double ratio = format.SampleRate / 16000d;
		for (int i = 0; i < targetFrames; i++)
		{
			double position = i * ratio;
			int index = Math.Min((int)position, sourceFrames - 1);
			int next = Math.Min(index + 1, sourceFrames - 1);
			float fraction = (float)(position - index);
			output[i] = mono[index] + (mono[next] - mono[index]) * fraction;
		}

		return pcm;
	}

	private static float ReadSample(ReadOnlySpan<byte> input, int offset, WaveFormat format)
	{
		// Only 32-bit IEEE float is read as float. Any other 32-bit format is treated as signed
		// integer scaled by 2^31, and unsupported depths read as 0.
		if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
		{
			return BitConverter.ToSingle(input.Slice(offset, 4));
		}

		return format.BitsPerSample switch
		{
			16 => BitConverter.ToInt16(input.Slice(offset, 2)) / 32768f,
			24 => ReadInt24(input, offset) / 8388608f,
			32 => BitConverter.ToInt32(input.Slice(offset, 4)) / 2147483648f,
			_ => 0
		};
	}

	private static int ReadInt24(ReadOnlySpan<byte> input, int offset)
	{
		int value = input[offset] | (input[offset + 1] << 8) | (input[offset + 2] << 16);
		// This sign-extends bit 23. For example, bytes 00 00 80 give 0x800000, which becomes
		// 0xFF800000 = -8388608, and that scales to -1.0.
		return (value & 0x800000) == 0 ? value : value | unchecked((int)0xff000000);
	}

	private void StopCapture()
	{
		try
		{
			capture?.StopRecording();
		}
		catch
		{
			// The capture can already be closing when the user switches modes.
		}
	}

	/// <summary>
	/// The default render endpoint is polled once per second. On the first change of id, the
	/// channel completes with AudioDeviceChangedException before recording stops. The stop
	/// handler's later completion is then ignored, so the consumer sees the device change.
	/// </summary>
	private async Task MonitorDefaultDeviceAsync(string originalId, CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			await Task.Delay(1000, token);
			using var enumerator = new MMDeviceEnumerator();
			using var current = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
			if (string.Equals(current.ID, originalId, StringComparison.Ordinal))
			{
				continue;
			}

			channel?.Writer.TryComplete(new AudioDeviceChangedException());
			StopCapture();
			break;
		}
	}

	/// <summary>
	/// This is idempotent. A COMException on dispose is logged and ignored, and the channel
	/// completes normally so a pending reader ends. Later CaptureAsync calls throw
	/// ObjectDisposedException.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		if (disposed)
		{
			return ValueTask.CompletedTask;
		}

		disposed = true;
		StopCapture();
		try
		{
			capture?.Dispose();
		}
		catch (System.Runtime.InteropServices.COMException ex)
		{
			utils.DiagnosticLog.Warning("audio", $"释放播放设备时 Windows 返回异常，已忽略：0x{ex.HResult:X8}");
		}
		capture = null;
		channel?.Writer.TryComplete();
		channel = null;
		return ValueTask.CompletedTask;
	}
}
