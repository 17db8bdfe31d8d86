/*
 * Contract for text-to-speech services that asynchronously turn a synthesis request into audio.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator.contracts;

public interface ITtsService : IDisposable
{
    string Name { get; }
    Task<TtsAudioResult> SynthesizeAsync(
        TtsSynthesisRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Does nothing unless an implementation supplies its own warmup.
    /// </summary>
    void ConfigureConnectionWarmup(TtsModelRuntimeProfile profile)
    {
    }
}
