/*
 * Streams personal-voice speech from the allowed DashScope hosts as server-sent events.
 * StreamAsync first calls ValidateRequest, which builds the URL through SpeechEndpoint, and then
 * posts a JSON body over HTTP/2. On a failed status it reads a bounded error body to pick out a
 * provider code. Otherwise each event is parsed as a JSON object for request id, token usage and
 * base64 audio; the audio goes to onChunk in even-length slices and observe runs after every
 * frame. WarmConnectionAsync sends a short HEAD request and ignores network failures.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator.commercial;

internal static class PersonalVoiceDirectSse
{
  /// <summary>
  /// Passed to ServerSentEventReader as the cap on the length of one event.
  /// </summary>
  private const int MaximumEventLength = 2_000_000;
  /// <summary>
  /// Error bodies longer than this are not parsed; ReadSmallErrorAsync returns null for them.
  /// </summary>
  private const int MaximumErrorBytes = 16 * 1024;
  /// <summary>
  /// Largest slice handed to onChunk in one call.
  /// </summary>
  private const int PlaybackChunkBytes = 16 * 1024;
  private const string SpeechPath = "api/v1/services/audio/tts/SpeechSynthesizer";

  internal static async Task WarmConnectionAsync(
    HttpClient client,
    Uri origin,
    CancellationToken token)
  {
    // Warm-up only: a bad origin (SpeechEndpoint throws InvalidDataException), a network error or
    // the 2-second deadline is swallowed.
    try
    {
      Uri speechEndpoint = SpeechEndpoint(origin.AbsoluteUri);
      using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
      deadline.CancelAfter(TimeSpan.FromSeconds(2));
      using HttpRequestMessage request = new(HttpMethod.Head, new Uri(speechEndpoint, "/"));
      using HttpResponseMessage _ = await client.SendAsync(
        request,
        HttpCompletionOption.ResponseHeadersRead,
        deadline.Token);
    }
    catch (Exception exception) when (
      exception is HttpRequestException ||
      exception is OperationCanceledException ||
      exception is InvalidDataException ||
      exception is ObjectDisposedException)
    {
    }
  }

  internal static async Task StreamAsync(
    HttpClient client,
    string endpoint,
    string apiKey,
    string modelId,
    string resourceId,
    string language,
    string text,
    TtsModelRuntimeProfile profile,
    Func<ReadOnlyMemory<byte>, CancellationToken, Task> onChunk,
    Action<ModelTokenUsage, string?, bool> observe,
    CancellationToken token,
    Action<string, string>? wireRequestSent = null)
  {
    Uri speechEndpoint = ValidateRequest(
      endpoint, apiKey, modelId, resourceId, language, text, profile);
    // Empty until the first frame that carries an id; any later frame with a different id fails
    // the stream.
    string requestId = "";
    // Counters only grow, and Observed becomes true once a frame reports both counts.
    ModelTokenUsage usage = new(0, 0, false);
    bool finished = false;
    // RequestVersionExact makes SendAsync fail rather than fall back when HTTP/2 cannot be used.
    HttpRequestMessage request = new(HttpMethod.Post, speechEndpoint)
    {
      Version = HttpVersion.Version20,
      VersionPolicy = HttpVersionPolicy.RequestVersionExact,
      Content = new StringContent(
        JsonSerializer.Serialize(new
        {
          model = modelId,
          input = new
          {
            text,
            voice = resourceId,
            language_type = language == "zh" ? "Chinese" :
              language == "ja" ? "Japanese" : "English",
            instructions = profile.InstructionFor(language)
          },
          parameters = new
          {
            format = "wav",
            sample_rate = profile.SampleRate,
            volume = profile.Volume,
            rate = profile.SpeechRate,
            pitch = profile.Pitch
          }
        }),
        Encoding.UTF8, "application/json"),
      Headers =
      {
        Authorization = new("Bearer", apiKey),
        Accept = { new("text/event-stream") },
        CacheControl = new() { NoCache = true },
      },
    };
    using HttpResponseMessage response = await client.SendAsync(
      request, HttpCompletionOption.ResponseHeadersRead, token);
    if (!response.IsSuccessStatusCode)
    {
      JsonElement? payload = await ReadSmallErrorAsync(response.Content, token);
      // The code is used only if it is a string of 1–80 characters that passes IsIdentifier;
      // otherwise the generic message is thrown.
      string providerCode = payload is { } error &&
        error.TryGetProperty("code", out JsonElement code) &&
        code.GetString() is { Length: > 0 and <= 80 } value &&
        IsIdentifier(value) ? value : "";
      throw new InvalidDataException(providerCode.Length == 0 ?
        "阿里云拒绝了个人音色直连请求。" :
        $"阿里云拒绝了个人音色直连请求：{providerCode}");
    }

    using Stream stream = await response.Content.ReadAsStreamAsync(token);
    // Reported only after a success status, as the request's text form plus its JSON body.
    wireRequestSent?.Invoke(request.ToString(), await request.Content!.ReadAsStringAsync(token));
    await foreach (string data in ServerSentEventReader.ReadDataAsync(
      stream,
      MaximumEventLength,
      token))
    {
      using JsonDocument document = JsonDocument.Parse(data);
      JsonElement frame = document.RootElement;
      if (frame.ValueKind != JsonValueKind.Object)
        throw InvalidStream();
      if (frame.TryGetProperty("request_id", out JsonElement id) &&
        id.ValueKind == JsonValueKind.String &&
        id.GetString() is { Length: > 0 } value)
      {
        // && binds tighter than ||, so this fails on a malformed id or on one that differs from an
        // earlier id.
        if (!IsIdentifier(value) || requestId.Length != 0 && requestId != value)
          throw InvalidStream();
        requestId = value;
      }

      if (frame.TryGetProperty("usage", out JsonElement telemetry) &&
        telemetry.ValueKind == JsonValueKind.Object)
      {
        long? input = TokenCount(telemetry, "input_tokens");
        long? output = TokenCount(telemetry, "output_tokens");
        // Math.Max keeps the highest count seen, e.g. input 10 and then 8 stays at 10.
        usage = new(
          Math.Max(usage.InputTokens, input ?? 0),
          Math.Max(usage.OutputTokens, output ?? 0),
          usage.Observed || (input.HasValue && output.HasValue));
      }
      // Audio arrives base64 in output.audio.data and is handed on in whole 16-bit samples; the
      // frame whose finish_reason is "stop" completes the stream.
      if (frame.TryGetProperty("output", out JsonElement result) &&
        result.ValueKind == JsonValueKind.Object)
      {
        if (result.TryGetProperty("audio", out JsonElement audio) &&
          audio.ValueKind == JsonValueKind.Object &&
          audio.TryGetProperty("data", out JsonElement encoded) &&
          encoded.ValueKind == JsonValueKind.String &&
          encoded.GetString() is { Length: > 0 } base64)
        {
          byte[] chunk;
          try { chunk = Convert.FromBase64String(base64); }
          catch (FormatException) { throw InvalidStream(); }
          // A trailing odd byte in a chunk is dropped, not carried into the next chunk.
          await WriteSamplesAsync(chunk, onChunk, token);
        }
        // Sticky through |=, so a later frame without finish_reason does not clear it.
        finished |= result.TryGetProperty("finish_reason", out JsonElement reason) &&
          reason.ValueKind == JsonValueKind.String && reason.GetString() == "stop";
      }
      // Called once per frame, including frames that carry no audio.
      observe(usage, requestId, finished);
    }
    // A stream that ends, even with zero frames, without a "stop" frame is rejected.
    if (!finished)
      throw InvalidStream();
  }

  internal static Uri ValidateRequest(
    string endpoint,
    string apiKey,
    string modelId,
    string resourceId,
    string language,
    string text,
    TtsModelRuntimeProfile profile)
  {
    Uri speechEndpoint = SpeechEndpoint(endpoint);
    // Each flag requires the previous one, so any failed check produces the same single exception.
    bool validSpeaker = modelId == "qwen-audio-3.1-tts-flash" &&
      profile.ModelId == modelId &&
      resourceId.StartsWith($"{modelId}-pv", StringComparison.Ordinal) &&
      IsIdentifier(resourceId);
    if (validSpeaker)
      validSpeaker = language is "zh" or "en" or "ja";
    bool validText = validSpeaker &&
      !string.IsNullOrWhiteSpace(text) &&
      text.Length <= 2_000;
    bool validRate = validText &&
      profile.SampleRate is 8_000 or 16_000 or 22_050 or 24_000 or 44_100 or 48_000;
    // The uint cast turns negative volumes into huge values, so this accepts only 0–100.
    bool validLevel = validRate &&
      (uint)profile.Volume <= 100;
    bool validSpeed = validLevel &&
      double.IsFinite(profile.SpeechRate) &&
      profile.SpeechRate is >= .5 and <= 2;
    bool validPitch = validSpeed &&
      double.IsFinite(profile.Pitch) &&
      profile.Pitch is >= .5 and <= 2;
    bool validKey = validPitch &&
      !string.IsNullOrWhiteSpace(apiKey);
    bool validInstruction = validKey && profile.InstructionFor(language).Length <= 4_050;
    if (!validInstruction)
    {
      throw new InvalidDataException("个人音色直连配置无效，请刷新后重试。");
    }

    return speechEndpoint;
  }

  internal static Uri SpeechEndpoint(string endpoint)
  {
    if (Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) &&
      uri.Scheme == Uri.UriSchemeHttps &&
      uri.IsDefaultPort &&
      uri.AbsolutePath == "/" &&
      string.IsNullOrEmpty(uri.UserInfo) &&
      string.IsNullOrEmpty(uri.Query) &&
      string.IsNullOrEmpty(uri.Fragment) &&
      uri.Host is "dashscope.aliyuncs.com" or "dashscope-intl.aliyuncs.com")
    {
      return new(uri, SpeechPath);
    }
    throw new InvalidDataException("个人音色直连地址无效。");
  }

  private static async Task<JsonElement?> ReadSmallErrorAsync(
    HttpContent content,
    CancellationToken token)
  {
    long? declaredLength = content.Headers.ContentLength;
    // A body whose declared length is over the limit is rejected without reading it.
    if (declaredLength is > MaximumErrorBytes)
      return null;
    await using Stream stream = await content.ReadAsStreamAsync(token);
    // One byte larger than the limit, so a body that fills it (16,385 bytes) is detected as too
    // long.
    byte[] buffer = new byte[MaximumErrorBytes + 1];
    int offset = 0;
    while (offset < buffer.Length)
    {
      int received = await stream.ReadAsync(buffer.AsMemory(offset), token);
      if (received == 0)
        break;
      offset += received;
    }
    if (offset is 0 or > MaximumErrorBytes)
      return null;
    try
    {
      using JsonDocument document = JsonDocument.Parse(buffer.AsMemory(0, offset));
      // Clone keeps the element valid after the document is disposed.
      return document.RootElement.ValueKind == JsonValueKind.Object ?
        document.RootElement.Clone() :
        null;
    }
    catch (JsonException)
    {
      return null;
    }
  }

  /// <summary>
  /// 1–128 characters, each an ASCII letter or digit or one of - : _ .
  /// </summary>
  private static bool IsIdentifier(string value) =>
    value is { Length: > 0 and <= 128 } &&
    value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_' or '.');

  private static long? TokenCount(JsonElement usage, string name)
  {
    // A missing, non-numeric, non-Int64 or negative count yields null, which the caller treats as
    // 0.
    if (!usage.TryGetProperty(name, out JsonElement value) ||
      value.ValueKind != JsonValueKind.Number ||
      !value.TryGetInt64(out long tokens) ||
      tokens < 0)
    {
      return null;
    }
    return tokens;
  }

  private static InvalidDataException InvalidStream() =>
    new("个人音色流式音频无效或未完整返回。");

  private static async Task WriteSamplesAsync(
    ReadOnlyMemory<byte> data,
    Func<ReadOnlyMemory<byte>, CancellationToken, Task> write,
    CancellationToken token)
  {
    // Clears the low bit to keep whole 16-bit samples: 33,001 bytes becomes 33,000, sent as
    // 16,384, 16,384 and 232.
    int sampleBytes = data.Length & ~1;
    int offset = 0;
    while (offset < sampleBytes)
    {
      // Cancellation is checked between slices as well as inside write.
      token.ThrowIfCancellationRequested();
      await write(
        data.Slice(offset, Math.Min(PlaybackChunkBytes, sampleBytes - offset)),
        token);
      offset += PlaybackChunkBytes;
    }
  }
}
