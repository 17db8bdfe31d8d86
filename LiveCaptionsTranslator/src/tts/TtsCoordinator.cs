using System.Diagnostics;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.services;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

/// <summary>
/// Speaks the player's own final translations. Each line is synthesised once (Qwen-Audio over the
/// task WebSocket, personal voices through their client, other models over HTTP), streamed into a
/// live buffer that the headset preview and the VoiceMeeter send read from, and then stays
/// eligible for the send hotkeys for the self caption's hold time. A newer line replaces it.
/// </summary>
public sealed class TtsCoordinator
{
    private const int CacheCapacity = 32;

    /// <summary>
    /// One spoken line: what is said, how, and what has happened to it so far.
    /// </summary>
    private sealed class Utterance(TranslationUpdate update, string text, string language,
        string model, string voice, TtsModelRuntimeProfile profile, CancellationToken session)
    {
        public readonly TranslationUpdate Update = update;
        public readonly string Text = text;
        public readonly string Language = language;
        public readonly string Model = model;
        public readonly string Voice = voice;
        public readonly TtsModelRuntimeProfile Profile = profile;
        public readonly CancellationTokenSource Cancellation = CancellationTokenSource.CreateLinkedTokenSource(session);
        public readonly TtsUtteranceTiming Timing = new(update.LiveKey);
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public readonly object Sync = new();
        public List<ModelRequestSnapshot> Snapshots = [];
        public TtsLiveAudio? Live;
        public TtsAudioResult? Audio;
        public TtsSendEligibility Eligibility = TtsSendEligibility.None;
        public bool AutoSend;
        public int Sends;
        public long FirstPlaybackMs;
        public long? KeyReleaseMs;
        public string LiveKey => Update.LiveKey;
        public string CacheKey => string.Join('\n', Model, Voice, Language, Text, Profile.SampleRate,
            Profile.Volume, Profile.SpeechRate, Profile.Pitch, Profile.InstructionFor(Language));
    }

    /// <summary>
    /// Keeps a finished clip beside the caption's own recording, so history can replay it.
    /// </summary>
    private sealed class CaptionAudioHistorySink(CaptionAudioStore store, string sessionId, string segmentId) : ITtsHistorySink
    {
        public Task SaveCompletedAsync(TtsAudioResult audio, CancellationToken cancellationToken) =>
            store.SaveTtsAsync(sessionId, segmentId, audio, cancellationToken);
    }

    private readonly Func<Setting?> getSettings;
    private readonly AlibabaAudioTtsWebSocketAdapter webSocket;
    private readonly ITtsService http;
    private readonly PersonalVoiceClient personalVoices;
    private readonly Func<string, float, int, ITtsChunkPlayer> createPreviewPlayer;
    private readonly Func<string, string, ITtsHistorySink> historyFor;
    private readonly IGameInputInjectionService gameInput;
    private readonly VoiceMeeterTtsPlaybackBackend sendOutput;
    private readonly IStreamingTtsSendBackend streamingSend;
    private readonly WasapiTtsPlaybackBackend headset = new();
    private readonly TtsConnectionPrewarmer prewarmer;
    private readonly VoiceAuditionCache auditions = new();
    private readonly TtsFirstPlaybackLatency firstPlayback = new();
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly SemaphoreSlim sendSessionGate = new(1, 1);
    private readonly object sync = new();
    private readonly Dictionary<string, TtsAudioResult> cache = new(StringComparer.Ordinal);
    private readonly Queue<string> cacheOrder = new();
    private CancellationTokenSource session = new();
    private volatile bool sessionActive;
    private Utterance? current;
    private TtsTelemetry currentTelemetry = TtsTelemetry.Idle;

    public TtsCoordinator(Func<Setting?> getSettings)
        : this(getSettings,
            new AlibabaAudioTtsWebSocketAdapter(() => new ClientWebSocketTtsTransport(),
                new CloudRecognitionCredentialStore().LoadAlibabaAsync, () => new BufferedTtsChunkPlayer()),
            new AlibabaTtsService(),
            (device, volume, sampleRate) => new WasapiTtsChunkPlayer(device, volume, sampleRate),
            (sessionId, segmentId) => new CaptionAudioHistorySink(new CaptionAudioStore(), sessionId, segmentId),
            new GameInputInjectionService(), PersonalVoiceClient.Instance)
    {
    }

    internal TtsCoordinator(Func<Setting?> getSettings, AlibabaAudioTtsWebSocketAdapter webSocket, ITtsService http,
        Func<string, float, int, ITtsChunkPlayer> createPreviewPlayer, Func<string, string, ITtsHistorySink> historyFor,
        IGameInputInjectionService gameInput, PersonalVoiceClient personalVoices)
    {
        this.getSettings = getSettings;
        this.webSocket = webSocket;
        this.http = http;
        this.createPreviewPlayer = createPreviewPlayer;
        this.historyFor = historyFor;
        this.gameInput = gameInput;
        this.personalVoices = personalVoices;
        sendOutput = new VoiceMeeterTtsPlaybackBackend(() => getSettings()?.VoiceMeeterEnvironment);
        streamingSend = sendOutput;
        prewarmer = new TtsConnectionPrewarmer(webSocket);
    }

    public TtsTelemetry CurrentTelemetry => Volatile.Read(ref currentTelemetry);
    public event Action<TtsTelemetry>? TelemetryChanged;
    internal event Action<TtsProcessingTraceUpdate>? ProcessingTraceUpdated;
    public event Action<TtsSendEligibility>? EligibilityChanged;

    public void BeginRecognitionSession()
    {
        sessionActive = true;
        if (getSettings() is { TtsEnabled: true }) Publish(TtsTelemetry.Idle);
        _ = RefreshStreamingPlaybackAsync();
        _ = RefreshSendSessionOutputAsync();
        WakePersonalVoiceAuthorization();
    }

    /// <summary>
    /// Stops whatever the ended session still had running; the last line can still be replayed.
    /// </summary>
    public async Task EndRecognitionSessionAsync()
    {
        sessionActive = false;
        Interlocked.Exchange(ref session, new CancellationTokenSource()).Cancel();
        Utterance? last;
        lock (sync) last = current;
        if (last is not null) Withdraw(last, "识别已停止");
        ReleaseGameInput();
        await RefreshStreamingPlaybackAsync();
        await RefreshSendSessionOutputAsync();
        if (getSettings() is { TtsEnabled: true }) Publish(TtsTelemetry.Idle);
    }

    /// <summary>
    /// A new self line being recognised ends the send window of the previous one, so a send key
    /// pressed now never speaks the older line.
    /// </summary>
    public void ObserveSelfRecognition(CaptionSegment segment)
    {
        if (segment.Speaker != SpeakerRole.Self) return;
        Utterance? previous;
        lock (sync) previous = current;
        if (previous is null || previous.LiveKey == ChatRecordIdentity.LiveKey(segment.SessionId, segment.Id)) return;
        Withdraw(previous, "新的发言正在识别");
    }

    public async Task HandleTranslationUpdateAsync(TranslationUpdate update)
    {
        var settings = getSettings();
        if (settings is not { TtsEnabled: true } || update.Direction != TranslationDirection.SelfToRoomLanguage
            || !update.IsFinal || !update.IsSourceFinal || !update.IsSuccess || update.TranslationReadyForSpeech != true)
            return;
        var language = settings.SelfTranslation.ResolveTargetLanguage(settings.SourceLanguage);
        var speech = string.IsNullOrWhiteSpace(update.SpeechText)
            ? SpeechTextExtractor.Extract(update.TranslatedText, language) : update.SpeechText;
        var text = TtsPunctuationPolicy.Apply(TtsNumberTextPolicy.Apply(speech, language), settings.TtsIgnorePunctuation);
        if (string.IsNullOrWhiteSpace(text)) return;
        var utterance = new Utterance(update, text, language, settings.TtsModelId, settings.TtsVoiceId,
            settings.ResolveTtsProfile().ForVoicePlayback(), session.Token)
        {
            AutoSend = settings.TtsAutoSendToTeammates && settings.TtsAutoSendRiskAcknowledged
        };
        Utterance? previous;
        lock (sync)
        {
            // The same revision arriving twice is spoken once.
            if (current is { } active && active.LiveKey == utterance.LiveKey && active.Update.SourceRevision >= update.SourceRevision)
                return;
            previous = current;
            current = utterance;
        }
        if (previous is not null) Retire(previous);
        await SpeakAsync(utterance, settings);
    }

    public void OnGlobalGesture(HotkeyGesture incoming, bool pressed)
    {
        var settings = getSettings();
        // The coordinator's own push-to-talk injection must not read as a user shortcut.
        if (!pressed || settings is not { TtsEnabled: true } || gameInput.IsHolding) return;
        var matched = HotkeyActionResolver.Resolve(incoming, HotkeyActionResolver.EnabledBindings(settings));
        if (matched is null) return;
        bool Is(bool enabled, string key) => enabled && HotkeyGesture.TryParse(key, out var gesture) && gesture == matched;
        Utterance? line;
        lock (sync) line = current;
        if (line is null) return;
        if (Is(settings.TtsReplayShortcutEnabled, settings.TtsReplayHotkey))
            _ = RunSafeAsync(() => ReplayAsync(line), "重播");
        else if (Is(settings.TtsSendShortcutEnabled, settings.TtsSendHotkey))
            _ = RunSafeAsync(() => SendIfEligibleAsync(line, false), "发送");
        else if (Is(settings.TtsRoomSendShortcutEnabled, settings.TtsRoomSendHotkey))
            _ = RunSafeAsync(() => SendIfEligibleAsync(line, true), "房间发送");
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        if (!enabled)
        {
            Utterance? last;
            lock (sync)
            {
                last = current;
                current = null;
            }
            if (last is not null) Retire(last, force: true);
            ReleaseGameInput();
            Publish(new TtsTelemetry(TtsRunState.Disabled, "TTS已关闭"));
        }
        else Publish(TtsTelemetry.Idle);
        await RefreshStreamingPlaybackAsync();
        await RefreshSendSessionOutputAsync();
    }

    /// <summary>
    /// Forgets audio made under the old voice or text settings and rewarms for the new ones.
    /// </summary>
    public async Task InvalidateCacheAsync()
    {
        lock (cache)
        {
            cache.Clear();
            cacheOrder.Clear();
        }
        await RefreshStreamingPlaybackAsync();
        await RefreshSendSessionOutputAsync();
    }

    /// <summary>
    /// Keeps the model's connection warm while a session could speak, and drops kept connections
    /// when it cannot.
    /// </summary>
    public async Task RefreshStreamingPlaybackAsync()
    {
        var settings = getSettings();
        var speaking = settings is { TtsEnabled: true } && sessionActive && !PersonalVoiceClient.IsPersonal(settings.TtsVoiceId);
        prewarmer.Configure(speaking ? settings!.ResolveTtsProfile().ForVoicePlayback() : null);
        if (speaking) return;
        try { await webSocket.RetainConnectionsAsync([], CancellationToken.None); }
        catch (Exception exception) { DiagnosticLog.Warning("tts", "关闭TTS连接失败；类型=" + exception.GetType().Name); }
    }

    /// <summary>
    /// Holds the VoiceMeeter send output open while a session can send, so the first send skips
    /// opening the device. A device list closes it when its device is gone; force reopens it.
    /// </summary>
    public async Task RefreshSendSessionOutputAsync(IReadOnlyList<AudioOutputDevice>? devices = null, bool force = false)
    {
        var settings = getSettings();
        var wanted = settings is { TtsEnabled: true } && sessionActive && (settings.TtsSendShortcutEnabled
            || settings.TtsRoomSendShortcutEnabled || settings.TtsAutoSendToTeammates);
        await sendSessionGate.WaitAsync();
        try
        {
            if (!wanted || force) await sendOutput.CloseSessionOutputAsync();
            else if (devices is not null) await sendOutput.CloseSessionOutputAsync(devices);
            if (wanted)
                await sendOutput.PrepareSessionOutputAsync(settings!.TtsVirtualInputDeviceId, (float)settings.TtsVolume,
                    settings.ResolveTtsProfile().ForVoicePlayback().SampleRate, CancellationToken.None);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning("tts-send", "发送端点预热失败；类型=" + exception.GetType().Name);
        }
        finally { sendSessionGate.Release(); }
    }

    /// <summary>
    /// A selected personal voice fetches its synthesis catalog ahead of the first line.
    /// </summary>
    public void WakePersonalVoiceAuthorization()
    {
        var settings = getSettings();
        if (settings is not { TtsEnabled: true } || !PersonalVoiceClient.IsPersonal(settings.TtsVoiceId)) return;
        _ = RunSafeAsync(() => personalVoices.PrepareSynthesisCatalogAsync(settings.TtsVoiceId, settings.TtsModelId,
            session.Token), "个人音色授权");
    }

    /// <summary>
    /// Plays the fixed welcome line in the chosen voice on the headset: a personal voice's own
    /// preview, the server's preview clip, or one synthesised once and kept encrypted.
    /// </summary>
    public async Task AuditionAsync(string language, string modelId, string voiceId, CancellationToken cancellationToken)
    {
        var settings = getSettings() ?? throw new InvalidOperationException("设置尚未加载。");
        language = language.Trim().ToLowerInvariant();
        TtsAudioResult audio;
        if (PersonalVoiceClient.IsPersonal(voiceId))
            audio = await personalVoices.PreviewAsync(voiceId[PersonalVoiceClient.VoicePrefix.Length..], modelId,
                TtsModelDescriptor.NormalizeLanguage(language), false, cancellationToken);
        else
            audio = (CommercialClient.Instance.Enabled ? CommercialClient.Instance.LoadVoicePreview(language, modelId, voiceId) : null)
                ?? await auditions.GetOrCreateAsync(modelId, voiceId, language,
                    (text, token) => SynthesizeClipAsync(text, language, modelId, voiceId, settings, token), cancellationToken);
        await headset.PlayAsync(audio, settings.TtsOutputDeviceId, (float)settings.TtsVolume, cancellationToken);
    }

    private async Task<TtsAudioResult> SynthesizeClipAsync(string text, string language, string modelId, string voiceId,
        Setting settings, CancellationToken token)
    {
        var context = new UsageContext(null, null, "voice_audition");
        if (!TtsModelRuntimeProfile.IsQwenAudio(modelId))
            return await http.SynthesizeAsync(new TtsSynthesisRequest(text, language, modelId, voiceId,
                TotalTimeoutSeconds: settings.CloudTtsTimeoutSeconds, UsageContext: context), token);
        var profile = settings.ResolveTtsProfile(modelId).ForVoicePlayback() with { VoiceId = voiceId };
        var result = await webSocket.SynthesizeAsync(new TtsStreamingRequest(text, language, profile,
            TotalTimeoutSeconds: settings.CloudTtsTimeoutSeconds, UsageContext: context), token);
        return result.Audio ?? throw new InvalidOperationException(result.Error ?? "语音生成失败，请重试。");
    }

    private async Task SpeakAsync(Utterance line, Setting settings)
    {
        var token = line.Cancellation.Token;
        var personal = PersonalVoiceClient.IsPersonal(line.Voice);
        var volume = (float)settings.TtsVolume;
        line.Timing.MarkDispatch();
        Publish(new TtsTelemetry(TtsRunState.Generating, "语音生成中", line.Model, line.Voice, LiveKey: line.LiveKey));
        try
        {
            TtsAudioResult? clip = null;
            lock (cache)
                if (!personal && cache.TryGetValue(line.CacheKey, out var cached)) clip = cached with { Latency = TimeSpan.Zero };
            if (clip is null && !personal && !TtsModelRuntimeProfile.IsQwenAudio(line.Model))
            {
                line.Timing.ObserveRoute("http");
                clip = await http.SynthesizeAsync(Request(line, settings, null), token);
            }
            if (clip is not null)
            {
                // Whole clips (a cached line or an HTTP model) are previewed after they arrive.
                if (settings.TtsAutoPreview) await PreviewClipAsync(line, clip, settings, token);
                Finish(line, clip, settings);
                return;
            }
            var preview = settings.TtsAutoPreview ? createPreviewPlayer(settings.TtsOutputDeviceId, volume, line.Profile.SampleRate) : null;
            var sendDevice = settings.TtsVirtualInputDeviceId;
            // Automatic sending opens the send output while the text is still being synthesised.
            var preparedSend = line.AutoSend && !personal
                ? Task.Run(() => streamingSend.CreatePlayer(sendDevice, volume, line.Profile.SampleRate), token)
                : null;
            var live = new TtsLiveAudio(line.Model, line.Voice, line.Profile.SampleRate, sendDevice, volume, preview,
                !personal, preparedSend, () => OnFirstAudio(line, preview is not null));
            line.Live = live;
            var request = Request(line, settings, live);
            TtsAudioResult audio;
            if (personal)
            {
                audio = await personalVoices.SpeakAsync(request with { LiveAudioAuthorized = authorization => live.Authorization = authorization }, token);
            }
            else
            {
                var result = await webSocket.SynthesizeAsync(new TtsStreamingRequest(line.Text, line.Language, line.Profile,
                    line.Update.SegmentId, live, request.StreamingInputCompleted, TotalTimeoutSeconds: request.TotalTimeoutSeconds,
                    WireRequestSent: request.WireRequestSent, UsageContext: request.UsageContext), token);
                audio = result is { State: TtsTaskState.Completed, Audio: { } done } ? done
                    : throw new InvalidOperationException(result.Error ?? "语音生成失败，请重试。");
                Remember(line.CacheKey, audio);
            }
            if (preview is not null) line.Timing.MarkPreviewDrained();
            Finish(line, audio, settings);
        }
        catch (Exception exception)
        {
            if (line.Live is { } live) await live.StopAsync(CancellationToken.None);
            if (exception is OperationCanceledException && token.IsCancellationRequested)
            {
                Publish(new TtsTelemetry(TtsRunState.Cancelled, "语音已取消", line.Model, line.Voice, LiveKey: line.LiveKey));
                throw;
            }
            Publish(new TtsTelemetry(TtsRunState.Error, exception.Message, line.Model, line.Voice,
                Error: exception.GetType().Name, LiveKey: line.LiveKey, FailureStage: TtsFailureStage.Generation));
            throw;
        }
        finally { line.Timing.Dispose(); }
    }

    private TtsSynthesisRequest Request(Utterance line, Setting settings, ITtsChunkPlayer? player) => new(
        line.Text, line.Language, line.Model, line.Voice, line.Profile, player, line.Timing.MarkAudioReady,
        TotalTimeoutSeconds: settings.CloudTtsTimeoutSeconds,
        WireRequestSent: (kind, payload) =>
        {
            line.Timing.ObserveRoute(kind);
            var snapshot = ModelRequestSnapshot.Capture("tts", kind, payload, line.Update.SessionId,
                line.Update.SegmentId, line.Update.SourceRevision);
            lock (line.Sync) line.Snapshots = [.. ModelRequestSnapshot.AppendBounded(line.Snapshots, [snapshot])];
        },
        UsageContext: new UsageContext(line.Update.SegmentId, line.Update.SessionId, "self"));

    private void OnFirstAudio(Utterance line, bool previewing)
    {
        line.Timing.MarkFirstPcmQueued();
        line.KeyReleaseMs = line.Update.InteractionClock?.KeyReleaseToPlaybackMs();
        if (previewing)
        {
            line.FirstPlaybackMs = line.Clock.ElapsedMilliseconds;
            if (Volatile.Read(ref line.Sends) == 0)
                Publish(new TtsTelemetry(TtsRunState.Previewing, "正在耳机试听", line.Model, line.Voice,
                    line.FirstPlaybackMs, LiveKey: line.LiveKey, IsFirstPlaybackLatency: true));
        }
        // A streamed line is sent as soon as its first audio exists; the sender replays it from
        // the start and follows the rest as it arrives.
        if (line.AutoSend && line.Live is { CanSendLive: true }) _ = RunSafeAsync(() => SendAsync(line, false), "自动发送");
    }

    private async Task PreviewClipAsync(Utterance line, TtsAudioResult clip, Setting settings, CancellationToken token)
    {
        void started()
        {
            line.Timing.MarkBufferedPlaybackStarted();
            line.FirstPlaybackMs = line.Clock.ElapsedMilliseconds;
            line.KeyReleaseMs = line.Update.InteractionClock?.KeyReleaseToPlaybackMs();
            Publish(new TtsTelemetry(TtsRunState.Previewing, "正在耳机试听", line.Model, line.Voice,
                line.FirstPlaybackMs, LiveKey: line.LiveKey, IsFirstPlaybackLatency: true));
        }
        headset.PlaybackStarted += started;
        try
        {
            await headset.PlayAsync(clip, settings.TtsOutputDeviceId, (float)settings.TtsVolume, token);
            line.Timing.MarkPreviewDrained();
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // A failed headset preview still leaves the line ready to send.
            Publish(new TtsTelemetry(TtsRunState.Error, exception.Message, line.Model, line.Voice,
                Error: exception.GetType().Name, LiveKey: line.LiveKey, FailureStage: TtsFailureStage.Playback));
        }
        finally { headset.PlaybackStarted -= started; }
    }

    private void Finish(Utterance line, TtsAudioResult audio, Setting settings)
    {
        line.Audio = audio;
        var hold = settings.SelfCurrentHoldMs;
        var eligibility = new TtsSendEligibility(line.LiveKey, true,
            hold > 0 ? DateTimeOffset.UtcNow.AddMilliseconds(hold) : null, "可发送");
        bool isCurrent;
        lock (sync)
        {
            isCurrent = ReferenceEquals(current, line);
            if (isCurrent) line.Eligibility = eligibility;
        }
        if (isCurrent)
        {
            line.Timing.MarkSendEligible();
            EligibilityChanged?.Invoke(eligibility);
            if (Volatile.Read(ref line.Sends) == 0)
                Publish(new TtsTelemetry(TtsRunState.Ready, "语音已就绪，可发送", line.Model, line.Voice,
                    (long)audio.Latency.TotalMilliseconds, LiveKey: line.LiveKey, EligibleUntil: eligibility.EligibleUntil));
        }
        List<ModelRequestSnapshot> snapshots;
        lock (line.Sync) snapshots = line.Snapshots;
        ProcessingTraceUpdated?.Invoke(new TtsProcessingTraceUpdate(line.LiveKey, line.Update.SourceRevision, line.Text,
            (long)audio.Latency.TotalMilliseconds, line.FirstPlaybackMs, snapshots.Count == 0 ? null : snapshots, line.KeyReleaseMs));
        _ = RunSafeAsync(() => historyFor(line.Update.SessionId, line.Update.SegmentId)
            .SaveCompletedAsync(audio, CancellationToken.None), "保存语音");
        if (line.AutoSend && line.Live is not { CanSendLive: true } && isCurrent)
            _ = RunSafeAsync(() => SendAsync(line, false), "自动发送");
    }

    private Task SendIfEligibleAsync(Utterance line, bool room)
    {
        bool allowed;
        lock (sync)
            allowed = ReferenceEquals(current, line) && (line.Eligibility.IsActive(DateTimeOffset.UtcNow)
                || line.Audio is null && line.Live is { CanSendLive: true });
        if (allowed) return SendAsync(line, room);
        DiagnosticLog.Info("tts-send", "发送快捷键已忽略；当前没有可发送的语音");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the line into the VoiceMeeter AUX input the game hears as a microphone, holding the
    /// game's push-to-talk key around it when automatic push-to-talk is on. Only one send runs at
    /// a time; a press during a send is ignored.
    /// </summary>
    private async Task SendAsync(Utterance line, bool room)
    {
        var settings = getSettings();
        if (settings is null || !await sendGate.WaitAsync(0)) return;
        Interlocked.Increment(ref line.Sends);
        using var playback = CancellationTokenSource.CreateLinkedTokenSource(line.Cancellation.Token);
        IDisposable? watch = null;
        var pressed = false;
        try
        {
            // Without a headset preview, the send is the line's first playback.
            var first = line.FirstPlaybackMs == 0;
            if (first) line.FirstPlaybackMs = line.Clock.ElapsedMilliseconds;
            Publish(new TtsTelemetry(TtsRunState.Sending, "正在发送", line.Model, line.Voice,
                first ? line.FirstPlaybackMs : 0, LiveKey: line.LiveKey, IsFirstPlaybackLatency: first));
            var live = line.Live;
            var audio = line.Audio;
            if (audio is not null && PersonalVoiceClient.IsPersonal(audio.VoiceId))
            {
                await personalVoices.AuthorizePlaybackAsync(audio, playback.Token);
                watch = personalVoices.CancelPlaybackOnDirectRevocation(audio, playback);
            }
            else if (live?.Authorization is { } authorization)
            {
                authorization.Verify();
                watch = authorization.Watch(playback);
            }
            if (settings.TtsAutomaticGamePttEnabled && settings.TtsAutomaticGamePttRiskAcknowledged
                && HotkeyGesture.TryParse(room ? settings.TtsRoomPushToTalkKey : settings.TtsGamePushToTalkKey, out var pushToTalk))
            {
                // A press that fails part way can leave input held, so it is released too.
                pressed = true;
                gameInput.Press(pushToTalk!);
                await Task.Delay(settings.TtsPttLeadMs, playback.Token);
            }
            var device = settings.TtsVirtualInputDeviceId;
            var volume = (float)settings.TtsVolume;
            if (live is not null && (live.HasAudio || audio is null && live.CanSendLive))
            {
                var player = await live.TakeSendPlayerAsync(device, volume,
                    token => Task.Run(() => streamingSend.CreatePlayer(device, volume, live.SampleRate), token), playback.Token);
                try
                {
                    await foreach (var chunk in live.ReadAsync(playback.Token))
                        await player.PlayChunkAsync(chunk, playback.Token);
                    await player.CompleteAsync(playback.Token);
                }
                finally { await player.StopAsync(CancellationToken.None); }
            }
            else if (audio is not null) await sendOutput.PlayAsync(audio, device, volume, playback.Token);
            else throw new InvalidOperationException("语音尚未就绪，请稍后再发送。");
            if (pressed) await Task.Delay(settings.TtsPttTailMs, playback.Token);
            Publish(new TtsTelemetry(TtsRunState.Completed, room ? "已发送到房间" : "已发送给队友", line.Model, line.Voice,
                LiveKey: line.LiveKey));
        }
        catch (OperationCanceledException) when (playback.IsCancellationRequested)
        {
            Publish(new TtsTelemetry(TtsRunState.Cancelled, "发送已取消", line.Model, line.Voice, LiveKey: line.LiveKey));
            throw;
        }
        catch (Exception exception)
        {
            Publish(new TtsTelemetry(TtsRunState.Error, exception.Message, line.Model, line.Voice,
                Error: exception.GetType().Name, LiveKey: line.LiveKey, FailureStage: TtsFailureStage.Send));
            throw;
        }
        finally
        {
            if (pressed) ReleaseGameInput();
            watch?.Dispose();
            Interlocked.Decrement(ref line.Sends);
            sendGate.Release();
        }
    }

    private async Task ReplayAsync(Utterance line)
    {
        var settings = getSettings();
        if (settings is null || line.Audio is not { } audio) return;
        using var playback = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        if (PersonalVoiceClient.IsPersonal(audio.VoiceId)) await personalVoices.AuthorizePlaybackAsync(audio, playback.Token);
        using var watch = personalVoices.CancelPlaybackOnDirectRevocation(audio, playback);
        Publish(new TtsTelemetry(TtsRunState.Playing, "正在耳机重播", line.Model, line.Voice, LiveKey: line.LiveKey));
        try
        {
            await headset.PlayAsync(audio, settings.TtsOutputDeviceId, (float)settings.TtsVolume, playback.Token);
            Publish(new TtsTelemetry(TtsRunState.Completed, "重播完成", line.Model, line.Voice, LiveKey: line.LiveKey));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Publish(new TtsTelemetry(TtsRunState.Error, exception.Message, line.Model, line.Voice,
                Error: exception.GetType().Name, LiveKey: line.LiveKey, FailureStage: TtsFailureStage.Playback));
            throw;
        }
    }

    /// <summary>
    /// A replaced line loses its send window and stops synthesising and previewing, unless it is
    /// being sent right now; a send in progress is left to finish.
    /// </summary>
    private void Retire(Utterance line, bool force = false)
    {
        Withdraw(line, "已被新的发言取代");
        if (!force && Volatile.Read(ref line.Sends) > 0) return;
        line.Cancellation.Cancel();
        if (line.Live is { } live) _ = RunSafeAsync(() => Task.WhenAll(live.StopPreviewAsync(), live.ReleasePreparedSendAsync()), "停止试听");
    }

    private void Withdraw(Utterance line, string status)
    {
        lock (sync)
        {
            if (!line.Eligibility.IsEligible) return;
            line.Eligibility = TtsSendEligibility.None;
        }
        EligibilityChanged?.Invoke(new TtsSendEligibility(line.LiveKey, false, null, status));
    }

    private void Remember(string key, TtsAudioResult audio)
    {
        lock (cache)
        {
            if (cache.ContainsKey(key)) return;
            cache[key] = audio;
            cacheOrder.Enqueue(key);
            // The oldest line is forgotten first.
            while (cacheOrder.Count > CacheCapacity) cache.Remove(cacheOrder.Dequeue());
        }
    }

    private void ReleaseGameInput()
    {
        try { gameInput.ReleaseAll(); }
        catch (Exception exception) { DiagnosticLog.Warning("tts-send", "释放游戏按键失败；类型=" + exception.GetType().Name); }
    }

    private void Publish(TtsTelemetry telemetry)
    {
        telemetry = firstPlayback.Apply(telemetry);
        Volatile.Write(ref currentTelemetry, telemetry);
        TelemetryChanged?.Invoke(telemetry);
    }

    private static async Task RunSafeAsync(Func<Task> action, string operation)
    {
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { DiagnosticLog.Error("tts", operation + "失败。", exception); }
    }
}
