/*
 * Runs one speech-synthesis WebSocket session. It connects with an Authorization header and sends
 * JSON text messages, while a background reader turns each incoming message into a TtsWireEvent on
 * a bounded channel. Binary messages become audio events tagged with the task id from the last
 * sent header, and text messages are parsed into task events. The reader completes the channel
 * when the server closes, when disposal cancels it, or with the error that stopped it, so
 * ReceiveAsync consumers either finish or see that failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

internal sealed class ClientWebSocketTtsTransport : ITtsWebSocketTransport
{
    private readonly ClientWebSocket socket = ClientNetwork.CreateWebSocket();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Bounded to 128 events: when full, the reader's WriteAsync waits, so socket reads pause until
    /// consumers catch up.
    /// </summary>
    private readonly Channel<TtsWireEvent> incoming = Channel.CreateBounded<TtsWireEvent>(128);
    private Task? receiver;
    /// <summary>
    /// Holds the last task_id seen in an outgoing header; it tags binary audio frames and is the
    /// fallback for text events that carry no id of their own.
    /// </summary>
    private string taskId = "";
    /// <summary>
    /// False before ConnectAsync, because a null receiver makes the comparison false, and also once
    /// the reader has ended.
    /// </summary>
    public bool IsConnected => socket.State == WebSocketState.Open && receiver?.IsCompleted == false;
    public async Task ConnectAsync(Uri endpoint, AuthenticationHeaderValue authorization, CancellationToken cancellationToken)
    {
        socket.Options.SetRequestHeader("Authorization", authorization.ToString());
        await socket.ConnectAsync(endpoint, cancellationToken);
        receiver = Task.Run(ReadSocketAsync);
    }
    public async Task SendJsonAsync(string json, CancellationToken cancellationToken)
    {
        using var doc = JsonDocument.Parse(json);
        // Invalid JSON throws here before anything is sent; a null task_id string keeps the
        // previous id.
        if (doc.RootElement.TryGetProperty("header", out var header) &&
            header.TryGetProperty("task_id", out var id))
            taskId = id.GetString() ?? taskId;
        var bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    public IAsyncEnumerable<TtsWireEvent> ReceiveAsync(CancellationToken cancellationToken) =>
        incoming.Reader.ReadAllAsync(cancellationToken);
    private async Task ReadSocketAsync()
    {
        var cancellationToken = lifetime.Token;
        Exception? failure = null;
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // A close frame ends reading without error, so the channel completes normally.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                    // The 10,000,000-byte cap is checked after each fragment, so a message can
                    // pass it by up to one 64 KiB read before this throws.
                    if (message.Length > 10000000) throw new InvalidDataException("TTS WebSocket 消息超过长度限制。");
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    await incoming.Writer.WriteAsync(
                        new TtsWireEvent(TtsWireEventKind.Audio, taskId, message.ToArray()),
                        cancellationToken);
                    continue;
                }

                await incoming.Writer.WriteAsync(
                    ParseTextEvent(Encoding.UTF8.GetString(message.ToArray()), taskId),
                    cancellationToken);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation caused by DisposeAsync counts as a normal end; any other exception,
            // including malformed JSON reaching ParseTextEvent, becomes the channel's completion
            // error.
            failure = exception;
        }
        finally
        {
            incoming.Writer.TryComplete(failure);
        }
    }

    /// <summary>
    /// A missing header yields a default element whose kind is Undefined, which guards every
    /// lookup; for example {"header":{"event":"task-started"}} gives TaskStarted with the fallback
    /// task id and no error.
    /// </summary>
    internal static TtsWireEvent ParseTextEvent(string json, string fallbackTaskId)
    {
        using var document = JsonDocument.Parse(json);
        var header = document.RootElement.TryGetProperty("header", out var element)
            ? element : default;
        var name = header.ValueKind != JsonValueKind.Undefined &&
                   header.TryGetProperty("event", out var eventElement)
            ? eventElement.GetString() ?? "" : "";
        var messageTaskId = header.ValueKind != JsonValueKind.Undefined &&
                            header.TryGetProperty("task_id", out var taskIdElement)
            ? taskIdElement.GetString() ?? fallbackTaskId : fallbackTaskId;
        // Unknown or missing event names map to TaskFailed, so unexpected messages surface as
        // failures rather than being dropped.
        var kind = name switch
        {
            "task-started" => TtsWireEventKind.TaskStarted,
            "result-generated" => TtsWireEventKind.Progress,
            "task-finished" => TtsWireEventKind.TaskFinished,
            "task-failed" => TtsWireEventKind.TaskFailed,
            _ => TtsWireEventKind.TaskFailed
        };
        var error = (string?)null;
        if (kind == TtsWireEventKind.TaskFailed)
        {
            error = header.ValueKind != JsonValueKind.Undefined &&
                    header.TryGetProperty("error_message", out var errorElement)
                ? errorElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(error)) error = name == "task-failed"
                ? "TTS任务失败。" : "TTS服务返回未预期事件：" + name;
        }
        return new TtsWireEvent(kind, messageTaskId, null, error,
            ModelTokenUsage.Read(document.RootElement));
    }
    /// <summary>
    /// Sends only this side's close frame; the reader keeps running until the server's close frame
    /// arrives, then ends.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken) => socket.State == WebSocketState.Open
        ? socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "completed", cancellationToken)
        : Task.CompletedTask;
    /// <summary>
    /// Cancels first so a pending receive ends through the filtered catch, and awaits the reader
    /// before disposing the token source it still reads.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        socket.Dispose();
        if (receiver != null) await receiver;
        lifetime.Dispose();
    }
}
