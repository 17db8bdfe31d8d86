/*
 * Holds one sentence's streamed speech audio as byte chunks that ReadAsync hands out in order,
 * with waiting readers woken by a replaceable signal. Finish marks the stream complete, and
 * StopAsync aborts it by clearing the chunks and stopping both the local preview player and any
 * send player prepared in advance. Each of those two players is detached exactly once, through a
 * swap under the lock or Interlocked.Exchange, so only one path stops or hands it off. One lock
 * guards the chunk list and flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

internal sealed partial class TtsLiveAudio(
    string model,
    string voice,
    int sampleRate,
    string device,
    float volume,
    ITtsChunkPlayer? preview,
    bool canSendLive,
    Task<ITtsChunkPlayer>? preparedSend,
    Action firstAudio) : ITtsChunkPlayer
{
    private readonly object sync = new();
    private readonly List<byte[]> chunks = [];
    /// <summary>
    /// Readers capture this task under the lock, and Pulse installs a fresh source before
    /// completing the old one, so a completed signal is never reused.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();
    private int bytes;
    /// <summary>
    /// While set, Finish throws InvalidDataException, because ending here would leave a partial
    /// sample.
    /// </summary>
    private byte? pendingSampleByte;
    private bool complete, aborted;
    private readonly CancellationTokenSource previewCancellation = new();
    private ITtsChunkPlayer? previewPlayer = preview;
    private Task? previewStop;
    private Task<ITtsChunkPlayer>? sendPreparation = preparedSend;
    private string device = device;
    private float volume = volume;
    private Action firstAudio = firstAudio;

    internal string Model { get; } = model;
    internal string Voice { get; } = voice;
    internal int SampleRate { get; } = sampleRate;
    internal bool CanSendLive { get; } = canSendLive;
    internal LiveTtsAuthorization? Authorization { get; set; }
    internal bool HasAudio
    {
        get
        {
            lock (sync)
            {
                return !aborted && chunks.Count > 0;
            }
        }
    }
    internal bool PreviewStopped
    {
        get
        {
            lock (sync)
            {
                return previewStop != null;
            }
        }
    }
    internal CancellationToken PreviewToken => previewCancellation.Token;

    private static TaskCompletionSource NewSignal()
    {
        // Asynchronous continuations stop woken readers from resuming inline inside Pulse while
        // the lock is still held.
        return new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Must be called while holding sync.
    /// </summary>
    private void Pulse()
    {
        var current = changed;
        changed = NewSignal();
        current.TrySetResult();
    }

    internal void Finish()
    {
        lock (sync)
        {
            // Repeated calls, and Finish after an abort, do nothing.
            if (complete || aborted)
            {
                return;
            }
            if (pendingSampleByte != null)
            {
                throw new InvalidDataException("语音返回了不完整的音频样本。");
            }
            complete = true;
            Pulse();
        }
    }

    public async Task CompleteAsync(CancellationToken token)
    {
        Finish();
        ITtsChunkPlayer? player;
        lock (sync)
        {
            player = previewPlayer;
        }
        if (player == null)
        {
            return;
        }
        // Linking PreviewToken lets StopPreviewAsync cut short a preview that is still draining.
        using var playback = CancellationTokenSource.CreateLinkedTokenSource(
            token,
            PreviewToken);
        try
        {
            await player.CompleteAsync(playback.Token);
        }
        catch (Exception) when (PreviewStopped && !token.IsCancellationRequested)
        {
            // 本地试听被明确停止时不延迟发送。
        }
    }

    internal Task StopPreviewAsync()
    {
        ITtsChunkPlayer? head;
        lock (sync)
        {
            // Later calls return the same task, so the preview is stopped only once.
            if (previewStop != null)
            {
                return previewStop;
            }
            head = previewPlayer;
            // Clearing the field under the lock keeps CompleteAsync from picking up a player that
            // is being stopped.
            previewPlayer = null;
            // Cancellation and the player's StopAsync run outside the lock; a failed stop is only
            // logged.
            previewStop = Task.Run(async () =>
            {
                previewCancellation.Cancel();
                if (head != null)
                {
                    try
                    {
                        await head.StopAsync(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Warning(
                            "tts",
                            $"停止试听设备失败；类型={ex.GetType().Name}");
                    }
                }
            });
            return previewStop;
        }
    }

    internal async Task<ITtsChunkPlayer> TakeSendPlayerAsync(
        string currentDevice,
        float currentVolume,
        Func<CancellationToken, Task<ITtsChunkPlayer>> prepare,
        CancellationToken token)
    {
        // Exchange means either this method or ReleasePreparedSendAsync takes the prepared player,
        // never both.
        var prepared = Interlocked.Exchange(ref sendPreparation, null);
        if (prepared != null)
        {
            try
            {
                var player = await prepared;
                // The prepared player is reused only for the device and volume it was built with;
                // otherwise it is stopped and prepare builds a new one. A failed preparation also
                // falls back to prepare unless the caller's token is cancelled.
                if (device == currentDevice && volume == currentVolume)
                {
                    return player;
                }
                await player.StopAsync(CancellationToken.None);
			}
			catch (Exception) when (!token.IsCancellationRequested)
			{
            }
        }
        return await prepare(token);
    }

    internal async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAsync(
        [EnumeratorCancellation] CancellationToken token)
    {
        // Each enumeration keeps its own position, so every reader starts from the first chunk.
        var index = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            byte[]? item;
            Task next;
            lock (sync)
            {
                if (aborted)
                {
                    throw new OperationCanceledException("语音尚未完整返回，当前发送已停止。");
                }
                // The chunk check and the signal capture share one lock, so a chunk or Finish
                // arriving before the await still completes next.
                item = index < chunks.Count ? chunks[index++] : null;
                if (item == null && complete)
                {
                    yield break;
                }
                next = changed.Task;
            }
            if (item == null)
            {
                await next.WaitAsync(token);
                continue;
            }
            yield return item;
        }
    }

    public async Task StopAsync(CancellationToken token)
    {
        lock (sync)
        {
            // Afterwards HasAudio is false and ReadAsync throws OperationCanceledException; Pulse
            // wakes readers blocked on the signal.
            aborted = true;
            chunks.Clear();
            Pulse();
        }
        // The preview and the prepared send player are stopped in parallel.
        await Task.WhenAll(StopPreviewAsync(), ReleasePreparedSendAsync());
    }

    internal async Task ReleasePreparedSendAsync()
    {
        var prepared = Interlocked.Exchange(ref sendPreparation, null);
        if (prepared != null)
        {
            try
            {
                // Failures preparing or stopping the player are ignored, since it is being
                // discarded.
                await (await prepared).StopAsync(CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }
    }

}
