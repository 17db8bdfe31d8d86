/*
 * Voice catalogs are searched by query in pages, and a chosen voice id can be auditioned in a
 * given language, which returns TTS audio.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public interface ITtsVoiceCatalogProvider
{
    Task<IReadOnlyList<TtsVoiceDescriptor>> SearchAsync(
        string query,
        int page,
        int pageSize,
        CancellationToken cancellationToken);

    Task<TtsAudioResult> AuditionAsync(
        string voiceId,
        string language,
        CancellationToken cancellationToken);
}
