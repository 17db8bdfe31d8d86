/*
 * Translates caption segments through a chat completions endpoint exposed by an ILocalLlmService,
 * in both streaming and buffered form. Both paths first await EnsureStartedAsync and then build
 * the same payload: TranslationPrompt system and user messages with temperature 0. Each path
 * captures the serialized body as a ModelRequestSnapshot labeled "initial" or "revision". The
 * streaming path reads "data:" lines, appends each delta to a running text and yields a cumulative
 * TranslationUpdate per chunk, while the buffered path returns the first choice's message content.
 * DisposeAsync releases the HttpClient and disposes the service only when ownsService is set.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

public class LlamaCppTranslationProvider : TranslationProviderBase, IAsyncDisposable
{
    private readonly ILocalLlmService service;
    private readonly HttpClient client;
    private readonly bool ownsService;
    private readonly string model;
    private readonly bool disableThinking;
    public LlamaCppTranslationProvider(
        string name,
        string model,
        ILocalLlmService service,
        HttpClient? client = null,
        bool ownsService = true,
        bool disableThinking = false)
    {
        Name = name;
        this.model = model;
        this.service = service;
        this.client = client ?? ClientNetwork.CreateHttpClient();
        // The two-minute timeout is applied only to a client created here.
        if (client is null)
        {
            this.client.Timeout = TimeSpan.FromMinutes(2);
        }

        this.ownsService = ownsService;
        this.disableThinking = disableThinking;
    }

    public override string Name { get; }
    public bool SupportsNativeStreaming => true;

    public override async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        await service.EnsureStartedAsync(cancellationToken);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // When disableThinking is set, "/no_think" and a newline are prepended to the user message
        // only, and the system prompt is left unchanged.
        var payload = new
        {
            model,
            temperature = 0,
            stream = true,
            messages = new object[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new
                {
                    role = "user",
                    content = (disableThinking ? "/no_think\n" : string.Empty) + TranslationPrompt.BuildUserPrompt(request)
                }
            }
        };
        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(service.Endpoint, "v1/chat/completions"))
        {
            Content = JsonContent.Create(payload)
        };
        var requestBody = await requestMessage.Content.ReadAsStringAsync(cancellationToken);
        // A revision above 1 is labeled "revision", and revision 1 or lower is labeled "initial".
        var snapshotLabel = request.Segment.Revision > 1 ? "revision" : "initial";
        // In this path the snapshot is not recorded through RecordRequestSnapshot; instead it
        // travels on every yielded update.
        var requestSnapshot = ModelRequestSnapshot.Capture(
            "llm",
            snapshotLabel,
            requestBody,
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision);
        // ResponseHeadersRead returns once the headers arrive, so the status can be checked and
        // the body read as a stream while tokens are still being produced.
        using var response = await client.SendAsync(
            requestMessage,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(
                TranslationError.Provider,
                $"llama.cpp 返回 HTTP {(int)response.StatusCode}。");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        // The accumulated text makes each update carry the whole translation so far, not just the
        // latest delta.
        string text = "";
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Lines without the "data:" prefix, such as blank separators between events, are
            // skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "data: {...}" becomes "{...}" after the prefix is cut and the
            // whitespace trimmed.
            string data = line["data:".Length..].Trim();
            // The "[DONE]" sentinel leaves the loop, which leads to the closing final update after
            // the loop.
            if (data == "[DONE]")
            {
                break;
            }
            using var json = JsonDocument.Parse(data);
            // A chunk with no choices yields nothing.
            if (!json.RootElement.TryGetProperty("choices", out var choices) ||
                choices.GetArrayLength() == 0)
            {
                continue;
            }

            var choice = choices[0];
            if (choice.TryGetProperty("delta", out var delta) &&
                delta.TryGetProperty("content", out var content))
            {
                text += content.GetString();
            }

            // A chunk is final only if finish_reason is present and not null: "stop" ends the
            // stream, while null does not.
            bool final = choice.TryGetProperty("finish_reason", out var finish) &&
                         finish.ValueKind != JsonValueKind.Null;
            // An update is yielded for every chunk that has choices, even one without content, so
            // consumers can receive the same text several times.
            yield return CreateUpdate(request, text, final, stopwatch.Elapsed, requestSnapshot);
            if (final)
            {
                yield break;
            }
        }

        // Reached when the stream ends or "[DONE]" arrives without a non-null finish_reason, this
        // marks the accumulated text, which may be empty, as final; a stream that already yielded
        // a final update returned earlier and never gets here.
        yield return CreateUpdate(request, text, true, stopwatch.Elapsed, requestSnapshot);
    }

    /// <summary>
    /// Copies the segment id, revision, source text, segment finality and direction from the
    /// request, and always reports TranslationError.None.
    /// </summary>
    private TranslationUpdate CreateUpdate(
        TranslationRequest request,
        string text,
        bool final,
        TimeSpan latency,
        ModelRequestSnapshot? requestSnapshot = null)
    {
        return new TranslationUpdate(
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
    }

    protected override async Task<string> TranslateCoreAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        await service.EnsureStartedAsync(cancellationToken);
        var payload = new
        {
            model,
            temperature = 0,
            stream = false,
            messages = new object[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new
                {
                    role = "user",
                    content = (disableThinking ? "/no_think\n" : string.Empty) + TranslationPrompt.BuildUserPrompt(request)
                }
            }
        };

        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(service.Endpoint, "v1/chat/completions"))
        {
            Content = JsonContent.Create(payload)
        };
        string snapshotLabel = request.Segment.Revision > 1 ? "revision" : "initial";
        var requestBody = await requestMessage.Content.ReadAsStringAsync(cancellationToken);
        // Unlike the streaming path, this path stores the snapshot on the provider through
        // RecordRequestSnapshot.
        RecordRequestSnapshot(ModelRequestSnapshot.Capture(
            "llm",
            snapshotLabel,
            requestBody,
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision));
        // Without ResponseHeadersRead, the whole response is buffered before the body is read.
        using var response = await client.SendAsync(requestMessage, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(
                TranslationError.Provider,
                $"llama.cpp 返回 HTTP {(int)response.StatusCode}。");
        }

        using var document = JsonDocument.Parse(responseText);
        // The response must contain choices[0].message.content; any missing level is reported as
        // InvalidResponse.
        if (!document.RootElement.TryGetProperty("choices", out var choices) ||
            choices.GetArrayLength() == 0 ||
            !choices[0].TryGetProperty("message", out var message) ||
            !message.TryGetProperty("content", out var content))
        {
            throw new TranslationProviderException(
                TranslationError.InvalidResponse,
                "llama.cpp 响应中没有译文。");
        }

        // A JSON null in the content becomes an empty string.
        return content.GetString() ?? string.Empty;
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        if (ownsService)
        {
            await service.DisposeAsync();
        }
    }
}
