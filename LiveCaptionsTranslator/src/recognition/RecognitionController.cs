/*
 * Runs two speech-recognition lanes, teammate audio from system loopback and the user's own
 * microphone, and turns engine results into caption segments for the onCaption callback while
 * publishing per-lane telemetry. Start, stop and restart serialize on gate and build a session
 * cancellation source; every engine and utterance cancellation source is linked to it, so
 * cancelling it ends all lanes. The teammate lane streams continuously through an
 * AudioCaptureCoordinator, optionally re-split by a client subtitle segmenter. The self lane
 * either runs that same continuous path or, in utterance mode, opens one recognition session per
 * held push-to-talk gesture and merges its captions into one final on release. NormalizeRevision
 * maps each engine result id to a stable output id with a rising revision count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.feedback;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Push-to-talk, restart and preconnection calls all return early unless IsRunning is true, so
/// StartRecognitionAsync must run first. DisposeAsync performs a non-draining stop before disposing
/// the semaphores.
/// </summary>
public sealed class RecognitionController : IAsyncDisposable
{
    // Normal talking uses one upload request. Concurrency allows one task to
    // drain its DashScope stream while the user records the next utterance.
    private const int MaximumConcurrentSelfUtterances = 3;

    /// <summary>
    /// Read fresh at every start, restart, gesture and telemetry publish, so setting changes reach
    /// the next call. A null result makes start and restart throw, while gesture handlers return
    /// without acting.
    /// </summary>
    private readonly Func<Setting> getSettings;
    /// <summary>
    /// Awaited in sequence inside ConsumeEngineAsync and PublishTeammateChangesAsync, so a slow
    /// handler delays reading the next engine result or segmenter change.
    /// </summary>
    private readonly Func<CaptionSegment, Task> onCaption;
    /// <summary>
    /// When set, it replaces RecognitionEngineFactory for the teammate lane and, unless a self
    /// factory is also set, for the self lane too. Its presence also disables ASR preconnection
    /// and, without a custom vocabulary resolver, live hotword sync.
    /// </summary>
    private readonly Func<Setting, IRecognitionEngine> customTeamEngineFactory;
    private readonly Func<Setting, IAudioCaptureSource> createTeamAudioSource;
    private readonly Func<Setting, IRecognitionEngine> customSelfEngineFactory;
    private readonly Func<Setting, IAudioCaptureSource> createSelfAudioSource;
    /// <summary>
    /// Creates one session per push-to-talk utterance; only used when useUtteranceSelfMode is true.
    /// </summary>
    private readonly Func<Setting, IUtteranceRecognitionSession> createSelfUtteranceSession;
    private readonly Func<Setting, RecognitionChannel, CancellationToken, Task<AlibabaVocabularyResolution>> customVocabularyResolver;
    /// <summary>
    /// Injected runtime lookup that ResolveRecognitionRuntime and ResolveVocabularyAsync consult
    /// before CommercialClient.
    /// </summary>
    private readonly Func<RecognitionChannel, ClientRecognitionRuntime> resolveCommercialRuntime;
    /// <summary>
    /// Fixed at construction, so switching between utterance and continuous self recognition needs
    /// a new controller.
    /// </summary>
    private readonly bool useUtteranceSelfMode;
    /// <summary>
    /// Serializes session lifecycle changes. StopRecognitionAsync releases it while waiting for
    /// lanes and takes it again to dispose, so other lifecycle calls can run in between.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards activeSelfUtterance, preparedSelfUtterance and selfUtterances. Session start,
    /// completion and disposal run outside it where possible, so a slow microphone does not block
    /// key handling.
    /// </summary>
    private readonly SemaphoreSlim selfUtteranceGate = new(1, 1);
    /// <summary>
    /// Serializes segmenter output from the frame observer and from the recognition loop, so the
    /// captions of one change are never interleaved with another change's captions.
    /// </summary>
    private readonly SemaphoreSlim teammateSegmentDispatch = new(1, 1);
    private readonly object revisionSync = new();
    /// <summary>
    /// Maps "channel:prefix:engineId" to an output id such as "teammate-00000003"; guarded by
    /// revisionSync together with outputRevisions.
    /// </summary>
    private readonly Dictionary<string, string> segmentIds = new();
    private readonly Dictionary<string, long> outputRevisions = new();
    /// <summary>
    /// Output caption id to engine event id, filled only while the recorded-engine diagnostic
    /// observer is active and read back when a delivery is reported.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> diagnosticCaptionSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null means a session exists. It is the parent of every engine and utterance cancellation
    /// source, and it is disposed and nulled only by stop or cleanup.
    /// </summary>
    private CancellationTokenSource sessionCancellation;
    /// <summary>
    /// Held from start until stop or a failed start. Each release swaps it out with
    /// Interlocked.Exchange, so overlapping cleanup paths dispose it at most once.
    /// </summary>
    private IDisposable betaRecognitionLease;
    private CancellationTokenSource teammateEngineCancellation;
    private CancellationTokenSource selfEngineCancellation;
    private Task teammateTask;
    private Task selfTask;
    private AudioCaptureCoordinator teammateAudio;
    private AudioCaptureCoordinator selfAudio;
    /// <summary>
    /// Not reset by ResetRevisionState, so output ids keep increasing across restarts for the life
    /// of the controller and never collide with ids already shown.
    /// </summary>
    private long nextSegmentId;
    private RecognitionTelemetry teammateTelemetry = RecognitionTelemetry.Stopped;
    private RecognitionTelemetry selfTelemetry = RecognitionTelemetry.Stopped with
    {
        Channel = RecognitionChannel.Self,
        Message = "自己的语音识别未启用"
    };
    /// <summary>
    /// Source of push-to-talk gestures; attached after construction, and may stay null, in which
    /// case only HandlePushToTalkAsync drives the self lane.
    /// </summary>
    private GlobalInputHookService globalInputHook;
    private IDisposable inputPollingLease;
    /// <summary>
    /// Last time each lane reported a non-zero input level. Start resets both to now, so the
    /// five-second silence hint cannot appear during the first five seconds.
    /// </summary>
    private DateTimeOffset teammateLastAudible = DateTimeOffset.UtcNow;
    private DateTimeOffset selfLastAudible = DateTimeOffset.UtcNow;
    /// <summary>
    /// Decides whether a press waits for a hold, and what a release means; reset whenever a pending
    /// activation is cancelled.
    /// </summary>
    private readonly SelfPushToTalkHoldPolicy selfPushToTalkHoldPolicy = new();
    private readonly object selfPushToTalkActivationSync = new();
    private PendingSelfPushToTalkActivation selfPushToTalkActivation;
    /// <summary>
    /// Run whose key is still held. It is cleared on release, so a new press can start another run
    /// while the released one is still being recognized.
    /// </summary>
    private SelfUtteranceRun activeSelfUtterance;
    /// <summary>
    /// Session created and prepared ahead of time, so the next press can skip creation; consumed by
    /// BeginSelfUtteranceAsync and disposed by CancelAllSelfUtterancesAsync.
    /// </summary>
    private IUtteranceRecognitionSession preparedSelfUtterance;
    /// <summary>
    /// Every run not yet removed, keyed by session id, including released runs that are still
    /// waiting for their final result.
    /// </summary>
    private readonly Dictionary<string, SelfUtteranceRun> selfUtterances = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because gesture and level callbacks read it without taking gate; while true, new
    /// presses, lane restarts and re-preparation are refused.
    /// </summary>
    private volatile bool drainingAcceptedUtterances;
    /// <summary>
    /// Warmup origin to Environment.TickCount64 of the last attempt; used to throttle preconnection
    /// per origin.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Uri, long> recognitionWarmups = new();

    /// <summary>
    /// Every factory is optional. Utterance self mode is chosen when an utterance factory is given,
    /// or when neither a self engine nor a self audio factory is given: default construction uses
    /// utterance mode, while passing only createSelfEngine selects continuous mode.
    /// </summary>
    public RecognitionController(
        Func<Setting> getSettings,
        Func<CaptionSegment, Task> onCaption,
        Func<Setting, IRecognitionEngine> createEngine = null,
        Func<Setting, IAudioCaptureSource> createAudioSource = null,
        Func<Setting, IRecognitionEngine> createSelfEngine = null,
        Func<Setting, IAudioCaptureSource> createSelfAudioSource = null,
        Func<Setting, IUtteranceRecognitionSession> createUtteranceSession = null,
        Func<Setting, RecognitionChannel, CancellationToken, Task<AlibabaVocabularyResolution>> resolveVocabulary = null,
        Func<RecognitionChannel, ClientRecognitionRuntime> resolveCommercialRuntime = null)
    {
        this.getSettings = getSettings;
        this.onCaption = onCaption;
        customTeamEngineFactory = createEngine;
        // Precedence is the constructor argument, then the static test override as read at
        // construction time, then system loopback capture.
        createTeamAudioSource = createAudioSource ?? TeamAudioSourceOverrideForTesting ?? CreateDefaultTeamAudioSource;
        customSelfEngineFactory = createSelfEngine;
        useUtteranceSelfMode = createUtteranceSession is not null || (createSelfEngine is null && createSelfAudioSource is null);
        this.createSelfAudioSource = createSelfAudioSource ?? CreateDefaultSelfAudioSource;
        // The default session factory reads the microphone and computes the tail when each session
        // is created, so the tail follows the current self model, with the runtime model taking
        // priority over the lane setting.
        createSelfUtteranceSession = createUtteranceSession ?? (settings =>
            new MicrophoneUtteranceSession(
                settings.MicrophoneDeviceId,
                ResolveSelfUtteranceTail(
                    settings.SelfRecognition.SentenceSilenceMs,
                    ResolveRecognitionRuntime(RecognitionChannel.Self)?.ModelId ?? settings.SelfRecognition.ModelId)));
        customVocabularyResolver = resolveVocabulary;
        this.resolveCommercialRuntime = resolveCommercialRuntime;
    }

    /// <summary>
    /// Calling again with the same hook does nothing. Replacing a hook moves the gesture
    /// subscription, and if a session is running the polling lease is rebuilt, which disposes the
    /// lease obtained from the earlier hook first.
    /// </summary>
    public void AttachGlobalInputHook(GlobalInputHookService inputHook)
    {
        if (ReferenceEquals(globalInputHook, inputHook))
            return;
        if (globalInputHook is not null)
            globalInputHook.GestureStateChanged -= OnGlobalGesture;
        globalInputHook = inputHook;
        globalInputHook.GestureStateChanged += OnGlobalGesture;
        if (!IsRunning)
            return;
        var settings = getSettings();
        if (settings is not null)
            RefreshInputPolling(settings);
    }

    private static IAudioCaptureSource CreateDefaultTeamAudioSource(Setting settings)
    {
        return new LoopbackAudioCaptureSource(
            settings.AudioDeviceId,
            AudioDevicePurpose.TeammateRecognition,
            settings.VoiceMeeterEnvironment);
    }

    /// <summary>
    /// Static, so it is shared by every controller, and it is only read in the constructor.
    /// </summary>
    internal static Func<Setting, IAudioCaptureSource> TeamAudioSourceOverrideForTesting { get; set; }

    private static IAudioCaptureSource CreateDefaultSelfAudioSource(Setting settings)
    {
        return new PushToTalkMicrophoneSource(
            settings.MicrophonePushToTalkKey,
            settings.MicrophoneDeviceId,
            settings.SentenceSilenceMs,
            () => settings.SelfPushToTalkShortcutEnabled);
    }

    /// <summary>
    /// Extra audio kept after key release. Both model checks exit with zero. Otherwise silence is
    /// raised to at least 800 ms, 200 ms is added, and the result is clamped to 1–2 s: 500 gives
    /// 1000 ms, 1500 gives 1700 ms and 3000 gives 2000 ms. A null model id matches no catalog entry
    /// and uses the formula.
    /// </summary>
    internal static TimeSpan ResolveSelfUtteranceTail(int sentenceSilenceMs, string modelId = null)
    {
        if (string.Equals(modelId, "fun-asr-realtime", StringComparison.OrdinalIgnoreCase))
        {
            // fun-asr-realtime finalizes from continuous connection semantics;
            // its terminal task-finished event is a receipt, not extra speech.
            return TimeSpan.Zero;
        }
        if (AlibabaAsrModelCatalog.Models.Any(model => model.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase)
            && !model.IsRealtime))
        {
            // DashScope finalizes offline REST requests on client endpoint;
            // extra trailing silence only delays the request without improving ASR.
            return TimeSpan.Zero;
        }
        return TimeSpan.FromMilliseconds(
            Math.Clamp(Math.Max(800, sentenceSilenceMs) + 200, 1000, 2000));
    }

    /// <summary>
    /// Kept as an alias of TeammateTelemetry.
    /// </summary>
    public RecognitionTelemetry Telemetry => teammateTelemetry;
    public RecognitionTelemetry TeammateTelemetry => teammateTelemetry;
    public RecognitionTelemetry SelfTelemetry => selfTelemetry;
    /// <summary>
    /// Also true during start, once sessionCancellation exists and before teammateTask is assigned,
    /// because a null task compares as not completed. If the teammate engine task ends, this turns
    /// false even though the session objects still exist until cleanup.
    /// </summary>
    public bool IsRunning => sessionCancellation is not null && teammateTask?.IsCompleted != true;
    /// <summary>
    /// Loading on either lane counts as busy.
    /// </summary>
    public bool IsBusy => teammateTelemetry.State == RecognitionRunState.Loading
        || selfTelemetry.State == RecognitionRunState.Loading;
    public event Action<RecognitionTelemetry> TelemetryChanged;
    public event Action<bool> SessionStateChanged;

    /// <summary>
    /// The &amp;&amp; inside the condition binds tighter than ||, so suppression and the
    /// shortcut-enabled flag are checked only for presses. A release that parses and matches is
    /// still handled after actions become suppressed, so a held utterance can still end.
    /// </summary>
    private void OnGlobalGesture(HotkeyGesture incoming, bool pressed)
    {
        var settings = getSettings();
        if (!useUtteranceSelfMode || settings is null || !IsRunning || drainingAcceptedUtterances
            || !ShouldRunSelf(settings) || (pressed && (
                (pressed && globalInputHook?.ActionsSuppressed == true)
            || !settings.SelfPushToTalkShortcutEnabled)
            || !HotkeyGesture.TryParse(settings.MicrophonePushToTalkKey, out var configured)
            || !configured.Matches(incoming)))
        {
            return;
        }
        // On a press this usually reports a null id, because activeSelfUtterance is assigned only
        // after the hold delay.
        globalInputHook?.ReportUtteranceStage(
            activeSelfUtterance?.Session.Id,
            pressed ? "key_down_accepted" : "key_up_accepted");
        if (pressed)
            HandleSelfPushToTalkPressed(settings);
        else
            HandleSelfPushToTalkReleased();
    }

    /// <summary>
    /// Direct entry that skips hotkey matching and suppression. Unlike the hook path, a release
    /// here returns a task that completes only after the utterance has been finished and removed.
    /// </summary>
    public Task HandlePushToTalkAsync(bool pressed)
    {
        var settings = getSettings();
        if (!useUtteranceSelfMode || settings is null || !IsRunning || drainingAcceptedUtterances
            || !ShouldRunSelf(settings))
        {
            return Task.CompletedTask;
        }
        return pressed ? HandleSelfPushToTalkPressed(settings) : HandleSelfPushToTalkReleasedAsync();
    }

    /// <summary>
    /// Stops polling when no session runs or settings cannot be read; otherwise rebuilds the lease
    /// with the current shortcut list.
    /// </summary>
    public void RefreshGlobalInputPolling()
    {
        if (!IsRunning)
        {
            StopInputPolling();
            return;
        }
        var settings = getSettings();
        if (settings is null)
            StopInputPolling();
        else
            RefreshInputPolling(settings);
    }

    /// <summary>
    /// Does nothing if already running. It first clears a session whose teammate task has already
    /// ended, and takes the lease before reading settings so that a throw anywhere afterwards
    /// releases it in the catch block.
    /// </summary>
    public async Task StartRecognitionAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsRunning)
                return;
            await CleanupCompletedSessionAsync().ConfigureAwait(false);
            betaRecognitionLease = BetaRecognitionLease.Acquire();

            var settings = getSettings()
                ?? throw new InvalidOperationException("无法读取语音识别设置。");
            var teammateRuntime = ResolveRecognitionRuntime(RecognitionChannel.Teammate);
            var selfRuntime = ResolveRecognitionRuntime(RecognitionChannel.Self);
            DiagnosticLog.Info("recognition", BuildStartDiagnostic(settings, teammateRuntime, selfRuntime));
            // Created before any lane starts, so every linked token and capture start below shares
            // one cancellation root.
            sessionCancellation = new CancellationTokenSource();
            recognitionWarmups.Clear();
            RefreshInputPolling(settings);
            ResetRevisionState();
            teammateLastAudible = DateTimeOffset.UtcNow;
            selfLastAudible = DateTimeOffset.UtcNow;
            // The capture coordinator starts before the teammate engine task is created, and it
            // survives RestartRecognitionAsync, which only replaces the engine.
            teammateAudio = new AudioCaptureCoordinator(
                () => createTeamAudioSource(settings),
                ResolveTeammateAudioRetention(settings, teammateRuntime),
                AudioSourceKind.SystemLoopback,
                SpeakerRole.Teammate,
                true);
            teammateAudio.TelemetryChanged += OnTeammateAudioTelemetry;
            // The expected consumer count is 2 when the client segmenter also reads frames through
            // ObserveTeammateFramesAsync, and 1 when only the engine does.
            if (AlibabaRecordedRecognitionEngine.DiagnosticObserver.Value is not null)
            {
                var expectedConsumers = ShouldUseClientSubtitleSegmentation(RecognitionChannel.Teammate, teammateRuntime)
                    ? 2
                    : 1;
                teammateAudio.DiagnosticSubscriberRegistered += count =>
                    AlibabaRecordedRecognitionEngine.ObservePipelineDiagnostic("capture_source_ready", subscriberCount: count, expectedConsumers: expectedConsumers);
            }
            await teammateAudio.StartAsync(sessionCancellation.Token).ConfigureAwait(false);
            teammateEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                sessionCancellation.Token);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Loading,
                "",
                0,
                0,
                "正在连接队友语音识别服务……",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Teammate));
            // Not awaited: the lane runs in the background, and its completion is what IsRunning
            // checks.
            teammateTask = RunEngineAsync(
                settings,
                RecognitionChannel.Teammate,
                teammateAudio,
                teammateEngineCancellation.Token);
            if (ShouldRunSelf(settings))
                await StartSelfLaneAsync(settings).ConfigureAwait(false);
            else
                PublishSelfDisabled();
            // Raised only after both lanes have started; any throw above skips it and goes to the
            // catch block.
            SessionStateChanged?.Invoke(true);
        }
        catch
        {
            // A failed start cancels whatever already began, disposes capture and tokens, releases
            // the lease and rethrows the original exception.
            sessionCancellation?.Cancel();
            try
            {
                await CleanupCompletedSessionAsync().ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
            }
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public Task StopRecognitionAsync() =>
        StopRecognitionAsync(drainAcceptedUtterances: false);

    /// <summary>
    /// In drain mode the session token stays live, so accepted self utterances finish their
    /// recognition, while the teammate engine is cancelled either way. Lanes are awaited outside
    /// gate, each for at most three seconds, before disposal takes gate again.
    /// </summary>
    public async Task StopRecognitionAsync(bool drainAcceptedUtterances)
    {
        using var stopTrace = RecognitionStopTrace.Ensure("recognition_controller", "unscoped_stop");
        RecognitionStopTrace.Record(
            "recognition_requested",
            state: $"running={IsRunning},teammate={TeammateTelemetry.State},self={SelfTelemetry.State},drain={drainAcceptedUtterances}");
        await gate.WaitAsync().ConfigureAwait(false);
        Task teammate;
        Task self;
        try
        {
            // Polling and pending hold activations stop first, so no new utterance can begin while
            // teardown proceeds.
            StopInputPolling();
            CancelPendingSelfPushToTalkActivation();
            // No session: only the lease and telemetry are reset, and SessionStateChanged is not
            // raised.
            if (sessionCancellation is null)
            {
                Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
                Publish(RecognitionTelemetry.Stopped);
                PublishSelfDisabled();
                return;
            }
            // Set under gate before any cancellation, so gesture handlers and
            // RemoveSelfUtteranceAsync stop starting or preparing new runs.
            drainingAcceptedUtterances = drainAcceptedUtterances;
            if (!drainAcceptedUtterances)
                sessionCancellation.Cancel();
            teammateEngineCancellation?.Cancel();
            if (!drainAcceptedUtterances)
                selfEngineCancellation?.Cancel();
            teammate = teammateTask;
            self = selfTask;
        }
        finally
        {
            gate.Release();
        }
        await WaitLaneAsync(teammate).ConfigureAwait(false);
        if (drainAcceptedUtterances)
        {
            // Each accepted run gets at most three seconds; after that the whole session is
            // cancelled, which cancels any run still going.
            await DrainAcceptedSelfUtterancesAsync().ConfigureAwait(false);
            sessionCancellation?.Cancel();
            selfEngineCancellation?.Cancel();
            await WaitLaneAsync(self).ConfigureAwait(false);
        }
        else
        {
            await WaitLaneAsync(self).ConfigureAwait(false);
        }
        // Runs after both lanes, clearing every remaining run and the prepared session so no
        // microphone stays open.
        await CancelAllSelfUtterancesAsync().ConfigureAwait(false);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisposeAudioCoordinatorsAsync().ConfigureAwait(false);
            teammateEngineCancellation?.Dispose();
            selfEngineCancellation?.Dispose();
            teammateEngineCancellation = null;
            selfEngineCancellation = null;
            sessionCancellation?.Dispose();
            sessionCancellation = null;
            teammateTask = null;
            selfTask = null;
            Publish(RecognitionTelemetry.Stopped);
            PublishSelfDisabled();
            SessionStateChanged?.Invoke(false);
            // Cleared only after all disposal, so callbacks fired during teardown still see the
            // draining state.
            drainingAcceptedUtterances = false;
            DiagnosticLog.Info("recognition", "识别已停止，两路采集和识别资源已释放。");
            RecognitionStopTrace.Record("recognition_completed");
        }
        finally
        {
            Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
            gate.Release();
        }
    }

    /// <summary>
    /// Keeps teammate capture open and replaces both engines with ones built from fresh settings.
    /// Both engines are cancelled and awaited before the full revision reset, so no old result is
    /// numbered against the new state.
    /// </summary>
    public async Task RestartRecognitionAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Requires an existing session with teammate capture; otherwise there is nothing to
            // restart.
            if (!IsRunning || sessionCancellation is null || teammateAudio is null)
                return;
            teammateEngineCancellation?.Cancel();
            selfEngineCancellation?.Cancel();
            await WaitLaneAsync(teammateTask).ConfigureAwait(false);
            await WaitLaneAsync(selfTask).ConfigureAwait(false);
            var settings = getSettings()
                ?? throw new InvalidOperationException("无法读取语音识别设置。");
            RefreshInputPolling(settings);
            teammateEngineCancellation?.Dispose();
            teammateEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                sessionCancellation.Token);
            ResetRevisionState();
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Loading,
                teammateAudio.Name,
                0,
                0,
                "正在应用识别语言或断句设置，电脑声音采集保持运行……",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Teammate));
            teammateTask = RunEngineAsync(
                settings,
                RecognitionChannel.Teammate,
                teammateAudio,
                teammateEngineCancellation.Token);
            if (ShouldRunSelf(settings))
            {
                if (selfAudio is null)
                {
                    await StartSelfLaneAsync(settings).ConfigureAwait(false);
                    // Language or segmentation changes define a new self-caption
                    // revision boundary even when the same microphone source
                    // remains open.
                    return;
                }
                selfEngineCancellation?.Dispose();
                selfEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    sessionCancellation.Token);
                selfTask = RunEngineAsync(
                    settings,
                    RecognitionChannel.Self,
                    selfAudio,
                    selfEngineCancellation.Token);
            }
            else
            {
                // Self speech is now disabled: open utterances are cancelled and the microphone
                // coordinator is disposed.
                await CancelAllSelfUtterancesAsync().ConfigureAwait(false);
                await DisposeSelfAudioAsync().ConfigureAwait(false);
                PublishSelfDisabled();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Restarts one lane, refused while draining. Only that lane's revision keys are cleared, so
    /// the other lane's captions keep their ids and revisions. restartAudio also rebuilds the
    /// capture source, picking up device changes.
    /// </summary>
    public async Task RestartRecognitionLaneAsync(RecognitionChannel channel, bool restartAudio = false)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsRunning || sessionCancellation is null || drainingAcceptedUtterances)
                return;
            var settings = getSettings()
                ?? throw new InvalidOperationException("无法读取语音识别设置。");
            if (channel == RecognitionChannel.Teammate)
            {
                teammateEngineCancellation?.Cancel();
                await WaitLaneAsync(teammateTask).ConfigureAwait(false);
                if (restartAudio)
                {
                    // The old coordinator is unsubscribed before disposal, so its final telemetry
                    // does not overwrite the new lane's state.
                    if (teammateAudio is not null)
                    {
                        teammateAudio.TelemetryChanged -= OnTeammateAudioTelemetry;
                        await teammateAudio.DisposeAsync().ConfigureAwait(false);
                    }
                    // Retention is recomputed from the current runtime, so a changed maximum
                    // sentence length also resizes the audio buffer.
                    teammateAudio = new AudioCaptureCoordinator(
                        () => createTeamAudioSource(settings),
                        ResolveTeammateAudioRetention(
                            settings,
                            ResolveRecognitionRuntime(RecognitionChannel.Teammate)),
                        AudioSourceKind.SystemLoopback,
                        SpeakerRole.Teammate,
                        true);
                    teammateAudio.TelemetryChanged += OnTeammateAudioTelemetry;
                    await teammateAudio.StartAsync(sessionCancellation.Token).ConfigureAwait(false);
                }
                // Without capture the teammate lane stays stopped: its engine has been cancelled
                // and no new one is created.
                if (teammateAudio is null)
                    return;
                teammateEngineCancellation?.Dispose();
                teammateEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    sessionCancellation.Token);
                ResetRevisionState(channel);
                Publish(new RecognitionTelemetry(
                    RecognitionRunState.Loading,
                    teammateAudio.Name,
                    0, 0,
                    restartAudio
                        ? "正在切换队友声音设备……"
                        : "正在应用队友识别参数，电脑声音采集保持运行……",
                    "",
                    0, 0, 0, 0, channel));
                teammateTask = RunEngineAsync(
                    settings, channel, teammateAudio,
                    teammateEngineCancellation.Token);
                return;
            }

            // The polled gesture list includes the push-to-talk key, so it is rebuilt before the
            // self lane changes.
            RefreshInputPolling(settings);
            selfEngineCancellation?.Cancel();
            await WaitLaneAsync(selfTask).ConfigureAwait(false);
            selfEngineCancellation?.Dispose();
            selfEngineCancellation = null;
            // Disabling self speech here also stops every configured gesture poll for this
            // controller, not only push-to-talk.
            if (!ShouldRunSelf(settings))
            {
                StopInputPolling();
                await CancelAllSelfUtterancesAsync().ConfigureAwait(false);
                await DisposeSelfAudioAsync().ConfigureAwait(false);
                PublishSelfDisabled();
                return;
            }
            // In utterance mode a restart only cancels open runs, including the prepared session;
            // the next press creates a session from the new settings.
            if (useUtteranceSelfMode)
            {
                await CancelAllSelfUtterancesAsync().ConfigureAwait(false);
                ResetRevisionState(channel);
                Publish(new RecognitionTelemetry(
                    RecognitionRunState.Listening,
                    "",
                    0,
                    0,
                    "等待按住发言键",
                    "",
                    0,
                    0,
                    0,
                    0,
                    RecognitionChannel.Self));
                return;
            }
            // Disposing the coordinator forces StartSelfLaneAsync below to open a new microphone
            // source.
            if (restartAudio && selfAudio is not null)
            {
                selfAudio.TelemetryChanged -= OnSelfTelemetry;
                await selfAudio.DisposeAsync().ConfigureAwait(false);
                selfAudio = null;
            }
            if (selfAudio is null)
            {
                await StartSelfLaneAsync(settings).ConfigureAwait(false);
                // New self-recognition settings must not reuse partial text
                // from earlier segments.
                ResetRevisionState(channel);
                return;
            }
            // The microphone coordinator stays open and only a new engine is attached to it.
            selfEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                sessionCancellation.Token);
            ResetRevisionState(channel);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Loading,
                selfAudio.Name,
                0,
                0,
                restartAudio ? "正在切换麦克风或发言键……" : "正在应用自己的识别参数，麦克风音量监测保持运行……",
                "",
                0,
                0,
                0,
                0,
                channel));
            selfTask = RunEngineAsync(settings, channel, selfAudio, selfEngineCancellation.Token);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Clears the warmup table so the 60-second throttle cannot skip the refresh, then queues
    /// warmups for the teammate lane and, if enabled, the self lane.
    /// </summary>
    internal async Task RefreshActiveAsrPreconnectionAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsRunning || sessionCancellation is null || getSettings() is not { } settings)
                return;
            recognitionWarmups.Clear();
            var token = sessionCancellation.Token;
            QueueAsrPreconnection(settings, RecognitionChannel.Teammate, token);
            if (ShouldRunSelf(settings))
                QueueAsrPreconnection(settings, RecognitionChannel.Self, token);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget connection warmup, only for "alibaba-streaming" with no injected engine
    /// factories and an enabled commercial client that has an active runtime, a lane model, a
    /// credential, an absolute endpoint and a warmup origin. Each origin is warmed at most once per
    /// 60 s: a previous tick of 10_000 blocks a call at 50_000, while a call at 75_000 updates the
    /// entry.
    /// </summary>
    void QueueAsrPreconnection(Setting settings, RecognitionChannel channel, CancellationToken token)
    {
        if (token.IsCancellationRequested || customSelfEngineFactory is not null
            || customTeamEngineFactory is not null || settings.RecognitionEngine != "alibaba-streaming")
            return;
        var client = CommercialClient.Instance;
        var lane = channel == RecognitionChannel.Self ? "self" : "teammate";
        string modelId;
        AlibabaRecognitionCredentials credential;
        Uri endpoint;
        Uri origin;
        if (!client.Enabled || client.ActiveRuntimeId is null
            || string.IsNullOrEmpty(modelId = client.GetRecognitionRuntime(lane)?.ModelId)
            || (credential = client.GetAlibabaCredential(modelId, lane + "_asr")) is null
            || !Uri.TryCreate(credential.Endpoint, UriKind.Absolute, out endpoint)
            || (origin = ClientNetwork.GetCloudWarmupOrigin(endpoint)) is null)
        {
            return;
        }
        // Default-port endpoints on the two fixed recognition hosts are accepted directly; any
        // other endpoint must come from a commercial credential and share host and port with the
        // configured base URL.
        var isRecognitionEndpoint = endpoint.IsDefaultPort
            && endpoint.Host is "dashscope.aliyuncs.com" or "dashscope-intl.aliyuncs.com";
        if (!isRecognitionEndpoint
            && (!AlibabaEndpointResolver.IsCommercial(credential)
                || !Uri.TryCreate(client.Config.BaseUrl, UriKind.Absolute, out var metadataEndpoint)
                || endpoint.Host != metadataEndpoint.Host
                || endpoint.Port != metadataEndpoint.Port))
        {
            return;
        }
        var now = Environment.TickCount64;
        // TryUpdate and TryAdd compare against the value just read, so when two callers race for
        // one origin only one starts a warmup.
        if (recognitionWarmups.TryGetValue(origin, out var lastWarmup))
        {
            if (now - lastWarmup < TimeSpan.FromSeconds(60).TotalMilliseconds
                || !recognitionWarmups.TryUpdate(origin, now, lastWarmup))
            {
                return;
            }
        }
        else if (!recognitionWarmups.TryAdd(origin, now))
        {
            return;
        }
        _ = WarmAsync();

        async Task WarmAsync()
        {
            // On failure the entry is removed only if it still holds this attempt's tick, so a
            // newer attempt's throttle entry stays.
            var ready = await ClientNetwork.WarmRecognitionConnectionAsync(origin, token).ConfigureAwait(false);
            if (!ready)
                // Let the next runtime gesture retry.
                recognitionWarmups.TryRemove(new KeyValuePair<Uri, long>(origin, now));
            if (!token.IsCancellationRequested)
                DiagnosticLog.Info("asr", $"连接预热；通道={lane}；已建立={ready}");
        }
    }

    /// <summary>
    /// In utterance mode no microphone coordinator exists: selfTask is set to a completed task so
    /// lane waits return at once, and a session is prepared ahead of the first press. An exception
    /// from preparation propagates, which during start fails the whole start.
    /// </summary>
    private async Task StartSelfLaneAsync(Setting settings)
    {
        if (sessionCancellation is null)
            return;
        if (useUtteranceSelfMode)
        {
            selfTask = Task.CompletedTask;
            await PrepareSelfUtteranceAsync(
                settings,
                sessionCancellation.Token).ConfigureAwait(false);
            QueueAsrPreconnection(settings, RecognitionChannel.Self, sessionCancellation.Token);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Listening,
                "",
                0,
                0,
                "等待按住发言键",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
            return;
        }
        selfAudio = new AudioCaptureCoordinator(
            () => createSelfAudioSource(settings),
            null,
            AudioSourceKind.Microphone,
            SpeakerRole.Self,
            true);
        selfAudio.TelemetryChanged += OnSelfTelemetry;
        await selfAudio.StartAsync(sessionCancellation.Token).ConfigureAwait(false);
        selfEngineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            sessionCancellation.Token);
        Publish(new RecognitionTelemetry(
            RecognitionRunState.Loading,
            "",
            0,
            0,
            "正在连接自己的中文识别服务……",
            "",
            0,
            0,
            0,
            0,
            RecognitionChannel.Self));
        selfTask = RunEngineAsync(
            settings,
            RecognitionChannel.Self,
            selfAudio,
            selfEngineCancellation.Token);
    }

    /// <summary>
    /// Self recognition needs both the feature flag and a non-blank push-to-talk key; a blank key
    /// disables the lane.
    /// </summary>
    private static bool ShouldRunSelf(Setting settings)
    {
        return settings.SelfSpeechEnabled && !string.IsNullOrWhiteSpace(settings.MicrophonePushToTalkKey);
    }

    /// <summary>
    /// Only a WaitForHold result schedules anything; the activation waits out the hold delay, so a
    /// quick tap never opens the microphone. The pending object and its task are stored under
    /// selfPushToTalkActivationSync, the same lock a release uses to find the task.
    /// </summary>
    private Task HandleSelfPushToTalkPressed(Setting settings)
    {
        var press = selfPushToTalkHoldPolicy.Press();
        if (press == SelfPushToTalkPress.Ignored)
            return Task.CompletedTask;
        if (press != SelfPushToTalkPress.WaitForHold)
            return Task.CompletedTask;
        var pending = new PendingSelfPushToTalkActivation();
        lock (selfPushToTalkActivationSync)
        {
            selfPushToTalkActivation = pending;
            pending.ActivationTask = BeginSelfUtteranceAfterHoldAsync(
                settings,
                TimeSpan.FromMilliseconds(SelfPushToTalkHoldPolicy.ActivationDelayMilliseconds),
                pending);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// After the delay, the hold policy must still confirm activation before the utterance begins.
    /// The finally block clears the shared field only if it still points to this press, so a newer
    /// press is never cleared, and the press's cancellation source is disposed.
    /// </summary>
    private async Task BeginSelfUtteranceAfterHoldAsync(
        Setting settings,
        TimeSpan delay,
        PendingSelfPushToTalkActivation pending)
    {
        try
        {
            await Task.Delay(delay, pending.Cancellation.Token).ConfigureAwait(false);
            if (selfPushToTalkHoldPolicy.ActivateAfterHold())
                await BeginSelfUtteranceAsync(settings).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (pending.Cancellation.IsCancellationRequested)
        {
            // A press which is released before the hold threshold never opens
            // the microphone and therefore never pays the cloud ASR floor.
        }
        finally
        {
            lock (selfPushToTalkActivationSync)
            {
                if (ReferenceEquals(selfPushToTalkActivation, pending))
                    selfPushToTalkActivation = null;
            }
            pending.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// The hook callback cannot await, so the release runs detached.
    /// </summary>
    private void HandleSelfPushToTalkReleased()
        => _ = HandleSelfPushToTalkReleasedAsync();

    /// <summary>
    /// CancelPending covers a release before the hold threshold; CompleteActiveUtterance finishes a
    /// started run; any other result does nothing.
    /// </summary>
    private Task HandleSelfPushToTalkReleasedAsync()
    {
        var release = selfPushToTalkHoldPolicy.Release();
        if (release == SelfPushToTalkRelease.CancelPending)
        {
            CancelPendingSelfPushToTalkActivation();
            return Task.CompletedTask;
        }
        return release == SelfPushToTalkRelease.CompleteActiveUtterance
            ? CompleteSelfUtteranceAfterActivationAsync()
            : Task.CompletedTask;
    }

    /// <summary>
    /// Waits for the hold activation first, so a release just after the threshold completes the run
    /// once it exists; otherwise CompleteSelfUtteranceAsync would find no active run and return.
    /// </summary>
    private async Task CompleteSelfUtteranceAfterActivationAsync()
    {
        Task activation;
        lock (selfPushToTalkActivationSync)
            activation = selfPushToTalkActivation?.ActivationTask;
        if (activation is not null)
            await activation.ConfigureAwait(false);
        await CompleteSelfUtteranceAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Resets the hold policy and cancels any delayed activation, so a press still waiting for its
    /// hold never starts.
    /// </summary>
    private void CancelPendingSelfPushToTalkActivation()
    {
        selfPushToTalkHoldPolicy.Reset();
        lock (selfPushToTalkActivationSync)
        {
            var pending = selfPushToTalkActivation;
            selfPushToTalkActivation = null;
            pending?.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Starts one push-to-talk utterance under selfUtteranceGate. A held run blocks a second start.
    /// The prepared session is used when present, otherwise a new one is created. Each run gets a
    /// cancellation source linked to the session token, and the recognition task starts only after
    /// the microphone has opened.
    /// </summary>
    private async Task BeginSelfUtteranceAsync(Setting settings)
    {
        await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsRunning || sessionCancellation is null || drainingAcceptedUtterances)
                return;
            if (activeSelfUtterance is { Released: false })
                return;
            QueueAsrPreconnection(settings, RecognitionChannel.Self, sessionCancellation.Token);
            var session = preparedSelfUtterance ?? createSelfUtteranceSession(settings);
            preparedSelfUtterance = null;
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation.Token);
            var run = new SelfUtteranceRun(session, cancellation);
            activeSelfUtterance = run;
            selfUtterances[session.Id] = run;
            // Live microphone level is a client diagnostic gauge, not a stream
            // of Fun-ASR voice activity. Subscribers are owned by this run and
            // cleaned up with it.
            if (session is IUtteranceAudioLevelSource levelSource)
            {
                // Level updates are dropped once the run is released, cancelled or no longer
                // active, so a finishing run cannot overwrite the next run's gauge. Levels below 8
                // report a voice level of 0.
                Action<int> levelHandler = level =>
                {
                    if (!IsRunning || run.Released || run.Cancellation.IsCancellationRequested
                        || !ReferenceEquals(activeSelfUtterance, run))
                    {
                        return;
                    }
                    OnSelfTelemetry(selfTelemetry with
                    {
                        DeviceName = session.Name,
                        InputLevel = level,
                        VoiceLevel = level >= 8 ? level : 0
                    });
                };
                levelSource.AudioLevelChanged += levelHandler;
                run.DetachAudioLevel = () => levelSource.AudioLevelChanged -= levelHandler;
            }
            // Caps live runs at MaximumConcurrentSelfUtterances by cancelling the oldest released,
            // uncancelled runs. With 5 entries, the new held one included, 2 are cancelled.
            // Cancelled runs stay in the dictionary until their completion removes them.
            foreach (var orphan in selfUtterances.Values
                .Where(candidate => candidate.Released && !candidate.Cancellation.IsCancellationRequested)
                .OrderBy(candidate => candidate.Sequence)
                .Take(Math.Max(0, selfUtterances.Count - MaximumConcurrentSelfUtterances))
                .ToArray())
            {
                orphan.Cancellation.Cancel();
                DiagnosticLog.Warning(
                    "self-utterance",
                    $"自己发言任务超过并发上限，已丢弃最早任务；任务={orphan.Session.Id}；上限={MaximumConcurrentSelfUtterances}");
            }
            globalInputHook?.ReportUtteranceStage(session.Id, "task_created");
            await session.StartAsync(cancellation.Token).ConfigureAwait(false);
            globalInputHook?.ReportUtteranceStage(session.Id, "microphone_open");
            Publish(new RecognitionTelemetry(
                RecognitionRunState.VoiceDetected,
                session.Name,
                0,
                0,
                "自己发言中",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
            // Assigned inside the gate after the microphone opened; CompleteSelfUtteranceAsync and
            // the drain read it to await the result.
            run.RecognitionTask = RunSelfUtteranceAsync(settings, run, cancellation.Token);
            DiagnosticLog.Info(
                "self-utterance",
                $"自己发言任务已创建；任务={session.Id}；按下={DateTimeOffset.Now:O}");
        }
        catch (Exception exception)
        {
            globalInputHook?.ReportUtteranceStage(
                activeSelfUtterance?.Session.Id,
                "task_create_failed",
                exception.GetType().Name);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Error,
                "",
                0,
                0,
                "自己识别启动失败：" + exception.Message,
                exception.Message,
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
            DiagnosticLog.Error("self-utterance", "创建自己发言任务失败。", exception);
        }
        finally
        {
            selfUtteranceGate.Release();
        }
    }

    /// <summary>
    /// The release timestamp is taken before waiting on the gate, so the recorded key-up time
    /// excludes lock contention. Marking the run released and clearing activeSelfUtterance under
    /// the gate lets a new press begin while this run finishes.
    /// </summary>
    private async Task CompleteSelfUtteranceAsync()
    {
        var releasedAt = DateTimeOffset.Now;
        var releasedTimestamp = Stopwatch.GetTimestamp();
        SelfUtteranceRun run;
        await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            run = activeSelfUtterance;
            if (run is null || run.Released)
                return;
            run.Released = true;
            run.InteractionClock.MarkKeyReleased(releasedTimestamp);
            activeSelfUtterance = null;
            globalInputHook?.ReportUtteranceStage(
                run.Session.Id,
                "key_up_tail");
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Recognizing,
                run.Session.Name,
                0,
                0,
                "自己语音识别中",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
            DiagnosticLog.Info(
                "self-utterance",
                $"自己发言按键已松开，正在提交句尾；任务={run.Session.Id}；" +
                $"松开={releasedAt:O}");
        }
        finally
        {
            selfUtteranceGate.Release();
        }
        try
        {
            // Ends audio capture, then waits for recognition up to CloudAsrTimeoutSeconds (a value
            // of 10 waits ten seconds). If settings are unavailable, a default Setting supplies
            // the timeout.
            await run.Session.CompleteAsync(run.Cancellation.Token).ConfigureAwait(false);
            globalInputHook?.ReportUtteranceStage(
                run.Session.Id,
                "audio_complete");
            if (run.RecognitionTask is not null)
            {
                try
                {
                    var timeoutSeconds = (getSettings() ?? new Setting()).CloudAsrTimeoutSeconds;
                    await run.RecognitionTask
                        .WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), run.Cancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    globalInputHook?.ReportUtteranceStage(
                        run.Session.Id,
                        "recognition_timeout",
                        "TimeoutException");
                    run.Cancellation.Cancel();
                    Publish(new RecognitionTelemetry(
                        RecognitionRunState.Error,
                        run.Session.Name,
                        0,
                        0,
                        "自己识别超时，请重新按住发言键。",
                        "self_utterance_timeout",
                        0,
                        0,
                        0,
                        0,
                        RecognitionChannel.Self));
                }
            }
            DiagnosticLog.Info(
                "self-utterance",
                $"自己发言任务已收尾；任务={run.Session.Id}；" +
                $"耗时={(DateTimeOffset.Now - releasedAt).TotalMilliseconds:F0}ms");
            globalInputHook?.ReportUtteranceStage(
                run.Session.Id,
                "final_received");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await RemoveSelfUtteranceAsync(run).ConfigureAwait(false);
            if (exception is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            return;
        }
        await RemoveSelfUtteranceAsync(run).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a fresh engine for one utterance and feeds it the session's audio. holdSelfUtterance
    /// buffers every caption until the engine finishes, and the session id as identity prefix gives
    /// each utterance its own output ids. Failures are published as error telemetry, not rethrown.
    /// </summary>
    private async Task RunSelfUtteranceAsync(
        Setting settings,
        SelfUtteranceRun run,
        CancellationToken token)
    {
        try
        {
            globalInputHook?.ReportUtteranceStage(
                run.Session.Id,
                "asr_connecting");
            var customFactory = customSelfEngineFactory is not null
                || customTeamEngineFactory is not null;
            var vocabulary = await ResolveVocabularyAsync(
                    settings,
                    RecognitionChannel.Self,
                    customFactory,
                    token)
                .ConfigureAwait(false);
            // For "alibaba-streaming" the hotword list is empty and only the vocabulary id reaches
            // the engine; other engines receive the resolved hotwords here.
            var engine = CreateEngine(
                settings,
                RecognitionChannel.Self,
                settings.RecognitionEngine == "alibaba-streaming"
                    ? []
                    : vocabulary.Hotwords,
                vocabulary.VocabularyId);
            var source = new RecordingAudioCaptureSource(run.Session.AudioSource);
            await ConsumeEngineAsync(
                    engine,
                    RecognitionChannel.Self,
                    source,
                    ResolveStreamResults(settings, RecognitionChannel.Self),
                    token,
                    run.Session.Id,
                    finalizeLastInterim: engine is not AlibabaStreamingRecognitionEngine
                        { UsesImmediateSelfFinish: true },
                    holdSelfUtterance: true,
                    interactionClock: run.InteractionClock)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            globalInputHook?.ReportUtteranceStage(
                run.Session.Id,
                "asr_failed",
                exception.GetType().Name);
            DiagnosticLog.Error("self-utterance", "自己发言识别失败；任务=" + run.Session.Id, exception);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Error,
                run.Session.Name,
                0,
                0,
                "自己识别失败：" + exception.Message,
                exception.Message,
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
        }
    }

    /// <summary>
    /// Removes the run and disposes its session and token. If the session is still running with no
    /// held run, the next session is prepared; an exception from preparing propagates to the
    /// caller. Preparation uses CancellationToken.None, so it is not tied to the finished run's
    /// token.
    /// </summary>
    private async Task RemoveSelfUtteranceAsync(SelfUtteranceRun run)
    {
        await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            selfUtterances.Remove(run.Session.Id);
            if (ReferenceEquals(activeSelfUtterance, run))
                activeSelfUtterance = null;
        }
        finally
        {
            selfUtteranceGate.Release();
        }
        run.DetachAudioLevel?.Invoke();
        await run.Session.DisposeAsync().ConfigureAwait(false);
        run.Cancellation.Dispose();
        // A concurrent utterance may finish while StopRecognitionAsync is
        // draining accepted utterances. Do not reopen the microphone or
        // overwrite the telemetry after teardown has started.
        if (IsRunning && !drainingAcceptedUtterances && activeSelfUtterance is null
            && getSettings() is { } settings && ShouldRunSelf(settings))
        {
            await PrepareSelfUtteranceAsync(
                settings,
                CancellationToken.None).ConfigureAwait(false);
        }
        // Checked again after preparation, because a press during the await may have started a new
        // held run whose telemetry must not be replaced.
        if (IsRunning && !drainingAcceptedUtterances && activeSelfUtterance is null)
        {
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Listening,
                "",
                0,
                0,
                "等待按住发言键",
                "",
                0,
                0,
                0,
                0,
                RecognitionChannel.Self));
        }
    }

    /// <summary>
    /// Snapshots and clears all runs under the gate and cancels them, then disposes outside the
    /// gate. Each run's recognition task gets at most two seconds, and errors are swallowed so one
    /// failing session cannot stop the others. The prepared session is disposed last.
    /// </summary>
    private async Task CancelAllSelfUtterancesAsync()
    {
        await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
        SelfUtteranceRun[] runs;
        IUtteranceRecognitionSession prepared;
        try
        {
            runs = selfUtterances.Values.ToArray();
            selfUtterances.Clear();
            activeSelfUtterance = null;
            prepared = preparedSelfUtterance;
            preparedSelfUtterance = null;
            foreach (var run in runs)
                run.Cancellation.Cancel();
        }
        finally
        {
            selfUtteranceGate.Release();
        }
        await Task.WhenAll(runs.Select(async run =>
        {
            run.DetachAudioLevel?.Invoke();
            try { await run.Session.DisposeAsync().ConfigureAwait(false); } catch { }
            if (run.RecognitionTask is not null)
                try { await run.RecognitionTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
            run.Cancellation.Dispose();
        })).ConfigureAwait(false);
        if (prepared is not null)
            try { await prepared.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Waits only for runs whose recognition task exists, all at once, each for at most three
    /// seconds; timeouts and failures are swallowed so stop always proceeds.
    /// </summary>
    private async Task DrainAcceptedSelfUtterancesAsync()
    {
        await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
        SelfUtteranceRun[] runs;
        try
        {
            runs = selfUtterances.Values.Where(run => run.RecognitionTask is not null).ToArray();
        }
        finally
        {
            selfUtteranceGate.Release();
        }
        var tasks = runs.Select(run => run.RecognitionTask.WaitAsync(TimeSpan.FromSeconds(3))).ToArray();
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Returns at once outside utterance mode or when a session is already prepared or held.
    /// Sessions that cannot be prepared are disposed immediately, so only preparable sessions are
    /// kept ahead of a press.
    /// </summary>
    private async Task PrepareSelfUtteranceAsync(
        Setting settings,
        CancellationToken cancellationToken)
    {
        if (!useUtteranceSelfMode || preparedSelfUtterance is not null
            || activeSelfUtterance is not null)
        {
            return;
        }

        var prepared = createSelfUtteranceSession(settings);
        if (prepared is not IPreparableUtteranceRecognitionSession lazySession)
        {
            await prepared.DisposeAsync().ConfigureAwait(false);
            return;
        }
        try
        {
            // Preparation runs outside the gate; the state is checked again under the gate because
            // a press, stop or drain may have happened meanwhile, and a session that cannot be
            // stored is disposed.
            await lazySession.PrepareAsync(cancellationToken).ConfigureAwait(false);
            var stored = false;
            await selfUtteranceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (preparedSelfUtterance is null && activeSelfUtterance is null && IsRunning
                    && !drainingAcceptedUtterances && sessionCancellation?.IsCancellationRequested == false)
                {
                    preparedSelfUtterance = prepared;
                    stored = true;
                }
            }
            finally
            {
                selfUtteranceGate.Release();
            }
            if (!stored)
            {
                await prepared.DisposeAsync().ConfigureAwait(false);
                return;
            }
            globalInputHook?.ReportUtteranceStage(
                prepared.Id,
                "microphone_prebuffer_ready");
        }
        catch (Exception exception)
        {
            await prepared.DisposeAsync().ConfigureAwait(false);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(exception).Throw();
        }
    }

    /// <summary>
    /// Body of a continuous lane: resolves vocabulary, builds the engine, optionally creates the
    /// teammate segmenter, then consumes results until cancellation. Errors are published as lane
    /// telemetry and not rethrown, so the task completes normally, which for the teammate lane
    /// makes IsRunning false.
    /// </summary>
    private async Task RunEngineAsync(
        Setting settings,
        RecognitionChannel channel,
        AudioCaptureCoordinator audio,
        CancellationToken token)
    {
        try
        {
            QueueAsrPreconnection(settings, channel, token);
            var (hotwords, vocabularyId) = await ResolveVocabularyAsync(
                    settings,
                    channel,
                    channel == RecognitionChannel.Teammate
                        ? customTeamEngineFactory is not null
                        : customSelfEngineFactory is not null || customTeamEngineFactory is not null,
                    token)
                .ConfigureAwait(false);
            var engine = CreateEngine(
                settings,
                channel,
                settings.RecognitionEngine == "alibaba-streaming"
                    ? []
                    : hotwords,
                vocabularyId);
            var runtime = ResolveRecognitionRuntime(channel);
            // A segmenter is created only when the runtime enables client segmentation, so runtime
            // is non-null here. Silence is clamped to 200–2000 ms: 100 becomes 200 and 5000
            // becomes 2000. The Guid gives each run a distinct segmenter id.
            var teammateSegmenter = ShouldUseClientSubtitleSegmentation(channel, runtime)
                ? new TeammateSubtitleSegmenter(new TeammateSubtitleSegmenterOptions(
                    $"teammate-segmentation-{Guid.NewGuid():N}",
                    true,
                    Math.Clamp(runtime.ClientSubtitleSilenceMs, 200, 2000),
                    0.01f))
                : null;
            await ConsumeEngineAsync(
                    engine,
                    channel,
                    audio,
                    ResolveStreamResults(settings, channel),
                    token,
                    teammateSegmenter: teammateSegmenter)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error(
                "recognition",
                $"识别引擎运行失败；通道={channel}；" +
                $"引擎={settings.RecognitionEngine}",
                exception);
            Publish(new RecognitionTelemetry(
                RecognitionRunState.Error,
                channel == RecognitionChannel.Self ? selfTelemetry.DeviceName : teammateTelemetry.DeviceName,
                0,
                0,
                channel == RecognitionChannel.Self
                    ? "自己的中文识别失败：" + exception.Message
                    : "队友语音识别失败：" + exception.Message,
                exception.Message,
                0,
                0,
                0,
                0,
                channel));
        }
    }

    /// <summary>
    /// With an injected or enabled commercial runtime, the hotword list is always empty and the
    /// published vocabulary id, or "", is used; only its last six characters are logged, or the
    /// whole id when shorter. Injected engines without a resolver use the settings id. Otherwise
    /// the resolver or sync service supplies hotwords, and the id only when sync reports it
    /// available.
    /// </summary>
    internal async Task<ResolvedRecognitionVocabulary> ResolveVocabularyAsync(
        Setting settings,
        RecognitionChannel channel,
        bool customFactory,
        CancellationToken token)
    {
        var runtime = resolveCommercialRuntime?.Invoke(channel);
        if (runtime is not null || CommercialClient.Instance.Enabled)
        {
            runtime ??= CommercialClient.Instance.GetRecognitionRuntime(channel == RecognitionChannel.Self ? "self" : "teammate");
            var publishedId = runtime?.VocabularyId ?? "";
            DiagnosticLog.Info(
                "asr-hotwords",
                string.IsNullOrWhiteSpace(publishedId)
                    ? $"商业版通道={channel} 未收到后台已发布热词表；本次不使用云端热词表。"
                    : $"商业版通道={channel} 使用后台已发布热词表；ID尾号=" +
                      publishedId[Math.Max(0, publishedId.Length - 6)..]);
            return new ResolvedRecognitionVocabulary([], publishedId);
        }
        // Injection-only tests own their Hotwords/VocabularyId inputs. Do not
        // call a live resolver against a fake/local provider profile.
        if (customFactory && customVocabularyResolver is null)
            return new ResolvedRecognitionVocabulary([], settings.AlibabaVocabularyId);
        try
        {
            AlibabaVocabularyResolution resolution;
            if (customVocabularyResolver is not null)
            {
                resolution = await customVocabularyResolver(settings, channel, token).ConfigureAwait(false);
            }
            else
            {
                using var service = new AlibabaVocabularySyncService();
                resolution = await service.ResolveAndSyncAsync(settings, channel, token).ConfigureAwait(false);
            }

            var syncResult = resolution.SyncResult;
            DiagnosticLog.Info(
                "asr-hotwords",
                $"通道={channel}；词数={syncResult.WordCount}；状态={syncResult.Message}");
            return new ResolvedRecognitionVocabulary(
                resolution.Hotwords,
                syncResult.IsAvailable ? syncResult.VocabularyId : "");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Error("asr-hotwords", $"阿里热词表解析或同步失败；通道={channel}", exception);
            return new ResolvedRecognitionVocabulary([], "");
        }
    }

    /// <summary>
    /// Teammate results use the configured engine, with "auto" replaced by the source language
    /// before parsing. The self lane prefers an injected self factory, then an injected teammate
    /// factory, then the configured engine if it is a cloud engine, and otherwise
    /// "sensevoice-int8"; its "auto" becomes "zh", and it never passes hotwords, only the
    /// vocabulary id.
    /// </summary>
    private IRecognitionEngine CreateEngine(
        Setting settings,
        RecognitionChannel channel,
        IReadOnlyList<RecognitionHotword> hotwords,
        string alibabaVocabularyId)
    {
        if (channel == RecognitionChannel.Teammate)
        {
            var lane = settings.TeammateRecognition;
            var language = lane.ResolveLanguage(settings.SourceLanguage);
            if (customTeamEngineFactory is not null)
                return customTeamEngineFactory(settings);
            return RecognitionEngineFactory.Create(
                settings.RecognitionEngine,
                settings.ModelRoot,
                settings.VadSensitivity,
                (language == "auto" ? settings.SourceLanguage : language).ParseCode(),
                lane.SentenceSilenceMs,
                hotwords,
                lane.MaxSentenceDurationMs,
                BuildAlibabaOptions(settings, RecognitionChannel.Teammate, hotwords, alibabaVocabularyId));
        }

        if (customSelfEngineFactory is not null)
            return customSelfEngineFactory(settings);
        if (customTeamEngineFactory is not null)
            return customTeamEngineFactory(settings);
        var selfLane = settings.SelfRecognition;
        var selfLanguage = selfLane.ResolveLanguage(settings.SourceLanguage);
        return RecognitionEngineFactory.Create(
            RecognitionEngineFactory.IsCloud(settings.RecognitionEngine)
                ? settings.RecognitionEngine
                : "sensevoice-int8",
            settings.ModelRoot,
            settings.VadSensitivity,
            (selfLanguage == "auto" ? "zh" : selfLanguage).ParseCode(),
            selfLane.SentenceSilenceMs,
            null,
            selfLane.MaxSentenceDurationMs,
            BuildAlibabaOptions(
                settings,
                RecognitionChannel.Self,
                [],
                alibabaVocabularyId));
    }

    /// <summary>
    /// Returns null for engines other than "alibaba-streaming". Being static, it reads the runtime
    /// only from CommercialClient and not from the injected runtime resolver.
    /// </summary>
    private static AlibabaRecognitionOptions BuildAlibabaOptions(
        Setting settings,
        RecognitionChannel channel,
        IReadOnlyList<RecognitionHotword> hotwords,
        string vocabularyId)
    {
        if (settings.RecognitionEngine != "alibaba-streaming")
            return null;

        var self = channel == RecognitionChannel.Self;
        var runtime = CommercialClient.Instance.Enabled
            ? CommercialClient.Instance.GetRecognitionRuntime(self ? "self" : "teammate")
            : null;
        return CreateAlibabaOptions(settings, channel, hotwords, vocabularyId, runtime);
    }

    /// <summary>
    /// Each runtime value, when present, overrides the matching lane setting. A model id is
    /// required. A "realtime" transport must pair with a realtime catalog model and a "recorded"
    /// transport with a non-realtime one; other transport values are not checked. Segmentation
    /// counts as semantic only when the resolved mode is exactly "semantic".
    /// </summary>
    internal static AlibabaRecognitionOptions CreateAlibabaOptions(
        Setting settings,
        RecognitionChannel channel,
        IReadOnlyList<RecognitionHotword> hotwords,
        string vocabularyId,
        ClientRecognitionRuntime runtime)
    {
        var self = channel == RecognitionChannel.Self;
        var lane = self ? settings.SelfRecognition : settings.TeammateRecognition;
        var configuredLanguage = lane.ResolveLanguage(settings.SourceLanguage);
        var language = runtime?.Language ?? configuredLanguage;
        var modelId = runtime?.ModelId ?? lane.ModelId;
        if (string.IsNullOrWhiteSpace(modelId))
            throw new InvalidOperationException("商业运行时缺少锁定的识别模型。");
        if (runtime is not null)
        {
            var model = AlibabaAsrModelCatalog.Get(modelId);
            var transportIsRealtime = runtime.Transport.Equals("realtime", StringComparison.OrdinalIgnoreCase);
            var transportIsRecorded = runtime.Transport.Equals("recorded", StringComparison.OrdinalIgnoreCase);
            if ((transportIsRealtime && !model.IsRealtime)
                || (transportIsRecorded && model.IsRealtime))
            {
                throw new InvalidOperationException(
                    $"后台识别运行时的传输类型与模型不一致：{modelId}/{runtime.Transport}。");
            }
        }
        var contextPrompt = runtime?.ContextPrompt ?? lane.ContextPrompt;
        var vocabularyIdForEngine = runtime?.VocabularyId ?? vocabularyId;
        return new AlibabaRecognitionOptions(
            modelId,
            language,
            AlibabaLanguageHintsPolicy.Resolve(language),
            runtime?.SentenceSilenceMs ?? lane.SentenceSilenceMs,
            runtime?.MaxSentenceDurationMs ?? lane.MaxSentenceDurationMs,
            runtime?.VadSensitivity ?? settings.VadSensitivity,
            (runtime?.SegmentationMode ?? lane.SegmentationMode) == "semantic",
            runtime?.LongSentenceProtection ?? lane.LongSentenceProtection,
            settings.AlibabaInverseTextNormalizationEnabled,
            settings.AlibabaWordTimestampsEnabled,
            settings.AlibabaSpeakerDiarizationEnabled,
            settings.AlibabaEmotionEnabled,
            runtime?.NoiseThreshold ?? lane.NoiseThreshold,
            AsrContextComposer.Compose(
                channel,
                settings.ActiveGame,
                language,
                contextPrompt,
                runtime?.GameContextPrompt,
                400,
                modelId),
            hotwords,
            settings.AlibabaDisfluencyRemovalEnabled,
            settings.AlibabaSpeakerCount,
            vocabularyIdForEngine,
            runtime?.SampleRate ?? lane.SampleRate,
            runtime?.Heartbeat ?? lane.Heartbeat,
            ResolveEngineStreamResults(settings, channel, runtime),
            runtime?.LongSentenceProtection ?? lane.LongSentenceProtection,
            self ? "self" : "teammate",
            hotwords.Count,
            runtime?.LocalTaskFinishSilenceMs ?? lane.LocalTaskFinishSilenceMs,
            settings.CloudAsrTimeoutSeconds);
    }

    internal sealed record ResolvedRecognitionVocabulary(
        IReadOnlyList<RecognitionHotword> Hotwords,
        string VocabularyId);

    /// <summary>
    /// Core result loop. Interims are delivered only when streaming is on, but the last one is
    /// always kept. Each delivered result is renumbered, a final without audio gets a capture
    /// snapshot, and the result is then routed to the segmenter, the held self buffer or onCaption.
    /// The engine is disposed on every exit path.
    /// </summary>
    private async Task ConsumeEngineAsync(
        IRecognitionEngine engine,
        RecognitionChannel channel,
        IAudioCaptureSource audio,
        bool streamResults,
        CancellationToken token,
        string identityPrefix = "continuous",
        bool finalizeLastInterim = false,
        TeammateSubtitleSegmenter teammateSegmenter = null,
        bool holdSelfUtterance = false,
        CaptionInteractionClock interactionClock = null)
    {
        try
        {
            using var frameCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The frame observer runs beside the recognition loop on a linked token, so the
            // finally block below can stop it without cancelling the lane.
            var frameTask = teammateSegmenter is null
                ? Task.CompletedTask
                : ObserveTeammateFramesAsync(teammateSegmenter, audio, frameCancellation.Token);
            CaptionSegment lastInterim = null;
            var receivedFinal = false;
            var heldSelfCaptions = new List<CaptionSegment>();
            // Engine telemetry is retagged with this lane's channel before the shared silence-hint
            // and warning handling.
            void OnTelemetry(RecognitionTelemetry value) =>
                OnLaneTelemetry(value with { Channel = channel });
            engine.TelemetryChanged += OnTelemetry;
            try
            {
                if (!engine.IsAvailable)
                {
                    throw new InvalidOperationException(
                        $"“{engine.Name}”不可用，请检查凭据或本地模型。");
                }
                await foreach (var incoming in engine.RecognizeAsync(audio, token)
                    .ConfigureAwait(false))
                {
                    // Results that arrive after cancellation are discarded rather than delivered.
                    token.ThrowIfCancellationRequested();
                    if (!streamResults && !incoming.IsFinal)
                        lastInterim = incoming;
                    else
                    {
                        if (incoming.IsFinal)
                            receivedFinal = true;
                        else
                            lastInterim = incoming;
                        var controllerCaption = NormalizeRevision(
                            incoming,
                            engine.Name,
                            channel,
                            identityPrefix);
                        if (teammateSegmenter is not null
                            && AlibabaRecordedRecognitionEngine.DiagnosticObserver.Value is not null)
                        {
                            diagnosticCaptionSources[controllerCaption.Id] = incoming.Id;
                        }
                        // The self lane filters the whole recent buffer through the selector; the
                        // teammate lane takes the window from StartedAt to EndedAt plus the
                        // default tail padding.
                        if (controllerCaption.IsFinal && controllerCaption.CapturedAudioFrames.Count == 0
                            && audio is ICaptionAudioSnapshotProvider recentAudio)
                        {
                            // Attach captured audio before the segmenter stores
                            // final segment history. Late caption feedback then
                            // uses this immutable snapshot even if its source
                            // scrolled out of the capture retention window.
                            controllerCaption = controllerCaption with
                            {
                                CapturedAudioFrames = channel == RecognitionChannel.Self
                                    ? CaptionAudioFrameSelector.SelectForFinalCaption(
                                        recentAudio.SnapshotAll(),
                                        SpeakerRole.Self,
                                        0,
                                        0,
                                        hasProviderEnd: false)
                                    : recentAudio.Snapshot(
                                        controllerCaption.StartedAt,
                                        controllerCaption.EndedAt + AudioCaptureCoordinator.DefaultTailPadding)
                            };
                        }
                        if (teammateSegmenter is not null)
                        {
                            var change = teammateSegmenter.ConsumeRecognition(controllerCaption);
                            await PublishTeammateChangesAsync(change, audio).ConfigureAwait(false);
                        }
                        else if (holdSelfUtterance)
                            heldSelfCaptions.Add(controllerCaption);
                        else
                        {
                            await onCaption(controllerCaption).ConfigureAwait(false);
                            if (channel == RecognitionChannel.Teammate)
                                AlibabaRecordedRecognitionEngine.ObservePipelineDiagnostic(
                                    "caption_delivered",
                                    incoming.StartedAt,
                                    incoming.EndedAt,
                                    eventId: incoming.Id,
                                    requestId: incoming.ProviderRequestId ?? "");
                        }
                    }
                }
                // When the engine ends without a final, the last non-empty interim becomes one.
                // Latency is now minus the interim's end: an interim ending 350 ms ago gives 350,
                // and a default end time gives -1.
                if (finalizeLastInterim && !receivedFinal && lastInterim?.Text?.Length > 0)
                {
                    var streamFinalized = lastInterim with
                    {
                        IsFinal = true,
                        EndedAt = DateTimeOffset.UtcNow,
                        RecognitionLatencyMs = lastInterim.EndedAt == default
                            ? -1
                            : Math.Max(0, (long)(DateTimeOffset.UtcNow - lastInterim.EndedAt)
                                .TotalMilliseconds)
                    };
                    var controllerFinal = NormalizeRevision(
                        streamFinalized,
                        engine.Name,
                        channel,
                        identityPrefix);
                    if (holdSelfUtterance)
                        heldSelfCaptions.Add(controllerFinal);
                    else
                        await onCaption(controllerFinal).ConfigureAwait(false);
                }
            }
            finally
            {
                // Stops and awaits the frame observer before unsubscribing, so no segmenter change
                // is published after this loop returns.
                frameCancellation.Cancel();
                try { await frameTask.ConfigureAwait(false); }
                catch (OperationCanceledException) when (frameCancellation.IsCancellationRequested) { }
                engine.TelemetryChanged -= OnTelemetry;
            }
            if (holdSelfUtterance && heldSelfCaptions.Count > 0)
            {
                // The persistence/review pipeline treats one final as one
                // utterance lifecycle. Short-audio fallback can discover nothing
                // until the user stops, so defer all captions to a single
                // controller final instead of opening and merging two utterances.
                await onCaption(MergeSelfUtterance(heldSelfCaptions) with
                {
                    InteractionClock = interactionClock
                }).ConfigureAwait(false);
            }
        }
        finally
        {
            if (engine is not null)
                await engine.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Joins held self captions into one final. Blank texts are skipped; a text the built string
    /// already ends with is dropped; a text that starts with the built string replaces it ("hello"
    /// then "hello world" gives "hello world"); anything else is appended without a separator
    /// ("hello" then "there" gives "hellothere"). Needs at least one segment.
    /// </summary>
    private static CaptionSegment MergeSelfUtterance(
        IReadOnlyList<CaptionSegment> segments)
    {
        var first = segments[0];
        var last = segments[^1];
        var sb = new StringBuilder();
        foreach (var segment in segments)
        {
            var text = segment.Text?.Trim() ?? "";
            if (text.Length == 0)
                continue;
            if (sb.Length == 0)
                sb.Append(text);
            else
            {
                var built = sb.ToString();
                if (!built.EndsWith(text, StringComparison.Ordinal))
                {
                    if (text.StartsWith(built, StringComparison.Ordinal))
                    {
                        // A later final is already a cumulative replacement.
                        sb.Clear();
                        sb.Append(text);
                    }
                    else
                        sb.Append(text);
                }
            }
        }
        var frames = segments.SelectMany(segment => segment.CapturedAudioFrames).ToArray();
        // Keeps the last segment's other fields but the first segment's id and start, and
        // concatenates the audio frames in segment order.
        return last with
        {
            Id = first.Id,
            // Merging restarts the caption feedback identity; a new final revision
            // lets late UI items retain their first caption id while updating text.
            Revision = 1,
            Text = sb.ToString(),
            StartedAt = first.StartedAt,
            EndedAt = last.EndedAt,
            IsFinal = true,
            CapturedAudioFrames = frames
        };
    }

    /// <summary>
    /// Feeds every loopback frame to the segmenter so silence can close segments between
    /// recognition results, and publishes whatever changes each frame produces.
    /// </summary>
    private async Task ObserveTeammateFramesAsync(
        TeammateSubtitleSegmenter segmenter,
        IAudioCaptureSource audio,
        CancellationToken token)
    {
        await foreach (var frame in audio.CaptureFramesAsync(
                AudioSourceKind.SystemLoopback,
                SpeakerRole.Teammate,
                token).ConfigureAwait(false))
        {
            var change = segmenter.ObserveFrame(frame);
            await PublishTeammateChangesAsync(change, audio).ConfigureAwait(false);
            AlibabaRecordedRecognitionEngine.ObservePipelineDiagnostic(
                "subtitle_capture_watermark",
                frame.CapturedAt,
                frame.CapturedAt + frame.Duration,
                frame.Sequence);
        }
    }

    /// <summary>
    /// Turns one segmenter change into captions under teammateSegmentDispatch. A change that only
    /// removes segments sends one empty final carrying the removed ids. Otherwise each segment
    /// becomes a final timed from the source start: a start of 10:00:00 with 1200–3400 ms gives
    /// 10:00:01.2 to 10:00:03.4.
    /// </summary>
    private async Task PublishTeammateChangesAsync(
        TeammateSubtitleChange change,
        IAudioCaptureSource audio)
    {
        if (!change.HasChanges)
            return;
        if (change.Source is not { } source)
            return;
        await teammateSegmentDispatch.WaitAsync().ConfigureAwait(false);
        try
        {
            if (change.ReplacedSegmentIds.Count > 0)
            {
                DiagnosticLog.Warning(
                    "teammate-segmentation",
                    "分段修订已生成稳定 ID 更新；修订=" +
                    string.Join(',', change.ReplacedSegmentIds) +
                    "；删除=" + string.Join(',', change.Removed));
            }
            if (change.Segments.Count == 0 && change.Removed.Count > 0)
            {
                await onCaption(source with
                {
                    Text = "",
                    IsFinal = true,
                    SupersededSegmentIds = change.Removed
                }).ConfigureAwait(false);
                ObserveDiagnosticCaptionDelivery(source);
                return;
            }
            for (var index = 0; index < change.Segments.Count; index++)
            {
                var segment = change.Segments[index];
                var started = source.StartedAt.AddMilliseconds(segment.AudioStartMs);
                var ended = source.StartedAt.AddMilliseconds(segment.AudioEndMs);
                await onCaption(source with
                {
                    Id = segment.Id,
                    Revision = segment.Revision,
                    Text = segment.Text,
                    StartedAt = started,
                    EndedAt = ended,
                    IsFinal = true,
                    SessionId = source.SessionId,
                    WordTimings = source.WordTimings
                        .Where(word => word.BeginTimeMs >= segment.AudioStartMs
                            && word.BeginTimeMs < segment.AudioEndMs)
                        .Select(word => word with
                        {
                            BeginTimeMs = Math.Max(0, word.BeginTimeMs - segment.AudioStartMs),
                            EndTimeMs = Math.Max(0, word.EndTimeMs - segment.AudioStartMs)
                        })
                        .ToArray(),
                    CapturedAudioFrames = audio is ICaptionAudioSnapshotProvider recentAudio
                        ? recentAudio.Snapshot(
                            started,
                            ended + AudioCaptureCoordinator.DefaultTailPadding)
                        : [],
                    ClientSegmentationLatencyMs = segment.SegmentationLatencyMs,
                    SupersededSegmentIds = index == 0 ? change.Removed : []
                }).ConfigureAwait(false);
            }
            ObserveDiagnosticCaptionDelivery(source);
        }
        finally
        {
            teammateSegmentDispatch.Release();
        }
    }

    /// <summary>
    /// Looks up the engine event id that produced this output id, using "" when it was not
    /// recorded.
    /// </summary>
    private void ObserveDiagnosticCaptionDelivery(CaptionSegment source)
    {
        if (AlibabaRecordedRecognitionEngine.DiagnosticObserver.Value is null)
            return;
        AlibabaRecordedRecognitionEngine.ObservePipelineDiagnostic(
            "caption_delivered",
            source.StartedAt,
            source.EndedAt,
            eventId: diagnosticCaptionSources.GetValueOrDefault(source.Id) ?? "",
            requestId: source.ProviderRequestId ?? "");
    }

    private bool ResolveStreamResults(Setting settings, RecognitionChannel channel)
    {
        return ResolveEngineStreamResults(settings, channel, ResolveRecognitionRuntime(channel));
    }

    /// <summary>
    /// Client segmentation always turns streaming on; otherwise the runtime flag, then the lane
    /// setting, decides.
    /// </summary>
    internal static bool ResolveEngineStreamResults(
        Setting settings,
        RecognitionChannel channel,
        ClientRecognitionRuntime runtime)
    {
        if (ShouldUseClientSubtitleSegmentation(channel, runtime))
            return true;
        return runtime?.StreamResults
            ?? (channel == RecognitionChannel.Self
                ? settings.SelfRecognition.StreamResults
                : settings.TeammateRecognition.StreamResults);
    }

    /// <summary>
    /// A null runtime gives false, so segmentation always needs a runtime.
    /// </summary>
    internal static bool ShouldUseClientSubtitleSegmentation(
        RecognitionChannel channel,
        ClientRecognitionRuntime runtime)
    {
        // Only the teammate lane uses the client segmenter.
        return channel == RecognitionChannel.Teammate
            && (runtime?.ClientSubtitleTimeSegmentationEnabled ?? false);
    }

    /// <summary>
    /// The injected resolver wins; when it returns null and the commercial client is disabled the
    /// result is null, otherwise the client's runtime for the lane.
    /// </summary>
    private ClientRecognitionRuntime ResolveRecognitionRuntime(RecognitionChannel channel)
    {
        var runtime = resolveCommercialRuntime?.Invoke(channel);
        if (runtime is not null || !CommercialClient.Instance.Enabled)
            return runtime;
        return CommercialClient.Instance.GetRecognitionRuntime(channel == RecognitionChannel.Self ? "self" : "teammate");
    }

    /// <summary>
    /// Audio kept for teammate snapshots is the maximum sentence length clamped to 3–30 s plus 3 s:
    /// 10_000 ms gives 13 s, 1_000 gives 6 s and 60_000 gives 33 s.
    /// </summary>
    internal static TimeSpan ResolveTeammateAudioRetention(
        Setting settings,
        ClientRecognitionRuntime runtime)
    {
        var maximumSentence = runtime?.MaxSentenceDurationMs
            ?? settings.TeammateRecognition.MaxSentenceDurationMs;
        return TimeSpan.FromMilliseconds(
            Math.Clamp(maximumSentence, 3_000, 30_000) + 3_000);
    }

    /// <summary>
    /// Each logged teammate value prefers the runtime over the lane setting, the same order the
    /// engine options use.
    /// </summary>
    internal static string BuildStartDiagnostic(
        Setting settings,
        ClientRecognitionRuntime teammateRuntime,
        ClientRecognitionRuntime selfRuntime)
    {
        var lane = settings.TeammateRecognition;
        var teammateLanguage = teammateRuntime?.Language
            ?? lane.ResolveLanguage(settings.SourceLanguage);
        var segmentationMode = teammateRuntime?.SegmentationMode ?? lane.SegmentationMode;
        var segmentationMs = teammateRuntime?.SentenceSilenceMs ?? lane.SentenceSilenceMs;
        var maximumSentenceMs = teammateRuntime?.MaxSentenceDurationMs
            ?? lane.MaxSentenceDurationMs;
        var vadSensitivity = teammateRuntime?.VadSensitivity ?? settings.VadSensitivity;
        var streamResults = teammateRuntime?.StreamResults ?? lane.StreamResults;
        var selfModel = selfRuntime?.ModelId ?? settings.SelfRecognition.ModelId;
        return $"开始双路识别；引擎={settings.RecognitionEngine}；" +
            $"队友语言={teammateLanguage}；断句={segmentationMode}/{segmentationMs}ms；" +
            $"最长单句={maximumSentenceMs}ms；本地音量={vadSensitivity}；" +
            $"中间结果={(streamResults ? "开启" : "关闭")}；" +
            $"自己的语音={ShouldRunSelf(settings)}；自己模型={selfModel}";
    }

    /// <summary>
    /// The source key includes the channel and identity prefix, so equal engine ids from different
    /// lanes or utterances never share an output id. The first result gets "self-00000001" revision
    /// 1, and a later result with the same engine id gets revision 2.
    /// </summary>
    private CaptionSegment NormalizeRevision(
        CaptionSegment incoming,
        string engineName,
        RecognitionChannel channel,
        string identityPrefix = "continuous")
    {
        lock (revisionSync)
        {
            var sourceId = $"{channel}:{identityPrefix}:{incoming.Id}";
            if (!segmentIds.TryGetValue(sourceId, out var outputId))
            {
                var prefix = channel == RecognitionChannel.Self ? "self" : "teammate";
                outputId = $"{prefix}-{++nextSegmentId:D8}";
                segmentIds[sourceId] = outputId;
            }

            var revision = outputRevisions.GetValueOrDefault(outputId) + 1;
            outputRevisions[outputId] = revision;
            return incoming with
            {
                Id = outputId,
                Revision = revision,
                // Language is already resolved on the engine result. Preserve
                // it rather than replacing it with the generic capture lane.
                Language = incoming.Language,
                Speaker = channel == RecognitionChannel.Self ? SpeakerRole.Self : SpeakerRole.Teammate,
                AudioSource = channel == RecognitionChannel.Self ? AudioSourceKind.Microphone : incoming.AudioSource,
                InstantEngine = engineName,
                RefinementEngine = ""
            };
        }
    }

    /// <summary>
    /// A full reset also clears the diagnostic id map; it is used at start and at full restart.
    /// </summary>
    private void ResetRevisionState()
    {
        diagnosticCaptionSources.Clear();
        lock (revisionSync)
        {
            segmentIds.Clear();
            outputRevisions.Clear();
        }
    }

    /// <summary>
    /// Removes only keys starting with the channel name and a colon, such as "Self:", along with
    /// their revision counters; nextSegmentId stays, so new ids never reuse old ones.
    /// </summary>
    private void ResetRevisionState(RecognitionChannel channel)
    {
        lock (revisionSync)
        {
            var prefix = channel + ":";
            foreach (var key in segmentIds.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                if (!segmentIds.Remove(key, out var outputId))
                    continue;
                outputRevisions.Remove(outputId);
            }
        }
    }

    private void OnTeammateTelemetry(RecognitionTelemetry value)
    {
        OnLaneTelemetry(value with { Channel = RecognitionChannel.Teammate });
    }

    /// <summary>
    /// Audio coordinator telemetry is merged into the current teammate state instead of replacing
    /// it, so the engine's state and message are not lost.
    /// </summary>
    private void OnTeammateAudioTelemetry(RecognitionTelemetry value)
    {
        OnLaneTelemetry(TeammateAudioTelemetryProjection.Merge(teammateTelemetry, value));
    }

    private void OnSelfTelemetry(RecognitionTelemetry value)
    {
        OnLaneTelemetry(value with { Channel = RecognitionChannel.Self });
    }

    /// <summary>
    /// Adds a silence hint when a listening lane reports zero input and has had none for over five
    /// seconds: last audible at 12:00:00 and a zero report at 12:00:06 replace the message.
    /// </summary>
    private void OnLaneTelemetry(RecognitionTelemetry value)
    {
        var now = DateTimeOffset.UtcNow;
        if (value.Channel == RecognitionChannel.Self)
        {
            if (value.InputLevel > 0)
                selfLastAudible = now;
            if (value.State == RecognitionRunState.Listening
                && value.InputLevel == 0
                && now - selfLastAudible > TimeSpan.FromSeconds(5))
            {
                value = value with { Message = "按住麦克风快捷键后说中文。" };
            }
        }
        else
        {
            if (value.InputLevel > 0)
                teammateLastAudible = now;
            if (value.State == RecognitionRunState.Listening
                && value.InputLevel == 0
                && now - teammateLastAudible > TimeSpan.FromSeconds(5))
            {
                value = value with { Message = "五秒内没有收到电脑声音，请检查播放器音量和播放设备。" };
            }
        }
        Publish(value);
    }

    /// <summary>
    /// Outside the stopped state, appends the audio-environment warning unless the message already
    /// contains its marker, so repeated publishes do not stack it. The lane field is updated before
    /// the event fires, on whichever thread published.
    /// </summary>
    private void Publish(RecognitionTelemetry value)
    {
        if (value.State != RecognitionRunState.Stopped
            && getSettings() is { } settings
            && BuildAudioEnvironmentWarning(settings) is { } warning
            && !value.Message.Contains("音频配置可能有问题", StringComparison.Ordinal))
        {
            value = value with
            {
                Message = string.IsNullOrWhiteSpace(value.Message)
                    ? warning
                    : value.Message + "；" + warning
            };
        }
        if (value.Channel == RecognitionChannel.Self)
            selfTelemetry = value;
        else
            teammateTelemetry = value;
        TelemetryChanged?.Invoke(value);
    }

    /// <summary>
    /// Returns null when the environment stage is healthy; otherwise the last failure text is
    /// preferred over the stage description.
    /// </summary>
    internal static string BuildAudioEnvironmentWarning(Setting settings)
    {
        var state = settings.VoiceMeeterEnvironment;
        if (state.Stage == VoiceMeeterEnvironmentStage.Healthy)
            return null;
        var stage = state.Stage switch
        {
            VoiceMeeterEnvironmentStage.NotConfigured => "尚未完成配置",
            VoiceMeeterEnvironmentStage.AwaitingRestart => "需要重启电脑完成配置",
            VoiceMeeterEnvironmentStage.AwaitingDeviceSelection => "尚未选择游戏耳机或麦克风",
            VoiceMeeterEnvironmentStage.PreparingInstall
            or VoiceMeeterEnvironmentStage.AwaitingUac
            or VoiceMeeterEnvironmentStage.MappingEndpoints
            or VoiceMeeterEnvironmentStage.ApplyingRoute
            or VoiceMeeterEnvironmentStage.VerifyingAudioEngine
            or VoiceMeeterEnvironmentStage.HidingEndpoints => "配置仍在进行中",
            VoiceMeeterEnvironmentStage.Failed => "配置失败",
            VoiceMeeterEnvironmentStage.NeedsRepair => "需要修复",
            _ => "配置状态尚未确认"
        };
        var reason = string.IsNullOrWhiteSpace(state.LastFailure) ? stage : state.LastFailure;
        return "音频配置可能有问题：" + reason + "；识别仍会继续并自动重连";
    }

    private void PublishSelfDisabled()
    {
        Publish(
            RecognitionTelemetry.Stopped with
            {
                Channel = RecognitionChannel.Self,
                Message = "自己的语音识别未启用"
            });
    }

    /// <summary>
    /// Clears a session whose teammate task already ended: IsRunning is false although its objects
    /// still exist. Utterance runs are not touched here.
    /// </summary>
    private async Task CleanupCompletedSessionAsync()
    {
        StopInputPolling();
        if (sessionCancellation is null)
        {
            Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
            return;
        }
        await DisposeAudioCoordinatorsAsync().ConfigureAwait(false);
        teammateEngineCancellation?.Dispose();
        selfEngineCancellation?.Dispose();
        teammateEngineCancellation = null;
        selfEngineCancellation = null;
        sessionCancellation.Dispose();
        sessionCancellation = null;
        teammateTask = null;
        selfTask = null;
        Interlocked.Exchange(ref betaRecognitionLease, null)?.Dispose();
    }

    /// <summary>
    /// Unsubscribes before disposing so a coordinator's final telemetry does not overwrite the
    /// stopped state.
    /// </summary>
    private async Task DisposeAudioCoordinatorsAsync()
    {
        if (teammateAudio is not null)
        {
            teammateAudio.TelemetryChanged -= OnTeammateAudioTelemetry;
            await teammateAudio.DisposeAsync().ConfigureAwait(false);
            teammateAudio = null;
        }
        await DisposeSelfAudioAsync().ConfigureAwait(false);
    }

    private async Task DisposeSelfAudioAsync()
    {
        if (selfAudio is null)
            return;
        selfAudio.TelemetryChanged -= OnSelfTelemetry;
        await selfAudio.DisposeAsync().ConfigureAwait(false);
        selfAudio = null;
    }

    /// <summary>
    /// Waits at most three seconds and swallows every exception, timeout included; a task still
    /// running after that is left running.
    /// </summary>
    private static async Task WaitLaneAsync(Task task)
    {
        if (task is null)
            return;
        try
        {
            await task.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A non-draining stop, then the semaphores are disposed, so the controller cannot be started
    /// again afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using var stopTrace = RecognitionStopTrace.Ensure("recognition_dispose", "dispose");
        await StopRecognitionAsync().ConfigureAwait(false);
        teammateSegmentDispatch.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// Stops the old lease before starting a new one, so at most one lease exists; with no hook
    /// attached the lease stays null.
    /// </summary>
    private void RefreshInputPolling(Setting settings)
    {
        StopInputPolling();
        inputPollingLease = globalInputHook?.StartConfiguredGesturePolling(
        [
            settings.MicrophonePushToTalkKey,
            settings.OverlayWindow.LockShortcut,
            settings.OverlayWindow.ExpandShortcut,
            settings.TtsReplayHotkey,
            settings.TtsSendHotkey,
            settings.TtsRoomSendHotkey
        ]);
    }

    private void StopInputPolling()
    {
        inputPollingLease?.Dispose();
        inputPollingLease = null;
    }

    /// <summary>
    /// One per delayed press; its cancellation source lets a quick release cancel the hold delay.
    /// </summary>
    private sealed class PendingSelfPushToTalkActivation
    {
        public CancellationTokenSource Cancellation { get; } = new();
        public Task ActivationTask { get; set; }
    }

    /// <summary>
    /// State for one push-to-talk utterance. Released is set under selfUtteranceGate. Sequence
    /// comes from a static counter shared by all controllers and only increases, so the oldest runs
    /// can be found when capping concurrency.
    /// </summary>
    private sealed class SelfUtteranceRun
    {
        private static long nextSequence;

        public SelfUtteranceRun(
            IUtteranceRecognitionSession session,
            CancellationTokenSource cancellation)
        {
            Session = session;
            Cancellation = cancellation;
            Sequence = Interlocked.Increment(ref nextSequence);
            InteractionClock = new CaptionInteractionClock();
        }

        public IUtteranceRecognitionSession Session { get; }
        public CancellationTokenSource Cancellation { get; }
        public long Sequence { get; }
        public Task RecognitionTask { get; set; }
        public bool Released { get; set; }
        public CaptionInteractionClock InteractionClock { get; }
        public Action DetachAudioLevel { get; set; }
    }
}
