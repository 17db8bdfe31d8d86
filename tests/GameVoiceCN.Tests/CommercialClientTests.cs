/*
 * Runs the commercial client against a loopback HTTP server whose handler finds a reply by "METHOD
 * path" in a shared route table and answers 404 with "{}" when no route matches. The constructor
 * stores a device token and installs default replies for the whole start path: licence status,
 * prepare, activate, heartbeat and stop. Each test then replaces only the routes it needs through
 * Answer before calling the client. The client gets a manual clock as its time provider, so a test
 * can move time and fire the client's delays exactly when it chooses. Until polls for results that
 * the client's background work settles later.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameVoiceCN.Tests.Support;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.translation;

namespace GameVoiceCN.Tests;

/// <summary>
/// The commercial client as CaptionPage and MainWindow drive it: licence check, runtime prepare,
/// metering and its heartbeat, temporary credentials and the bootstrap cache, against a loopback
/// server answering in the shapes of the client's reply records.
/// </summary>
public sealed class CommercialClientTests : IAsyncDisposable
{
    /// <summary>
    /// Path prefix for the runtime that Prepared and Meter return as "rt-1". If the id changes in
    /// those helpers, this prefix has to change with it.
    /// </summary>
    private const string Runtime = "/api/v1/runtime/rt-1/";
    /// <summary>
    /// Web defaults write camelCase names, so records such as CommercialVoicePreview go out in the
    /// same JSON shape as the anonymous reply objects.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The local policy shared by the prepare, refusal and bootstrap replies.
    /// </summary>
    private static readonly object Policy = new { sentenceSilenceMs = 700, maxSentenceDurationMs = 15000,
        vadSensitivity = "medium", sampleRate = 16000, preHoldMilliseconds = 300, tailMilliseconds = 300 };
    /// <summary>
    /// Keys use AbsolutePath, so a query string never takes part in the lookup. The table is
    /// concurrent because the server's handler reads it while tests write to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<HttpListenerContext, Task>> routes = new();
    private readonly LoopbackServer server;
    /// <summary>
    /// Replies build expiry and server times from this clock, so they agree with what the client
    /// reads when it checks them.
    /// </summary>
    private readonly ManualClock clock = new(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Each test instance gets a fresh folder, so tokens saved by one test are not seen by another.
    /// </summary>
    private readonly ProtectedCredentialStore store =
        new(Path.Combine(TestHost.Root, "commercial-credentials-" + Guid.NewGuid().ToString("N")));
    private readonly CommercialClient client;

    public CommercialClientTests()
    {
        // An unmatched request gets a 404 instead of a hang, so a route the client calls
        // unexpectedly shows up as a client error.
        server = new LoopbackServer(context =>
            routes.TryGetValue($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}",
                out Func<HttpListenerContext, Task>? route)
                ? route(context)
                : LoopbackServer.WriteAsync(context, "{}", 404));
        store.Save("gamevoice-commercial-license", new Dictionary<string, string> { ["deviceToken"] = "device-1" });
        client = NewClient();
        // Defaults: a valid licence with 3600 seconds left and the cloud_asr feature, and a
        // prepare whose credentials expire five minutes after the clock's start. Activate and
        // heartbeat report active. Stop reports inactive with reason "stopped".
        Answer("GET /api/v1/licenses/status", new { valid = true, remainingSeconds = 3600, status = "active",
            serverTime = clock.GetUtcNow(), features = new[] { "cloud_asr" } });
        Answer("POST /api/v1/runtime/prepare", Prepared(clock.GetUtcNow().AddMinutes(5)));
        Answer("POST " + Runtime + "activate", Meter(true, ""));
        Answer("POST " + Runtime + "heartbeat", Meter(true, ""));
        Answer("POST /api/v1/metering/stop", Meter(false, "stopped"));
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        await server.DisposeAsync();
    }

    /// <summary>
    /// Covers the full happy path. The model id comes from the "teammate" recognition profile, and
    /// the credential found under it must carry key-1 and the endpoint from Credentials.
    /// </summary>
    [Fact]
    public async Task PreparedAndActivatedRuntimeHandsOutTheRecognitionCredential()
    {
        await client.EnsureLicenseAsync("valorant");
        Assert.True((await client.CheckAudioStatusAsync()).Allowed);
        await StartRuntimeAsync();

        Assert.Equal("rt-1", client.ActiveRuntimeId);
        string model = client.GetRecognitionRuntime("teammate")!.ModelId;
        Assert.Equal(new AlibabaRecognitionCredentials("key-1", "wss://127.0.0.1/asr"),
            client.GetAlibabaCredential(model, "teammate_asr"));
    }

    /// <summary>
    /// The three refusals cover a 200 reply with valid false, a 200 reply with valid true but zero
    /// seconds left, and a 401. The first two ask for the card dialog and the 401 asks for
    /// recovery. Each case has its own message.
    /// </summary>
    [Theory]
    [InlineData(200, false, ActivationStatusFailureAction.ShowCardDialog, "当前账号没有可用授权")]
    [InlineData(200, true, ActivationStatusFailureAction.ShowCardDialog, "账号可用时长已用完")]
    [InlineData(401, false, ActivationStatusFailureAction.Recover, "账号登录状态已失效")]
    public async Task RefusedLicenceKeepsRecognitionFromStarting(
        int status, bool valid, ActivationStatusFailureAction action, string message)
    {
        Answer("GET /api/v1/licenses/status", new { valid, remainingSeconds = 0, status = "inactive",
            serverTime = clock.GetUtcNow(), features = Array.Empty<string>() }, status);

        CommercialAudioStatus audio = await client.CheckAudioStatusAsync();

        Assert.False(audio.Allowed);
        Assert.Equal(action, audio.ActionRequired);
        Assert.Contains(message, audio.StartupMessage);
    }

    /// <summary>
    /// A 503 must surface as CommercialException from both calls, rather than being read as a
    /// licence that is not allowed.
    /// </summary>
    [Fact]
    public async Task UnreachableLicenceServiceThrowsInsteadOfJudgingTheLicence()
    {
        Answer("GET /api/v1/licenses/status", new { }, 503);

        await Assert.ThrowsAsync<CommercialException>(() => client.EnsureLicenseAsync("valorant"));
        await Assert.ThrowsAsync<CommercialException>(() => client.CheckAudioStatusAsync());
    }

    /// <summary>
    /// A manifest naming zh, en and ja must reach the licence with version 7 and three resources.
    /// One with ko in place of ja must not. Local trust stays usable in both cases.
    /// </summary>
    [Theory]
    [InlineData("ja", true)]
    [InlineData("ko", false)]
    public async Task LicenceCheckHandsOnOnlyACompleteGlossaryManifest(string third, bool handedOn)
    {
        Answer("GET /api/v1/client/glossary-manifest/valorant", new
        {
            schemaVersion = 3, configVersion = 7, gameId = "valorant", resources = Resources("zh", "en", third)
        });

        CommercialLicense license = await client.EnsureLicenseAsync("valorant");

        Assert.True(client.HasUsableLocalTrust(license));
        Assert.Equal(handedOn, license.AudioConfigFile is { ConfigVersion: 7, Resources.Length: 3 });
    }

    /// <summary>
    /// Only the zh download has a route, and its body does not match the 64-character hash. The en
    /// and ja downloads fall through to 404. The runtime must still become active, and the failure
    /// stays limited to the missing resource.
    /// </summary>
    [Fact]
    public async Task RuntimeStartsEvenWhenItsGlossaryCannotBeInstalled()
    {
        Answer("POST /api/v1/runtime/prepare", Prepared(clock.GetUtcNow().AddMinutes(5), Resources("zh", "en", "ja")));
        routes["GET /api/v1/client/glossary-resources/valorant/7/zh"] = context =>
            LoopbackServer.WriteAsync(context, "unprotected", contentType: "application/octet-stream");

        await StartRuntimeAsync();

        Assert.Equal("rt-1", client.ActiveRuntimeId);
        Assert.False(client.HasRecognitionResource("valorant", "zh"));
        Assert.Contains(server.Requests, request => request.PathAndQuery.StartsWith("/api/v1/client/glossary-resources/"));
    }

    /// <summary>
    /// Covers two failures in turn. First, a refused prepare raises the server's reason with its
    /// Chinese message and leaves no runtime. Second, a successful prepare followed by an inactive
    /// activation clears the runtime and its credential. It must also send a stop request that
    /// names rt-1.
    /// </summary>
    [Fact]
    public async Task RefusedRuntimeOrInactiveActivationStopsTheStartWithTheServersReason()
    {
        Answer("POST /api/v1/runtime/prepare", Refused("no_balance"));
        RecognitionStartFailureException refused =
            await Assert.ThrowsAsync<RecognitionStartFailureException>(PrepareAsync);
        Assert.Equal(("no_balance", "识别时长已经用完。"), (refused.Reason, refused.Message));
        Assert.Null(client.ActiveRuntimeId);

        Answer("POST /api/v1/runtime/prepare", Prepared(clock.GetUtcNow().AddMinutes(5)));
        Answer("POST " + Runtime + "activate", Meter(false, "license_inactive"));
        await PrepareAsync();
        RecognitionStartFailureException inactive =
            await Assert.ThrowsAsync<RecognitionStartFailureException>(() => client.StartMeteringAsync());

        Assert.Equal("license_inactive", inactive.Reason);
        Assert.Null(client.ActiveRuntimeId);
        Assert.Null(client.GetAlibabaCredential("asr-model", "teammate_asr"));
        Assert.Contains(server.Requests, request =>
            request.PathAndQuery == "/api/v1/metering/stop" && request.Body.Contains("rt-1"));
    }

    /// <summary>
    /// Without waiting, a concurrent-device refusal throws at once. With waiting, each loop pass
    /// waits until the client's delay is the one pending timer and then advances one poll interval.
    /// The loop stops after 30 advances, so the wait limit must span at most 30 intervals, or the
    /// await below never completes. Example: a 60 s limit with a 5 s interval gives 12 waits, and
    /// the last attempt number reported must be 12.
    /// </summary>
    [Fact]
    public async Task ConcurrentDeviceIsRefusedOrWaitedForUntilTheLimit()
    {
        Answer("POST /api/v1/runtime/prepare", Refused("concurrent_device"));
        await Assert.ThrowsAsync<ConcurrentRecognitionException>(PrepareAsync);

        int waits = 0;
        Task waiting = client.PrepareRuntimeAsync("valorant", "en", "casual", "auto", "zh", "en", "zh",
            waitForConcurrentSession: true, onWaitingForConcurrentSession: attempt => waits = attempt);
        for (int poll = 0; poll < 30 && !waiting.IsCompleted; poll++)
        {
            await Until(() => clock.PendingTimers == 1 || waiting.IsCompleted);
            clock.Advance(CommercialClient.ConcurrentSessionPollInterval);
        }

        RecognitionStartFailureException timedOut =
            await Assert.ThrowsAsync<RecognitionStartFailureException>(() => waiting);
        Assert.Equal("concurrent_device", timedOut.Reason);
        Assert.Equal(CommercialClient.ConcurrentSessionWaitLimit / CommercialClient.ConcurrentSessionPollInterval, waits);
    }

    /// <summary>
    /// The refresh reply is held on release until every caller has returned. The four calls
    /// therefore have to answer from the cached key-1 without awaiting the refresh, or WhenAll
    /// would never finish.
    /// </summary>
    [Fact]
    public async Task CredentialsNearExpiryAreRefreshedOnceForConcurrentCallers()
    {
        await StartRuntimeAsync();
        var release = new TaskCompletionSource();
        routes["POST " + Runtime + "credentials/refresh"] = async context =>
        {
            await release.Task;
            await LoopbackServer.WriteAsync(context, JsonSerializer.Serialize(new
            {
                runtimeId = "rt-1", temporaryKeyTtlSeconds = 300, refreshBeforeExpirySeconds = 60,
                credentials = Credentials(clock.GetUtcNow().AddMinutes(5), "key-2")
            }, Web));
        };

        // Credentials expire 300 s after start. At 250 s, 50 s remain, which is inside the 60 s
        // refresh window, so a refresh starts.
        clock.Advance(TimeSpan.FromSeconds(250));
        AlibabaRecognitionCredentials?[] meanwhile = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ =>
            client.GetAlibabaCredentialAsync("asr-model", "teammate_asr")));
        release.SetResult();

        Assert.All(meanwhile, credential => Assert.Equal("key-1", credential!.ApiKey));
        // Only one refresh request may reach the server for all four callers. Key-2 was issued
        // when the clock read 250 s and expires at 550 s. Advancing six minutes moves the clock to
        // 610 s, so no credential remains.
        await Until(() => client.GetAlibabaCredential("asr-model", "teammate_asr")?.ApiKey == "key-2");
        Assert.Single(server.Requests, request => request.PathAndQuery.EndsWith("/credentials/refresh"));
        clock.Advance(TimeSpan.FromMinutes(6));
        Assert.Null(client.GetAlibabaCredential("asr-model", "teammate_asr"));
    }

    /// <summary>
    /// A 503 heartbeat stops recognition only on the second beat. A 200 reply that reports inactive
    /// with no_balance stops it on the first.
    /// </summary>
    [Theory]
    [InlineData(503, 2, "heartbeat_unavailable")]
    [InlineData(200, 1, "no_balance")]
    public async Task FailedHeartbeatStopsRecognitionOnlyAfterTheGraceWindow(int status, int beats, string reason)
    {
        await StartRuntimeAsync();
        var stopped = new TaskCompletionSource();
        // Replaces the stop hook with one that only signals, so the test can observe when the
        // client asks for recognition to stop.
        client.ExternalRecognitionStopAsync = () =>
        {
            stopped.TrySetResult();
            return Task.CompletedTask;
        };
        Answer("POST " + Runtime + "heartbeat", Meter(false, "no_balance"), status);

        // Each beat waits until the heartbeat delay is pending and checks that recognition has not
        // stopped early, then moves the clock past that delay.
        for (int beat = 1; beat <= beats; beat++)
        {
            await Until(() => clock.PendingTimers == 1);
            Assert.False(stopped.Task.IsCompleted);
            clock.Advance(CommercialClient.HeartbeatInterval);
        }

        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Until(() => client.ActiveRuntimeId is null);
        Assert.Equal(beats, server.Requests.Count(request => request.PathAndQuery.EndsWith("/heartbeat")));
        Assert.Contains("stopReason=" + reason, client.MeteringDiagnostics);
        Assert.Null(client.GetAlibabaCredential("asr-model", "teammate_asr"));
    }

    /// <summary>
    /// The game id includes the server port, so the search for bootstrap.json under the shared root
    /// finds this run's snapshot and not another test's.
    /// </summary>
    [Fact]
    public async Task BootstrapIsCachedAndRestoredOfflineButAnInvalidCopyIsIgnored()
    {
        string game = "game-" + server.BaseUri.Port;
        Answer("GET /api/v1/client/bootstrap", new
        {
            configVersion = 3, games = new[] { new { id = game, name = "Game" } },
            languages = new[] { new { id = "en", name = "英语" } }, translationStyles = new[] { new { id = "casual", name = "口语" } },
            features = Array.Empty<string>(), localPolicy = Policy,
            serverTime = clock.GetUtcNow()
        });
        await client.RefreshBootstrapAsync();

        // This client's connect callback always fails with an IOException, so the refresh must
        // throw while the copy cached by the first client still loads.
        using (CommercialClient offline = NewClient(new SocketsHttpHandler
        {
            ConnectCallback = (_, _) => ValueTask.FromException<Stream>(new IOException("offline"))
        }))
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => offline.RefreshBootstrapAsync());
            Assert.Equal(game, (await offline.LoadCachedBootstrapAsync())!.Games.Single().Id);
            Assert.True(offline.BootstrapIsCached);
        }

        string snapshot = Directory.EnumerateFiles(TestHost.Root, "bootstrap.json", SearchOption.AllDirectories)
            .Single(path => File.ReadAllText(path).Contains(game));
        // A snapshot whose Bootstrap.Games is emptied must be rejected. A new client then returns
        // null instead of that copy.
        var invalid = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(snapshot))!;
        invalid["Bootstrap"]!["Games"] = new System.Text.Json.Nodes.JsonArray();
        File.WriteAllText(snapshot, invalid.ToJsonString());
        using CommercialClient restarted = NewClient();
        Assert.Null(await restarted.LoadCachedBootstrapAsync());
    }

    /// <summary>
    /// The language includes the port so the preview cache is this run's own. The hashes are
    /// lowercase hex because the served clips are checked against them: "tampered" does not hash to
    /// Sha("expected"), while the good clip matches its own hash.
    /// </summary>
    [Fact]
    public async Task PreviewClipWithAWrongHashIsSkippedAndTheOtherClipsAreStillCached()
    {
        string language = "en-" + server.BaseUri.Port;
        string clip = "good clip " + language;
        static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        Answer("GET /api/v1/tts/voice-previews", new[]
        {
            new CommercialVoicePreview("tts", "bad", "", "audio/wav", Sha("expected"), "previews/bad"),
            new CommercialVoicePreview("tts", "good", "", "audio/wav", Sha(clip), "previews/good")
        });
        routes["GET /previews/bad"] = context => LoopbackServer.WriteAsync(context, "tampered", contentType: "audio/wav");
        routes["GET /previews/good"] = context => LoopbackServer.WriteAsync(context, clip, contentType: "audio/wav");

        await client.RefreshVoicePreviewsAsync(language);

        Assert.Null(client.LoadVoicePreview(language, "tts", "bad"));
        Assert.Equal(clip, Encoding.UTF8.GetString(client.LoadVoicePreview(language, "tts", "good")!.Audio));
    }

    /// <summary>
    /// The only listed voice is marked deleted while the maximum is 1. Creating a voice must still
    /// reach the server and return the new id.
    /// </summary>
    [Fact]
    public async Task ADeletedPersonalVoiceLeavesItsSlotFreeForANewOne()
    {
        store.Save("gamevoice-account-session", new Dictionary<string, string> { ["accessToken"] = "device-1", ["accountId"] = "7" });
        string root = Path.Combine(TestHost.Root, "personal-" + Guid.NewGuid().ToString("N"));
        var voices = new PersonalVoiceClient(client, () => null, Path.Combine(root, "samples"), Path.Combine(root, "drafts"),
            () => Task.CompletedTask);
        Answer("GET /api/v1/account/personal-voices", new { maximumVoices = 1, dailySubmissions = 3, migrationModel = "",
            items = new[] { new { id = Guid.NewGuid().ToString(), name = "旧音色", state = "ready", sampleLanguage = "zh", sampleSha256 = "",
                activeModel = "m", error = "", revision = 1, deleted = true } } });
        string created = Guid.NewGuid().ToString();
        Answer("POST /api/v1/account/personal-voices", new { voiceId = created });

        Assert.Equal(created, await voices.CreateAsync(TtsTests.Wave(5, 3000), "我的音色", "zh", consent: true));
    }

    /// <summary>
    /// Every prepare in these tests uses the same arguments, which is why a single prepare route
    /// and runtime id serve them all.
    /// </summary>
    private Task PrepareAsync() =>
        client.PrepareRuntimeAsync("valorant", "en", "casual", "auto", "zh", "en", "zh");

    /// <summary>
    /// Prepare must come first: activation posts to the runtime path that prepare's runtime id
    /// names.
    /// </summary>
    private async Task StartRuntimeAsync()
    {
        await PrepareAsync();
        await client.StartMeteringAsync();
    }

    /// <summary>
    /// Waits at most 500 × 10 ms, about five seconds. It then asserts, so a condition that never
    /// becomes true fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 500 && !condition(); wait++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    /// <summary>
    /// Every client built here shares the same server, store and clock. The proxy is turned off so
    /// loopback requests go straight to the listener.
    /// </summary>
    private CommercialClient NewClient(HttpMessageHandler? handler = null) => new(
        new CommercialConfig(server.BaseUri.ToString(), LicensingRequired: true),
        handler ?? new SocketsHttpHandler { UseProxy = false }, store, timeProvider: clock);

    /// <summary>
    /// Indexer assignment replaces any earlier reply for the same route, which is how tests
    /// override the constructor's defaults.
    /// </summary>
    private void Answer(string route, object reply, int status = 200) =>
        routes[route] = context => LoopbackServer.WriteAsync(context, JsonSerializer.Serialize(reply, Web), status);

    /// <summary>
    /// The session id is rt-1 only while the meter is active, and empty otherwise.
    /// </summary>
    private static object Meter(bool active, string reason) => new
    {
        active, sessionId = active ? "rt-1" : "", remainingSeconds = 3000, serverTime = DateTimeOffset.UtcNow, reason
    };

    private static object Refused(string reason) => new
    {
        success = false, runtimeId = (string?)null, configVersion = 1, remainingSeconds = 0,
        localPolicy = Policy,
        serverTime = DateTimeOffset.UtcNow, reason
    };

    /// <summary>
    /// Each resource carries configVersion 7, a 64-character sha256 and a download path under that
    /// version and language.
    /// </summary>
    private static object[] Resources(params string[] languages) => [.. languages.Select(language => new
    {
        schemaVersion = 3, configVersion = 7, gameId = "valorant", language, sha256 = new string('a', 64),
        downloadPath = $"api/v1/client/glossary-resources/valorant/7/{language}"
    })];

    /// <summary>
    /// The single teammate profile uses model "asr-model", the same model and purpose the
    /// credentials carry. Without that match, no credential could be looked up.
    /// </summary>
    private static object Prepared(DateTimeOffset expiresAt, object[]? resources = null) => new
    {
        success = true, runtimeId = "rt-1", configVersion = 1, remainingSeconds = 3600,
        localPolicy = Policy,
        serverTime = DateTimeOffset.UtcNow, reason = (string?)null,
        recognitionProfiles = new[] { new { channel = "teammate", transport = "websocket", language = "en",
            sampleRate = 16000, streamResults = true, modelId = "asr-model" } },
        temporaryKeyTtlSeconds = 300, refreshBeforeExpirySeconds = 60,
        recognitionResources = resources, credentials = Credentials(expiresAt, "key-1")
    };

    private static object[] Credentials(DateTimeOffset expiresAt, string key) =>
    [
        new { credentialId = "c-" + key, purposes = new[] { "teammate_asr" }, modelId = "asr-model",
            endpoint = "wss://127.0.0.1/asr", temporaryKey = key, expiresAt }
    ];

    /// <summary>A clock the test moves; timers (Task.Delay on it) fire when it passes their time.</summary>
    private sealed class ManualClock(DateTimeOffset start) : TimeProvider
    {
        /// <summary>
        /// This list also serves as the lock for the current time, so reading the time, arming
        /// timers and advancing the clock never interleave.
        /// </summary>
        private readonly List<ManualTimer> timers = [];
        private DateTimeOffset now = start;

        public override DateTimeOffset GetUtcNow()
        {
            lock (timers) return now;
        }

        /// <summary>
        /// Tests read this count to know the client is parked on a delay before they advance the
        /// clock.
        /// </summary>
        public int PendingTimers
        {
            get { lock (timers) return timers.Count; }
        }

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new ManualTimer(this, callback, state);
            timer.Change(dueTime, period);
            return timer;
        }

        /// <summary>
        /// Due timers are removed and collected under the lock but fired outside it, so the lock is
        /// not held while a callback runs. A removed timer is not re-armed: the period is ignored,
        /// and each timer fires at most once per Change.
        /// </summary>
        public void Advance(TimeSpan by)
        {
            ManualTimer[] due;
            lock (timers)
            {
                now += by;
                due = [.. timers.Where(timer => timer.Due <= now)];
                timers.RemoveAll(due.Contains);
            }
            foreach (ManualTimer timer in due)
                timer.Fire();
        }

        private sealed class ManualTimer(ManualClock clock, TimerCallback callback, object? state) : ITimer
        {
            public DateTimeOffset Due { get; private set; }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                lock (clock.timers)
                {
                    // Removing first means re-arming moves a timer instead of listing it twice. An
                    // infinite due time only disarms it.
                    clock.timers.Remove(this);
                    if (dueTime == Timeout.InfiniteTimeSpan)
                        return true;
                    // The due time is relative to the clock's time at the moment of Change, not to
                    // the real time.
                    Due = clock.now + dueTime;
                    clock.timers.Add(this);
                }
                return true;
            }

            public void Fire() => callback(state);

            /// <summary>
            /// Disposing disarms the timer, so it no longer counts toward PendingTimers.
            /// </summary>
            public void Dispose() => Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            public ValueTask DisposeAsync()
            {
                Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }
}
