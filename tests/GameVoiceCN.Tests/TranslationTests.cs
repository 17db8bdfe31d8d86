using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.pipeline;
using LiveCaptionsTranslator.providers;
using LiveCaptionsTranslator.translation;
using SeenRequest = (string Method, string PathAndQuery, System.Net.WebHeaderCollection Headers, string Body);

namespace GameVoiceCN.Tests;

/// <summary>
/// A caption translated by a provider with game terms kept exact, the providers' own
/// request/response paths, and glossary normalisation of recognised text.
/// </summary>
public sealed class TranslationTests
{
    private const string Source = "ジェットが右から来る";
    private const string Reading = "じぇっとがみぎからくる";

    // An exact game term: the Japanese name must come out as this Chinese writing.
    private static readonly GlossaryEntry Jett = new()
    {
        Id = "agent-jett",
        Term = "ジェット",
        Translation = "捷风",
        TranslationConstraint = GlossaryTranslationConstraint.Exact,
        Forms =
        [
            new GlossarySurfaceForm("jett-ja", "ja", "ジェット", GlossaryFormKind.Official, false, true, 7, [],
                [new GlossaryMisrecognition("jett-ambiguous", "ジェッド", GlossaryCorrectionScope.Exact)]),
            new GlossarySurfaceForm("jett-zh", "zh", "捷风", GlossaryFormKind.Official, true, false, 7, [])
        ]
    };

    // The locked commercial runtime of the teammate lane, asking for a kana reading of the source.
    private static readonly ClientTranslationRuntime TeammateRuntime = new(
        "teammate", "ja", "zh-CN", true, false, 0, false, false, true, 30, "qwen3.7-flash",
        Prompts: new ClientPromptModuleRuntime("基础提示", "游戏提示", "语言提示", "术语提示", "上下文提示", "输出提示",
            "Natural", "", "Kana", "给出原文的假名读音"));

    private sealed record ChainRun(
        List<TranslationUpdate> Updates,
        ChatRecord? Record,
        List<SeenRequest> Requests);

    /// <summary>
    /// A teammate's final Japanese segment goes through GameVoiceCaptionService.SubmitFinalAsync
    /// with the Alibaba chat-completions provider pointed at a loopback server. The reply handler
    /// gets the request number and the exact-term token the prompt carried.
    /// </summary>
    private static async Task<ChainRun> TranslateTeammateAsync(
        Func<HttpListenerContext, int, string, Task> reply,
        string source = Source)
    {
        // The handler reads server.Requests, so the variable has to exist before the lambda that
        // captures it is built; it is assigned on the next line.
        LoopbackServer? server = null;
        server = new LoopbackServer(async context =>
        {
            int number;
            string body;
            // The server records a request before its handler runs, so Count is 1 on the first
            // call and 2 on a repair, and the last entry is the body being answered.
            lock (server!.Requests) (number, body) = (server.Requests.Count, server.Requests[^1].Body);
            string user = Json(body).GetProperty("messages")[1].GetProperty("content").GetString()!;
            // Only ジェット is locked, so its placeholder is the first one and ends in _1.
            await reply(context, number, Regex.Match(user, "⟦GVTERM_[0-9a-f]{32}_1⟧").Value);
        });
        // Declared before the service, so it is disposed after it and still answers while the
        // service drains.
        await using var _ = server;
        using var client = new HttpClient();
        var updates = new List<TranslationUpdate>();
        ChatRecord? completed = null;
        // A new Setting gives a translation one second, too little for a first call on a loaded
        // machine; a setter would otherwise save through the app's loaded settings.
        Setting.UseReadOnlyExternalHost();
        var settings = new Setting { CloudLlmTimeoutSeconds = 30 };
        await using var service = new GameVoiceCaptionService(
            () => settings,
            new ChatHistoryStore(Path.Combine(TestHost.Root, "history-" + Guid.NewGuid().ToString("N"))),
            providerFactory: _ => new AlibabaQwen37FlashTranslationProvider(
                new Uri(server.BaseUri, "compatible-mode/v1/chat/completions"), "test-key", client,
                (_, _) => Task.CompletedTask, usageRecorderCaptured: true),
            commercialTranslationRuntime: _ => TeammateRuntime,
            lockedTranslationEntries: [Jett]);
        // Updates may be raised off the test thread, hence the lock.
        service.TranslationUpdated += update => { lock (updates) updates.Add(update); };
        service.RecordCompleted += record => completed = record;

        await service.SubmitFinalAsync(new CaptionSegment("seg-1", 1, "ja", source, DateTimeOffset.UtcNow.AddSeconds(-2), DateTimeOffset.UtcNow, true)
        {
            Speaker = SpeakerRole.Teammate,
            AudioSource = AudioSourceKind.ProcessLoopback
        });
        // Drained before returning so that the updates and the completed record are whole when the
        // test reads them.
        await service.DrainFinalTranslationsAsync();
        return new ChainRun(updates, completed, server.Requests);
    }

    /// <summary>
    /// Each delta becomes one SSE chunk with its text JSON-escaped. A stop chunk with an empty
    /// delta follows, then a usage chunk whose choices array is empty, then [DONE]. The provider
    /// has to read past the empty choices.
    /// </summary>
    private static Task StreamAsync(HttpListenerContext context, params string[] deltas) =>
        LoopbackServer.WriteAsync(context, string.Concat(
                deltas.Select(delta => $"data: {{\"choices\":[{{\"delta\":{{\"content\":{JsonSerializer.Serialize(delta)}}},\"finish_reason\":null}}]}}\n\n"))
            + "data: {\"choices\":[{\"delta\":{},\"finish_reason\":\"stop\"}]}\n\n"
            + "data: {\"id\":\"req-1\",\"choices\":[],\"usage\":{\"prompt_tokens\":120,\"completion_tokens\":20}}\n\n"
            + "data: [DONE]\n\n",
            contentType: "text/event-stream");

    private static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement;

    // A model writes CJK text and the brackets of a token as they are.
    private static readonly JsonSerializerOptions ModelJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The structured reply the prompt asks for, always with the same kana reading.
    /// </summary>
    private static string Structured(string translation) =>
        JsonSerializer.Serialize(new { translation, pronunciation = Reading }, ModelJson);

    [Fact]
    public async Task TeammateCaptionComesBackTranslatedWithTheGameTermExact()
    {
        ChainRun run = await TranslateTeammateAsync((context, _, token) =>
        {
            // The model carries the opaque token through; the stream cuts inside it and the JSON.
            string output = Structured(token + "从右边来了");
            // The opening {"translation":" is 16 characters and the token is 43 (indexes 16 to
            // 58). The first cut at 20 falls after "⟦GVT", and the second at 62 falls after "从右边",
            // in the middle of the text.
            return StreamAsync(context, output[..20], output[20..62], output[62..]);
        });

        var request = Assert.Single(run.Requests);
        Assert.Equal("/compatible-mode/v1/chat/completions", request.PathAndQuery);
        Assert.Equal("Bearer test-key", request.Headers["Authorization"]);
        var body = Json(request.Body);
        Assert.True(body.GetProperty("stream").GetBoolean());
        // The prompt carries the token in place of ジェット, so the term itself never reaches the
        // model.
        Assert.Matches("<current-utterance>\n⟦GVTERM_[0-9a-f]{32}_1⟧が右から来る", body.GetProperty("messages")[1].GetProperty("content").GetString());
        // No update, partial ones included, may show the token or even its opening bracket.
        Assert.DoesNotContain(run.Updates, update => update.TranslatedText.Contains("GVTERM") || update.TranslatedText.Contains('⟦'));
        TranslationUpdate final = run.Updates[^1];
        Assert.True(final.IsFinal);
        Assert.Equal(TranslationError.None, final.Error);
        Assert.Equal("捷风从右边来了", final.TranslatedText);
        Assert.Equal(Reading, final.PronunciationText);
        Assert.True(final.TranslationReadyForSpeech);
        Assert.NotNull(run.Record);
        Assert.Equal(ChatTranslationStatus.Completed, run.Record.TranslationStatus);
        Assert.Equal("捷风从右边来了", run.Record.TranslatedText);
        Assert.Equal(Reading, run.Record.PronunciationText);
        Assert.Equal(Source, run.Record.ProcessingTrace!.FinalOriginal);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ExecutorAsksOnceForARepairWhenTheModelDropsTheExactTerm(bool repairKeepsTerm)
    {
        ChainRun run = await TranslateTeammateAsync((context, number, token) =>
        {
            // The first reply is streamed and writes the name another way, dropping the token.
            if (number == 1) return StreamAsync(context, Structured("杰特从右边来了"));
            string output = Structured(repairKeepsTerm ? token + "从右边来了" : "杰特从右边来了");
            // The repair is requested without streaming, so its reply is a plain chat completion.
            return LoopbackServer.WriteAsync(context, JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = output } } } }));
        });

        // Exactly two requests either way: a repair that still fails is not retried.
        Assert.Equal(2, run.Requests.Count);
        var repair = Json(run.Requests[1].Body);
        Assert.False(repair.GetProperty("stream").GetBoolean());
        // The repair prompt maps the token to its exact writing.
        Assert.Matches(@"\[strict-exact-term-repair\][^\[]*⟦GVTERM_[0-9a-f]{32}_1⟧ => 捷风", repair.GetProperty("messages")[0].GetProperty("content").GetString());
        TranslationUpdate final = run.Updates[^1];
        Assert.True(final.IsFinal);
        // A repair that still lacks the term leaves the first text, and it is never spoken.
        Assert.Equal(repairKeepsTerm ? "捷风从右边来了" : "杰特从右边来了", final.TranslatedText);
        Assert.Equal(repairKeepsTerm, final.TranslationReadyForSpeech);
        Assert.Equal(Reading, final.PronunciationText);
        Assert.Equal(final.TranslatedText, run.Record!.TranslatedText);
    }

    [Fact]
    public async Task ATermWrittenWithItsSourceNameIsNotRewrittenAgainWhenTheModelWroteItOnce()
    {
        // Two "Spike" placeholders whose exact writing keeps the English name.
        var spike = new MatchedTranslationTerm("spike", "spike-en", "Spike", "Spike（炸弹）", GlossaryTranslationConstraint.Exact, 7, 0, 5);
        var request = new TranslationRequest(
            new CaptionSegment("seg-3", 1, "en", "Spike down, Spike down", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, true), [],
            ExactTermPlaceholders: [new("⟦GVTERM_1⟧", spike), new("⟦GVTERM_2⟧", spike with { StartIndex = 12 })]);

        // The exact writing itself contains "Spike". Task.Run and the ten-second limit turn a
        // rewrite that keeps matching its own output into a failed test instead of a hung one.
        var result = await Task.Run(() => TranslationTermConstraintExecutor.Enforce(request, "Spike（炸弹）已安放"))
            .WaitAsync(TimeSpan.FromSeconds(10));

        // There are two placeholders but only one written term, so the check fails and the text
        // stays as the model wrote it.
        Assert.False(result.Satisfied);
        Assert.Equal("Spike（炸弹）已安放", result.Text);
    }

    [Theory]
    [InlineData("ジェットが右から来る", "ジェットが右から来る")]
    [InlineData("ジェットが左から来る", "ジェッドが右から来る")]
    public async Task ModelCorrectedOriginalIsKeptOnlyWhenItReplacesARegisteredAmbiguousSpan(string modelOriginal, string expected)
    {
        // The source holds the registered misrecognition ジェッド. A model original that only swaps it
        // for ジェット is taken. One that also changes 右 to 左 is refused, and the recognised text is
        // kept.
        ChainRun run = await TranslateTeammateAsync((context, _, _) =>
            StreamAsync(context, JsonSerializer.Serialize(new { translation = "捷风从右边来了", pronunciation = Reading, finalOriginal = modelOriginal }, ModelJson)),
            "ジェッドが右から来る");

        // The field order the prompt asks the model to follow.
        Assert.Contains("string fields in this order: translation, pronunciation, finalOriginal",
            Json(Assert.Single(run.Requests).Body).GetProperty("messages")[0].GetProperty("content").GetString());

        TranslationUpdate final = run.Updates[^1];
        Assert.Equal(("捷风从右边来了", expected), (final.TranslatedText, final.SourceText));
        Assert.Equal(expected, run.Record!.ProcessingTrace!.FinalOriginal);
    }

    [Theory]
    [InlineData(500, "{\"error\":{\"message\":\"模型过载\"}}", "阿里百炼返回 HTTP 500：模型过载")]
    [InlineData(429, "Too Many Requests", "阿里百炼返回 HTTP 429。")]
    public async Task ProviderErrorRepliesBecomeTheFailedUpdateAndAFailedRecord(int status, string reply, string message)
    {
        // A JSON error body adds its message after the status; a plain-text body gives the status
        // alone.
        ChainRun run = await TranslateTeammateAsync((context, _, _) =>
            LoopbackServer.WriteAsync(context, reply, status));

        // One request and one failed update: an error reply is not retried.
        Assert.Single(run.Requests);
        TranslationUpdate failed = Assert.Single(run.Updates);
        Assert.True(failed.IsFinal);
        Assert.Equal(TranslationError.Provider, failed.Error);
        Assert.Equal(message, failed.ErrorMessage);
        Assert.Equal("", failed.TranslatedText);
        Assert.Equal(ChatTranslationStatus.Failed, run.Record!.TranslationStatus);
        Assert.Equal("Provider", run.Record.ErrorCode);
        Assert.Equal(message, run.Record.ErrorMessage);
    }

    /// <summary>
    /// Sends one teammate request, built as the program builds it, to a provider whose endpoint is
    /// a loopback server, and returns every update with the one request the server saw.
    /// </summary>
    private static async Task<(List<TranslationUpdate> Updates, SeenRequest Request)> TranslateWithAsync(
        Func<Uri, HttpClient, ITranslationProvider> create,
        Func<HttpListenerContext, Task> reply)
    {
        await using var server = new LoopbackServer(reply);
        var provider = create(server.BaseUri, new HttpClient());
        // Built as the live program builds it, so each provider sees the real prompt layout.
        var request = TranslationRequestBuilder.BuildCommercialRequest(
            new Setting(),
            new CaptionSegment("seg-2", 1, "ja", Source, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, true) { Speaker = SpeakerRole.Teammate },
            [],
            TranslationDirection.TeammateToChinese,
            TeammateRuntime,
            []);
        var updates = new List<TranslationUpdate>();
        await foreach (var update in provider.TranslateStreamAsync(request))
            updates.Add(update);
        // Every provider must end on a final, error-free update carrying the request it sent.
        Assert.Equal(TranslationError.None, updates[^1].Error);
        Assert.True(updates[^1].IsFinal);
        Assert.NotNull(updates[^1].RequestSnapshot);
        return (updates, Assert.Single(server.Requests));
    }

    private static void AssertChatMessages(JsonElement body, string userPrefix = "")
    {
        Assert.Equal("system", body.GetProperty("messages")[0].GetProperty("role").GetString());
        // The user message opens with the current utterance; some providers put a prefix before
        // it.
        Assert.StartsWith(userPrefix + "<current-utterance>\n" + Source, body.GetProperty("messages")[1].GetProperty("content").GetString());
    }

    [Fact]
    public async Task OpenAiCompatibleProviderPostsChatMessagesAndReadsTheFirstChoice()
    {
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new OpenAiCompatibleTranslationProvider("兼容服务", new Uri(uri, "v1/chat/completions"), "model-a", "key-a", client),
            context => LoopbackServer.WriteAsync(context, "{\"choices\":[{\"message\":{\"content\":\" 捷风从右边来了 \"}}]}"));

        Assert.Equal(("POST", "/v1/chat/completions", "Bearer key-a"), (request.Method, request.PathAndQuery, request.Headers["Authorization"]));
        var body = Json(request.Body);
        Assert.Equal("model-a", body.GetProperty("model").GetString());
        Assert.False(body.GetProperty("stream").GetBoolean());
        AssertChatMessages(body);
        Assert.Equal("捷风从右边来了", Assert.Single(updates).TranslatedText);
    }

    [Fact]
    public async Task OpenAiResponsesProviderStreamsOutputTextDeltas()
    {
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new OpenAiResponsesTranslationProvider("gpt-5-mini", "key-b", client, new Uri(uri, "v1/responses")),
            context => LoopbackServer.WriteAsync(context,
                "event: response.output_text.delta\ndata: {\"type\":\"response.output_text.delta\",\"delta\":\"捷风\"}\n\n" +
                "event: response.output_text.delta\ndata: {\"type\":\"response.output_text.delta\",\"delta\":\"从右边来了\"}\n\n" +
                "event: response.completed\ndata: {\"type\":\"response.completed\"}\n\n", contentType: "text/event-stream"));

        Assert.Equal(("/v1/responses", "Bearer key-b"), (request.PathAndQuery, request.Headers["Authorization"]));
        var body = Json(request.Body);
        Assert.True(body.GetProperty("stream").GetBoolean());
        // store is false, so the request asks the service not to keep the response.
        Assert.False(body.GetProperty("store").GetBoolean());
        Assert.Contains("[output-rule]", body.GetProperty("instructions").GetString());
        Assert.StartsWith("<current-utterance>\n" + Source, body.GetProperty("input").GetString());
        // Deltas accumulate, and response.completed adds a final update that repeats the whole
        // text.
        Assert.Equal(["捷风", "捷风从右边来了", "捷风从右边来了"], updates.Select(update => update.TranslatedText));
        Assert.Equal([false, false, true], updates.Select(update => update.IsFinal));
    }

    [Fact]
    public async Task AStalledEventStreamEndsAtTheRequestTimeout()
    {
        var release = new TaskCompletionSource();
        await using var server = new LoopbackServer(async context =>
        {
            // Headers and a keep-alive comment go out, then the stream stalls without closing.
            await LoopbackServer.WriteAsync(context, ": ping\n\n", contentType: "text/event-stream");
            // Flushed so that the headers and the comment reach the client. The timeout must then
            // cut off a body read that never ends, not only a response that never starts.
            await context.Response.OutputStream.FlushAsync();
            // Holds the handler open until the test finishes.
            await release.Task;
        });
        var provider = new AlibabaQwen37FlashTranslationProvider(
            new Uri(server.BaseUri, "compatible-mode/v1/chat/completions"), "test-key", new HttpClient(),
            (_, _) => Task.CompletedTask, usageRecorderCaptured: true);
        var request = TranslationRequestBuilder.BuildCommercialRequest(new Setting(),
            new CaptionSegment("seg-2", 1, "ja", Source, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, true) { Speaker = SpeakerRole.Teammate },
            [], TranslationDirection.TeammateToChinese, TeammateRuntime, []) with { TimeoutSeconds = 5, StreamResponse = true };
        try
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
            {
                await foreach (var _ in provider.TranslateStreamAsync(request)) { }
            }).WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { release.TrySetResult(); }
    }

    [Fact]
    public async Task OllamaProviderStreamsChatLinesUntilDone()
    {
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new OllamaTranslationProvider("qwen3:1.7b", uri, client),
            context => LoopbackServer.WriteAsync(context,
                "{\"message\":{\"content\":\"捷风\"},\"done\":false}\n\n{\"message\":{\"content\":\"从右边来了\"},\"done\":true}\n",
                contentType: "application/x-ndjson"));

        // /api/chat is appended to the base URI the provider was given.
        Assert.Equal("/api/chat", request.PathAndQuery);
        var body = Json(request.Body);
        Assert.Equal("qwen3:1.7b", body.GetProperty("model").GetString());
        Assert.True(body.GetProperty("stream").GetBoolean());
        AssertChatMessages(body);
        Assert.Equal(["捷风", "捷风从右边来了"], updates.Select(update => update.TranslatedText));
        Assert.Equal([false, true], updates.Select(update => update.IsFinal));
    }

    [Fact]
    public async Task GoogleProviderSendsTheSourceTextAndDecodesTheTranslation()
    {
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new GoogleCloudTranslationProvider("key-c", client, new Uri(uri, "language/translate/v2")),
            context => LoopbackServer.WriteAsync(context, "{\"data\":{\"translations\":[{\"translatedText\":\"捷风&amp;队友从右边来了\"}]}}"));

        Assert.Equal(("/language/translate/v2", "key-c"), (request.PathAndQuery, request.Headers["X-goog-api-key"]));
        var body = Json(request.Body);
        Assert.Equal((Source, "ja", "zh-CN", "text"), (body.GetProperty("q").GetString(), body.GetProperty("source").GetString(),
            body.GetProperty("target").GetString(), body.GetProperty("format").GetString()));
        Assert.Equal("捷风&队友从右边来了", Assert.Single(updates).TranslatedText);
    }

    [Fact]
    public async Task DeepLProviderSendsLanguageCodesAndReadsTheFirstTranslation()
    {
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new DeepLTranslationProvider("key-d", true, client, new Uri(uri, "v2/translate")),
            context => LoopbackServer.WriteAsync(context, "{\"translations\":[{\"detected_source_language\":\"JA\",\"text\":\"捷风从右边来了\"}]}"));

        Assert.Equal(("/v2/translate", "DeepL-Auth-Key key-d"), (request.PathAndQuery, request.Headers["Authorization"]));
        var body = Json(request.Body);
        Assert.Equal(Source, Assert.Single(body.GetProperty("text").EnumerateArray()).GetString());
        // zh-CN is sent as DeepL's ZH-HANS code, and ja as JA.
        Assert.Equal(("JA", "ZH-HANS"), (body.GetProperty("source_lang").GetString(), body.GetProperty("target_lang").GetString()));
        Assert.Equal("捷风从右边来了", Assert.Single(updates).TranslatedText);
    }

    private sealed class FakeLocalLlm(Uri endpoint) : ILocalLlmService
    {
        public int Starts;
        public Uri Endpoint { get; } = endpoint;
        public Task EnsureStartedAsync(CancellationToken cancellationToken = default)
        {
            // Counted so the test can check that the provider started the local server exactly
            // once.
            Starts++;
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task LocalQwenProviderStartsTheServerThenStreamsWithThinkingOff()
    {
        FakeLocalLlm? local = null;
        var (updates, request) = await TranslateWithAsync(
            (uri, client) => new Qwen3LocalTranslationProvider(local = new FakeLocalLlm(uri), client, ownsService: false),
            context => LoopbackServer.WriteAsync(context,
                "data: {\"choices\":[{\"delta\":{\"content\":\"捷风\"},\"finish_reason\":null}]}\n\n" +
                "data: {\"choices\":[{\"delta\":{\"content\":\"从右边来了\"},\"finish_reason\":\"stop\"}]}\n\n",
                contentType: "text/event-stream"));

        Assert.Equal(1, local!.Starts);
        Assert.Equal("/v1/chat/completions", request.PathAndQuery);
        var body = Json(request.Body);
        Assert.Equal("Qwen3-1.7B", body.GetProperty("model").GetString());
        // The /no_think prefix ahead of the utterance turns Qwen3's thinking off.
        AssertChatMessages(body, "/no_think\n");
        Assert.Equal(["捷风", "捷风从右边来了"], updates.Select(update => update.TranslatedText));
        Assert.True(updates[^1].IsFinal);
    }

    [Fact]
    public async Task NormaliserCorrectsAMisrecognisedNameFromTheGameGlossaryFile()
    {
        string directory = Path.Combine(TestHost.Root, "glossaries-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The file as an author writes it: camelCase names, enums as strings.
        await File.WriteAllTextAsync(Path.Combine(directory, "valorant.json"), """
            {
              "id": "valorant",
              "displayName": "VALORANT",
              "entries": [{
                "id": "agent-jett", "term": "ジェット", "translation": "捷风",
                "forms": [{
                  "id": "jett-ja", "language": "ja", "text": "ジェット", "kind": "Official",
                  "isPreferredDisplay": true, "isHotwordCandidate": true, "recognitionWeight": 7,
                  "misrecognitions": [{ "id": "jett-mis-1", "incorrectText": "ジェッド", "scope": "Exact" }]
                }]
              }]
            }
            """);

        // The store is asked for "Valorant", while the file's id is valorant and its display name
        // is VALORANT.
        var trace = await new RecognitionTextNormalizer(new GameGlossaryStore(directory)).NormalizeFinalAsync(
            "ジェッドが右から来る", "Valorant", "ja-JP", new RecognitionNormalizationOptions(true, true, false));

        Assert.Equal("ジェッドが右から来る", trace.RawText);
        Assert.Equal(Source, trace.CorrectedText);
        Assert.Equal(Source, trace.NumberNormalizedText);
        // The misrecognition's own id is reported as the applied rule.
        Assert.Equal(["jett-mis-1"], trace.AppliedRuleIds);
    }

    [Fact]
    public async Task LlamaServiceStartsTheNamedServerOnItsPortAndWaitsUntilItAnswers()
    {
        string directory = Directory.CreateTempSubdirectory("llama-").FullName;
        string marker = Path.Combine(directory, "started");
        // /health answers 503 until the server process has run, as llama-server does while loading.
        await using var health = new LoopbackServer(context =>
            LoopbackServer.WriteAsync(context, "{}", File.Exists(marker) ? 200 : 503));
        string executable = Path.Combine(directory, "llama-server");
        // The script writes its arguments to a temporary file and renames it, so neither the
        // health check nor the assert sees a half-written marker. exec sleep keeps the process
        // alive the way a running server stays up.
        await File.WriteAllTextAsync(executable, $"#!/bin/sh\necho \"$@\" > '{marker}.tmp' && mv '{marker}.tmp' '{marker}'\nexec sleep 60\n");
        // The script has to be executable to run as the server, so this test needs a Unix host.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string model = Path.Combine(directory, "model.gguf");
        // An empty model file is enough, since only its path is passed.
        await File.WriteAllTextAsync(model, "");
        // The service is given the health server's port, so its readiness check reaches that
        // server.
        int port = health.BaseUri.Port;

        await using (var service = new LlamaCppService(new LocalLlmOptions(executable, model, port)))
        {
            await service.EnsureStartedAsync();
            // Model first, then the host bound to loopback, then the port.
            Assert.Equal($"-m {model} --host 127.0.0.1 --port {port}", (await File.ReadAllTextAsync(marker)).Trim());
            Assert.Equal(new Uri($"http://127.0.0.1:{port}/"), service.Endpoint);
        }
    }
}
