namespace LiveCaptionsTranslator.contracts;

/// <summary>
/// A capture source that ends after one phrase. Its normal end finishes recognition, and a failed
/// phrase is dropped rather than reconnected.
/// </summary>
public interface IFiniteAudioCaptureSource : IAudioCaptureSource
{
}
