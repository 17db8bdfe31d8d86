/*
 * Translates caption segments through an Ollama chat endpoint, either as a stream of growing
 * partial translations or as one request/response call. Both paths build the same two-message
 * payload from TranslationPrompt's system and user prompts at temperature 0, post it to "api/chat"
 * relative to the configured endpoint, and capture the serialized request body as a snapshot. The
 * streaming path reads newline-delimited JSON chunks, adds up their message content and yields an
 * update per chunk until a chunk reports done. The non-streaming path parses a single JSON object.
 * The HttpClient is disposed only when this class created it.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

public sealed class OllamaTranslationProvider : TranslationProviderBase, IDisposable
{
    private readonly HttpClient client;
    private readonly Uri endpoint;
    private readonly string model;
    /// <summary>
    /// True only when the constructor built the client itself; Dispose checks it so that a client
    /// passed in by the caller is left for the caller to dispose.
    /// </summary>
    private readonly bool ownsClient;

    public OllamaTranslationProvider(string model, Uri? endpoint = null, HttpClient? client = null)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new ArgumentException("Ollama 模型名不能为空。", nameof(model));
        }

        this.model = model;
        this.endpoint = endpoint ?? new Uri("http://127.0.0.1:11434/");
        this.client = client ?? ClientNetwork.CreateHttpClient();
        if (client is null)
        {
            // The two-minute timeout is set only on a client created here; a supplied client keeps
            // its own timeout.
            this.client.Timeout = TimeSpan.FromMinutes(2);
        }
        ownsClient = client is null;
    }

    public override string Name => "Ollama";
    public bool SupportsNativeStreaming => true;

    public override async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Started before the request is sent, so each update's latency is the time since the call
        // began, not since the previous chunk.
        var stopwatch = Stopwatch.StartNew();
        var payload = new
        {
            model,
            stream = true,
            options = new { temperature = 0 },
            messages = new object[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new { role = "user", content = TranslationPrompt.BuildUserPrompt(request) }
            }
        };
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "api/chat")) { Content = JsonContent.Create(payload) };
        // Any revision above 1 is tagged as a revision; revisions 0 and 1 both count as initial.
        var requestKind = request.Segment.Revision > 1 ? "revision" : "initial";
        // Reads the JSON body back from the content so the snapshot holds exactly what is sent;
        // here the snapshot rides on every yielded update instead of being recorded through the
        // base class.
        var requestSnapshot = ModelRequestSnapshot.Capture(
            "llm",
            requestKind,
            await requestMessage.Content.ReadAsStringAsync(cancellationToken),
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision,
            "segment");
        // ResponseHeadersRead returns once headers arrive, letting the loop below consume chunks
        // while generation is still running.
        using var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(TranslationError.Provider, $"Ollama 返回 HTTP {(int)response.StatusCode}。");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        // Holds the whole text so far, so each update carries the cumulative translation: chunks
        // "Hel" then "lo" yield updates with "Hel" and then "Hello".
        var translated = string.Empty;
        var done = false;
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            // If the stream ends without a done chunk, enumeration stops quietly and the last
            // update yielded has final set to false.
            if (line is null)
            {
                break;
            }
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Each non-blank line must be one complete JSON object; a malformed line throws out of
            // the enumeration.
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content))
            {
                translated += content.GetString();
            }
            // A missing done property counts as not done; a chunk without message content still
            // yields an update with unchanged text.
            done = root.TryGetProperty("done", out var doneValue) && doneValue.GetBoolean();
            yield return CreateUpdate(request, translated, done, stopwatch.Elapsed, requestSnapshot);
            if (done)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Every update is marked error-free; final follows the stream's done flag, while the segment's
    /// own IsFinal is passed separately.
    /// </summary>
    private TranslationUpdate CreateUpdate(TranslationRequest request, string text, bool final, TimeSpan latency, ModelRequestSnapshot? requestSnapshot = null) => new(
        request.Segment.Id,
        request.Segment.Revision,
        request.Segment.Text,
        text,
        Name,
        final,
        request.Segment.IsFinal,
        request.Direction,
        latency,
        TranslationError.None,
        RequestSnapshot: requestSnapshot);

    /// <summary>
    /// Non-streaming path: waits for the full response and records the request snapshot through the
    /// base class rather than attaching it to a result.
    /// </summary>
    protected override async Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        var payload = new
        {
            model,
            stream = false,
            options = new { temperature = 0 },
            messages = new object[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new { role = "user", content = TranslationPrompt.BuildUserPrompt(request) }
            }
        };
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "api/chat")) { Content = JsonContent.Create(payload) };
        var requestKind = request.Segment.Revision > 1 ? "revision" : "initial";
        RecordRequestSnapshot(ModelRequestSnapshot.Capture(
            "llm",
            requestKind,
            await requestMessage.Content.ReadAsStringAsync(cancellationToken),
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision,
            "segment"));

        using var response = await client.SendAsync(requestMessage, cancellationToken);
        // The body is read before the status check, so it is fully received even for a failing
        // response.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(TranslationError.Provider, $"Ollama 返回 HTTP {(int)response.StatusCode}。");
        }

        // A missing message or content is reported as InvalidResponse; a JSON null content becomes
        // an empty string.
        using var document = JsonDocument.Parse(responseText);
        if (!document.RootElement.TryGetProperty("message", out var message) ||
            !message.TryGetProperty("content", out var content))
        {
            throw new TranslationProviderException(TranslationError.InvalidResponse, "Ollama 响应中没有译文。");
        }
        return content.GetString() ?? string.Empty;
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }
}
