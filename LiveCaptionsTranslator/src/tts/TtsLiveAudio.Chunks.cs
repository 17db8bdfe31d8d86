using System;
using System.Threading;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.tts;

internal sealed partial class TtsLiveAudio
{
    /// <summary>
    /// Keeps the chunk for every reader and hands it to the headset preview while one is
    /// attached. A trailing odd byte waits for the next chunk, so readers only ever see whole
    /// samples; the first kept audio fires the first-audio callback once.
    /// </summary>
    public async Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (chunk.IsEmpty)
        {
            return;
        }
        byte[] item;
        Action? first = null;
        ITtsChunkPlayer? player;
        lock (sync)
        {
            if (aborted)
            {
                throw new OperationCanceledException("语音尚未完整返回，当前发送已停止。");
            }
            if (complete)
            {
                throw new InvalidOperationException("语音已经结束，不能再追加音频。");
            }
            var carried = pendingSampleByte is null ? 0 : 1;
            var length = carried + chunk.Length;
            item = new byte[length - length % 2];
            if (item.Length > 0)
            {
                if (carried == 1)
                {
                    item[0] = pendingSampleByte!.Value;
                }
                chunk.Span[..(item.Length - carried)].CopyTo(item.AsSpan(carried));
            }
            pendingSampleByte = length % 2 == 0 ? null : chunk.Span[^1];
            if (item.Length == 0)
            {
                return;
            }
            chunks.Add(item);
            if (bytes == 0)
            {
                first = firstAudio;
                firstAudio = static () => { };
            }
            bytes += item.Length;
            Pulse();
            player = previewPlayer;
        }
        first?.Invoke();
        if (player == null)
        {
            return;
        }
        using var playback = CancellationTokenSource.CreateLinkedTokenSource(token, PreviewToken);
        try
        {
            await player.PlayChunkAsync(item, playback.Token);
        }
        catch (Exception) when (PreviewStopped && !token.IsCancellationRequested)
        {
            // 试听已被停止时，语音仍继续缓存以供发送。
        }
    }
}
