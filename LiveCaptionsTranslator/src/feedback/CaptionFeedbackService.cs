/*
 * Sends a caption feedback draft through the commercial client, optionally attaching the locally
 * stored source audio and TTS audio for the same session and segment as base64 text. SubmitAsync
 * looks up each requested clip in the audio store, and ReadLocalAudioAsync turns it into a file
 * name, MIME type and base64 payload. A missing, oversized, unsupported or access-denied clip
 * becomes an empty upload rather than an error. The returned result reports which clips were
 * actually attached.
 */
using System.IO;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.feedback;

public sealed record CaptionFeedbackContextSnapshot(
    string SessionId,
    string SegmentId,
    DateTimeOffset TimestampUtc,
    string Speaker,
    string RawOriginal,
    string FinalOriginal,
    string TranslatedText);

public sealed record CaptionFeedbackSubmissionResult(
    bool SourceAudioIncluded,
    bool TtsAudioIncluded);

public sealed class CaptionFeedbackService
{
    /// <summary>
    /// 8 MiB, or 8,388,608 bytes; a larger file is skipped whole, not truncated.
    /// </summary>
    private const long MaxUploadAudioBytes = 8L * 1024 * 1024;

    private readonly CommercialClient client;
    private readonly CaptionAudioStore audioStore;

    public CaptionFeedbackService(
        CommercialClient? client = null,
        CaptionAudioStore? audioStore = null)
    {
        this.client = client ?? CommercialClient.Instance;
        this.audioStore = audioStore ?? new CaptionAudioStore();
    }

    public async Task<CaptionFeedbackSubmissionResult> SubmitAsync(
        CaptionFeedbackDraft draft,
        CancellationToken cancellationToken = default,
        ChatProcessingTrace? processingTrace = null,
        IReadOnlyList<CaptionFeedbackContextSnapshot>? contextSnapshots = null,
        bool includeSourceAudio = false,
        bool includeTtsAudio = false)
    {
        // Legacy session fallback is turned off, so the lookup is tied to this session and
        // segment.
        var source = includeSourceAudio
            ? await ReadLocalAudioAsync(
                audioStore.Find(draft.SessionId, draft.SegmentId, allowLegacySessionFallback: false),
                cancellationToken)
            : default;
        var tts = includeTtsAudio
            ? await ReadLocalAudioAsync(
                audioStore.FindTts(draft.SessionId, draft.SegmentId),
                cancellationToken)
            : default;
        // A skipped clip is a default LocalAudioUpload, so its name, type and payload all go out
        // as null.
        await client.SubmitCaptionFeedbackAsync(
            new CaptionFeedbackSubmission(
                draft,
                source.FileName,
                source.ContentType,
                source.Base64,
                tts.FileName,
                tts.ContentType,
                tts.Base64,
                processingTrace,
                contextSnapshots),
            cancellationToken);
        // The flags come from whether a payload was produced, not from the request: for example,
        // includeSourceAudio true with an .ogg file still reports false.
        return new(source.Base64 is not null, tts.Base64 is not null);
    }

    private static async Task<LocalAudioUpload> ReadLocalAudioAsync(
        string? path,
        CancellationToken cancellationToken)
    {
        if (path is null) return default;
        try
        {
            var file = new FileInfo(path);
            // Size is checked before any bytes are read.
            if (!file.Exists || file.Length > MaxUploadAudioBytes) return default;
            // Only .wav and .mp3 are accepted, case-insensitively, so "CLIP.WAV" maps to
            // audio/wav.
            var contentType = file.Extension.ToLowerInvariant() switch
            {
                ".wav" => "audio/wav",
                ".mp3" => "audio/mpeg",
                _ => null
            };
            if (contentType is null) return default;
            var bytes = await CaptionAudioStore.ReadAudioAsync(path, cancellationToken);
            return new(file.Name, contentType, Convert.ToBase64String(bytes));
        }
        catch (FileNotFoundException)
        {
            // A file or folder that disappears after the Exists check is treated as no audio;
            // exceptions not caught here propagate to SubmitAsync's caller.
            return default;
        }
        catch (DirectoryNotFoundException)
        {
            return default;
        }
        catch (PersonalVoiceAudioAccessException)
        {
            return default;
        }
    }

    private readonly record struct LocalAudioUpload(string? FileName, string? ContentType, string? Base64);
}
