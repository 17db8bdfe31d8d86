/*
 * Turns caption segments from voice recognition or screen chat into stored chat records and
 * streamed translations. Interim segments can start throttled preview translations through
 * per-segment preview slots. Teammate segments that carry a readiness callback can instead start
 * an early translation, which the final segment may later reuse. Each final segment passes a
 * revision gate in the finalized map, is inserted into history as recognized, and is then
 * translated on a background task that needs one of three translation slots; that task is
 * cancelled when a newer revision arrives, when it times out, or when too many are running.
 * Results go back to history with a processing trace built from per-segment trace facts, and
 * subscribers learn of every step through events.
 */
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.diagnostics;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.ocr;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;

namespace LiveCaptionsTranslator.pipeline;

/// <summary>
/// Disposal cancels previews and in-flight work, waits for active final translations, ends the
/// session, and then disposes the providers, the history store and the semaphores, so the instance
/// must not be used afterwards.
/// </summary>
public sealed class GameVoiceCaptionService : IAsyncDisposable
{
    /// <summary>
    /// Raised once a final segment has been inserted into history, with the stored version of the
    /// record.
    /// </summary>
    public event Action<ChatRecord?>? RecordRecognized;
    /// <summary>
    /// Raised when a record reaches a terminal translation state. This covers completed
    /// translations, same-language passthrough and failed translations that are still current.
    /// </summary>
    public event Action<ChatRecord?>? RecordCompleted;
    /// <summary>
    /// Carries the kind of change (Recognized, TranslationCompleted, MetadataUpdated, Dropped or
    /// OverlayDismissed) together with the affected record, so one subscriber can follow the whole
    /// lifecycle.
    /// </summary>
    public event Action<ChatRecordChange>? RecordChanged;
    /// <summary>
    /// Receives streamed preview updates, early teammate progress, promoted early results, final
    /// updates, and failure updates for final revisions that are still current.
    /// </summary>
    public event Action<TranslationUpdate>? TranslationUpdated;
    /// <summary>
    /// Reports the provider, the stage and the model name when a request starts, after each
    /// streamed update, and on errors together with the elapsed time and the message.
    /// </summary>
    public event Action<TranslationTelemetry>? TranslationTelemetryChanged;
    /// <summary>
    /// Invoked with the session id and the segment id just before the provider stream starts for a
    /// screen chat segment. Exceptions thrown by handlers are swallowed so that a handler cannot
    /// abort the translation.
    /// </summary>
    public event Action<string, string>? ScreenChatTranslationStarting;

    /// <summary>复写播报结果回写到同一条历史记录。</summary>
    public Task<ChatRecord?> UpdateTtsLatencyAsync(
        string sessionId,
        string segmentId,
        long latencyMs,
        CancellationToken cancellationToken = default) =>
        history.UpdateTtsLatencyAsync(sessionId, segmentId, latencyMs, cancellationToken);

    /// <summary>高级复写追踪写入同一条历史记录。</summary>
    public Task<ChatRecord?> UpdateTtsTraceAsync(
        string sessionId,
        string segmentId,
        string ttsText,
        long generationMs,
        long playbackMs,
        long? expectedRevision = null,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ModelRequestSnapshot>? requestSnapshots = null) =>
        history.UpdateTtsTraceAsync(
            sessionId,
            segmentId,
            ttsText,
            generationMs,
            playbackMs,
            expectedRevision,
            cancellationToken,
            requestSnapshots);

    /// <summary>音频流复合身份在判词解析后补齐，覆盖层订阅者随之重算别名。</summary>
    public void NotifyRecordChanged(ChatRecord record) =>
        RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.MetadataUpdated, record));

    /// <summary>判词身份只在送译前解析一次；解析后仅修补同一分段的语言与发言人。</summary>
    public async Task UpdateChatIdentityAsync(
        string sessionId,
        string segmentId,
        ScreenChatMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        // A MetadataUpdated notification is raised only when the store returns a record.
        var updated = await history
            .UpdateChatMetadataAsync(sessionId, segmentId, metadata, cancellationToken)
            .ConfigureAwait(false);
        if (updated is not null) NotifyRecordChanged(updated);
    }

    /// <summary>
    /// Callers discard this task, so IO, invalid-operation and SQLite errors are caught and logged
    /// as warnings here rather than left unobserved. Other exception types still fault the
    /// discarded task. The second latency value is passed as null, and a non-null result raises
    /// MetadataUpdated.
    /// </summary>
    private async Task SaveInteractionLatencyAsync(
        string sessionId,
        string segmentId,
        long revision,
        long? speechToFirstTranslationMs)
    {
        try
        {
            ChatRecord? updated = await history
                .UpdateInteractionLatencyAsync(
                    sessionId,
                    segmentId,
                    revision,
                    speechToFirstTranslationMs,
                    null)
                .ConfigureAwait(false);
            if (updated is not null) NotifyRecordChanged(updated);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or SqliteException)
        {
            DiagnosticLog.Warning("latency", "保存首字延迟失败：" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Public pass-through to the history store. Unlike SaveInteractionLatencyAsync it raises no
    /// change event and catches nothing, so errors reach the caller.
    /// </summary>
    public Task<ChatRecord?> UpdateInteractionLatencyAsync(
        string sessionId,
        string segmentId,
        long revision,
        long? speechToFirstTranslationMs,
        long? keyReleaseToFirstPlaybackMs) =>
        history.UpdateInteractionLatencyAsync(
            sessionId,
            segmentId,
            revision,
            speechToFirstTranslationMs,
            keyReleaseToFirstPlaybackMs);

    /// <summary>
    /// For each distinct, non-blank segment id, this cancels any running final translation for that
    /// live key and deletes the record. It then forgets the accepted revision and any pending trace
    /// facts, removes the segment from teammate context, and raises Dropped. A blank session id or
    /// an empty list returns at once.
    /// </summary>
    public async Task RemoveSupersededSegmentsAsync(
        string sessionId,
        IReadOnlyList<string> segmentIds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || segmentIds.Count == 0) return;
        // Ordinal Distinct keeps a repeated id from being cancelled and deleted twice in one call.
        foreach (string segmentId in segmentIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
        {
            string liveKey = ChatRecordIdentity.LiveKey(sessionId, segmentId);
            // Cancellation happens under the same lock SubmitFinalAsync uses to register work. The
            // cancelled task then sees its revision is no longer current and drops its output
            // instead of marking a failure.
            lock (activeTranslationSync)
            {
                foreach (ActiveTranslation active in activeTranslations.Where(item =>
                             string.Equals(item.LiveKey, liveKey, StringComparison.Ordinal)))
                    active.Cancellation.Cancel();
            }

            ChatRecord? record = await history.GetAsync(sessionId, segmentId, cancellationToken).ConfigureAwait(false);
            // If no record is found or the delete reports false, the segment is skipped entirely.
            // Its finalized revision, trace facts and context entry stay in place and no event is
            // raised.
            if (record is null || !await history.DeleteAsync(sessionId, segmentId, cancellationToken).ConfigureAwait(false))
                continue;
            // With the finalized entry gone, IsCurrentFinalRevision is false for this key, so
            // stale work stops publishing. A later final segment for the same key is accepted
            // again at any revision.
            finalized.TryRemove(liveKey, out _);
            translationTraceFacts.TryRemove(liveKey, out _);
            // Only the teammate context queue is purged here; self context is left as it is.
            RemoveContextSegment(RecognitionChannel.Teammate, segmentId);
            RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.Dropped, record));
        }
    }

    /// <summary>
    /// Called again at many points instead of being cached, so setting changes take effect on the
    /// next call. A null result is usually replaced by a default Setting.
    /// </summary>
    private readonly Func<Setting?> getSettings;
    private readonly FailedCaptionDiagnosticStore failedDiagnostics;
    private readonly IChatHistoryStore history;
    private readonly IGameGlossaryStore glossary;
    /// <summary>
    /// When set, GetProvider builds providers with this delegate for the channel, ignoring the
    /// provider name and the model root.
    /// </summary>
    private readonly Func<RecognitionChannel, ITranslationProvider>? customProviderFactory;
    /// <summary>
    /// Per-voice lookups keyed by "self" or "teammate". Where they are consulted, their result
    /// takes precedence over the global commercial client.
    /// </summary>
    private readonly Func<string, ClientRecognitionRuntime?>? commercialRecognitionRuntime;
    private readonly Func<string, ClientTranslationRuntime?>? commercialTranslationRuntime;
    /// <summary>
    /// Forwarded to the term-constraint executor for every provider request it issues.
    /// </summary>
    private readonly Action<TranslationRequest>? onProviderRequest;
    /// <summary>
    /// Only its last five segments seed teammate context when a session starts.
    /// </summary>
    private readonly IReadOnlyList<CaptionSegment> initialTeammateContext;
    /// <summary>
    /// Passed to every request build. Together with a non-null translation runtime delegate, it
    /// also makes ResolveRequestRuntime use the injected runtime.
    /// </summary>
    private readonly IReadOnlyList<GlossaryEntry>? lockedTranslationEntries;
    /// <summary>
    /// Incremented with Interlocked so every ActiveTranslation gets a unique, increasing sequence;
    /// the lowest sequence counts as the oldest when capacity is exceeded.
    /// </summary>
    private long translationSequence;
    /// <summary>
    /// Written only under sessionGate. EnsureSessionAsync reads it without the gate as a fast path.
    /// </summary>
    private string? currentSessionId;
    /// <summary>
    /// Maps each live key to the highest accepted final revision. Stale tasks check it before
    /// publishing results or writing to history, and TryAcceptFinalRevision advances it.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> finalized = new();
    /// <summary>
    /// One PreviewSlot per live key, created on demand by SchedulePreview and removed by
    /// CompletePreviewByKey.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreviewSlot> previews = new();
    /// <summary>
    /// Translation-stage facts stored by the translation paths and taken out exactly once when the
    /// record is completed or failed.
    /// </summary>
    private readonly ConcurrentDictionary<string, TranslationTraceFacts> translationTraceFacts = new();
    /// <summary>
    /// Guards activeTranslations, and makes superseding, capacity cancellation and registration
    /// atomic.
    /// </summary>
    private readonly object activeTranslationSync = new();
    private readonly List<ActiveTranslation> activeTranslations = [];
    /// <summary>
    /// Serializes starting and ending sessions so that concurrent callers open only one session.
    /// </summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);
    /// <summary>
    /// At most three final or early translations run their provider calls at once. Final
    /// translations wait for a slot; early teammate translations take one only if it is free
    /// immediately.
    /// </summary>
    private readonly SemaphoreSlim translationSlots = new(3, 3);
    /// <summary>
    /// Minimum gap between the starts of two preview requests on the same slot.
    /// </summary>
    private static readonly TimeSpan PreviewThrottle = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Guards both provider slots during lookup, replacement and disposal.
    /// </summary>
    private readonly object providerSync = new();
    private readonly ProviderSlot teammateProvider = new();
    private readonly ProviderSlot selfProvider = new();
    /// <summary>
    /// Recent teammate and self segments sent as context with requests. Each queue is locked on
    /// itself and holds at most five items.
    /// </summary>
    private readonly Queue<CaptionSegment> teammateContext = new();
    private readonly Queue<CaptionSegment> selfContext = new();
    /// <summary>
    /// Service-wide token source linked into every request. Cancelling it on disposal stops all
    /// previews, early work and final translations.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Per live key state for teammate sentences that may be translated before their final segment
    /// arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, EarlyTeammateSentence> earlyTeammate = new();

    public GameVoiceCaptionService(
        Func<Setting?> getSettings,
        IChatHistoryStore? history = null,
        IGameGlossaryStore? glossary = null,
        Func<RecognitionChannel, ITranslationProvider>? providerFactory = null,
        Func<string, ClientRecognitionRuntime?>? commercialRecognitionRuntime = null,
        Func<string, ClientTranslationRuntime?>? commercialTranslationRuntime = null,
        Action<TranslationRequest>? onProviderRequest = null,
        FailedCaptionDiagnosticStore? failedDiagnostics = null,
        IReadOnlyList<CaptionSegment>? initialTeammateContext = null,
        IReadOnlyList<GlossaryEntry>? lockedTranslationEntries = null)
    {
        // History, glossary and failure diagnostics fall back to default instances when not
        // supplied; the other optional collaborators stay null.
        this.getSettings = getSettings;
        this.history = history ?? new ChatHistoryStore();
        this.glossary = glossary ?? new GameGlossaryStore(null);
        customProviderFactory = providerFactory;
        this.commercialRecognitionRuntime = commercialRecognitionRuntime;
        this.commercialTranslationRuntime = commercialTranslationRuntime;
        this.onProviderRequest = onProviderRequest;
        this.failedDiagnostics = failedDiagnostics ?? new FailedCaptionDiagnosticStore();
        this.initialTeammateContext = initialTeammateContext ?? [];
        this.lockedTranslationEntries = lockedTranslationEntries;
    }

    /// <summary>
    /// Does nothing if a session is already open. Otherwise it opens a new history session, clears
    /// the accepted final revisions, seeds teammate context with the last five initial segments and
    /// clears self context. Preview slots and trace facts are not reset here.
    /// </summary>
    public async Task StartSessionAsync(CancellationToken cancellationToken = default)
    {
        await sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The check happens inside the gate, so two callers racing through EnsureSessionAsync
            // produce exactly one new session.
            if (currentSessionId is not null) return;
            currentSessionId = (await history.StartSessionAsync(cancellationToken).ConfigureAwait(false)).Id;
            finalized.Clear();
            lock (teammateContext)
            {
                teammateContext.Clear();
                // Taking the last five matches the cap that AddContext enforces.
                foreach (CaptionSegment segment in initialTeammateContext.TakeLast(5))
                    teammateContext.Enqueue(segment);
            }
            lock (selfContext) selfContext.Clear();
        }
        finally
        {
            sessionGate.Release();
        }
    }

    /// <summary>
    /// 获取当前会话 ID；若尚未开始会话，则自动开始并返回新 ID。
    /// </summary>
    public async Task<string> GetOrStartSessionIdAsync(
        CancellationToken cancellationToken = default)
    {
        return await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Previews and early teammate work are cancelled before the session id is cleared. Final
    /// translations already running are not cancelled and may still write to the old session.
    /// </summary>
    public async Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        CancelAllPreviews();
        await sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? sessionId;
        try
        {
            sessionId = currentSessionId;
            // The id is swapped to null under the gate, and the history call happens outside it so
            // that a slow store does not block StartSessionAsync.
            currentSessionId = null;
        }
        finally
        {
            sessionGate.Release();
        }

        // If no session was open, history is not touched.
        if (sessionId is not null)
            await history.EndSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Filtered screen chat segments are ignored and final segments go on to SubmitFinalAsync.
    /// Interim segments only drive previews or early teammate translation, and that work runs
    /// detached, so a completed task is returned for them.
    /// </summary>
    public Task SubmitSegmentAsync(CaptionSegment segment, CancellationToken cancellationToken = default)
    {
        if (segment.AudioSource == AudioSourceKind.ScreenChat
            && ValorantChatParser.IsFilteredMetadata(segment.ChatMetadata))
            return Task.CompletedTask;
        if (segment.IsFinal) return SubmitFinalAsync(segment, cancellationToken);

        Setting? settings = getSettings();
        // When the source already matches the target language, any pending preview for this
        // segment is completed and an early teammate sentence is marked ineligible.
        if (CaptionLanguagePolicy.ShouldBypass(
                segment,
                ResolveTargetLanguage(settings, segment, ResolveRequestRuntime(segment))))
        {
            CompletePreview(segment.Id);
            ObserveEarlyTeammateRevision(segment, eligible: false);
            return Task.CompletedTask;
        }
        TranslationLaneSettings? lane = segment.Speaker == SpeakerRole.Self
            ? settings?.SelfTranslation
            : settings?.TeammateTranslation;
        RecognitionLaneSettings? recognition = segment.Speaker == SpeakerRole.Self
            ? settings?.SelfRecognition
            : settings?.TeammateRecognition;
        string runtimeVoice = segment.Speaker == SpeakerRole.Self ? "self" : "teammate";
        // Runtime lookup order is the injected delegate first, then the global commercial client
        // if it is enabled, otherwise null. Lane settings fill in when no runtime supplies a flag.
        ClientRecognitionRuntime? recognitionRuntime =
            commercialRecognitionRuntime?.Invoke(runtimeVoice)
            ?? (CommercialClient.Instance.Enabled
                ? CommercialClient.Instance.GetRecognitionRuntime(runtimeVoice)
                : null);
        ClientTranslationRuntime? translationRuntime =
            commercialTranslationRuntime?.Invoke(runtimeVoice)
            ?? (CommercialClient.Instance.Enabled
                ? CommercialClient.Instance.GetTranslationRuntime(runtimeVoice)
                : null);
        bool previewEnabled = translationRuntime?.PreviewInterimTranslations
            ?? lane?.PreviewInterimTranslations
            ?? false;
        bool recognitionPreview = recognitionRuntime?.StreamResults
            ?? recognition?.StreamResults
            ?? false;
        // Both the translation preview flag and the recognition streaming flag must resolve to
        // true; each defaults to false.
        if (!previewEnabled || !recognitionPreview) return Task.CompletedTask;
        // Segments that carry a readiness callback take the early-translation path instead of
        // previews. They are eligible only if the text contains at least one letter or digit.
        if (segment.TeammateEarlyTranslationReady is not null)
        {
            ObserveEarlyTeammateRevision(
                segment,
                eligible: segment.Text.Any(char.IsLetterOrDigit));
            return Task.CompletedTask;
        }
        // Text shorter than three characters after trimming gets no preview. For example, "ok" has
        // length 2 and is skipped.
        if (segment.Text.Trim().Length < 3) return Task.CompletedTask;
        SchedulePreview(segment);

        return Task.CompletedTask;
    }

    public async Task SubmitFinalAsync(CaptionSegment segment, CancellationToken cancellationToken = default)
    {
        if (segment.AudioSource == AudioSourceKind.ScreenChat
            && ValorantChatParser.IsFilteredMetadata(segment.ChatMetadata)) return;
        // Non-final or blank segments are ignored, including direct calls that bypass
        // SubmitSegmentAsync.
        if (!segment.IsFinal || string.IsNullOrWhiteSpace(segment.Text)) return;
        // The source language is resolved before the record is created, so the stored record and
        // the translation request agree on it.
        segment = segment with { Language = CaptionLanguagePolicy.ResolveSourceLanguage(segment) };
        // Ends preview work for this segment id under every session prefix, so previews stop once
        // the final is being handled.
        CompletePreview(segment.Id);
        // The segment's own session id wins; otherwise the current session is used, or one is
        // started lazily.
        string sessionId = string.IsNullOrWhiteSpace(segment.SessionId)
            ? await EnsureSessionAsync(cancellationToken).ConfigureAwait(false)
            : segment.SessionId;
        string liveKey = ChatRecordIdentity.LiveKey(sessionId, segment.Id);
        // Revision gate. If revision 2 was accepted, a later revision 1 or a repeated 2 returns
        // here, while revision 3 is accepted.
        if (!TryAcceptFinalRevision(liveKey, segment.Revision)) return;

        // Taken before the history insert, which marks the early sentence as final-received. It is
        // returned only if an early request was actually built.
        EarlyTeammateSentence? earlyTranslation = TakeEarlyTeammateSentence(liveKey);
        Setting settings = getSettings() ?? new Setting();
        ClientTranslationRuntime? translationRuntime = ResolveRequestRuntime(segment);
        ChatRecord record = CreateRecognizedRecord(
            sessionId,
            segment,
            settings,
            ResolveTargetLanguage(settings, segment, translationRuntime));
        // If the insert reports false, nothing else happens and no event is raised.
        if (!await history.InsertRecognizedAsync(record, cancellationToken).ConfigureAwait(false)) return;
        // Re-reads the stored record so later steps use the store's version, including its Id; the
        // in-memory record is the fallback.
        record = await history.GetAsync(sessionId, segment.Id, cancellationToken).ConfigureAwait(false) ?? record;
        RecordRecognized?.Invoke(record);
        RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.Recognized, record));

        // Passthrough records need no translation. For teammate audio, the first-translation time
        // on the interaction clock is captured now; the segment joins context and completion
        // events fire at once.
        if (record.TranslationStatus == ChatTranslationStatus.ChinesePassthrough)
        {
            if (segment.Speaker == SpeakerRole.Teammate
                && segment.AudioSource != AudioSourceKind.ScreenChat
                && segment.InteractionClock?.CaptureFirstTranslation() is { } firstTranslationMs)
                record = await history.UpdateInteractionLatencyAsync(
                        sessionId,
                        segment.Id,
                        segment.Revision,
                        firstTranslationMs,
                        null,
                        cancellationToken)
                    .ConfigureAwait(false) ?? record;
            AddContext(
                segment.Speaker == SpeakerRole.Self ? RecognitionChannel.Self : RecognitionChannel.Teammate,
                segment);
            RecordCompleted?.Invoke(record);
            RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.TranslationCompleted, record));
            return;
        }

        // EnqueuedAt is a Stopwatch timestamp; queue time is measured from it when the final
        // translation starts.
        var pending = new PendingCaption(
            sessionId,
            segment,
            record,
            translationRuntime,
            Stopwatch.GetTimestamp(),
            earlyTranslation);
        // Linked to the service token. The timeout also covers the time spent waiting for a
        // translation slot, since the same token is used for that wait.
        var translationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        translationCancellation.CancelAfter(TimeSpan.FromSeconds(
            (getSettings() ?? new Setting()).CloudLlmTimeoutSeconds));
        var active = new ActiveTranslation(
            Interlocked.Increment(ref translationSequence),
            liveKey,
            segment.Revision,
            translationCancellation);
        // Under the lock, older revisions of the same key are marked superseded and cancelled, and
        // the new work is registered. If more than three uncancelled entries remain, the one with
        // the lowest sequence is marked capacity-cancelled. For example, with sequences 5, 6, 7
        // and 8 running, 5 is cancelled.
        lock (activeTranslationSync)
        {
            foreach (ActiveTranslation superseded in activeTranslations.Where(item =>
                         string.Equals(item.LiveKey, liveKey, StringComparison.Ordinal) &&
                         item.SourceRevision < segment.Revision))
            {
                superseded.MarkSuperseded();
                superseded.Cancellation.Cancel();
            }
            activeTranslations.Add(active);
            ActiveTranslation[] running = activeTranslations
                .Where(item => !item.Cancellation.IsCancellationRequested)
                .ToArray();
            if (running.Length > 3)
            {
                ActiveTranslation? oldest = running.MinBy(item => item.Sequence);
                oldest?.MarkCapacityCancelled();
                oldest?.Cancellation.Cancel();
            }
            // Completion is assigned inside the lock so that DisposeAsync and
            // DrainFinalTranslationsAsync never snapshot a placeholder. ProcessPendingAsync
            // removes the entry itself when it finishes.
            active.Completion = Task.Run(() => ProcessPendingAsync(pending, active));
        }
    }

    /// <summary>
    /// 预览结果可以覆盖界面和流式单位，但绝不能创建历史或 OSC 播报。
    /// 同一分段只接受更新的文本修订。
    /// </summary>
    private void SchedulePreview(CaptionSegment segment)
    {
        // The key uses the segment's own session id, which may differ from the current session.
        string liveKey = ChatRecordIdentity.LiveKey(segment.SessionId, segment.Id);
        PreviewSlot slot = previews.GetOrAdd(liveKey, _ => new PreviewSlot());
        lock (slot.Sync)
        {
            // A completed slot ignores further revisions. Since completion also removes the slot
            // from the map, a later interim revision creates a fresh slot.
            if (slot.Completed) return;
            if (slot.Latest is not null && segment.Revision <= slot.Latest.Revision) return;
            slot.Latest = segment;
            // Bumping the version signals unprocessed work to the pump, and cancelling the active
            // request abandons the translation of older text.
            slot.Version++;
            slot.ActiveRequest?.Cancel();
            // At most one pump runs per slot; a new one starts only if there is none yet or the
            // previous one has exited.
            if (slot.Pump is null || slot.Pump.IsCompleted)
                slot.Pump = Task.Run(() => PumpPreviewAsync(slot, cancellation.Token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Loop: take the newest segment, wait out the throttle, start one request, translate, and
    /// repeat until the translated version equals the slot's version. For example, with a start at
    /// t=0 and a new revision at t=0.3s, the pump waits about 0.45s. LastStartedAt begins at
    /// MinValue, so the first request does not wait.
    /// </summary>
    private async Task PumpPreviewAsync(PreviewSlot slot, CancellationToken cancellationToken)
    {
        long completedVersion = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            CaptionSegment segment;
            long version;
            TimeSpan wait;
            lock (slot.Sync)
            {
                // Exits when the slot is completed, has no segment, or the newest version has
                // already been translated.
                if (slot.Completed || slot.Latest is null || completedVersion == slot.Version) break;
                segment = slot.Latest;
                version = slot.Version;
                wait = slot.LastStartedAt + PreviewThrottle - DateTimeOffset.UtcNow;
            }

            if (wait > TimeSpan.Zero)
            {
                try { await Task.Delay(wait, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }

            CancellationTokenSource requestCancellation;
            // The latest segment is read again after the delay, so revisions that arrived during
            // the wait are folded into this request.
            lock (slot.Sync)
            {
                if (slot.Completed) break;
                segment = slot.Latest!;
                version = slot.Version;
                // The previous request source is cancelled and disposed before a fresh linked
                // source is installed.
                slot.ActiveRequest?.Cancel();
                slot.ActiveRequest?.Dispose();
                requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                slot.ActiveRequest = requestCancellation;
                slot.LastStartedAt = DateTimeOffset.UtcNow;
            }

            // The result is ignored here. Preview updates reach subscribers through
            // TranslationUpdated inside TranslateAndPublishAsync, with record id 0 and no history
            // write.
            await TranslateAndPublishAsync(
                segment,
                isPreview: true,
                sessionId: segment.SessionId,
                recordId: 0,
                requestCancellation.Token).ConfigureAwait(false);
            // Even a cancelled request counts its version as done; the loop continues only if a
            // newer version has arrived.
            completedVersion = version;
        }
    }

    private void CompletePreview(string segmentId)
    {
        // Matches keys that end in the segment suffix for this id, or that equal the bare id, so
        // the slot is found whatever session prefix it was stored under.
        string suffix = $":segment:{segmentId}";
        foreach (string key in previews.Keys.Where(key => key.EndsWith(suffix, StringComparison.Ordinal) ||
                                                           string.Equals(key, segmentId, StringComparison.Ordinal)).ToArray())
            CompletePreviewByKey(key);
    }

    private void CompletePreviewByKey(string key)
    {
        // The slot is removed before being marked completed, so its pump exits on the Completed
        // check, and a later SchedulePreview gets a new slot.
        if (!previews.TryRemove(key, out PreviewSlot? slot)) return;
        lock (slot.Sync)
        {
            slot.Completed = true;
            slot.ActiveRequest?.Cancel();
            slot.ActiveRequest?.Dispose();
            slot.ActiveRequest = null;
        }
    }

    private void CancelAllPreviews()
    {
        // Early teammate translations are ended as well, so no speculative work outlives a session
        // or the service.
        CancelEarlyTeammateTranslations();
        foreach (string key in previews.Keys.ToArray()) CompletePreviewByKey(key);
    }

    private async Task<string> EnsureSessionAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate; StartSessionAsync checks again under the gate.
        string? sessionId = currentSessionId;
        if (sessionId is not null) return sessionId;
        await StartSessionAsync(cancellationToken).ConfigureAwait(false);
        return currentSessionId!;
    }

    /// <summary>
    /// Runs one final translation. It waits for a slot, translates, discards stale results, records
    /// failures, or completes the record in history and raises events. The finally block always
    /// releases the slot if taken, unregisters the work and disposes its token source.
    /// </summary>
    private async Task ProcessPendingAsync(PendingCaption pending, ActiveTranslation active)
    {
        bool slotTaken = false;
        try
        {
            try
            {
                // The wait uses the per-translation token, so a timeout, supersession or capacity
                // cancellation also ends work that is still queued.
                await translationSlots.WaitAsync(active.Cancellation.Token).ConfigureAwait(false);
                slotTaken = true;
                Setting settings = getSettings() ?? new Setting();
                RecognitionChannel channel = pending.Segment.Speaker == SpeakerRole.Self
                    ? RecognitionChannel.Self
                    : RecognitionChannel.Teammate;
                TranslationUpdate? update = await TranslateFinalCaptionAsync(pending, active.Cancellation.Token).ConfigureAwait(false);
                // A result for a revision that is no longer current is discarded without any
                // history write or event.
                if (!IsCurrentFinalRevision(pending.SessionId, pending.Segment.Id, pending.Segment.Revision)) return;
                if (update is null || update.Error != TranslationError.None)
                {
                    // The failure code is the update's error name if there is one. Otherwise it is
                    // "cancelled" for capacity cancellation, "timeout" when the token fired, or
                    // "InvalidResponse" when the provider returned nothing usable.
                    string failure = update?.Error.ToString()
                        ?? (active.WasCapacityCancelled ? "cancelled"
                            : active.Cancellation.IsCancellationRequested ? "timeout"
                            : "InvalidResponse");
                    string message = string.IsNullOrWhiteSpace(update?.ErrorMessage)
                        ? active.WasCapacityCancelled ? "并发翻译任务过多，本句翻译已取消。"
                            : active.Cancellation.IsCancellationRequested ? "翻译请求超时。"
                            : "翻译服务未返回可用译文。"
                        : update.ErrorMessage;
                    // The service token is used here because the per-translation token may already
                    // be cancelled.
                    await failedDiagnostics.AppendAsync(
                        pending.SessionId,
                        pending.Segment,
                        failure,
                        cancellation.Token).ConfigureAwait(false);
                    await MarkTranslationFailedAsync(
                        pending,
                        failure,
                        message,
                        cancellation.Token,
                        active).ConfigureAwait(false);
                    return;
                }

                // Completion is guarded by expectedRevision, and the trace facts for this key are
                // taken out here, so they are used only once.
                ChatRecord? record = await history.CompleteTranslationAsync(
                    pending.SessionId,
                    pending.Segment.Id,
                    update.TranslatedText,
                    update.Provider ?? settings.ApiName,
                    (long)update.Latency.TotalMilliseconds,
                    ChatTranslationStatus.Completed,
                    cancellationToken: cancellation.Token,
                    pronunciationText: update.PronunciationText ?? "",
                    finalOriginal: update.SourceText,
                    processingTrace: BuildTranslationProcessingTrace(
                        pending.Record,
                        pending.Segment,
                        update.SourceText,
                        TakeTranslationTraceFacts(pending.SessionId, pending.Segment.Id)),
                    expectedRevision: pending.Segment.Revision).ConfigureAwait(false);
                // If the store returns no record, no events are raised.
                if (record is not null)
                {
                    // Only a non-empty translation enters context, and it is paired with its
                    // source so that later prompts can see both.
                    if (!string.IsNullOrWhiteSpace(record.TranslatedText))
                    {
                        AddContext(channel, pending.Segment);
                        UpdateContextTranslation(channel, pending.Segment.Id, record.TranslatedText);
                    }
                    RecordCompleted?.Invoke(record);
                    RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.TranslationCompleted, record));
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                // Reached when the per-translation token fired but the service was not disposed,
                // which means a timeout, capacity cancellation or supersession.
                // MarkTranslationFailedAsync drops superseded work instead of failing it.
                // CancellationToken.None is used because both relevant tokens may be cancelled.
                await failedDiagnostics.AppendAsync(
                    pending.SessionId,
                    pending.Segment,
                    active.WasCapacityCancelled ? "cancelled" : "timeout",
                    CancellationToken.None).ConfigureAwait(false);
                await MarkTranslationFailedAsync(
                    pending,
                    active.WasCapacityCancelled ? "cancelled" : "timeout",
                    active.WasCapacityCancelled ? "并发翻译任务过多，本句翻译已取消。" : "翻译请求超时。",
                    CancellationToken.None,
                    active).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any other exception is logged and recorded as a failure named after its
                // exception type, with its message.
                DiagnosticLog.Error("translation", $"翻译任务异常，已丢弃；片段={pending.Segment.Id}", exception);
                await failedDiagnostics.AppendAsync(
                    pending.SessionId,
                    pending.Segment,
                    exception.GetType().Name,
                    CancellationToken.None).ConfigureAwait(false);
                await MarkTranslationFailedAsync(
                    pending,
                    exception.GetType().Name,
                    exception.Message,
                    CancellationToken.None,
                    active).ConfigureAwait(false);
            }
        }
        finally
        {
            // The slot is released only if it was acquired, so a cancelled wait never
            // over-releases the semaphore.
            if (slotTaken) translationSlots.Release();
            lock (activeTranslationSync) activeTranslations.Remove(active);
            active.Cancellation.Dispose();
        }
    }

    private async Task DropPendingAsync(PendingCaption pending, CancellationToken cancellationToken)
    {
        // Pending trace facts are discarded before the delete, so a later revision cannot pick
        // them up.
        translationTraceFacts.TryRemove(ChatRecordIdentity.LiveKey(
            pending.SessionId, pending.Segment.Id), out _);
        // The delete is guarded by the segment revision, and Dropped is raised only if the store
        // reports a deletion.
        if (!await history.DeleteAsync(
                pending.SessionId,
                pending.Segment.Id,
                cancellationToken,
                pending.Segment.Revision)
            .ConfigureAwait(false)) return;
        RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.Dropped, pending.Record));
    }

    private async Task MarkTranslationFailedAsync(
        PendingCaption pending,
        string errorCode,
        string? errorMessage,
        CancellationToken cancellationToken,
        ActiveTranslation? active = null)
    {
        // Superseded work, or a revision that is no longer current, deletes the record instead of
        // marking it failed.
        if (active?.WasSuperseded == true ||
            !IsCurrentFinalRevision(
                pending.SessionId,
                pending.Segment.Id,
                pending.Segment.Revision))
        {
            await DropPendingAsync(pending, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Whatever facts the translation attempt saved supply the latency and the trace, so
        // partial timings survive a failure.
        TranslationTraceFacts? failureFacts = TakeTranslationTraceFacts(
            pending.SessionId, pending.Segment.Id);

        // A failed completion stores empty text with the record's original provider label, still
        // guarded by expectedRevision.
        ChatRecord? record = await history.CompleteTranslationAsync(
            pending.SessionId,
            pending.Segment.Id,
            "",
            pending.Record.TranslationProvider,
            failureFacts?.LlmCompletionMs ?? 0,
            ChatTranslationStatus.Failed,
            errorCode,
            errorMessage,
            cancellationToken,
            processingTrace: BuildTranslationProcessingTrace(
                pending.Record,
                pending.Segment,
                pending.Segment.Text,
                failureFacts),
            expectedRevision: pending.Segment.Revision).ConfigureAwait(false);
        // If no record comes back, no events are raised.
        if (record is null) return;
        // 失败记录必须仍能被 UI 移除并让 OSC 队列收到终态通知。
        RecordCompleted?.Invoke(record);
        RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.TranslationCompleted, record));
        // OverlayDismissed follows the completion event so the overlay can clear the failed entry.
        RecordChanged?.Invoke(new ChatRecordChange(ChatRecordChangeKind.OverlayDismissed, record));
    }

    private static ChatRecord CreateRecognizedRecord(
        string sessionId,
        CaptionSegment segment,
        Setting settings,
        string targetLanguage)
    {
        // A default EndedAt is replaced by the current time. Both timestamps are derived from one
        // UTC value.
        DateTimeOffset timestamp = segment.EndedAt == default
            ? DateTimeOffset.UtcNow
            : segment.EndedAt.ToUniversalTime();
        // Self speech is always stored as SelfToRoomLanguage; every other speaker is stored as
        // TeammateToChinese.
        bool selfToRoomLanguage = segment.Speaker == SpeakerRole.Self;
        // Language bypass decides both the status (ChinesePassthrough or Waiting) and the provider
        // label the record starts with.
        bool sameLanguage = CaptionLanguagePolicy.ShouldBypass(segment, targetLanguage);
        return new ChatRecord
        {
            SessionId = sessionId,
            SegmentId = segment.Id,
            Revision = segment.Revision,
            TimestampUtc = timestamp,
            TimestampLocal = timestamp.ToLocalTime(),
            Speaker = segment.Speaker switch
            {
                SpeakerRole.Teammate => ChatSpeaker.Teammate,
                SpeakerRole.Self => ChatSpeaker.Self,
                _ => ChatSpeaker.Unknown
            },
            AudioSource = segment.AudioSource.ToString(),
            SourceDevice = segment.SourceDevice,
            Language = segment.Language,
            TargetLanguage = targetLanguage,
            TranslationDirection = selfToRoomLanguage
                ? TranslationDirection.SelfToRoomLanguage
                : TranslationDirection.TeammateToChinese,
            SourceText = segment.Text,
            InstantEngine = segment.InstantEngine,
            RefinementEngine = "",
            TranslatedText = "",
            TranslationProvider = sameLanguage ? "同语种直通" : "AlibabaBailian",
            RecognitionLatencyMs = segment.RecognitionLatencyMs,
            TranslationLatencyMs = 0,
            WordTimings = segment.WordTimings,
            Emotion = segment.Emotion,
            ProviderSpeakerId = segment.ProviderSpeakerId,
            GlossaryProfile = settings.ActiveGlossaryProfile,
            ProcessingTrace = CreateRecognitionTrace(segment, settings),
            TranslationStatus = sameLanguage
                ? ChatTranslationStatus.ChinesePassthrough
                : ChatTranslationStatus.Waiting
        };
    }

    /// <summary>
    /// Baseline trace at recognition time. The raw and corrected originals fall back to the segment
    /// text when blank. For screen chat, the recognition latency counts as OCR time and ASR is 0;
    /// for audio it is the reverse, with OCR null. Negative latencies are clamped to 0. A captured
    /// snapshot is stamped with the session, segment and revision, and the LLM and TTS stages start
    /// as "not_sent_yet".
    /// </summary>
    private static ChatProcessingTrace CreateRecognitionTrace(
        CaptionSegment segment,
        Setting settings)
        => new()
        {
            ChatMetadata = segment.ChatMetadata,
            RawOriginal = FirstNonEmpty(segment.RawRecognitionText, segment.Text),
            LocalCorrectedOriginal = FirstNonEmpty(
                segment.CorrectedRecognitionText, segment.Text),
            FinalOriginal = segment.Text,
            ModelCorrectionEvidence = "none",
            AppliedRuleIds = segment.AppliedNormalizationRuleIds,
            AmbiguousCandidates = segment.SkippedAmbiguousRuleIds,
            GlossaryVersion =
                segment.GlossaryResourceVersion > 0
                    ? segment.GlossaryResourceVersion.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "",
            Game = FirstNonEmpty(
                segment.GlossaryResourceGameId,
                settings.ActiveGame),
            Language = segment.Language,
            Durations = new ChatProcessingDurations
            {
                AsrMs = segment.AudioSource == AudioSourceKind.ScreenChat
                    ? 0
                    : Math.Max(0, segment.RecognitionLatencyMs),
                OcrMs = segment.AudioSource == AudioSourceKind.ScreenChat
                    ? Math.Max(0, segment.RecognitionLatencyMs)
                    : null,
                ClientSegmentationMs = Math.Max(0, segment.ClientSegmentationLatencyMs)
            },
            RequestSnapshots = segment.RecognitionRequestSnapshot is { } snapshot
                ? [snapshot with
                {
                    SessionId = segment.SessionId,
                    SegmentId = segment.Id,
                    Revision = segment.Revision
                }]
                : [],
            RequestSnapshotStatus = segment.RecognitionRequestSnapshot is null
                ? "not_recorded_for_recognition_path"
                : "captured",
            RequestSnapshotStageStatuses = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["asr"] = segment.RecognitionRequestSnapshot is null
                    ? "not_recorded_for_recognition_path"
                    : "captured",
                ["llm"] = "not_sent_yet",
                ["tts"] = "not_sent_yet"
            }
        };

    /// <summary>
    /// Translation-stage facts carried from the streaming code to the history completion of the
    /// same live key.
    /// </summary>
    private sealed record TranslationTraceFacts(
        string Model,
        string PromptContractVersion,
        IReadOnlyList<string> MatchedConceptIds,
        IReadOnlyList<string> AmbiguousCandidates,
        long LlmFirstResponseMs,
        long LlmCompletionMs,
        ModelRequestSnapshot? RequestSnapshot,
        string ModelCorrectionEvidence,
        long? SpeechToFirstTranslationMs = null,
        bool? TranslationReadyForSpeech = null,
        string PronunciationText = "");

    /// <summary>
    /// Removes the entry as it reads it, so each set of facts is applied to at most one completion.
    /// </summary>
    private TranslationTraceFacts? TakeTranslationTraceFacts(string sessionId, string segmentId)
    {
        string key = ChatRecordIdentity.LiveKey(sessionId, segmentId);
        return translationTraceFacts.TryRemove(key, out TranslationTraceFacts? facts)
            ? facts
            : null;
    }

    /// <summary>
    /// 完成态保留采集判词，同时补齐翻译阶段事实。
    /// </summary>
    private static ChatProcessingTrace BuildTranslationProcessingTrace(
        ChatRecord recognized,
        CaptionSegment segment,
        string finalSource,
        TranslationTraceFacts? facts)
    {
        // If the record has no trace, one is rebuilt from the segment with default settings.
        ChatProcessingTrace baseline = recognized.ProcessingTrace
            ?? CreateRecognitionTrace(segment, new Setting());
        // Normalized text is the locally corrected original, or the segment text. Final text is
        // finalSource, or else the normalized text.
        string normalized = FirstNonEmpty(
            baseline.LocalCorrectedOriginal, segment.Text);
        string final = FirstNonEmpty(finalSource, normalized);
        // LlmCorrectedOriginal is set only when final differs from normalized. For example,
        // normalized "abc" and final "abd" store "abd" as the LLM-corrected text, with evidence
        // taken from facts or "unknown". When there are no facts, the LLM stage reads as not sent
        // or failed before capture, and no snapshot is appended. Ambiguous candidates from facts
        // replace the baseline only when that list is non-empty.
        return baseline with
        {
            LlmCorrectedOriginal = string.Equals(
                final, normalized, StringComparison.Ordinal) ? "" : final,
            ModelCorrectionEvidence = facts?.ModelCorrectionEvidence
                ?? (string.Equals(final, normalized, StringComparison.Ordinal)
                    ? "none" : "unknown"),
            FinalOriginal = final,
            TtsText = "",
            PronunciationText = facts?.PronunciationText ?? "",
            TranslationReadyForSpeech = facts?.TranslationReadyForSpeech,
            MatchedConceptIds = facts?.MatchedConceptIds ?? [],
            AmbiguousCandidates = facts?.AmbiguousCandidates.Count > 0
                ? facts.AmbiguousCandidates : baseline.AmbiguousCandidates,
            Model = facts?.Model ?? "",
            PromptContractVersion = facts?.PromptContractVersion ?? "",
            Durations = baseline.Durations with
            {
                LlmFirstResponseMs = facts?.LlmFirstResponseMs ?? 0,
                LlmCompletionMs = facts?.LlmCompletionMs ?? 0,
                SpeechToFirstTranslationMs = facts?.SpeechToFirstTranslationMs
                    ?? baseline.Durations.SpeechToFirstTranslationMs
            },
            RequestSnapshotStatus =
                facts?.RequestSnapshot is null && baseline.RequestSnapshots.Count == 0
                    ? "not_recorded_for_request_path"
                    : "captured",
            RequestSnapshotStageStatuses = MergeSnapshotStageStatuses(
                baseline.RequestSnapshotStageStatuses ?? new Dictionary<string, string>(),
                ("llm", facts?.RequestSnapshot is null
                    ? "not_sent_or_failed_before_request_capture"
                    : "captured"),
                ("tts", "not_sent_yet")),
            RequestSnapshots = ModelRequestSnapshot.AppendBounded(
                baseline.RequestSnapshots,
                facts?.RequestSnapshot is null
                    ? []
                    : [facts.RequestSnapshot with
                    {
                        SessionId = segment.SessionId,
                        SegmentId = segment.Id,
                        Revision = segment.Revision
                    }])
        };
    }

    /// <summary>
    /// Copies the existing statuses case-insensitively and then applies the updates in order, so
    /// later entries win.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeSnapshotStageStatuses(
        IReadOnlyDictionary<string, string> existing,
        params (string Stage, string Status)[] updates)
    {
        var merged = existing.ToDictionary(
            item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        foreach ((string stage, string status) in updates) merged[stage] = status;
        return merged;
    }

    /// <summary>
    /// Whitespace-only values count as empty; if every value is empty, the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// Lock-free compare-and-swap loop. A new key is added, a higher revision replaces the stored
    /// one, and an equal or lower revision is refused. Losing a race on TryAdd or TryUpdate simply
    /// retries with fresh data.
    /// </summary>
    private bool TryAcceptFinalRevision(string liveKey, long revision)
    {
        while (true)
        {
            if (!finalized.TryGetValue(liveKey, out long existingRevision))
            {
                if (!finalized.TryAdd(liveKey, revision)) continue;
                return true;
            }

            if (revision <= existingRevision) return false;
            if (finalized.TryUpdate(liveKey, revision, existingRevision)) return true;
        }
    }

    /// <summary>
    /// Requires exact equality with the stored revision, so both older work and removed keys count
    /// as not current.
    /// </summary>
    private bool IsCurrentFinalRevision(string sessionId, string segmentId, long revision)
    {
        string liveKey = ChatRecordIdentity.LiveKey(sessionId, segmentId);
        return finalized.TryGetValue(liveKey, out long latestRevision)
               && latestRevision == revision;
    }

    /// <summary>
    /// Only teammate segments qualify, and only when the teammate recognition runtime enables
    /// client subtitle time segmentation; the default is false.
    /// </summary>
    private bool ShouldBufferTeammateTranslation(CaptionSegment segment)
    {
        if (segment.Speaker != SpeakerRole.Teammate) return false;
        ClientRecognitionRuntime? runtime = commercialRecognitionRuntime?.Invoke("teammate")
            ?? (CommercialClient.Instance.Enabled
                ? CommercialClient.Instance.GetRecognitionRuntime("teammate")
                : null);
        return runtime?.ClientSubtitleTimeSegmentationEnabled ?? false;
    }

    /// <summary>
    /// The injected runtime is used only when both locked entries and the runtime delegate are
    /// present. Otherwise the global client supplies the runtime if it is enabled, else null.
    /// </summary>
    private ClientTranslationRuntime? ResolveRequestRuntime(CaptionSegment segment)
    {
        string voice = segment.Speaker == SpeakerRole.Self ? "self" : "teammate";
        if (lockedTranslationEntries is not null && commercialTranslationRuntime is not null)
            return commercialTranslationRuntime(voice);
        return CommercialClient.Instance.Enabled
            ? CommercialClient.Instance.GetTranslationRuntime(voice)
            : null;
    }

    /// <summary>
    /// Target language comes from the runtime, then from the lane resolving against the source
    /// language (default "ja"), and finally falls back to "zh-CN".
    /// </summary>
    private static string ResolveTargetLanguage(
        Setting? settings,
        CaptionSegment segment,
        ClientTranslationRuntime? runtime)
    {
        TranslationLaneSettings? lane = segment.Speaker == SpeakerRole.Self
            ? settings?.SelfTranslation
            : settings?.TeammateTranslation;
        return runtime?.TargetLanguage
            ?? lane?.ResolveTargetLanguage(settings?.SourceLanguage ?? "ja")
            ?? "zh-CN";
    }

    /// <summary>
    /// Shared by previews, early teammate work and final translations. It streams provider updates,
    /// parses and validates them, and publishes each one to onEarlyUpdate or TranslationUpdated;
    /// for finals it also stores trace facts. It returns the last update with its latency replaced
    /// by the first-visible latency, null when cancelled, stale or empty, or a failed update when
    /// an exception occurs.
    /// </summary>
    private async Task<TranslationUpdate?> TranslateAndPublishAsync(
        CaptionSegment segment,
        bool isPreview,
        string sessionId,
        long recordId,
        CancellationToken cancellationToken,
        ClientTranslationRuntime? translationRuntime = null,
        long queueMs = 0,
        TranslationRequest? preparedRequest = null,
        Action<TranslationUpdate>? onEarlyUpdate = null,
        bool allowTermRepair = true)
    {
        Setting settings = getSettings() ?? new Setting();
        TranslationDirection direction = segment.Speaker == SpeakerRole.Self
            ? TranslationDirection.SelfToRoomLanguage
            : TranslationDirection.TeammateToChinese;
        TranslationLaneSettings lane = segment.Speaker == SpeakerRole.Self
            ? settings.SelfTranslation
            : settings.TeammateTranslation;
        // Previews check language bypass again because settings may have changed between
        // scheduling and the pump running.
        if (isPreview)
        {
            translationRuntime ??= ResolveRequestRuntime(segment);
            if (CaptionLanguagePolicy.ShouldBypass(
                    segment,
                    ResolveTargetLanguage(settings, segment, translationRuntime)))
                return null;
        }
        RecognitionChannel channel = segment.Speaker == SpeakerRole.Self
            ? RecognitionChannel.Self
            : RecognitionChannel.Teammate;
        TranslationRequest? traceRequest = null;
        Stopwatch? requestClock = null;
        ModelRequestSnapshot? availableSnapshot = null;
        long firstVisibleLatencyMs = 0;
        bool saved = false;
        // The detailed phase clock runs only for final self-direction translations, and the timing
        // log in the finally block is written only then.
        Stopwatch? timingClock = !isPreview
            && direction == TranslationDirection.SelfToRoomLanguage
            ? Stopwatch.StartNew()
            : null;
        long? promptReadyMs = null;
        long? dispatchMs = null;
        int dispatchCount = 0;
        long? firstDeltaMs = null;
        long? firstVisibleMs = null;
        long? readyForSpeechMs = null;
        long? completeMs = null;
        try
        {
            CaptionSegment[] recentContext = GetContextSnapshot(channel);
            ITranslationProvider provider = GetProvider(
                channel,
                "AlibabaBailian",
                settings.ModelRoot);
            // A prepared request from early teammate work or from the reuse check is used as given
            // and is not rebuilt.
            TranslationRequest request = preparedRequest
                ?? await TranslationRequestBuilder.BuildAsync(
                    settings,
                    glossary,
                    segment,
                    recentContext,
                    direction,
                    cancellationToken,
                    isPreview,
                    translationRuntime,
                    lockedTranslationEntries).ConfigureAwait(false);
            // Wraps the request to observe provider phases. It records the first HTTP dispatch and
            // counts every dispatch, so repeated requests raise the count, and it records the
            // first content delta.
            if (timingClock is not null)
            {
                promptReadyMs = timingClock.ElapsedMilliseconds;
                request = request with
                {
                    ObserveProviderPhase = phase =>
                    {
                        if (phase == TranslationProviderPhase.HttpDispatch)
                        {
                            dispatchMs ??= timingClock.ElapsedMilliseconds;
                            dispatchCount++;
                        }
                        else if (phase == TranslationProviderPhase.FirstContentDelta)
                            firstDeltaMs ??= timingClock.ElapsedMilliseconds;
                    }
                };
            }
            traceRequest = request;
            // The term diagnostic is logged only when at least one glossary term matched.
            if (request.MatchedTerms is { Count: > 0 })
                DiagnosticLog.Info(
                    "translation-terms",
                    TranslationTermDiagnostics.Format(request));
            TranslationTelemetryChanged?.Invoke(new TranslationTelemetry(
                "AlibabaBailian",
                isPreview ? TranslationStage.Preview : TranslationStage.Final,
                TranslationProviderFactory.ModelName(
                    "AlibabaBailian",
                    lane.ModelId)));
            TranslationUpdate? emittedUpdate = null;
            string emittedCorrectionEvidence = "none";
            // Structured parsing is used when the output contract defines fields, or when the
            // provider's name equals one specific name. Otherwise the raw text is taken as the
            // translation.
            bool parseStructuredOutput = TranslationOutputParser
                    .HasFields(request.ComposedPrompt?.OutputContract)
                || string.Equals(
                    provider.Name,
                    "EchoManaged",
                    StringComparison.OrdinalIgnoreCase);
            requestClock = Stopwatch.StartNew();
            if (segment.AudioSource == AudioSourceKind.ScreenChat)
            {
                try { ScreenChatTranslationStarting?.Invoke(sessionId, segment.Id); }
                catch { }
            }
            await foreach (TranslationUpdate update in TranslationTermConstraintExecutor
                               .TranslateStreamAsync(
                                   provider,
                                   request,
                                   cancellationToken,
                                   onProviderRequest,
                                   allowTermRepair))
            {
                // The most recent request snapshot is kept for the failure update and for partial
                // trace facts.
                availableSnapshot = update.RequestSnapshot ?? availableSnapshot;
                // Stops without publishing once cancelled; final translations also stop as soon as
                // a newer revision has been accepted.
                if (cancellationToken.IsCancellationRequested ||
                    (!isPreview && !IsCurrentFinalRevision(
                        sessionId,
                        segment.Id,
                        segment.Revision)))
                    return null;
                // The parser may return null for an update it cannot use yet, and such updates are
                // skipped. The direction flag is true for every direction except self to room
                // language.
                var parsed = parseStructuredOutput
                    ? TranslationOutputParser.ParseForContract(
                        update.TranslatedText,
                        update.IsFinal,
                        request.ComposedPrompt?.OutputContract,
                        direction != TranslationDirection.SelfToRoomLanguage,
                        request.ComposedPrompt?.PronunciationMode)
                    : new TranslationOutputParseResult(
                        update.TranslatedText, "", "", false, false, "", false);
                if (parsed is null) continue;
                string correctionEvidence = "none";
                // 屏显判词保持采集结果，不采用模型纠正的原文。
                if (segment.AudioSource == AudioSourceKind.ScreenChat)
                    parsed = parsed with { FinalOriginal = "" };
                // A model-corrected original is checked against the segment text and the matched
                // terms. If it is rejected, it is cleared and a warning is logged. If it is
                // accepted and differs on a final update, the evidence becomes "model_returned".
                if (!string.IsNullOrWhiteSpace(parsed.FinalOriginal))
                {
                    string? modelOriginal = TranslationOutputParser.ValidateFinalOriginal(
                        segment.Text,
                        parsed.FinalOriginal,
                        request.MatchedTerms);
                    if (string.IsNullOrWhiteSpace(modelOriginal))
                    {
                        DiagnosticLog.Warning(
                            "translation",
                            $"LLM原文纠正未通过候选校验，已回退本地处理文本；片段={segment.Id}");
                        parsed = parsed with { FinalOriginal = "" };
                    }
                    else
                    {
                        parsed = parsed with { FinalOriginal = modelOriginal };
                        if (update.IsFinal && !string.Equals(
                                modelOriginal,
                                segment.Text,
                                StringComparison.Ordinal))
                            correctionEvidence = "model_returned";
                    }
                }
                // A parse warning on a final update without a complete translation throws
                // InvalidResponse, which the catch below turns into a failed update. Otherwise
                // only a warning is logged.
                if (parsed.ParseWarning)
                {
                    if (!parsed.TranslationComplete && update.IsFinal)
                        throw new TranslationProviderException(
                            TranslationError.InvalidResponse,
                            "译文与注音边界无效，无法确认完整译文。");
                    DiagnosticLog.Warning(
                        "translation",
                        $"注音校验未通过；仅保留已分离的译文；片段={segment.Id}");
                }
                // Each update is rebound to this segment's identity. Screen chat keeps the
                // captured text as the source; a final update with a validated original uses that
                // original; otherwise the provider's source text stays.
                TranslationUpdate translated = update with
                {
                    SegmentId = segment.Id,
                    SourceRevision = segment.Revision,
                    IsSourceFinal = segment.IsFinal,
                    SourceText = segment.AudioSource == AudioSourceKind.ScreenChat
                        ? segment.Text
                        : update.IsFinal && !string.IsNullOrWhiteSpace(parsed.FinalOriginal)
                            ? parsed.FinalOriginal
                            : update.SourceText,
                    Direction = direction,
                    SessionId = sessionId,
                    RecordId = recordId,
                    AudioSource = segment.AudioSource,
                    TranslatedText = parsed.Translation,
                    PronunciationText = parsed.Pronunciation,
                    SpeechText = parsed.SpeechText,
                    TranslationReadyForSpeech = update.TranslationReadyForSpeech == true
                        && (!parsed.ParseWarning || parsed.TranslationComplete),
                    InteractionClock = segment.InteractionClock
                };
                // Evidence is "none" when the source is blank or equal to the segment text. It is
                // "unknown" when the source differs without a validated model correction.
                emittedCorrectionEvidence = string.IsNullOrWhiteSpace(translated.SourceText)
                    || string.Equals(
                        translated.SourceText,
                        segment.Text,
                        StringComparison.Ordinal)
                    ? "none"
                    : correctionEvidence == "none"
                        ? "unknown"
                        : correctionEvidence;
                // Runs on the first non-empty translation only. It records first-visible timings
                // and, for teammate audio finals, saves the first-translation latency on a
                // discarded task.
                if (!saved && !string.IsNullOrWhiteSpace(translated.TranslatedText))
                {
                    saved = true;
                    firstVisibleMs = timingClock?.ElapsedMilliseconds;
                    firstVisibleLatencyMs = Math.Max(
                        0,
                        (long)translated.Latency.TotalMilliseconds);
                    if (!isPreview
                        && direction == TranslationDirection.TeammateToChinese
                        && segment.AudioSource != AudioSourceKind.ScreenChat
                        && segment.InteractionClock?.CaptureFirstTranslation() is { } firstTranslationMs)
                        _ = SaveInteractionLatencyAsync(
                            sessionId,
                            segment.Id,
                            segment.Revision,
                            firstTranslationMs);
                }
                // Each phase time is kept from its first occurrence only.
                if (translated.IsSuccess && translated.TranslationReadyForSpeech == true)
                    readyForSpeechMs ??= timingClock?.ElapsedMilliseconds;
                if (translated.IsSuccess && translated.IsFinal)
                    completeMs ??= timingClock?.ElapsedMilliseconds;
                // Early teammate work routes updates through its callback instead of the public
                // event.
                if (onEarlyUpdate is not null)
                    onEarlyUpdate(translated);
                else
                    TranslationUpdated?.Invoke(translated);
                TranslationTelemetryChanged?.Invoke(new TranslationTelemetry(
                    translated.Provider,
                    translated.IsFinal ? TranslationStage.Completed
                        : isPreview ? TranslationStage.Preview
                        : TranslationStage.Final,
                    TranslationProviderFactory.ModelName("AlibabaBailian", lane.ModelId),
                    (long)translated.Latency.TotalMilliseconds));
                emittedUpdate = translated;
            }
            if (emittedUpdate is not null)
            {
                // For finals, the facts are stored under the live key for ProcessPendingAsync to
                // take. Concept ids are deduplicated with blanks removed, and ambiguous entries
                // are formatted as concept, form and source text, joined with the skipped rule
                // ids.
                if (!isPreview)
                    translationTraceFacts[ChatRecordIdentity.LiveKey(
                        sessionId, segment.Id)] = new TranslationTraceFacts(
                        traceRequest.ModelId,
                        traceRequest.ComposedPrompt?.OutputContract
                            ?? "plain-translation-only",
                        traceRequest.MatchedTerms?.Select(term => term.ConceptId)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Distinct(StringComparer.Ordinal)
                            .ToArray() ?? [],
                        traceRequest.MatchedTerms?.Where(term => term.SourceIsAmbiguousMisrecognition)
                            .Select(term => $"{term.ConceptId}:{term.SourceFormId}:{term.SourceText}")
                            .Concat(segment.SkippedAmbiguousRuleIds)
                            .Distinct(StringComparer.Ordinal)
                            .ToArray() ?? [],
                        firstVisibleLatencyMs,
                        Math.Max(0, (long)emittedUpdate.Latency.TotalMilliseconds),
                        emittedUpdate.RequestSnapshot,
                        emittedCorrectionEvidence,
                        segment.InteractionClock?.FirstTranslationMs,
                        emittedUpdate.TranslationReadyForSpeech,
                        emittedUpdate.PronunciationText);
                // The returned latency becomes the first-visible latency when it is positive. For
                // example, first text at 420ms and completion at 1900ms return 420ms.
                return firstVisibleLatencyMs > 0
                    ? emittedUpdate with
                    {
                        Latency = TimeSpan.FromMilliseconds(firstVisibleLatencyMs)
                    }
                    : emittedUpdate;
            }
            // If the stream ended without any update, partial facts are kept and null is returned.
            SavePartialTraceFacts();
            return null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SavePartialTraceFacts();
            return null;
        }
        catch (Exception exception)
        {
            // The error is taken from a provider exception when present, otherwise Network for
            // HTTP failures and Provider for anything else. The failed update is published only
            // for current final revisions, while telemetry and the log are always written.
            SavePartialTraceFacts();
            TranslationProviderException? providerException =
                exception as TranslationProviderException;
            TranslationError error = providerException?.Error
                ?? (exception is HttpRequestException
                    ? TranslationError.Network
                    : TranslationError.Provider);
            var failed = new TranslationUpdate(
                segment.Id,
                segment.Revision,
                segment.Text,
                "",
                "AlibabaBailian",
                true,
                segment.IsFinal,
                direction,
                requestClock?.Elapsed ?? TimeSpan.Zero,
                error,
                exception.Message,
                sessionId,
                recordId,
                "",
                "",
                traceRequest?.ModelId ?? lane.ModelId,
                null,
                0,
                0,
                0,
                0,
                0,
                false,
                availableSnapshot,
                segment.AudioSource,
                null);
            // 提前请求的旧候选不能刷新当前修订，也不制作失败诊断。
            if (!isPreview && IsCurrentFinalRevision(
                    sessionId,
                    segment.Id,
                    segment.Revision))
                TranslationUpdated?.Invoke(failed);
            TranslationTelemetryChanged?.Invoke(new TranslationTelemetry(
                settings.ApiName,
                TranslationStage.Error,
                TranslationProviderFactory.ModelName("AlibabaBailian", lane.ModelId),
                requestClock?.ElapsedMilliseconds ?? 0,
                exception.Message));
            DiagnosticLog.Error(
                "translation",
                $"翻译失败；片段={segment.Id}；方向={direction}；" +
                $"预览={isPreview}；服务=AlibabaBailian",
                exception);
            return failed;
        }
        finally
        {
            // The timing line uses "unobserved" for phases that never happened; all values are
            // measured from the start of this call.
            if (timingClock is not null)
                DiagnosticLog.Info(
                    "translation-timing",
                    $"片段={segment.Id}；修订={segment.Revision}；排队={queueMs}ms；" +
                    $"提示词就绪={FormatObservedMs(promptReadyMs)}；发出请求={FormatObservedMs(dispatchMs)}；原始首段={FormatObservedMs(firstDeltaMs)}；" +
                    $"译文首字={FormatObservedMs(firstVisibleMs)}；可朗读={FormatObservedMs(readyForSpeechMs)}；翻译完成={FormatObservedMs(completeMs)}；" +
                    $"请求次数={dispatchCount}；上下文条数={traceRequest?.ComposedPrompt?.ContextIds.Count ?? 0}；" +
                    "计时基准=获得翻译槽；单位=ms");
        }

        // Applies only to final translations whose request was built and whose revision is still
        // current. The completion time comes from the request clock and the evidence is always
        // "none".
        void SavePartialTraceFacts()
        {
            if (isPreview || traceRequest is null ||
                !IsCurrentFinalRevision(sessionId, segment.Id, segment.Revision))
                return;
            translationTraceFacts[ChatRecordIdentity.LiveKey(sessionId, segment.Id)] =
                new TranslationTraceFacts(
                    traceRequest.ModelId,
                    traceRequest.ComposedPrompt?.OutputContract
                        ?? "plain-translation-only",
                    traceRequest.MatchedTerms?.Select(term => term.ConceptId)
                        .Distinct()
                        .ToArray() ?? [],
                    traceRequest.MatchedTerms?.Where(term => term.SourceIsAmbiguousMisrecognition)
                        .Select(term => $"{term.ConceptId}:{term.SourceFormId}:{term.SourceText}")
                        .Concat(segment.SkippedAmbiguousRuleIds)
                        .Distinct()
                        .ToArray() ?? segment.SkippedAmbiguousRuleIds,
                    firstVisibleLatencyMs,
                    requestClock?.ElapsedMilliseconds ?? 0,
                    availableSnapshot,
                    "none");
        }
    }

    /// <summary>
    /// Compares primary language subtags case-insensitively, and "auto" never matches. For example,
    /// "en-US" and "EN" match, while "auto" and "en" do not.
    /// </summary>
    private static bool LanguagesMatch(string first, string second)
    {
        static string Root(string value) => value.Split('-', 2)[0].ToLowerInvariant();
        if (first.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
            second.Equals("auto", StringComparison.OrdinalIgnoreCase)) return false;
        return Root(first) == Root(second);
    }

    private CaptionSegment[] GetContextSnapshot(RecognitionChannel channel)
    {
        // Returns a copy taken under the queue lock, so callers can enumerate it while the queue
        // changes.
        Queue<CaptionSegment> queue = channel == RecognitionChannel.Self ? selfContext : teammateContext;
        lock (queue) return queue.ToArray();
    }

    /// <summary>
    /// Re-adding an id moves it to the end instead of duplicating it. The queue is then trimmed to
    /// the five newest segments.
    /// </summary>
    private void AddContext(RecognitionChannel channel, CaptionSegment segment)
    {
        Queue<CaptionSegment> queue = channel == RecognitionChannel.Self ? selfContext : teammateContext;
        lock (queue)
        {
            CaptionSegment[] retained = queue
                .Where(item => !string.Equals(item.Id, segment.Id, StringComparison.Ordinal))
                .ToArray();
            queue.Clear();
            foreach (CaptionSegment item in retained) queue.Enqueue(item);
            queue.Enqueue(segment);
            while (queue.Count > 5) queue.Dequeue();
        }
    }

    /// <summary>
    /// Segments are records, so the queue is rebuilt in order, with TranslatedText replaced on the
    /// matching ids.
    /// </summary>
    private void UpdateContextTranslation(
        RecognitionChannel channel,
        string segmentId,
        string translatedText)
    {
        Queue<CaptionSegment> queue = channel == RecognitionChannel.Self ? selfContext : teammateContext;
        lock (queue)
        {
            CaptionSegment[] items = queue.ToArray();
            queue.Clear();
            foreach (var item in items)
                queue.Enqueue(item.Id == segmentId ? item with { TranslatedText = translatedText } : item);
        }
    }

    /// <summary>
    /// Rebuilds the queue without the given id while keeping the order of the rest.
    /// </summary>
    private void RemoveContextSegment(RecognitionChannel channel, string segmentId)
    {
        Queue<CaptionSegment> queue = channel == RecognitionChannel.Self ? selfContext : teammateContext;
        lock (queue)
        {
            CaptionSegment[] retained = queue
                .Where(item => !string.Equals(item.Id, segmentId, StringComparison.Ordinal))
                .ToArray();
            queue.Clear();
            foreach (CaptionSegment item in retained) queue.Enqueue(item);
        }
    }

    /// <summary>
    /// One provider is cached per channel and reused while its name matches. A mismatch disposes
    /// the old provider before creating a new one, all under providerSync.
    /// </summary>
    private ITranslationProvider GetProvider(
        RecognitionChannel channel,
        string name,
        string modelRoot)
    {
        ProviderSlot slot = channel == RecognitionChannel.Self
            ? selfProvider
            : teammateProvider;
        lock (providerSync)
        {
            if (slot.Provider is not null &&
                string.Equals(slot.Name, name, StringComparison.Ordinal))
                return slot.Provider;
            DisposeProvider(slot);
            slot.Provider = customProviderFactory?.Invoke(channel)
                ?? TranslationProviderFactory.Create(name, modelRoot);
            slot.Name = name;
            return slot.Provider;
        }
    }

    private static void DisposeProvider(ProviderSlot slot)
    {
        // IAsyncDisposable is checked first and waited on synchronously. The slot is cleared even
        // when the provider implements neither interface.
        switch (slot.Provider)
        {
            case IAsyncDisposable asyncDisposable:
                asyncDisposable
                    .DisposeAsync()
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
                break;
            case IDisposable disposable:
                disposable.Dispose();
                break;
        }
        slot.Provider = null;
        slot.Name = "";
    }

    public async ValueTask DisposeAsync()
    {
        // Previews and early work stop first, and the service token is cancelled before waiting,
        // so running final translations unwind quickly.
        CancelAllPreviews();
        cancellation.Cancel();
        Task[] activeTasks;
        lock (activeTranslationSync)
            activeTasks = activeTranslations.Select(item => item.Completion).ToArray();
        // Cancellation exceptions from the awaited tasks are ignored; any other exception
        // propagates and skips the remaining cleanup.
        try { await Task.WhenAll(activeTasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // The session is ended only after active translations have finished, so their history
        // writes complete first.
        await EndSessionAsync().ConfigureAwait(false);
        lock (providerSync)
        {
            DisposeProvider(teammateProvider);
            DisposeProvider(selfProvider);
        }
        await history.DisposeAsync().ConfigureAwait(false);
        cancellation.Dispose();
        sessionGate.Dispose();
        translationSlots.Dispose();
    }

    /// <summary>等待已提交判词的翻译完成，不取消翻译。</summary>
    public async Task DrainFinalTranslationsAsync()
    {
        // Only the tasks registered at this moment are awaited; translations submitted afterwards
        // are not.
        Task[] activeTasks;
        lock (activeTranslationSync)
            activeTasks = activeTranslations.Select(item => item.Completion).ToArray();
        await Task.WhenAll(activeTasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Tracks a teammate sentence's interim revisions, and starts TranslateAheadAsync once the
    /// sentence is eligible and no request has been built yet.
    /// </summary>
    private void ObserveEarlyTeammateRevision(CaptionSegment segment, bool eligible)
    {
        if (segment.Speaker != SpeakerRole.Teammate || segment.TeammateEarlyTranslationReady is null)
            return;
        string key = ChatRecordIdentity.LiveKey(segment.SessionId, segment.Id);
        // An ineligible revision never creates new tracking state.
        if (!eligible && !earlyTeammate.ContainsKey(key)) return;
        EarlyTeammateSentence sentence = earlyTeammate.GetOrAdd(
            key, _ => new EarlyTeammateSentence(segment));
        lock (sentence.Sync)
        {
            // Once a final has been received or accepted, the entry is removed, but only if it
            // still maps to this same instance.
            if (sentence.FinalReceived || finalized.ContainsKey(key))
            {
                earlyTeammate.TryRemove(new KeyValuePair<string, EarlyTeammateSentence>(key, sentence));
                return;
            }
            if (segment.Revision < sentence.Latest.Revision) return;
            // Stability counter. Changed text resets it to 1, and the same text with a later
            // EndedAt increments it. For example, revision 1 "hi there" gives 1, and revision 2
            // with the same text ending later gives 2, which meets the threshold in
            // TranslateAheadAsync. Older revisions are ignored.
            if (segment.Revision > sentence.Latest.Revision)
            {
                if (segment.Text != sentence.Latest.Text)
                    sentence.MatchingAudioRevisions = 1;
                else if (segment.EndedAt > sentence.Latest.EndedAt)
                    sentence.MatchingAudioRevisions++;
            }
            sentence.Latest = segment;
            sentence.Eligible = eligible;
            // Work starts only if no request exists, the previous work has finished, the sentence
            // is eligible and recognition is still alive. The disconnect registration ends the
            // sentence when the recognition lifetime is cancelled.
            if (sentence.Request is null && sentence.Work.IsCompleted && eligible &&
                !segment.TeammateRecognitionLifetime.IsCancellationRequested)
            {
                sentence.DisconnectRegistration.Unregister();
                sentence.DisconnectRegistration = segment.TeammateRecognitionLifetime.Register(
                    () => EndEarlyTeammateSentence(key, sentence));
                sentence.Work = Task.Run(() => TranslateAheadAsync(sentence));
            }
        }
    }

    private EarlyTeammateSentence? TakeEarlyTeammateSentence(string key)
    {
        // Marks the sentence final-received so that later revisions and progress stop. It is
        // returned only if an early request was actually built.
        if (!earlyTeammate.TryRemove(key, out EarlyTeammateSentence? sentence)) return null;
        lock (sentence.Sync)
        {
            sentence.FinalReceived = true;
            sentence.DisconnectRegistration.Unregister();
            return sentence.Request is null ? null : sentence;
        }
    }

    private void CancelEarlyTeammateTranslations()
    {
        // Enumerating a ConcurrentDictionary while entries are removed is allowed.
        foreach ((string key, EarlyTeammateSentence sentence) in earlyTeammate)
            EndEarlyTeammateSentence(key, sentence);
    }

    private void EndEarlyTeammateSentence(string key, EarlyTeammateSentence sentence)
    {
        // Removal matches the value too, so a newer sentence stored under the same key is not
        // ended by mistake.
        if (!earlyTeammate.TryRemove(
                new KeyValuePair<string, EarlyTeammateSentence>(key, sentence)))
            return;
        lock (sentence.Sync)
        {
            sentence.FinalReceived = true;
            sentence.DisconnectRegistration.Unregister();
            sentence.ActiveCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Polls every 10ms until the sentence has at least two matching revisions and the readiness
    /// callback returns true. It then takes a slot only if one is free, builds the request, and
    /// checks again that nothing changed. The request timeout is clamped to 1–120 seconds, so 300
    /// becomes 120. The translation runs in preview mode with term repair disabled.
    /// </summary>
    private async Task<TranslationUpdate?> TranslateAheadAsync(
        EarlyTeammateSentence sentence)
    {
        bool slotTaken = false;
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation.Token);
        CancellationToken token = requestCancellation.Token;
        lock (sentence.Sync) sentence.ActiveCancellation = requestCancellation;
        try
        {
            CaptionSegment candidate;
            while (true)
            {
                lock (sentence.Sync)
                {
                    if (sentence.FinalReceived || !sentence.Eligible) return null;
                    candidate = sentence.Latest;
                    if (sentence.MatchingAudioRevisions >= 2 &&
                        candidate.TeammateEarlyTranslationReady?.Invoke() == true) break;
                }
                await Task.Delay(10, token).ConfigureAwait(false);
            }
            // A zero-timeout wait fails immediately when all three slots are busy; early
            // translation is skipped and the final takes the normal path.
            if (!await translationSlots.WaitAsync(0, token).ConfigureAwait(false)) return null;
            slotTaken = true;
            TranslationRequest request = await BuildTeammateRequestAsync(candidate, token).ConfigureAwait(false);
            lock (sentence.Sync)
            {
                // A new revision, an ineligible sentence or a lost readiness signal during the
                // build discards the request before it is recorded.
                if (sentence.FinalReceived || !sentence.Eligible ||
                    candidate.Revision != sentence.Latest.Revision ||
                    candidate.TeammateEarlyTranslationReady?.Invoke() != true ||
                    token.IsCancellationRequested) return null;
                sentence.Request = request;
            }
            requestCancellation.CancelAfter(TimeSpan.FromSeconds(
                Math.Clamp(request.TimeoutSeconds, 1, 120)));
            long start = Stopwatch.GetTimestamp();
            var completed = await TranslateAndPublishAsync(
                candidate,
                isPreview: true,
                sessionId: candidate.SessionId,
                recordId: 0,
                token,
                null,
                0,
                request,
                update => PublishEarlyProgress(sentence, update),
                false).ConfigureAwait(false);
            // CompletedAfterMs becomes the LLM completion time in the facts when the final reuses
            // this result.
            sentence.CompletedAfterMs = (long)Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            return completed;
        }
        catch (OperationCanceledException)
        {
            // Cancellations, including those from EndEarlyTeammateSentence and from the timeout,
            // end quietly with null.
            return null;
        }
        catch (Exception exception)
        {
            DiagnosticLog.Warning(
                "translation-timing",
                $"队友提前翻译未完成；原因={exception.GetType().Name}");
            return null;
        }
        finally
        {
            lock (sentence.Sync) sentence.ActiveCancellation = null;
            if (slotTaken) translationSlots.Release();
        }
    }

    private void PublishEarlyProgress(EarlyTeammateSentence sentence,
        TranslationUpdate update)
    {
        // Failed updates are never forwarded as progress.
        if (!update.IsSuccess) return;
        lock (sentence.Sync)
        {
            sentence.LatestUpdate = update;
            // Once a final is attached, every successful update is forwarded to it.
            if (sentence.PublishFinalProgress is { } publish)
            {
                publish(update);
                return;
            }
            // Before a final arrives, progress is published as a non-final preview only while the
            // request text equals the latest text and recognition is still alive.
            if (sentence.FinalReceived || !sentence.Eligible ||
                sentence.Request?.SourceText != sentence.Latest.Text ||
                sentence.Latest.TeammateRecognitionLifetime.IsCancellationRequested) return;
            TranslationUpdated?.Invoke(update with
            {
                SourceRevision = sentence.Latest.Revision,
                IsFinal = false,
                IsSourceFinal = false
            });
        }
    }

    private async Task<TranslationUpdate?> TranslateFinalCaptionAsync(
        PendingCaption pending,
        CancellationToken token)
    {
        CaptionSegment segment = pending.Segment;
        TranslationRequest? request = null;
        if (pending.EarlyTranslation is { Request: not null } earlyBeforeFinal)
        {
            // The final request is built with the pending runtime so it can be compared with the
            // early request.
            request = await BuildTeammateRequestAsync(segment, token, pending.TranslationRuntime).ConfigureAwait(false);
            // Reuse requires the source text, languages, model options and prompts to match
            // exactly.
            if (CanReuseTeammateRequest(earlyBeforeFinal.Request!, request))
            {
                lock (earlyBeforeFinal.Sync)
                {
                    // Progress from the early work is forwarded as promoted, non-final updates
                    // only while this revision is current.
                    earlyBeforeFinal.PublishFinalProgress = update =>
                    {
                        if (!token.IsCancellationRequested &&
                            IsCurrentFinalRevision(
                                pending.SessionId,
                                segment.Id,
                                segment.Revision))
                            TranslationUpdated?.Invoke(Promote(update, pending) with { IsFinal = false });
                    };
                    // The latest progress seen before attachment is replayed, so subscribers catch
                    // up immediately.
                    if (earlyBeforeFinal.LatestUpdate is { } progress)
                        earlyBeforeFinal.PublishFinalProgress(progress);
                }
                // WaitAsync stops waiting when the token fires, but the early work itself keeps
                // running until its own token ends it.
                TranslationUpdate? result = await earlyBeforeFinal.Work.WaitAsync(
                    token).ConfigureAwait(false);
                // Only a successful final early result is promoted. Anything else falls through to
                // a normal translation.
                if (result is { IsFinal: true, IsSuccess: true })
                {
                    TranslationUpdate promoted = Promote(result, pending);
                    if (token.IsCancellationRequested ||
                        !IsCurrentFinalRevision(
                            pending.SessionId,
                            segment.Id,
                            segment.Revision))
                        return null;
                    if (segment.InteractionClock?.CaptureFirstTranslation() is { } firstTranslationMs)
                        _ = SaveInteractionLatencyAsync(
                            pending.SessionId,
                            segment.Id,
                            segment.Revision,
                            firstTranslationMs);
                    // Facts for a reused result take the first-response time from the result's
                    // latency and the completion time from CompletedAfterMs.
                    translationTraceFacts[promoted.LiveKey] = new TranslationTraceFacts(
                        request.ModelId,
                        request.ComposedPrompt?.OutputContract
                            ?? "plain-translation-only",
                        request.MatchedTerms?.Select(term => term.ConceptId)
                            .Distinct()
                            .ToArray() ?? [],
                        segment.SkippedAmbiguousRuleIds,
                        (long)result.Latency.TotalMilliseconds,
                        earlyBeforeFinal.CompletedAfterMs,
                        result.RequestSnapshot,
                        promoted.SourceText == segment.Text ? "none" : "model_returned");
                    TranslationUpdated?.Invoke(promoted);
                    return promoted;
                }
            }
        }
        // Fallback path. A request built for the reuse check is passed on, queue time is measured
        // from EnqueuedAt, and term repair is disabled whenever an early translation existed.
        return await TranslateAndPublishAsync(
            segment,
            isPreview: false,
            pending.SessionId,
            pending.Record.Id,
            token,
            pending.TranslationRuntime,
            (long)Stopwatch.GetElapsedTime(pending.EnqueuedAt).TotalMilliseconds,
            request,
            allowTermRepair: pending.EarlyTranslation is null).ConfigureAwait(false);
    }

    /// <summary>
    /// Always builds a non-preview teammate-to-Chinese request using the current teammate context
    /// snapshot.
    /// </summary>
    private Task<TranslationRequest> BuildTeammateRequestAsync(
        CaptionSegment segment,
        CancellationToken token,
        ClientTranslationRuntime? runtime = null) =>
        TranslationRequestBuilder.BuildAsync(
            getSettings() ?? new Setting(),
            glossary,
            segment,
            GetContextSnapshot(RecognitionChannel.Teammate),
            TranslationDirection.TeammateToChinese,
            token,
            false,
            runtime ?? ResolveRequestRuntime(segment),
            lockedTranslationEntries);

    /// <summary>
    /// Field-by-field equality. Context or glossary differences matter only through the composed
    /// prompts they produce.
    /// </summary>
    internal static bool CanReuseTeammateRequest(
        TranslationRequest earlier,
        TranslationRequest final) =>
        earlier.SourceText == final.SourceText &&
        earlier.SourceLanguage == final.SourceLanguage &&
        earlier.TargetLanguage == final.TargetLanguage &&
        earlier.ModelId == final.ModelId &&
        earlier.EnableThinking == final.EnableThinking &&
        earlier.Temperature == final.Temperature &&
        earlier.StreamResponse == final.StreamResponse &&
        earlier.ComposedPrompt?.SystemPrompt == final.ComposedPrompt?.SystemPrompt &&
        earlier.ComposedPrompt?.UserPrompt == final.ComposedPrompt?.UserPrompt &&
        earlier.ComposedPrompt?.OutputContract == final.ComposedPrompt?.OutputContract &&
        earlier.ComposedPrompt?.PronunciationMode ==
            final.ComposedPrompt?.PronunciationMode;

    /// <summary>
    /// Rebinds an early update to the stored record id and the accepted final revision, and marks
    /// its source as final.
    /// </summary>
    private static TranslationUpdate Promote(
        TranslationUpdate update,
        PendingCaption pending) => update with
        {
            RecordId = pending.Record.Id,
            SourceRevision = pending.Segment.Revision,
            IsSourceFinal = true,
            InteractionClock = pending.Segment.InteractionClock
        };

    private static string FormatObservedMs(long? value) => value?.ToString() ?? "unobserved";

    /// <summary>
    /// All members are read and written under Sync. LastStartedAt starts at MinValue, so the first
    /// request is not throttled.
    /// </summary>
    private sealed class PreviewSlot
    {
        public object Sync { get; } = new();
        public CaptionSegment? Latest { get; set; }
        public long Version { get; set; }
        public DateTimeOffset LastStartedAt { get; set; } = DateTimeOffset.MinValue;
        public bool Completed { get; set; }
        public CancellationTokenSource? ActiveRequest { get; set; }
        public Task? Pump { get; set; }
    }

    private sealed class ProviderSlot
    {
        public ITranslationProvider? Provider { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Everything one final translation needs. EnqueuedAt is a Stopwatch timestamp.
    /// </summary>
    private sealed record PendingCaption(
        string SessionId,
        CaptionSegment Segment,
        ChatRecord Record,
        ClientTranslationRuntime? TranslationRuntime,
        long EnqueuedAt,
        EarlyTeammateSentence? EarlyTranslation);

    private sealed class ActiveTranslation(
        long sequence,
        string liveKey,
        long sourceRevision,
        CancellationTokenSource cancellation)
    {
        /// <summary>
        /// 0 means no recorded reason, 1 superseded and 2 capacity; a later mark overwrites an
        /// earlier one.
        /// </summary>
        private int cancellationReason;

        public long Sequence { get; } = sequence;
        public string LiveKey { get; } = liveKey;
        public long SourceRevision { get; } = sourceRevision;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public bool WasSuperseded => Volatile.Read(ref cancellationReason) == 1;
        public bool WasCapacityCancelled => Volatile.Read(ref cancellationReason) == 2;
        public Task Completion { get; set; } = Task.CompletedTask;

        public void MarkSuperseded() => Volatile.Write(ref cancellationReason, 1);
        public void MarkCapacityCancelled() => Volatile.Write(ref cancellationReason, 2);
    }

    private sealed class EarlyTeammateSentence
    {
        /// <summary>
        /// All mutable fields are read and written under Sync.
        /// </summary>
        internal readonly object Sync = new();
        internal CaptionSegment Latest;
        internal bool Eligible = true;
        /// <summary>
        /// Starts at 1; TranslateAheadAsync waits until it reaches 2.
        /// </summary>
        internal int MatchingAudioRevisions = 1;
        internal bool FinalReceived;
        internal TranslationRequest? Request;
        internal TranslationUpdate? LatestUpdate;
        internal long CompletedAfterMs;
        internal Action<TranslationUpdate>? PublishFinalProgress;
        internal CancellationTokenRegistration DisconnectRegistration;
        internal CancellationTokenSource? ActiveCancellation;
        internal Task<TranslationUpdate?> Work;

        public EarlyTeammateSentence(CaptionSegment segment)
        {
            Latest = segment;
            // Work starts as a completed null task, so the first eligible revision can start a
            // translation.
            Work = Task.FromResult<TranslationUpdate?>(null);
        }
    }
}
