/*
 * Contract for recognition engines that turn an optional audio source into a stream of caption
 * segments and report telemetry through an event.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.contracts;

public interface IRecognitionEngine : IAsyncDisposable
{
    string Name { get; }
    bool IsAvailable { get; }
    event Action<RecognitionTelemetry>? TelemetryChanged;

    IAsyncEnumerable<CaptionSegment> RecognizeAsync(
        IAudioCaptureSource? audioSource = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default descriptor uses Name twice, is local, works in utterance mode, has an empty
    /// case-insensitive set, and copies IsAvailable.
    /// </summary>
    RecognitionEngineDescriptor Descriptor => new(
        Name, Name, RecognitionEngineLocation.Local,
        RecognitionProcessingMode.Utterance,
        new HashSet<string>(StringComparer.OrdinalIgnoreCase), false, IsAvailable);
}
