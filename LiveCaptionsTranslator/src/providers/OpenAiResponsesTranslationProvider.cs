/*
 * Sends a caption segment to an OpenAI Responses endpoint and gets back its translation, either as
 * a stream of growing partial updates or as one string. Both paths build the same prompt payload
 * from TranslationPrompt, send the key as a bearer token and capture the exact serialized request
 * as a snapshot. Both throw TranslationProviderException when the key is blank or the status is
 * not a success. The HttpClient is disposed only when this provider created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

/// <summary>
/// OpenAI Responses 在线翻译 Provider。
/// </summary>
public sealed class OpenAiResponsesTranslationProvider : TranslationProviderBase, IDisposable
{
    private readonly HttpClient client;
    private readonly string apiKey;
    private readonly string model;
    private readonly Uri endpoint;
    /// <summary>
    /// True only when no client was passed in, so Dispose leaves an injected client to its owner.
    /// </summary>
    private readonly bool ownsClient;

    public OpenAiResponsesTranslationProvider(
        string model,
        string apiKey,
        HttpClient? client = null,
        Uri? endpoint = null)
    {
        this.model = model;
        this.apiKey = apiKey;
        this.client = client ?? ClientNetwork.CreateHttpClient(decodeGzip: true);
        // The 30-second timeout is applied only to the self-created client, so an injected client
        // keeps its own settings.
        if (client is null)
            this.client.Timeout = TimeSpan.FromSeconds(30);
        this.endpoint = endpoint ?? new Uri("https://api.openai.com/v1/responses");
        ownsClient = client is null;
    }

    public override string Name => "OpenAI";
    public bool SupportsNativeStreaming => true;

    public override async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Records whether a completed event already produced the final update, so the fallback
        // after the loop does not yield a second final update.
        bool returned = false;
        if (string.IsNullOrWhiteSpace(apiKey)) throw new TranslationProviderException(TranslationError.CredentialsMissing, "OpenAI API Key 未配置。");
        var sw = Stopwatch.StartNew();
        var payload = new { model, instructions = TranslationPrompt.BuildSystemPrompt(request), input = TranslationPrompt.BuildUserPrompt(request), store = false, stream = true };
        using var http = new HttpRequestMessage(HttpMethod.Post, endpoint);
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        http.Content = JsonContent.Create(payload);
        // Reading the content back yields the JSON text exactly as sent. Revision 1 is tagged
        // "initial" and revision 2 or higher is tagged "revision".
        string requestPayload = await http.Content.ReadAsStringAsync(cancellationToken);
        var snapshot = ModelRequestSnapshot.Capture("llm", request.Segment.Revision > 1 ? "revision" : "initial", requestPayload, request.Segment.SessionId, request.Segment.Id, request.Segment.Revision, "segment");
        string accumulated = "";
        // ResponseHeadersRead returns as soon as the headers arrive, so events can be read while
        // the body is still streaming instead of after it is fully buffered.
        using var response = await client.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The status is checked before any of the body is read, so an error body is never
        // consumed.
        if (!response.IsSuccessStatusCode) throw new TranslationProviderException(TranslationError.Provider, $"OpenAI 返回 HTTP {(int)response.StatusCode}。");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            // Event-name lines and blank separator lines carry no payload and are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            string raw = line["data:".Length..].Trim();
            // The end marker only stops the loop; the final update is then produced by the
            // fallback below.
            if (raw == "[DONE]") break;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            string? type = root.TryGetProperty("type", out var t) ? t.GetString() : "";
            if (type == "response.output_text.delta" && root.TryGetProperty("delta", out var delta))
            {
                // Each update carries the full text so far. For example, deltas "Hel" and "lo"
                // yield "Hel" and then "Hello".
                accumulated += delta.GetString();
                yield return CreateUpdate(request, accumulated, false, sw.Elapsed) with { RequestSnapshot = snapshot };
            }
            else if (type == "response.completed")
            {
                yield return CreateUpdate(request, accumulated, true, sw.Elapsed) with { RequestSnapshot = snapshot };
                returned = true;
                break;
            }
        }
        // If the stream ends without a completed event, a final update is still yielded with
        // whatever text has accumulated, which may be empty.
        if (!returned) yield return CreateUpdate(request, accumulated, true, sw.Elapsed) with { RequestSnapshot = snapshot };
    }

    /// <summary>
    /// Carries the segment's id, revision, source text, finality and direction, so a consumer can
    /// match the translation to its segment.
    /// </summary>
    private TranslationUpdate CreateUpdate(TranslationRequest request, string text, bool final, TimeSpan latency)
        => new(request.Segment.Id, request.Segment.Revision, request.Segment.Text, text, Name, final, request.Segment.IsFinal, request.Direction, latency);

    protected override async Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new TranslationProviderException(TranslationError.CredentialsMissing, "OpenAI API Key 未配置。");
        var payload = new { model, instructions = TranslationPrompt.BuildSystemPrompt(request), input = TranslationPrompt.BuildUserPrompt(request), stream = false };
        using var http = new HttpRequestMessage(HttpMethod.Post, endpoint);
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        http.Content = JsonContent.Create(payload);
        string requestPayload = await http.Content.ReadAsStringAsync(cancellationToken);
        // Here the snapshot goes through the base class instead of being attached to an update.
        RecordRequestSnapshot(ModelRequestSnapshot.Capture("llm", request.Segment.Revision > 1 ? "revision" : "initial", requestPayload, request.Segment.SessionId, request.Segment.Id, request.Segment.Revision, "segment"));
        using var response = await client.SendAsync(http, cancellationToken);
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // Unlike the streaming path, the body is read before the status is checked.
        if (!response.IsSuccessStatusCode) throw new TranslationProviderException(TranslationError.Provider, $"OpenAI 返回 HTTP {(int)response.StatusCode}。");
        using var doc = JsonDocument.Parse(raw);
        // A non-blank top-level output_text wins. Otherwise the first non-blank text in
        // output[].content[] is returned and any later parts are ignored.
        if (doc.RootElement.TryGetProperty("output_text", out var txt) && !string.IsNullOrWhiteSpace(txt.GetString())) return txt.GetString()!;
        if (doc.RootElement.TryGetProperty("output", out var output))
        {
            foreach (var item in output.EnumerateArray())
                if (item.TryGetProperty("content", out var content)) foreach (var c in content.EnumerateArray())
                    if (c.TryGetProperty("text", out var text) && !string.IsNullOrWhiteSpace(text.GetString())) return text.GetString()!;
        }
        // Reached when every text found is blank or no text is present at all.
        throw new TranslationProviderException(TranslationError.InvalidResponse, "OpenAI 响应中没有译文。");
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }
}
