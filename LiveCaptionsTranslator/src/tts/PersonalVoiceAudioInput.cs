/*
 * Turns a voice sample, either a chosen stretch of an audio file or a live microphone recording,
 * into a mono 16-bit 24 kHz PCM WAVE byte array. Select runs Inspect's checks, seeks, keeps one
 * channel and resamples. RecordAsync checks the microphone and hands the capture to
 * RecordCoreAsync, which buffers up to 20 s of 16 kHz float audio. Both paths end in WriteWave,
 * which builds the header by hand and passes the result to PersonalVoiceWave.Validate.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using LiveCaptionsTranslator.contracts;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LiveCaptionsTranslator.tts;

public static class PersonalVoiceAudioInput
{
    public static PersonalVoiceAudioInfo Inspect(string path)
    {
        FileInfo file = new(path);
        // FileInfo.Length throws for a missing file, and an empty file or one over 10,000,000
        // bytes is refused before any decoding.
        if (file.Length <= 0 || file.Length > 10_000_000)
            throw new InvalidDataException("文件需要小于 10 MB。");
        var extension = file.Extension.ToLowerInvariant();
        if (extension is not (".wav" or ".mp3" or ".m4a"))
            throw new InvalidDataException("请选择 WAV、MP3 或 M4A 文件。");

        using var reader = new AudioFileReader(path);
        double seconds = reader.TotalTime.TotalSeconds;
        // NaN fails both range tests, so IsFinite is the check that rejects it.
        if (seconds is < 5 or > 60 || !double.IsFinite(seconds))
            throw new InvalidDataException("请选择 5–60 秒的语音文件。");
        if (reader.WaveFormat.SampleRate < 16000 || reader.WaveFormat.Channels is < 1 or > 2)
            throw new InvalidDataException("样本需要至少 16 kHz，单声道或双声道。");

        return new PersonalVoiceAudioInfo(seconds, reader.WaveFormat.SampleRate,
            reader.WaveFormat.Channels);
    }

    public static byte[] Select(string path, double startSeconds, double durationSeconds)
    {
        var info = Inspect(path);
        // The 0.02 s slack allows for rounding in the reported length: in a 60 s file, start 40
        // with duration 20 passes, but start 40.1 does not.
        if (!double.IsFinite(startSeconds) || !double.IsFinite(durationSeconds)
            || startSeconds < 0 || durationSeconds is < 5 or > 20
            || startSeconds + durationSeconds > info.Seconds + 0.02)
            throw new InvalidDataException("请选择有效的 5–20 秒片段。");

        using var reader = new AudioFileReader(path);
        reader.CurrentTime = TimeSpan.FromSeconds(startSeconds);
        ISampleProvider source = reader;
        if (reader.WaveFormat.Channels == 2)
        {
            // With one output fed only by input channel 0, stereo is reduced to its first channel
            // rather than a mix of both.
            var mono = new MultiplexingSampleProvider([reader], 1);
            mono.ConnectInputToOutput(0, 0);
            source = mono;
        }
        var resampled = new WdlResamplingSampleProvider(source, 24000);
        // The cast truncates, so 12.5 s gives 300,000 samples, and fewer come back if the file
        // ends first.
        return WriteWave(resampled, (int)(durationSeconds * 24000));
    }

    public static async Task<byte[]> RecordAsync(string microphoneId,
        IProgress<double>? progress = null, CancellationToken token = default,
        CancellationToken finishRecording = default)
    {
        token.ThrowIfCancellationRequested();
        var devices = await Task.Run(
            LiveCaptionsTranslator.audio.LoopbackAudioCaptureSource.GetActiveCaptureDevices, token);
        ValidateMicrophone(microphoneId, devices);
        // RecordCoreAsync takes ownership of the capture source and disposes it.
        return await RecordCoreAsync(
            new LiveCaptionsTranslator.audio.MicrophoneAudioCaptureSource(microphoneId), progress, token,
            finishRecording);
    }

    internal static void ValidateMicrophone(string microphoneId,
        IEnumerable<LiveCaptionsTranslator.audio.AudioOutputDevice> devices)
    {
        // A blank id fails at once; otherwise it must match, ignoring case, a device that Classify
        // places in SelfMicrophones.
        if (string.IsNullOrWhiteSpace(microphoneId) || !LiveCaptionsTranslator.audio
            .AudioDeviceSelectionService.Classify(devices).SelfMicrophones
            .Any(device => device.Id.Equals(microphoneId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("请先在音频配置中选择可用的实体麦克风。");
    }

    internal static async Task<byte[]> RecordCoreAsync(
        LiveCaptionsTranslator.contracts.IAudioCaptureSource capture,
        IProgress<double>? progress, CancellationToken token, CancellationToken finishRecording)
    {
        await using var ownedCapture = capture;
        if (capture.SampleRate != 16000 || capture.Channels != 1)
            throw new InvalidDataException("录音设备格式不可用。");
        using var raw = new MemoryStream();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token,
            finishRecording);
        // Capture stops on caller cancellation, on finishRecording, or after 20 s, whichever comes
        // first.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await foreach (var buffer in capture.CaptureAsync(deadline.Token))
            {
                // 1,280,000 bytes is 20 s of 16 kHz mono 32-bit floats at 64,000 bytes per second,
                // so progress reports seconds recorded, and the last buffer is cut to fit.
                int remaining = 1_280_000 - (int)raw.Length;
                if (remaining <= 0) break;
                int count = Math.Min(remaining, buffer.Length);
                raw.Write(buffer.Span[..count]);
                progress?.Report(raw.Length / 64000.0);
                if (raw.Length >= 1_280_000) break;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        // A stop from finishRecording or the timer was swallowed above and keeps what was
        // captured; only caller cancellation escapes here.
        token.ThrowIfCancellationRequested();
        // A short recording with no deadline fired means the capture stream ended on its own.
        if (raw.Length < 1_280_000 && !deadline.IsCancellationRequested)
            throw new IOException("录音设备已中断，请检查麦克风后重试。");
        raw.Position = 0;
        using var wave = new RawSourceWaveStream(raw,
            WaveFormat.CreateIeeeFloatWaveFormat(16000, 1));
        // Capped at 480,000 samples, which is 20 s at 24 kHz.
        return WriteWave(new WdlResamplingSampleProvider(wave.ToSampleProvider(),
            24000), 24000 * 20);
    }

    /// <summary>
    /// Writes 16-bit PCM after a 44-byte placeholder, then fills in the RIFF header once the size
    /// is known. The header always states mono, 24,000 Hz and 16-bit, so callers must resample
    /// first. Each float is clamped to [-1, 1], scaled by 32767 and rounded, so 0.5 becomes 16384,
    /// and NaN or infinity throws. For 480,000 samples the data size is 960,000 and the RIFF size
    /// is 960,036.
    /// </summary>
    private static byte[] WriteWave(ISampleProvider source, int maximumSamples)
    {
        using var raw = new MemoryStream();
        raw.Write(new byte[44]);
        // 2,400 floats is 0.1 s at 24 kHz, and each read asks for no more than the samples still
        // allowed.
        float[] floats = new float[2400];
        byte[] pcm = new byte[floats.Length * 2];
        int total = 0;
        int count;
        while (total < maximumSamples && (count = source.Read(floats, 0,
            Math.Min(floats.Length, maximumSamples - total))) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                if (!float.IsFinite(floats[i]))
                    throw new InvalidDataException("音频包含异常采样值。");
                short sample = (short)Math.Round(Math.Clamp(floats[i], -1f, 1f) * short.MaxValue);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), sample);
            }
            raw.Write(pcm, 0, count * 2);
            total += count;
        }
        byte[] result = raw.ToArray();
        System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(result, 0);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), result.Length - 8);
        System.Text.Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(result, 8);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(24),
            24000);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(28),
            24000 * 2);
        BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(34), 16);
        System.Text.Encoding.ASCII.GetBytes("data").CopyTo(result, 36);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(40), result.Length - 44);
        PersonalVoiceWave.Validate(result);
        return result;
    }
}
