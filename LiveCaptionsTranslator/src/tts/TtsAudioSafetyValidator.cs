/*
 * Decides whether synthesized speech audio is acceptable: it must be a RIFF/WAVE buffer whose
 * chunks can be walked to a data chunk, and it must not run longer than a limit derived from the
 * length of the text it speaks. Validate runs these checks in order and returns a
 * TtsAudioSafetyCheck with a reason code such as "empty_audio", "duration_exceeded" or "accepted".
 * Once parsing succeeds, the check also carries the measured duration, the limit and the format
 * fields.
 */
using System;
using System.Globalization;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public static class TtsAudioSafetyValidator
{
    public static readonly TimeSpan MinimumMaximumDuration = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DurationOverhead = TimeSpan.FromSeconds(2);
    public const double SecondsPerTextElement = 0.55;

    public static TtsAudioSafetyCheck Validate(TtsAudioResult audio)
    {
        if (audio.Audio.Length == 0)
            return TtsAudioSafetyCheck.Invalid("empty_audio");
        if (!LooksLikeWave(audio.Audio))
            return TtsAudioSafetyCheck.Invalid("unsupported_audio_format");
        if (!TryReadWave(audio.Audio, out var format, out var error))
            return TtsAudioSafetyCheck.Invalid(error!);

        var maximum = MaximumDuration(audio.Text);
        if (format.Duration > maximum)
            return new TtsAudioSafetyCheck(false, "duration_exceeded", format.Duration, maximum,
                format.SampleRate, format.Channels, format.BlockAlign, format.DataBytes);
        return new TtsAudioSafetyCheck(true, "accepted", format.Duration, maximum,
            format.SampleRate, format.Channels, format.BlockAlign, format.DataBytes);
    }

    /// <summary>
    /// Counts text elements, so a letter with combining marks counts once, then allows 0.55 s per
    /// element plus 2 s, never less than 5 s. For example, 10 elements give 7.5 s, 4 elements give
    /// 4.2 s raised to 5 s, and null or empty text gives 5 s.
    /// </summary>
    public static TimeSpan MaximumDuration(string? text)
    {
        var elements = string.IsNullOrEmpty(text) ? 0 :
            StringInfo.ParseCombiningCharacters(text).Length;
        return TimeSpan.FromSeconds(Math.Max((MinimumMaximumDuration).TotalSeconds,
            elements * SecondsPerTextElement + (DurationOverhead).TotalSeconds));
    }

    private static bool LooksLikeWave(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WAVE"u8);

    private static bool TryReadWave(ReadOnlySpan<byte> bytes, out WaveFormatInfo format, out string? error)
    {
        // Any return of false that sets no code of its own reports wav_header_invalid.
        format = default;
        error = "wav_header_invalid";
        // Chunks start right after the 12-byte RIFF header made of id, size and "WAVE".
        var position = 12;
        int sampleRate = 0, channels = 0, blockAlign = 0, dataBytes = 0;
        bool hasFormat = false;
        while (position <= bytes.Length - 8)
        {
            var id = bytes.Slice(position, 4);
            var size = ReadUInt32LittleEndian(bytes.Slice(position + 4, 4));
            var body = position + 8;
            if (id.SequenceEqual("fmt "u8))
            {
                // Returns false unless 16 bytes of fmt body are present, which is enough for the
                // fields read at offsets 2, 4 and 12.
                if (body > bytes.Length - 16)
                {
                    return false;
                }
                channels = ReadUInt16LittleEndian(bytes.Slice(body + 2, 2));
                sampleRate = checked((int)ReadUInt32LittleEndian(bytes.Slice(body + 4, 4)));
                blockAlign = ReadUInt16LittleEndian(bytes.Slice(body + 12, 2));
                // The fmt chunk does not end the loop; control falls through to the size-based
                // skip below to reach the next chunk.
                hasFormat = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (!hasFormat || sampleRate <= 0 || channels <= 0 || blockAlign <= 0)
                {
                    error = "wav_format_missing";
                    return false;
                }
                // Duration counts every byte from the data body to the end of the buffer, not the
                // data chunk's declared size.
                var available = bytes.Length - body;
                if (available <= 0)
                {
                    error = "wav_data_missing";
                    return false;
                }
                // Byte rate is computed from the sample rate and block align rather than read from
                // the header; at 24,000 Hz with 2-byte blocks, 96,000 available bytes give 2
                // seconds.
                var byteRate = (long)sampleRate * blockAlign;
                if (byteRate <= 0)
                {
                    error = "wav_format_invalid";
                    return false;
                }
                format = new(sampleRate, channels, blockAlign, available,
                    TimeSpan.FromSeconds(available / (double)byteRate));
                return true;
            }
            var advertised = bytes.Length - body;
            if (advertised < 0)
            {
                return false;
            }
            // The declared size is clamped to the bytes that remain, and an odd size adds the RIFF
            // pad byte that keeps chunks word-aligned.
            var reported = Math.Min(size, (uint)advertised);
            var padded = body + (int)reported + (reported & 1);
            // A step that would not move forward, or whose pad byte would run past the end, is
            // rejected.
            if (padded <= position || padded > bytes.Length)
            {
                return false;
            }
            position = checked((int)padded);
        }
        // Reached when fewer than 8 bytes remain for another chunk header and no data chunk has
        // been found.
        error = "wav_data_missing";
        return false;
    }

    /// <summary>
    /// Bytes are combined low byte first, matching the little-endian order of RIFF fields.
    /// </summary>
    private static ushort ReadUInt16LittleEndian(ReadOnlySpan<byte> bytes) =>
        (ushort)(bytes[0] | (bytes[1] << 8));

    private static uint ReadUInt32LittleEndian(ReadOnlySpan<byte> bytes) =>
        bytes[0] | ((uint)bytes[1] << 8) |
        ((uint)bytes[2] << 16) | ((uint)bytes[3] << 24);

    private readonly record struct WaveFormatInfo(
        int SampleRate,
        int Channels,
        int BlockAlign,
        int DataBytes,
        TimeSpan Duration);
}
