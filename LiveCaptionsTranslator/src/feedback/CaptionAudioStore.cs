/*
 * Keeps caption audio and text-to-speech clips as files in one directory, named from sanitized
 * session and segment ids. Caption frames are packed into a 32-bit float WAV in memory, and TTS
 * audio is first prepared by the format parser. Both are written through LocalDataProtection with
 * a purpose string built from the file name, and reads pass the same purpose back. Personal-voice
 * clips are wrapped in a marker-prefixed JSON envelope, and their owner must be authorized again
 * on every read. Each save ends with a cleanup pass that enforces an age limit and a byte budget
 * on .wav and .mp3 files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.feedback;

public sealed partial class CaptionAudioStore
{
    public const int RetentionDays = 7;
    /// <summary>
    /// 512 MiB by default; the constructor raises any smaller value below 1 MiB up to 1 MiB, so
    /// passing 0 yields 1048576.
    /// </summary>
    public const long DefaultMaxBytes = 512L * 1024 * 1024;

    private readonly string directory;
    private readonly long maxBytes;

    public static string DefaultDirectory => EchoAppData.PathFor("caption-audio");

    public CaptionAudioStore(string? directory = null, long maxBytes = DefaultMaxBytes)
    {
        // Stored as a full path because every file path below is combined from it and compared or
        // enumerated under it.
        this.directory = Path.GetFullPath(directory ?? DefaultDirectory);
        this.maxBytes = Math.Max(1024 * 1024, maxBytes);
    }

    public string? Find(string sessionId, string segmentId,
        bool allowLegacySessionFallback = true)
    {
        var exact = PathFor(sessionId, segmentId);
        if (File.Exists(exact)) return exact;
        if (!allowLegacySessionFallback || !Directory.Exists(directory)) return null;
        // Matches this segment under any session id, so the first hit in enumeration order wins
        // when several sessions share a segment id.
        var suffix = $"_{Safe(segmentId)}.wav";
        return Directory.EnumerateFiles(directory, "*.wav")
            .FirstOrDefault(candidate => candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    public string? FindTts(string sessionId, string segmentId)
    {
        if (!Directory.Exists(directory)) return null;
        var baseName = $"{Safe(sessionId)}_{Safe(segmentId)}_tts";
        // All extensions are considered, but playable clips sort first (true before false when
        // descending) and .wav comes before other extensions among equals.
        return Directory.EnumerateFiles(directory, "*.*")
            .Where(path => string.Equals(Path.GetFileNameWithoutExtension(path), baseName,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(path => IsPlayableTtsFile(path))
            .ThenBy(path => !Path.GetExtension(path)
                .Equals(".wav", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// A clip is playable when it is a .wav or .mp3 file that starts with the local protection
    /// marker or, for files written before protection, with a WAV or MP3 signature.
    /// </summary>
    public static bool IsPlayableTtsFile(string path)
    {
        // The extension test runs first, so other file types are rejected without touching the
        // disk.
        if (!(Path.GetExtension(path).ToLowerInvariant() is ".wav" or ".mp3") || !File.Exists(path))
            return false;
        try
        {
            using var stream = File.OpenRead(path);
            // 32 bytes covers the header checks; a shorter file yields a span of only the bytes
            // actually read.
            var head = new byte[32];
            var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            var span = head.AsSpan(0, read);
            return LocalDataProtection.IsProtected(span)
                   || TtsAudioFormatParser.HasWaveSignature(span)
                   || TtsAudioFormatParser.HasMp3Signature(span);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public async Task<string?> SaveAsync(string sessionId, string segmentId,
        IReadOnlyList<AudioFrame> frames, CancellationToken cancellationToken = default)
    {
        if (frames.Count == 0) return null;
        Directory.CreateDirectory(directory);
        // The first frame fixes the format; frames with a different rate or channel count are left
        // out, which the duration check below reports.
        var sampleRate = frames[0].SampleRate;
        var channels = frames[0].Channels;
        var pcm = frames.Where(frame => frame.SampleRate == sampleRate
                                        && frame.Channels == channels)
            .SelectMany(frame => frame.SourcePcm.ToArray())
            .ToArray();
        if (pcm.Length == 0) return null;
        var path = PathFor(sessionId, segmentId);
        // The whole WAV is built in memory so that it can be protected and written in one call.
        await using var wavStream = new MemoryStream();
        await WriteFloatWavAsync(wavStream, pcm, sampleRate, channels, cancellationToken);
        await LocalDataProtection.WriteAsync(path, wavStream.ToArray(), AudioPurpose(path),
            cancellationToken);
        var totalMs = frames.Sum(frame => frame.Duration.TotalMilliseconds);
        // Bytes divided by bytes per second; for example, 384000 bytes of 48 kHz stereo float
        // gives 384000 / (4 * 2 * 48000) * 1000 = 1000 ms. A gap over 25 ms from the frames' total
        // only logs a warning.
        var savedMs = pcm.Length / (double)(sizeof(float) * Math.Max(1, channels) * sampleRate) * 1000;
        if (Math.Abs(totalMs - savedMs) > 25)
            DiagnosticLog.Warning("caption-audio",
                $"字幕WAV时长校验异常；原始={totalMs:F0}ms;保存={savedMs:F0}ms");
        // Cleanup counts the file just written, so one clip larger than the budget is deleted
        // right after saving.
        await CleanupAsync(cancellationToken);
        return path;
    }

    public async Task<string?> SaveTtsAsync(string sessionId, string segmentId,
        TtsAudioResult audio, CancellationToken cancellationToken = default)
    {
        if (!audio.IsValid) return null;
        Directory.CreateDirectory(directory);
        var stored = TtsAudioFormatParser.PrepareForStorage(audio.Audio, audio.ContentType);
        var path = Path.Combine(directory,
            $"{Safe(sessionId)}_{Safe(segmentId)}_tts{stored.Extension}");
        var payload = stored.Audio;
        // Personal-voice output is stored as the marker bytes followed by a JSON envelope holding
        // the owner and the audio, which ReadAudioAsync checks.
        if (PersonalVoiceClient.IsPersonal(audio.VoiceId))
        {
            // Tag the audio with its personal-voice owner so that replay
            // requires that account to still be authorized.
            var owner = audio.PersonalVoiceOwner
                        ?? throw new InvalidOperationException("个人音色语音缺少账号信息，无法保存。");
            var envelope = JsonSerializer.SerializeToUtf8Bytes(
                new PersonalAudioEnvelope(owner, stored.Audio));
            var protectedPayload = new byte[PersonalAudioMagic.Length + envelope.Length];
            var offset = 0;
            PersonalAudioMagic.AsSpan().CopyTo(protectedPayload.AsSpan(offset, PersonalAudioMagic.Length));
            offset += PersonalAudioMagic.Length;
            envelope.AsSpan().CopyTo(protectedPayload.AsSpan(offset, envelope.Length));
            offset += envelope.Length;
            payload = protectedPayload;
        }
        try
        {
            await LocalDataProtection.WriteAsync(path, payload, AudioPurpose(path), cancellationToken);
        }
        finally
        {
            // Only the buffer built here is zeroed; stored.Audio is the parser's array and is left
            // as is.
            if (!ReferenceEquals(payload, stored.Audio))
                CryptographicOperations.ZeroMemory(payload);
        }
        await CleanupAsync(cancellationToken);
        return path;
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory)) return;
        // Files last written before this UTC cutoff are deleted regardless of size.
        var expired = DateTime.UtcNow.AddDays(-RetentionDays);
        var wavFiles = new DirectoryInfo(directory)
            .EnumerateFiles("*.*")
            .Where(file => file.Extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
                           || file.Extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();
        long retained = 0;
        foreach (var file in wavFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The total keeps growing even for deleted files. With a 1 MiB budget and files of 600
            // KiB and 500 KiB, the total reaches 1100 KiB at the second file, which is removed
            // along with every older one.
            retained += file.Length;
            if (file.LastWriteTimeUtc >= expired && retained <= maxBytes) continue;
            // A file that cannot be deleted is skipped and counted again on the next pass.
            try { file.Delete(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Keeps the method asynchronous although all work above is synchronous.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Depends only on the file name, not the directory, and the same string is used when writing
    /// and when unprotecting.
    /// </summary>
    private static string AudioPurpose(string path) => $"caption-audio/{Path.GetFileName(path)}";

    public static Task<byte[]> ReadAudioAsync(string path,
        CancellationToken cancellationToken = default)
        => ReadAudioAsync(path, PersonalVoiceClient.Instance, cancellationToken);

    internal static async Task<byte[]> ReadAudioAsync(string path,
        PersonalVoiceClient personalVoices,
        CancellationToken cancellationToken = default)
    {
        // Files without the protection marker are read as plaintext, which covers clips written
        // before protection.
        var raw = await File.ReadAllBytesAsync(path, cancellationToken);
        var clear = LocalDataProtection.IsProtected(raw)
            ? LocalDataProtection.Unprotect(raw, AudioPurpose(path))
            : raw;
        // Without the personal marker the decoded bytes are returned directly and are not zeroed.
        if (!clear.AsSpan().StartsWith(PersonalAudioMagic)) return clear;
        try
        {
            // The JSON starts right after the marker; a null result or missing fields are treated
            // as a corrupt cache.
            var envelope = JsonSerializer.Deserialize<PersonalAudioEnvelope>(
                clear.AsSpan()[PersonalAudioMagic.Length..])
                ?? throw new InvalidDataException("个人音色语音缓存已损坏。");
            if (envelope.Owner is null || envelope.Audio is null)
                throw new InvalidDataException("个人音色语音缓存已损坏。");
            try
            {
                // Authorization is checked on every read; if it throws, the decoded audio is
                // zeroed before the exception propagates.
                await personalVoices.AuthorizeHistoricalAudioAsync(
                    envelope.Owner, cancellationToken);
                return envelope.Audio;
            }
            catch
            {
                CryptographicOperations.ZeroMemory(envelope.Audio);
                throw;
            }
        }
        finally
        {
            // Runs for every personal clip, whether it succeeds or fails; the returned audio is
            // the envelope's own array, so it survives this zeroing.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// The trailing newline is part of the marker, so the prefix must match exactly.
    /// </summary>
    private static readonly byte[] PersonalAudioMagic =
        Encoding.ASCII.GetBytes("ECHO-PERSONAL-AUDIO-1\n");

    private sealed record PersonalAudioEnvelope(
        PersonalVoiceAudioOwner Owner,
        byte[] Audio);

    /// <summary>
    /// Rewrites each unprotected .wav or .mp3 in place through LocalDataProtection; protected files
    /// are skipped, so running it again does nothing to them.
    /// </summary>
    public async Task MigrateLegacyAudioAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory).Where(path =>
                     Path.GetExtension(path).ToLowerInvariant() is ".wav" or ".mp3"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
            if (!LocalDataProtection.IsProtected(bytes))
                await LocalDataProtection.WriteAsync(path, bytes,
                    AudioPurpose(path), cancellationToken);
        }
    }

    public Task DeleteRecordAsync(string sessionId, string segmentId,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory)) return Task.CompletedTask;
        // Matches the caption clip (stem only) and the TTS clip (stem plus _tts) with any
        // extension. Delete errors propagate, unlike in CleanupAsync.
        var name = $"{Safe(sessionId)}_{Safe(segmentId)}";
        foreach (var path in Directory.EnumerateFiles(directory)
                     .Where(path =>
                     {
                         var stem = Path.GetFileNameWithoutExtension(path);
                         return stem.Equals(name, StringComparison.OrdinalIgnoreCase)
                                || stem.Equals($"{name}_tts",
                                    StringComparison.OrdinalIgnoreCase);
                     }))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory)) return Task.CompletedTask;
        // Removes every .wav and .mp3 in the directory, whatever session it belongs to.
        foreach (var path in Directory.EnumerateFiles(directory)
                     .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".wav" or ".mp3"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    private string PathFor(string sessionId, string segmentId)
        => Path.Combine(directory, Safe(sessionId) + "_" + Safe(segmentId) + ".wav");

    /// <summary>
    /// Replaces every character other than ASCII letters, digits, '-' and '_' with '_' and keeps at
    /// most 80 characters, so "a b/c" becomes "a_b_c" and distinct ids can map to the same name.
    /// </summary>
    private static string Safe(string value)
    {
        var safe = new string(value.Select(ch => char.IsAsciiLetterOrDigit(ch)
            || ch is '-' or '_' ? ch : '_').ToArray());
        return safe[..Math.Min(safe.Length, 80)];
    }

    /// <summary>
    /// Writes a 44-byte RIFF header followed by the raw samples.
    /// </summary>
    private static async Task WriteFloatWavAsync(Stream stream, byte[] pcm, int sampleRate,
        int channels, CancellationToken token)
    {
        using var header = new MemoryStream();
        using (var writer = new BinaryWriter(header, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 36 header bytes after this field plus the data length.
            writer.Write(36 + pcm.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            // Format tag 3 marks IEEE float samples, matching the 32 bits per sample written
            // below.
            writer.Write((short)3);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            // The byte rate for 48 kHz stereo is 48000 * 2 * 4 = 384000, and the block align below
            // is 2 * 4 = 8.
            writer.Write(sampleRate * channels * sizeof(float));
            writer.Write((short)(channels * sizeof(float)));
            writer.Write((short)32);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm.Length);
        }
        await stream.WriteAsync(header.ToArray().AsMemory(), token);
        await stream.WriteAsync(pcm.AsMemory(), token);
    }
}

/// <summary>
/// The prepared bytes together with the extension that SaveTtsAsync appends directly after "_tts"
/// in the file name.
/// </summary>
public readonly record struct StoredTtsAudio(byte[] Audio, string Extension);
