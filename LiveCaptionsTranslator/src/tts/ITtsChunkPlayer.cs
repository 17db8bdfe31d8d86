/*
 * Streams TTS audio chunks to a player through a bounded queue of 128 chunks, so the writer waits
 * whenever the player falls behind. The constructor starts a background consumer that plays each
 * chunk in arrival order. CompleteAsync closes the queue, waits for the consumer to drain it, then
 * completes the player. AbortAsync cancels playback and stops the player instead. Disposal aborts
 * unless completion already finished.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.tts;

public interface ITtsChunkPlayer
{
    Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken);
    Task CompleteAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task<Exception?> PlaybackStopped => null!;
    Task PrepareAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    void SetFirstChunkCallback(Action<long> callback) { }
}

public sealed class NullTtsHistorySink : ITtsHistorySink
{
    public Task SaveCompletedAsync(LiveCaptionsTranslator.models.TtsAudioResult audio, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class BoundedTtsChunkPump : IAsyncDisposable
{
    private readonly ITtsChunkPlayer player;
    private readonly Channel<ReadOnlyMemory<byte>> channel = Channel.CreateBounded<ReadOnlyMemory<byte>>(
        new BoundedChannelOptions(128) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = true });
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task consumer;
    /// <summary>
    /// Set only after a full, successful CompleteAsync; if the consumer or the player fails there,
    /// it stays false, so DisposeAsync still aborts and stops the player.
    /// </summary>
    private bool completed;

    public BoundedTtsChunkPump(ITtsChunkPlayer player) { this.player = player; consumer = ConsumeAsync(); }
    public ValueTask WriteAsync(ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken) => channel.Writer.WriteAsync(chunk, cancellationToken);
    public async Task CompleteAsync(CancellationToken cancellationToken)
    {
        channel.Writer.TryComplete();
        await consumer.WaitAsync(cancellationToken);
        await player.CompleteAsync(cancellationToken);
        completed = true;
    }
    public async Task AbortAsync()
    {
        cancellation.Cancel();
        channel.Writer.TryComplete();
        // Failures from the consumer, including player errors, are swallowed so the player stop
        // below always runs.
        try { await consumer; } catch (OperationCanceledException) { } catch { }
        try { await player.StopAsync(CancellationToken.None); } catch { }
    }
    private async Task ConsumeAsync()
    {
        try
        {
            await foreach (var chunk in channel.Reader.ReadAllAsync(cancellation.Token)) await player.PlayChunkAsync(chunk, cancellation.Token);
        }
        catch (Exception ex) { channel.Writer.TryComplete(ex); throw; }
        finally { channel.Writer.TryComplete(); }
    }
    public async ValueTask DisposeAsync() { if (!completed) await AbortAsync(); cancellation.Dispose(); }
}
