/*
 * Contract for TTS over a WebSocket: connect with an authorization header, send JSON requests,
 * receive a stream of wire events, then close.
 */
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.tts;

/// <summary>
/// Each event carries its task id and may add audio bytes, an error text and token usage.
/// </summary>
public sealed record TtsWireEvent(TtsWireEventKind Kind, string TaskId, byte[]? Audio = null, string? Error = null, ModelTokenUsage TokenUsage = default);

public interface ITtsWebSocketTransport : IAsyncDisposable
{
    Task ConnectAsync(Uri endpoint, AuthenticationHeaderValue authorization, CancellationToken cancellationToken);
    Task SendJsonAsync(string json, CancellationToken cancellationToken);
    System.Collections.Generic.IAsyncEnumerable<TtsWireEvent> ReceiveAsync(CancellationToken cancellationToken);
    Task CloseAsync(CancellationToken cancellationToken);
    bool IsConnected => true;
}
