namespace LiveCaptionsTranslator.contracts;

/// <summary>
/// One push-to-talk utterance: StartAsync opens it at key-down, CompleteAsync ends its audio at
/// key-up, and AudioSource is what the recognizer reads in between.
/// </summary>
public interface IUtteranceRecognitionSession : IAsyncDisposable
{
    string Id { get; }
    string Name { get; }
    IAudioCaptureSource AudioSource { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}
