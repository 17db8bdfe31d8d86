/*
 * Sends a translation request to an OpenAI-style chat-completions endpoint and turns the reply
 * into TranslationUpdate values. TranslateStreamAsync does the work and is the path
 * TranslateCoreAsync also uses: it checks the configuration, builds the body with
 * BuildRequestJson, opens a usage attempt, posts the request, then reads either one JSON body or a
 * stream of server-sent event lines. In the streaming case it yields a growing snapshot for each
 * content chunk and then one final update. Static readers pull the text, token usage, request id
 * and error message out of the response JSON, and usage is copied onto the usage attempt as it
 * arrives. The HttpClient is disposed only when the provider created it itself.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

/// <summary>
/// The usage recorder and its captured flag are not used here directly; they are handed to
/// UsageAttempt.BeginAsync on every call.
/// </summary>
public sealed class AlibabaQwen37FlashTranslationProvider(
    Uri endpoint,
    string apiKey,
    HttpClient? client = null,
    Func<ClientUsageReport, bool, Task>? usageRecorder = null,
    bool usageRecorderCaptured = false)
    : TranslationProviderBase, IDisposable
{
    /// <summary>
    /// Fallback model used whenever request.ModelId is blank, both in the request body and in the
    /// usage and update records, so all three report the same model.
    /// </summary>
    public const string ModelId = "qwen3.7-flash";

    /// <summary>
    /// An infinite client timeout is used because each call sets its own deadline through the
    /// linked cancellation source in TranslateStreamAsync.
    /// </summary>
    private readonly HttpClient client = client ?? ClientNetwork.CreateHttpClient(Timeout.InfiniteTimeSpan);
    private readonly Uri endpoint = endpoint;
    private readonly string apiKey = apiKey;
    /// <summary>
    /// True only when no client was passed in, so Dispose never disposes a client owned by the
    /// caller.
    /// </summary>
    private readonly bool ownsClient = client is null;
    private readonly Func<ClientUsageReport, bool, Task>? usageRecorder = usageRecorder;
    private readonly bool usageRecorderCaptured = usageRecorderCaptured;

    public override string Name => "AlibabaBailian";
    public bool SupportsNativeStreaming => true;

    /// <summary>
    /// The anonymous object is serialized with default options, so the property names go out
    /// exactly as written. stream_options is null when not streaming, and the default serializer
    /// writes that null. Temperature is clamped, so 3.5 becomes 2.0 and -1 becomes 0.
    /// </summary>
    public static string BuildRequestJson(TranslationRequest request)
    {
        var payload = new
        {
            model = string.IsNullOrWhiteSpace(request.ModelId) ? ModelId : request.ModelId,
            stream = request.StreamResponse,
            stream_options = request.StreamResponse ? new { include_usage = true } : null,
            enable_thinking = request.EnableThinking,
            temperature = Math.Clamp(request.Temperature, 0.0, 2.0),
            max_tokens = 512,
            messages = new[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new { role = "user", content = TranslationPrompt.BuildUserPrompt(request) }
            }
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Every update carries the whole text accumulated so far, so keeping the last one gives the
    /// final translation.
    /// </summary>
    protected override async Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        var result = "";
        await foreach (var update in TranslateStreamAsync(request, cancellationToken))
            result = update.TranslatedText;
        return result;
    }

    public override async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Blank keys and non-HTTPS endpoints are rejected before any timer or request is created.
        ValidateConfiguration();
        var stopwatch = Stopwatch.StartNew();
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the caller's token or the deadline. For example,
        // TimeoutSeconds 2 gives 5 seconds and 300 gives 120.
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.TimeoutSeconds, 5, 120)));

        var token = timeoutSource.Token;
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (CommercialClient.Instance.Enabled)
            httpRequest.Headers.TryAddWithoutValidation(
                "X-GameVoice-Direction",
                request.Direction == TranslationDirection.SelfToRoomLanguage ? "self" : "teammate");
        // The Accept type follows the response mode, so a non-streaming request asks for plain
        // JSON.
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            request.StreamResponse ? "text/event-stream" : "application/json"));

        var requestJson = BuildRequestJson(request);
        // The snapshot records the exact JSON that is sent. It is labelled as a revision once the
        // segment's revision number goes above 1.
        var requestSnapshot = ModelRequestSnapshot.Capture(
            "llm",
            request.Segment.Revision > 1 ? "revision" : "initial",
            requestJson,
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision,
            "segment");
        using var requestDocument = JsonDocument.Parse(requestJson);
        // The body is sent from the parsed document built from requestJson, so it carries the same
        // JSON that the snapshot recorded. The document's using scope keeps it alive through the
        // send.
        httpRequest.Content = JsonContent.Create(requestDocument.RootElement);
        // The usage attempt is disposed when the enumeration ends and sees whatever Tokens,
        // ErrorCode, Success and OutputCharacters were set by then. The characters count here is
        // the UTF-16 length of the segment text, while the updates count text elements.
        await using var usage = await UsageAttempt.BeginAsync(
            operation: "translation",
            model: string.IsNullOrWhiteSpace(request.ModelId) ? ModelId : request.ModelId,
            endpoint,
            context: new UsageContext(request.Segment.Id, request.Segment.SessionId,
                request.Segment.AudioSource == AudioSourceKind.ScreenChat
                    ? "ocr"
                    : request.Direction == TranslationDirection.SelfToRoomLanguage ? "self" : "teammate"),
            characters: request.Segment.Text.Length,
            recorder: usageRecorder, recorderCaptured: usageRecorderCaptured);

        request.ObserveProviderPhase?.Invoke(TranslationProviderPhase.HttpDispatch);
        // Returning after the headers lets the streaming body be read line by line instead of
        // being buffered whole.
        using var response = await client.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            token);
        if (!response.IsSuccessStatusCode)
        {
            // For example, a 429 reply records "http_429" before the body is read.
            usage.ErrorCode = "http_" + ((int)response.StatusCode).ToString();
            var errorBody = await response.Content.ReadAsStringAsync(token);
            // 非流式请求由服务端一次性执行, 失败响应同样可能带 usage。
            try
            {
                // If the error body is not JSON, the parse failure is swallowed so the provider
                // exception below is still thrown with the status code.
                using var errorDocument = JsonDocument.Parse(errorBody);
                var errorUsage = ReadUsage(errorDocument.RootElement);
                usage.Tokens = new ModelTokenUsage(
                    errorUsage.InputTokens, errorUsage.OutputTokens, errorUsage.Observed);
                usage.CachedInputTokens = errorUsage.CachedInputTokens;
                usage.RequestId = ReadRequestId(errorDocument.RootElement);
                usage.UsageComplete = errorUsage.Observed;
            }
            catch (JsonException)
            {
            }
            // An empty result from TryReadError selects the message that carries only the status
            // code.
            var error = TryReadError(errorBody);
            throw new TranslationProviderException(
                TranslationError.Provider,
                string.IsNullOrWhiteSpace(error)
                    ? $"阿里百炼返回 HTTP {(int)response.StatusCode}。"
                    : $"阿里百炼返回 HTTP {(int)response.StatusCode}：{error}");
        }

        // Non-streaming mode reads the whole body, records usage and request id, and yields
        // exactly one final update. A blank translation throws InvalidResponse instead.
        if (!request.StreamResponse)
        {
            var json = await response.Content.ReadAsStringAsync(token);
            using var document = JsonDocument.Parse(json);
            var nonStreamUsage = ReadUsage(document.RootElement);
            usage.Tokens = new ModelTokenUsage(
                nonStreamUsage.InputTokens, nonStreamUsage.OutputTokens, nonStreamUsage.Observed);
            usage.CachedInputTokens = nonStreamUsage.CachedInputTokens;
            usage.RequestId = ReadRequestId(document.RootElement);
            usage.UsageComplete = nonStreamUsage.Observed;
            var text = ReadCompletedText(document.RootElement);
            if (string.IsNullOrWhiteSpace(text))
                throw new TranslationProviderException(TranslationError.InvalidResponse, "阿里百炼没有返回译文。");
            usage.Success = true; usage.OutputCharacters = text.Length;
            yield return CreateUpdate(
                request,
                text,
                true,
                stopwatch.Elapsed,
                ReadUsage(document.RootElement),
                ReadRequestId(document.RootElement)) with { RequestSnapshot = requestSnapshot, CostUsageRecorded = usage.Covered };
            yield break;
        }

        // From here the body is read as server-sent events, one line at a time.
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var translated = new System.Text.StringBuilder();
        var measuredUsage = default(TranslationUsage);
        string? measuredRequestId = null;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(token);
            if (line is null) break;
            // Blank lines and any line not starting with "data:" (such as event names or comments)
            // are skipped.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                continue;

            // Strips the five-character "data:" prefix and surrounding spaces, so "data: [DONE]"
            // becomes "[DONE]".
            var data = line[5..].Trim();
            if (data == "[DONE]") break;

            using var chunkJson = JsonDocument.Parse(data);
            var chunkUsage = ReadUsage(chunkJson.RootElement);
            // Complete usage reports are merged by taking the maximum of each counter, so a later,
            // smaller count cannot lower the totals. For example, input 120 then 118 keeps 120. A
            // partial report is kept only until a complete one has been seen.
            if (chunkUsage.Observed)
                measuredUsage = new TranslationUsage(
                    Math.Max(measuredUsage.InputTokens, chunkUsage.InputTokens),
                    Math.Max(measuredUsage.OutputTokens, chunkUsage.OutputTokens),
                    Math.Max(measuredUsage.CachedInputTokens, chunkUsage.CachedInputTokens),
                    true,
                    true);
            else if (chunkUsage.Present && !measuredUsage.Observed)
                measuredUsage = chunkUsage;
            // The first non-blank request id seen in any chunk is kept for the rest of the stream.
            measuredRequestId ??= ReadRequestId(chunkJson.RootElement);
            // The attempt is updated on every chunk, so a stream that is cut off still records the
            // latest counts.
            usage.Tokens = new ModelTokenUsage(
                measuredUsage.InputTokens, measuredUsage.OutputTokens, measuredUsage.Observed);
            usage.CachedInputTokens = measuredUsage.CachedInputTokens;
            usage.RequestId = measuredRequestId;
            // A chunk that carries complete usage and an empty choices array is the usage-only
            // chunk that include_usage asks for, and it marks usage as complete.
            if (chunkUsage.Observed
                && chunkJson.RootElement.TryGetProperty("choices", out var finalChoices)
                && finalChoices.ValueKind == JsonValueKind.Array
                && finalChoices.GetArrayLength() == 0)
                usage.UsageComplete = true;
            // Chunks without choices, such as that usage-only chunk, carry no text and are skipped
            // after their usage has been taken.
            if (!TryReadChunk(chunkJson.RootElement, out var delta, out var finished))
                continue;

            if (!string.IsNullOrEmpty(delta))
            {
                // FirstContentDelta is reported only once, on the first non-empty delta.
                if (translated.Length == 0)
                    request.ObserveProviderPhase?.Invoke(TranslationProviderPhase.FirstContentDelta);
                translated.Append(delta);
            }

            // 空增量 (仅含 role / finish_reason chunk) 不产出低价值快照。
            if (translated.Length == 0 && !finished)
                continue;

            // A chunk with finish_reason yields nothing. The loop keeps reading so that the
            // trailing usage chunk and [DONE] are still consumed, and the final update is yielded
            // after the loop.
            if (finished)
                continue;

            yield return CreateUpdate(
                request,
                translated.ToString(),
                false,
                stopwatch.Elapsed,
                measuredUsage,
                measuredRequestId) with { RequestSnapshot = requestSnapshot, CostUsageRecorded = usage.Covered };
        }

        // When the stream ends without any text, nothing final is yielded and InvalidResponse is
        // thrown.
        if (translated.Length == 0)
            throw new TranslationProviderException(TranslationError.InvalidResponse, "阿里百炼 Qwen3.7 Flash 没有返回译文。");

        usage.Success = true; usage.OutputCharacters = translated.Length;
        yield return CreateUpdate(
            request,
            translated.ToString(),
            true,
            stopwatch.Elapsed,
            measuredUsage,
            measuredRequestId) with { RequestSnapshot = requestSnapshot, CostUsageRecorded = usage.Covered };
    }

    private void ValidateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new TranslationProviderException(
                TranslationError.CredentialsMissing,
                "请填写程序目录中的运行环境.json。");
        if (!endpoint.IsAbsoluteUri
            || (endpoint.Scheme != Uri.UriSchemeHttps
                && !(endpoint.IsLoopback && endpoint.Scheme == Uri.UriSchemeHttp)))
        {
            throw new TranslationProviderException(
                TranslationError.CredentialsMissing,
                "阿里百炼服务地址无效，必须使用 HTTPS 地址。");
        }
    }

    /// <summary>
    /// Returns true whenever choices is a non-empty array, even when the chunk has no text. The
    /// text comes from choices[0].delta.content, and finished is set only when finish_reason is a
    /// non-blank string, so a null reason in the middle of the stream reads as not finished.
    /// </summary>
    private static bool TryReadChunk(JsonElement root, out string text, out bool finished)
    {
        text = "";
        finished = false;
        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            return false;

        var choice = choices[0];
        if (choice.TryGetProperty("delta", out var delta)
            && delta.TryGetProperty("content", out var content)
            && content.ValueKind == JsonValueKind.String)
        {
            text = content.GetString() ?? "";
        }

        finished = choice.TryGetProperty("finish_reason", out var reason)
            && reason.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(reason.GetString());
        return true;
    }

    /// <summary>
    /// Reads choices[0].message.content and trims it. It returns "" when choices is missing or
    /// empty, or when message or content is missing.
    /// </summary>
    private static string ReadCompletedText(JsonElement root)
    {
        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            return "";

        var choice = choices[0];
        if (!choice.TryGetProperty("message", out var message)
            || !message.TryGetProperty("content", out var content))
        {
            return "";
        }
        return content.GetString()?.Trim() ?? "";
    }

    /// <summary>
    /// 以 OpenAI 兼容 usage 形状读取 token 计量 (prompt_tokens/completion_tokens),
    /// 并以 input_tokens/output_tokens 形状兜底。
    /// </summary>
    internal static TranslationUsage ReadUsage(JsonElement root)
    {
        // Returns default when there is no usage object. Otherwise the last flag is set, and the
        // flag before it is set only when both an input count and an output count parsed. Cached
        // tokens are capped at the input count, so prompt 100 with 150 cached gives 100.
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return default;
        var present = TryReadNonNegativeInt64(usage, "prompt_tokens", out var input)
            || TryReadNonNegativeInt64(usage, "input_tokens", out input);
        var outputPresent = TryReadNonNegativeInt64(usage, "completion_tokens", out var output)
            || TryReadNonNegativeInt64(usage, "output_tokens", out output);
        return new TranslationUsage(input, output, Math.Min(input, ReadCachedInputTokens(usage)), present && outputPresent, true);
    }

    /// <summary>
    /// Checks prompt_tokens_details first, then input_tokens_details, then a top-level
    /// cached_input_tokens field. A zero in a details object falls through to the next source.
    /// </summary>
    private static long ReadCachedInputTokens(JsonElement usage)
    {
        if (usage.TryGetProperty("prompt_tokens_details", out var promptDetails)
            && promptDetails.ValueKind == JsonValueKind.Object)
        {
            var cached = ReadNonNegativeInt64(promptDetails, "cached_tokens");
            if (cached > 0) return cached;
        }
        if (usage.TryGetProperty("input_tokens_details", out var inputDetails)
            && inputDetails.ValueKind == JsonValueKind.Object)
        {
            var cached = ReadNonNegativeInt64(inputDetails, "cached_tokens");
            if (cached > 0) return cached;
        }
        return ReadNonNegativeInt64(usage, "cached_input_tokens");
    }

    private static long ReadNonNegativeInt64(JsonElement root, string name)
    {
        return TryReadNonNegativeInt64(root, name, out var value) ? value : 0;
    }

    /// <summary>
    /// Missing fields, non-numbers, negative values and numbers too large for Int64 all return
    /// false and leave parsed at 0.
    /// </summary>
    private static bool TryReadNonNegativeInt64(JsonElement root, string name, out long parsed)
    {
        parsed = 0;
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var number)
            || number < 0)
            return false;
        parsed = number;
        return true;
    }

    private static string? ReadRequestId(JsonElement root)
    {
        // "id" is tried before "request_id", and blank strings are passed over.
        foreach (var n in new[] { "id", "request_id" })
            if (root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString();
        return null;
    }

    /// <summary>
    /// Tries error.message, then error as a plain string, then a top-level message. It returns ""
    /// when none is found or the body is not JSON.
    /// </summary>
    private static string TryReadError(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("message", out var message))
                    return message.GetString() ?? "";
                if (error.ValueKind == JsonValueKind.String)
                    return error.GetString() ?? "";
            }
            if (document.RootElement.TryGetProperty("message", out var rootMessage))
                return rootMessage.GetString() ?? "";
        }
        catch (JsonException)
        {
        }
        return "";
    }

    private TranslationUpdate CreateUpdate(
        TranslationRequest request,
        string translatedText,
        bool isFinal,
        TimeSpan latency,
        TranslationUsage usage = default,
        string? providerRequestId = null)
    {
        // Input and output characters are counted as text elements, so a letter followed by a
        // combining accent counts as one character, not as two UTF-16 units.
        return new TranslationUpdate(
            request.Segment.Id,
            request.Segment.Revision,
            request.SourceText,
            translatedText,
            Name,
            isFinal,
            request.Segment.IsFinal,
            request.Direction,
            latency,
            InputCharacters: TextElementCount(request.SourceText),
            OutputCharacters: TextElementCount(translatedText),
            Model: string.IsNullOrWhiteSpace(request.ModelId) ? ModelId : request.ModelId,
            ProviderRequestId: providerRequestId,
            InputTokens: usage.InputTokens,
            OutputTokens: usage.OutputTokens,
            CachedInputTokens: usage.CachedInputTokens,
            UsageObserved: usage.Observed);
    }

    private static int TextElementCount(string text)
        => string.IsNullOrEmpty(text) ? 0 : StringInfo.ParseCombiningCharacters(text).Length;

    /// <summary>
    /// Only a client created by the constructor is disposed; a client passed in is left for its
    /// owner to dispose.
    /// </summary>
    public void Dispose()
    {
        if (ownsClient)
            client.Dispose();
    }
}
