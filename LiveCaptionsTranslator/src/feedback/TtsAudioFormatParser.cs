/*
 * Checks TTS audio bytes before storage and chooses a file extension. WAV and MP3 are recognised
 * from their leading bytes, whatever type is declared. Otherwise the content type must name raw
 * PCM: its rate, channel and bit parameters are checked and the samples are wrapped in a 44-byte
 * WAV header. Anything else throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace LiveCaptionsTranslator.feedback;

public static class TtsAudioFormatParser
{
    public static StoredTtsAudio PrepareForStorage(byte[] audio, string contentType)
    {
        ArgumentNullException.ThrowIfNull(audio);
        if (audio.Length == 0) throw new InvalidDataException("TTS 音频为空。");
        if (HasWaveSignature(audio)) return new(audio, ".wav");
        if (HasMp3Signature(audio)) return new(audio, ".mp3");

        var mime = ParseMime(contentType);
        if (mime.Type is "audio/pcm" or "audio/l16" or "audio/raw")
        {
            if (mime.Bits is not (8 or 16 or 24 or 32) || mime.SampleRate is < 8_000 or > 192_000 ||
                mime.Channels is < 1 or > 8)
                throw new InvalidDataException("不支持的 PCM 格式：" + contentType);
            // Bytes per sample frame. For example, 2 channels at 16 bits gives 4, so a 10-byte
            // body is rejected.
            var frame = mime.Channels * mime.Bits / 8;
            if (frame <= 0 || audio.Length % frame != 0)
                throw new InvalidDataException("PCM 音频长度与声道或位深不匹配。");
            return new(WrapPcmWave(audio, mime.SampleRate, mime.Channels, mime.Bits), ".wav");
        }
        throw new InvalidDataException("TTS 返回的编码与 MIME 不匹配：" + contentType);
    }

    public static bool HasWaveSignature(ReadOnlySpan<byte> audio) => audio.Length >= 12 &&
        audio[..4].SequenceEqual("RIFF"u8) && audio.Slice(8, 4).SequenceEqual("WAVE"u8);

    public static bool HasMp3Signature(ReadOnlySpan<byte> audio) => audio.Length >= 3 &&
        (audio[..3].SequenceEqual("ID3"u8) || (audio.Length >= 2 && audio[0] == 0xff && (audio[1] & 0xe0) == 0xe0));

    private readonly record struct PcmMime(string Type, int SampleRate, int Channels, int Bits);

    private static PcmMime ParseMime(string contentType)
    {
        var parts = (contentType ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var type = parts.FirstOrDefault()?.ToLowerInvariant() ?? "";
        // Parameters without '=' are dropped, and a repeated key makes ToDictionary throw.
        var fields = parts.Skip(1).Select(static part => part.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(static pair => pair.Length == 2).ToDictionary(static pair => pair[0], static pair => pair[1],
                StringComparer.OrdinalIgnoreCase);
        // Missing or unparsable parameters fall back to 22050 Hz, mono, 16 bits, so a bare
        // audio/pcm type is accepted.
        return new(type, Read(fields, "rate", 22_050), Read(fields, "channels", 1), Read(fields, "bits", 16));
    }

    private static int Read(IReadOnlyDictionary<string, string> values, string key, int fallback) =>
        values.TryGetValue(key, out var text) && int.TryParse(text, out var value) ? value : fallback;

    private static byte[] WrapPcmWave(byte[] pcm, int sampleRate, int channels, int bits)
    {
        using var stream = new MemoryStream(44 + pcm.Length);
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        var blockAlign = channels * bits / 8;
        // The RIFF size counts everything after its own 8 bytes: 36 bytes of fmt and data headers
        // plus the PCM.
        writer.Write("RIFF"u8); writer.Write(36 + pcm.Length);
        // A fmt chunk size of 16 and a format tag of 1 mark uncompressed PCM; the byte rate is the
        // sample rate times the block align.
        writer.Write("WAVE"u8); writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1);
        writer.Write((short)channels); writer.Write(sampleRate); writer.Write(sampleRate * blockAlign);
        writer.Write((short)blockAlign); writer.Write((short)bits);
        writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm);
        return stream.ToArray();
    }
}
