using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.contracts;

/// <summary>
/// The shape every playback backend shares: a finished clip is played to one output device, and
/// an unavailable backend says why.
/// </summary>
public interface ITtsPlaybackBackend : IAsyncDisposable
{
    string Name { get; }
    bool IsAvailable { get; }
    string UnavailableReason { get; }
    Task PlayAsync(TtsAudioResult audio, string outputDeviceId, float volume, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Each capability is a separate one-method interface, so a backend can offer any subset of them.
/// </summary>
public interface IPreparableTtsPlaybackBackend
{
    /// <summary>
    /// Warms up one output device by id, before any audio exists.
    /// </summary>
    Task PrewarmAsync(string outputDeviceId, CancellationToken cancellationToken = default);
}

public interface IPreparableUtteranceRecognitionSession
{
    Task PrepareAsync(CancellationToken cancellationToken = default);
}

public interface IPlaybackStartNotifier
{
    event Action? PlaybackStarted;
}

public interface IUtteranceAudioLevelSource
{
    event Action<int>? AudioLevelChanged;
}

public interface IPreparedTtsPlaybackBackend
{
    /// <summary>
    /// Volume is passed as a float for each prepared clip, not fixed per backend.
    /// </summary>
    Task PrepareAudioAsync(
        TtsAudioResult audio,
        string outputDeviceId,
        float volume,
        CancellationToken cancellationToken = default);
}
