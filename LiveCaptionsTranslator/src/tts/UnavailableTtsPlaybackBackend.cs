/*
 * Acts as a playback backend that always reports itself unavailable, carrying the reason given at
 * construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using NAudio.Wave;

namespace LiveCaptionsTranslator.tts;

/// <summary>Explicitly represents a missing playback backend.</summary>
public sealed class UnavailableTtsPlaybackBackend : ITtsPlaybackBackend
{
    public UnavailableTtsPlaybackBackend(string reason) => UnavailableReason = reason;
    public string Name => "回音石虚拟麦克风";
    public bool IsAvailable => false;
    public string UnavailableReason { get; }
    /// <summary>
    /// Throws an InvalidOperationException with that reason synchronously instead of returning a
    /// task, so callers that skip IsAvailable fail at the call.
    /// </summary>
    public Task PlayAsync(TtsAudioResult audio, string outputDeviceId, float volume, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(UnavailableReason);
    /// <summary>
    /// Stop and dispose succeed at once because nothing was ever started.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
