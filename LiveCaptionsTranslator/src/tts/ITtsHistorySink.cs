/*
 * Receives finished TTS audio so that it can be saved to history.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

public interface ITtsHistorySink
{
    Task SaveCompletedAsync(TtsAudioResult audio, CancellationToken cancellationToken);
}
