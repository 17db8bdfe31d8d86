/*
 * Implements the chunk player contract as a no-op: preparing, playing, completing and stopping
 * each return an already completed task, so any audio handed to it is dropped and callers see
 * instant success.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using NAudio.Wave;
using CoreAudioApi = NAudio.CoreAudioApi;

namespace LiveCaptionsTranslator.tts;

internal sealed class BufferedTtsChunkPlayer : ITtsChunkPlayer
{
    public Task PrepareAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken) =>
        Task.CompletedTask;
    public Task CompleteAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
