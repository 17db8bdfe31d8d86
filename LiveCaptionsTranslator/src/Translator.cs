/*
 * Builds and wires the app's static runtime. The static constructor loads settings, creates the
 * voice and screen-chat caption pipelines, the recognition controller, audio, hotkey and TTS
 * services, and subscribes them to each other. Recognized segments enter through
 * ProcessRecognizedSegmentAsync, where they are normalized against a glossary, reported for usage
 * and submitted to the voice pipeline. That pipeline's record and translation events then drive
 * the overlay store, the shared Caption object, usage reports and the clipboard and TTS side
 * effects of the user's own speech. A separate path runs on three long-lived loops: SyncLoop runs
 * a recognition engine that queues final text, TranslateLoop turns that text into translation
 * tasks, and DisplayLoop writes their output into Caption. Recognition session start and stop
 * switch the failure monitor, the warm-up cancellation lifetime and the per-session usage
 * de-duplication set.
 */
using System.Diagnostics;
using System.Windows;
using LiveCaptionsTranslator.apis;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using Wpf.Ui.Controls;

namespace LiveCaptionsTranslator
{
    /// <summary>
    /// Implements translation for captions
    /// </summary>
    public static class Translator
    {
        /// <summary>
        /// Assigned once in the static constructor, which runs before any member of this type is
        /// read, so outside code normally sees these services already built; the private setters
        /// keep that wiring fixed.
        /// </summary>
        public static LiveCaptionsTranslator.recognition.RecognitionController? RecognitionController { get; private set; }
        public static LiveCaptionsTranslator.pipeline.GameVoiceCaptionService? CaptionService { get; private set; }
        public static LiveCaptionsTranslator.audio.AudioLevelMonitorService? AudioLevelMonitor { get; private set; }
        public static LiveCaptionsTranslator.ocr.ChatOcrCoordinator? ChatOcr { get; private set; }
        public static LiveCaptionsTranslator.audio.AudioDeviceCatalog? AudioDevices { get; private set; }
        public static LiveCaptionsTranslator.audio.HeadsetReconnectService? HeadsetReconnect { get; private set; }
        public static LiveCaptionsTranslator.utils.GlobalInputHookService? GlobalInputHook { get; private set; }
        public static LiveCaptionsTranslator.tts.TtsCoordinator? TtsCoordinator { get; private set; }
        /// <summary>
        /// One store receives every structured source: recognition telemetry, prepared segments,
        /// chat-record changes, translation updates and TTS telemetry each call Apply on it.
        /// </summary>
        public static LiveCaptionsTranslator.models.OverlayStateStore OverlayState { get; } = new();
        /// <summary>
        /// Raised after every chat-record change that reaches OnChatRecordChanged and after each
        /// successful history write in Log and LogOnly; UI code uses it to refresh lists.
        /// </summary>
        public static event System.Action? TranslationLogged;
        public static event System.Action? RecognitionStatusChanged;
        public static event System.Action<LiveCaptionsTranslator.models.CaptionSegment>? RecognitionSegmentUpdated;
        public static event System.Action<LiveCaptionsTranslator.models.TranslationUpdate>? TranslationSegmentUpdated;
        public static event System.Action<LiveCaptionsTranslator.models.TranslationTelemetry>? TranslationTelemetryChanged;
        public static event System.Action<LiveCaptionsTranslator.models.TtsTelemetry>? TtsTelemetryChanged;
        /// <summary>
        /// Operation keys of translation usage already reported in the current recognition session;
        /// only the keys matter. TryAdd lets each key report once even across threads, and session
        /// start clears the set.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> reportedTranslationUsage = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds the last value raised by the voice pipeline's telemetry event, starting at Idle
        /// before any event arrives.
        /// </summary>
        public static LiveCaptionsTranslator.models.TranslationTelemetry CurrentTranslationTelemetry { get; private set; }
            = LiveCaptionsTranslator.models.TranslationTelemetry.Idle;
        /// <summary>
        /// Read live from the TTS coordinator on each access, with Idle as the fallback while none
        /// exists.
        /// </summary>
        public static LiveCaptionsTranslator.models.TtsTelemetry CurrentTtsTelemetry
            => TtsCoordinator?.CurrentTelemetry ?? LiveCaptionsTranslator.models.TtsTelemetry.Idle;

        private static Caption? caption = null;
        public static Caption? Caption => caption;
        private static Setting? setting = null;
        public static Setting? Setting => setting;

        /// <summary>
        /// Starts as the catalog's model list; the public setter lets callers replace the list
        /// without touching the catalog.
        /// </summary>
        public static IReadOnlyList<LiveCaptionsTranslator.translation.AlibabaLlmModelDescriptor> AvailableAlibabaLlmModels { get; set; } =
            LiveCaptionsTranslator.translation.AlibabaLlmModelCatalog.Models;

        /// <summary>
        /// Final recognized text from RunRecognitionEngine waiting for TranslateLoop; the
        /// concurrent queue lets the two loops run on different threads.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<string> pendingTextQueue = new();
        /// <summary>
        /// Holds queued translation tasks; DisplayLoop reads its Output tuple of the latest
        /// translated text and its choke flag.
        /// </summary>
        private static readonly LiveCaptionsTranslator.models.TranslationTaskQueue translationTaskQueue = new();
        /// <summary>
        /// Guards recognitionCancellation, which is written by SyncLoop and cancelled by
        /// RestartRecognition from other threads.
        /// </summary>
        private static readonly object recognitionLock = new();
        private static System.Threading.CancellationTokenSource? recognitionCancellation;
        /// <summary>
        /// One cancellation source per running recognition session. It is swapped atomically on
        /// session start and stop, and RefreshWarmupAfterNetworkChangeAsync compares it by
        /// reference to detect that its session was replaced.
        /// </summary>
        private static System.Threading.CancellationTokenSource? translationWarmupLifetime;
        /// <summary>
        /// Flag that is 0 when idle and 1 while a delayed network refresh is pending. Further
        /// network or resume events are dropped while it is 1.
        /// </summary>
        private static int networkWarmupQueued;
        private static string recognitionStatus = "识别已停止";
        public static string RecognitionStatus => recognitionStatus;
        /// <summary>
        /// When true, TranslateLoop writes only the source text to history, and DisplayLoop
        /// replaces the translated caption with a paused notice.
        /// </summary>
        public static bool LogOnlyFlag { get; set; } = false;

        private static readonly LiveCaptionsTranslator.translation.SelfTranslationClipboardService selfTranslationClipboard = new();
        private static readonly LiveCaptionsTranslator.glossary.RecognitionTextNormalizer recognitionTextNormalizer = new();
        private static readonly LiveCaptionsTranslator.feedback.CaptionAudioStore captionAudioStore = new();
        /// <summary>
        /// The callback discards the pause task, so the monitor is never blocked by stopping
        /// recognition or metering.
        /// </summary>
        private static readonly LiveCaptionsTranslator.commercial.CriticalServiceFailureMonitor criticalServiceFailureMonitor = new(
            reason => _ = PauseForCriticalServiceFailureAsync(reason));

        /// <summary>
        /// Order matters here: later handlers capture services created above them, for example the
        /// AudioDevices.Changed handler, which needs TtsCoordinator to be built first.
        /// </summary>
        static Translator()
        {
            caption = Caption.GetInstance();
            // Settings are changed in memory before any service reads them. RecognitionEnabled is
            // cleared here, and a Save in either branch below also writes that cleared value to
            // disk.
            setting = Setting.Load();
            // Recognition is a user decision. Startup restores translation providers and
            // diagnostics, but it never opens the microphone/system-audio capture path by itself.
            setting.RecognitionEnabled = false;
            if (LiveCaptionsTranslator.commercial.CommercialClient.Instance.Enabled)
            {
                // 商业公测只保留唯一实时识别模型，并隔离旧 OpenAI/火山引擎配置。
                // 这个隔离必须写入设置文件，而不能只存在于运行时：否则“字幕优化”会继续显示旧模型。
                setting.RecognitionEngine = "alibaba-streaming";
                setting.ApiName = "AlibabaBailian";
                setting.Save();
            }
            else if (setting.RecognitionEngine == "alibaba-streaming")
            {
                // 离线桌面版可以使用平台 ASR，但阿里百炼翻译器仍是写死的商业端点。
                // 恢复旧配置时必须同步翻译提供商；否则“字幕优化”会显示“平台实时字幕”，
                // 却通过已被商业网关拦截的 AlibabaBailian 发送离线翻译请求。
                setting.ApiName = "AlibabaBailian";
                setting.Save();
            }
            // The new pipeline never reads or writes the existing historical-caption database.
            CaptionService = new LiveCaptionsTranslator.pipeline.GameVoiceCaptionService(() => Setting);
            CaptionService.RecordChanged += OnChatRecordChanged;
            CaptionService.TranslationUpdated += OnTranslationUpdated;
            // Telemetry is stored first, then given to the failure monitor, then forwarded, so
            // event handlers reading CurrentTranslationTelemetry see the new value.
            CaptionService.TranslationTelemetryChanged += telemetry =>
            {
                CurrentTranslationTelemetry = telemetry;
                criticalServiceFailureMonitor.ObserveTranslation(telemetry);
                TranslationTelemetryChanged?.Invoke(telemetry);
            };
            // The controller hands every recognized segment, partial or final, to
            // ProcessRecognizedSegmentAsync.
            RecognitionController = new LiveCaptionsTranslator.recognition.RecognitionController(
                () => Setting,
                ProcessRecognizedSegmentAsync);
            // A second pipeline instance for screen-chat OCR. It shares OnChatRecordChanged but
            // subscribes its translation updates only to usage reporting, so OCR output never
            // reaches OnTranslationUpdated's caption or TTS handling.
            var ocrPipeline = new LiveCaptionsTranslator.pipeline.GameVoiceCaptionService(() => Setting);
            ocrPipeline.RecordChanged += OnChatRecordChanged;
            ocrPipeline.TranslationUpdated += update =>
            {
                _ = ReportTranslationUsageSafeAsync(update);
            };
            // The non-null settings object is passed directly; it is the same instance the Setting
            // property returns.
            ChatOcr = new LiveCaptionsTranslator.ocr.ChatOcrCoordinator(setting!, ocrPipeline);
            AudioDevices = new LiveCaptionsTranslator.audio.AudioDeviceCatalog(() => Setting);
            // Device enumeration starts without awaiting; Changed subscribers below are attached
            // right after and receive later updates.
            _ = AudioDevices.InitializeAsync();
            AudioLevelMonitor = new LiveCaptionsTranslator.audio.AudioLevelMonitorService(() => Setting);
            // Gesture bindings are resolved on each call, so hotkey edits in settings take effect
            // without rebuilding the hook; without settings no gestures are bound.
            GlobalInputHook = new LiveCaptionsTranslator.utils.GlobalInputHookService
            {
                ActionGestureProvider = () => Setting is null
                    ? []
                    : LiveCaptionsTranslator.utils.HotkeyActionResolver.EnabledBindings(Setting)
            };
            RecognitionController.AttachGlobalInputHook(GlobalInputHook);
            TtsCoordinator = new LiveCaptionsTranslator.tts.TtsCoordinator(() => Setting);
            // Device changes rebuild the TTS send output against the refreshed playback device
            // list.
            AudioDevices.Changed += () => _ = TtsCoordinator.RefreshSendSessionOutputAsync(AudioDevices.PlaybackDevices);
            LiveCaptionsTranslator.commercial.CommercialClient.Instance.MeteringActivated += TtsCoordinator.WakePersonalVoiceAuthorization;
            // A single property change can trigger both actions; for example, TtsEnabled both
            // wakes voice authorization and refreshes the send session.
            setting.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName is nameof(LiveCaptionsTranslator.models.Setting.TtsVoiceId)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsModelId)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsEnabled))
                {
                    TtsCoordinator.WakePersonalVoiceAuthorization();
                }
                var refreshesSendSession = change.PropertyName is
                    nameof(LiveCaptionsTranslator.models.Setting.TtsModelId)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsEnabled)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsVirtualInputDeviceId)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsVolume)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsSendShortcutEnabled)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsAutoSendToTeammates)
                    or nameof(LiveCaptionsTranslator.models.Setting.TtsRoomSendShortcutEnabled);
                if (refreshesSendSession)
                {
                    _ = TtsCoordinator.RefreshSendSessionOutputAsync();
                }
            };
            // On headset reconnect, the service re-runs the streaming playback refresh so audio
            // output follows the returning device.
            HeadsetReconnect = new LiveCaptionsTranslator.audio.HeadsetReconnectService(
                AudioDevices,
                () => Setting,
                () => TtsCoordinator.RefreshStreamingPlaybackAsync());
            // Rehydrate AudioGraph from durable settings. Without the app-level preview
            // session, no synthesis handler exists during a fresh startup.
            _ = TtsCoordinator.RefreshStreamingPlaybackAsync();
            // The overlay store is updated before subscribers hear about the change, matching the
            // order of the recognition telemetry handler.
            TtsCoordinator.TelemetryChanged += telemetry =>
            {
                OverlayState.Apply(telemetry);
                TtsTelemetryChanged?.Invoke(telemetry);
            };
            // The persistence task is discarded; UpdateTtsTraceSafeAsync logs its own I/O
            // failures.
            TtsCoordinator.ProcessingTraceUpdated += trace => _ = UpdateTtsTraceSafeAsync(trace);
            GlobalInputHook.GestureStateChanged += TtsCoordinator.OnGlobalGesture;
            // Session stop tears down in this order: failure monitor, warm-up lifetime, TTS
            // session, then the pipeline session. Start mirrors this and clears the usage
            // de-duplication set so keys from an earlier session cannot block new reports.
            RecognitionController.SessionStateChanged += running =>
            {
                if (!running)
                {
                    criticalServiceFailureMonitor.Stop();
                    // Swapping in null before cancelling ends both the warm-up task and any
                    // pending network refresh, because that refresh holds the same source.
                    StopTranslationWarmup(System.Threading.Interlocked.Exchange(ref translationWarmupLifetime, null));
                    _ = TtsCoordinator.EndRecognitionSessionAsync();
                    _ = CaptionService.EndSessionAsync();
                    return;
                }
                criticalServiceFailureMonitor.Start();
                reportedTranslationUsage.Clear();
                TtsCoordinator.BeginRecognitionSession();
                var versionedLifetime = new System.Threading.CancellationTokenSource();
                // Any lifetime left from an earlier start is cancelled and disposed, so only the
                // newest session's warm-up stays live.
                StopTranslationWarmup(System.Threading.Interlocked.Exchange(ref translationWarmupLifetime, versionedLifetime));
                var warmupToken = versionedLifetime.Token;
                // The token is also passed to Task.Run, so warm-up never starts if the session has
                // already stopped before it is scheduled.
                _ = Task.Run(() => LiveCaptionsTranslator.providers.CommercialDirectTranslationProvider
                    .WarmActiveConnectionsAsync(LiveCaptionsTranslator.commercial.CommercialClient.Instance, warmupToken), warmupToken);
                _ = CaptionService.StartSessionAsync();
            };
            // Recognition telemetry feeds the failure monitor and overlay, then sets the status
            // text before RecognitionStatusChanged is raised, so handlers read the new message.
            RecognitionController.TelemetryChanged += value =>
            {
                criticalServiceFailureMonitor.ObserveRecognition(value);
                OverlayState.Apply(value);
                recognitionStatus = value.Message;
                RecognitionStatusChanged?.Invoke();
            };
            // Address changes can drop pooled connections, so both the recognition pre-connection
            // and the translation connections are warmed again.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
                _ = RefreshWarmupAfterNetworkChangeAsync();
            Microsoft.Win32.SystemEvents.PowerModeChanged += (_, change) =>
            {
                // Only resume matters here; the forced send refresh (second argument true)
                // rebuilds audio output after sleep, then connections are rewarmed.
                if (change.Mode != Microsoft.Win32.PowerModes.Resume) return;
                _ = TtsCoordinator.RefreshSendSessionOutputAsync(null, true);
                _ = RefreshWarmupAfterNetworkChangeAsync();
            };
        }

        /// <summary>
        /// Debounced rewarm after a network or power change. It runs only while a session lifetime
        /// exists, waits 350 ms so a burst of events becomes one refresh, and gives up if the
        /// session stopped or was replaced during the wait.
        /// </summary>
        private static async Task RefreshWarmupAfterNetworkChangeAsync()
        {
            var lifetime = System.Threading.Volatile.Read(ref translationWarmupLifetime);
            // The exchange both tests and sets the flag, so of two concurrent callers only the one
            // that saw 0 continues; the finally block resets the flag.
            if (lifetime is null || System.Threading.Interlocked.Exchange(ref networkWarmupQueued, 1) != 0) return;
            try
            {
                var token = lifetime.Token;
                await Task.Delay(350, token);
                // A reference check: if the session restarted during the delay, the new session's
                // own warm-up already covers it.
                if (!ReferenceEquals(lifetime, System.Threading.Volatile.Read(ref translationWarmupLifetime))) return;
                await Task.WhenAll(
                    RecognitionController!.RefreshActiveAsrPreconnectionAsync(),
                    LiveCaptionsTranslator.providers.CommercialDirectTranslationProvider
                        .WarmActiveConnectionsAsync(LiveCaptionsTranslator.commercial.CommercialClient.Instance, token));
            }
            catch (OperationCanceledException)
            {
                // Superseded network-change events are expected and intentionally silent.
            }
            catch (ObjectDisposedException)
            {
                // Application shutdown may dispose clients while the delayed refresh is firing.
            }
            catch (Exception exception)
            {
                // Type-only logging avoids repeating arbitrary exception text.
                LiveCaptionsTranslator.utils.DiagnosticLog.Warning(
                    "recognition-runtime",
                    "重新预热连接失败；类型=" + exception.GetType().Name);
            }
            finally { System.Threading.Volatile.Write(ref networkWarmupQueued, 0); }
        }

        /// <summary>
        /// Null-tolerant helper; callers pass the value already removed from the field, so each
        /// source is cancelled and disposed exactly once.
        /// </summary>
        private static void StopTranslationWarmup(System.Threading.CancellationTokenSource? lifetime)
        {
            if (lifetime is null) return;
            lifetime.Cancel();
            lifetime.Dispose();
        }

        /// <summary>
        /// Triggered when the failure monitor reports a persistent service outage. The using block
        /// keeps the stop trace open until both recognition stop and metering stop have finished.
        /// </summary>
        private static async Task PauseForCriticalServiceFailureAsync(string reason)
        {
            using var stopTrace = LiveCaptionsTranslator.utils.RecognitionStopTrace.Begin(
                "critical_service_monitor",
                "service_unavailable_60s",
                "not_applicable");
            // Billing is stopped even if stopping recognition fails.
            LiveCaptionsTranslator.utils.DiagnosticLog.Warning(
                "recognition-runtime",
                "关键服务连续不可用60秒，已暂停识别与计费；服务=" + reason);
            // Metering stop sits in finally so it still runs if stopping recognition throws; that
            // exception then faults the discarded task.
            try { await RecognitionController!.StopRecognitionAsync(); }
            finally { await LiveCaptionsTranslator.commercial.CommercialClient.Instance.StopMeteringAsync(); }
        }

        /// <summary>
        /// Persists a TTS processing trace onto its chat record. For example, LiveKey
        /// "session:abc:segment:7" splits into "session:abc" and "7", giving session "abc" and
        /// segment "7". Because the split count is 2, only the first separator divides the key.
        /// </summary>
        private static async Task UpdateTtsTraceSafeAsync(LiveCaptionsTranslator.tts.TtsProcessingTraceUpdate trace)
        {
            // Only valid single segment keys with a known source revision are stored.
            var parts = trace.LiveKey.Split(":segment:", 2, StringSplitOptions.None);
            // Keys without the separator or with a blank half, and traces without a positive
            // source revision, cannot be matched to a record and are dropped.
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1])
                || trace.SourceRevision <= 0) return;
            try
            {
                var record = await CaptionService!.UpdateTtsTraceAsync(
                    parts[0].Replace("session:", "", StringComparison.Ordinal),
                    parts[1],
                    trace.SpeechText,
                    trace.GenerationMs,
                    trace.FirstPlaybackMs,
                    trace.SourceRevision,
                    requestSnapshots: trace.RequestSnapshots);
                // Interaction latency is written only when the trace measured key release to first
                // playback; the null argument leaves the other latency field untouched.
                if (trace.KeyReleaseToFirstPlaybackMs is { } interactionLatency)
                {
                    var updated = await CaptionService.UpdateInteractionLatencyAsync(
                        parts[0].Replace("session:", "", StringComparison.Ordinal),
                        parts[1],
                        trace.SourceRevision,
                        null,
                        interactionLatency);
                    // If the latency update finds no record, the record from the trace update is
                    // still used for notification.
                    record = updated ?? record;
                }
                // Listeners hear about the change only when a record was actually found and
                // updated.
                if (record is not null) CaptionService.NotifyRecordChanged(record);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // Only I/O and invalid-operation failures are caught and logged, by type name
                // only.
                LiveCaptionsTranslator.utils.DiagnosticLog.Warning(
                    "tts", "保存 TTS 处理链失败：" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Entry point for every recognized segment. It removes superseded segments, normalizes
        /// final text against the glossary, fills in session and language, then fans out to usage
        /// reporting, audio saving, TTS, the caption, the overlay and the pipeline. Partial
        /// segments skip normalization and usage reporting.
        /// </summary>
        private static async Task ProcessRecognizedSegmentAsync(CaptionSegment segment)
        {
            var text = NormalizeRecognitionText(segment.Text);
            string? sessionId = null;
            // Superseded segments are removed before the empty-text check below, so a replacement
            // that normalizes to blank still deletes the segments it replaces.
            if (segment.SupersededSegmentIds.Count > 0)
            {
                sessionId = string.IsNullOrWhiteSpace(segment.SessionId)
                    ? await CaptionService!.GetOrStartSessionIdAsync()
                    : segment.SessionId;
                await CaptionService!.RemoveSupersededSegmentsAsync(sessionId, segment.SupersededSegmentIds);
            }
            // These trace fields default to what the segment carried and are overwritten only by
            // final-segment normalization.
            var glossaryResourceVersion = segment.GlossaryResourceVersion;
            var glossaryResourceGameId = segment.GlossaryResourceGameId;
            var rawRecognitionText = segment.RawRecognitionText;
            var correctedRecognitionText = segment.CorrectedRecognitionText;
            var appliedNormalizationRuleIds = segment.AppliedNormalizationRuleIds;
            var skippedAmbiguousRuleIds = segment.SkippedAmbiguousRuleIds;
            if (segment.IsFinal && Setting is not null)
            {
                // Language falls back in two steps: a segment language wins; otherwise the self
                // lane resolves from SourceLanguage and the teammate lane uses SourceLanguage as
                // is.
                var languageCode = string.IsNullOrWhiteSpace(segment.Language)
                    ? segment.Speaker == LiveCaptionsTranslator.models.SpeakerRole.Self
                        ? Setting.SelfRecognition.ResolveLanguage(Setting.SourceLanguage)
                        : Setting.SourceLanguage
                    : segment.Language;
                var lane = segment.Speaker == LiveCaptionsTranslator.models.SpeakerRole.Self
                    ? Setting.SelfRecognition
                    : Setting.TeammateRecognition;
                var clientCommercial = LiveCaptionsTranslator.commercial.CommercialClient.Instance;
                // The commercial resource is looked up per profile and language, and may be null
                // even in commercial mode.
                var commercialResource = clientCommercial.Enabled
                    ? clientCommercial.GetRecognitionResource(Setting.ActiveGlossaryProfile, languageCode)
                    : null;
                // In commercial mode, correction is on only if the resource has schema 3 or later
                // and deterministic correction enabled; a null resource or schema 2 turns it off.
                // Preferred-name normalization runs only outside commercial mode, and the number
                // display always comes from the lane.
                var normalization = new LiveCaptionsTranslator.models.RecognitionNormalizationOptions(
                    clientCommercial.Enabled
                        // Schema v3 separates deterministic correction from consumer
                        // display settings. Missing documents disable every correction.
                        ? commercialResource is { SchemaVersion: >= 3, DeterministicCorrectionEnabled: true }
                        : lane.MisrecognitionCorrectionEnabled,
                    !clientCommercial.Enabled && lane.PreferredNameNormalizationEnabled,
                    lane.ArabicNumberDisplay);
                LiveCaptionsTranslator.glossary.RecognitionNormalizationTrace finalTrace;
                // With a resource, the static normalizer uses the resource's converted entries and
                // the resource's version and game id replace the segment's.
                if (commercialResource is not null)
                {
                    // The commercial host has already selected the only supported
                    // frozen rule set. Replacing the local profile here would drop
                    // every rule that has no complete conversion example.
                    glossaryResourceVersion = commercialResource.ConfigVersion;
                    glossaryResourceGameId = commercialResource.GameId;
                    finalTrace = LiveCaptionsTranslator.glossary.RecognitionTextNormalizer.Normalize(
                        text,
                        LiveCaptionsTranslator.glossary.CommercialRecognitionEntryProvider.Convert(commercialResource),
                        languageCode,
                        normalization);
                }
                else
                {
                    // Without a resource, the instance normalizer reads the locally active
                    // glossary profile.
                    finalTrace = await recognitionTextNormalizer.NormalizeFinalAsync(
                        text, Setting.ActiveGlossaryProfile, languageCode, normalization);
                }
                // The display text becomes the number-normalized form, and the segment's trace
                // fields are replaced by the trace's raw, corrected and rule lists.
                text = finalTrace.NumberNormalizedText;
                rawRecognitionText = finalTrace.RawText;
                correctedRecognitionText = finalTrace.CorrectedText;
                appliedNormalizationRuleIds = finalTrace.AppliedRuleIds;
                skippedAmbiguousRuleIds = finalTrace.SkippedAmbiguousRuleIds;
                // Logs only when some rule was applied or skipped as ambiguous, so ordinary
                // sentences add no log lines.
                if (finalTrace.AppliedRuleIds.Count > 0 || finalTrace.SkippedAmbiguousRuleIds.Count > 0)
                {
                    DiagnosticLog.Info(
                        "recognition-normalization",
                        $"segment={segment.Id};game={glossaryResourceGameId};" +
                            $"resourceVersion={glossaryResourceVersion};" +
                            $"raw={finalTrace.RawText};corrected={finalTrace.CorrectedText};" +
                            $"applied={string.Join(',', finalTrace.AppliedRuleIds)};" +
                            $"skipped={string.Join(',', finalTrace.SkippedAmbiguousRuleIds)}");
                }
            }
            // A segment whose text is blank after normalization, or that arrives before Caption
            // exists, is not published anywhere.
            if (string.IsNullOrWhiteSpace(text) || Caption is null) return;
            // Reuses the session id already resolved for superseded removal so both steps use one
            // session.
            sessionId ??= string.IsNullOrWhiteSpace(segment.SessionId)
                ? await CaptionService!.GetOrStartSessionIdAsync()
                : segment.SessionId;
            // The source language is resolved from a copy holding the normalized text, so
            // detection sees what will be displayed and translated.
            var prepared = segment with
            {
                Text = text,
                SessionId = sessionId,
                GlossaryResourceVersion = glossaryResourceVersion,
                GlossaryResourceGameId = glossaryResourceGameId,
                RawRecognitionText = rawRecognitionText,
                CorrectedRecognitionText = correctedRecognitionText,
                AppliedNormalizationRuleIds = appliedNormalizationRuleIds,
                SkippedAmbiguousRuleIds = skippedAmbiguousRuleIds,
                Language = LiveCaptionsTranslator.utils.CaptionLanguagePolicy
                    .ResolveSourceLanguage(segment with { Text = text })
            };
            // ASR usage is reported only for final segments in commercial mode; the task is
            // discarded.
            if (prepared.IsFinal && LiveCaptionsTranslator.commercial.CommercialClient.Instance.Enabled)
                _ = ReportAsrUsageSafeAsync(prepared);
            // Audio is saved only for final segments that captured frames.
            if (prepared.IsFinal && prepared.CapturedAudioFrames.Count > 0)
                _ = SaveCaptionAudioSafeAsync(prepared);
            // The TTS coordinator sees every self segment, partial or final.
            if (prepared.Speaker == LiveCaptionsTranslator.models.SpeakerRole.Self)
                TtsCoordinator!.ObserveSelfRecognition(prepared);
            // Only teammate speech updates the shared original-caption fields; the user's own
            // speech never replaces them.
            if (segment.Speaker != LiveCaptionsTranslator.models.SpeakerRole.Self)
            {
                Caption.OriginalCaption = text;
                Caption.DisplayOriginalCaption = TextUtil.ShortenDisplaySentence(text, 220);
                Caption.OverlayOriginalCaption = text;
            }
            // The event and overlay update happen before the pipeline submit is awaited, so
            // display does not wait on storage.
            RecognitionSegmentUpdated?.Invoke(prepared);
            OverlayState.Apply(prepared);
            await CaptionService!.SubmitSegmentAsync(prepared);
        }

        /// <summary>
        /// Reports ASR usage for one final segment. If usage was already recorded elsewhere, it
        /// only runs the segment's attribution callback and sends nothing.
        /// </summary>
        private static async Task ReportAsrUsageSafeAsync(LiveCaptionsTranslator.models.CaptionSegment segment)
        {
            if (segment.CostUsageRecorded)
            {
                if (segment.CostUsageAttribution is { } storeUsage)
                    await storeUsage(segment.Id, segment.SessionId);
                return;
            }
            var laneName = segment.Speaker == LiveCaptionsTranslator.models.SpeakerRole.Self ? "self" : "teammate";
            var runtime = LiveCaptionsTranslator.commercial.CommercialClient.Instance.GetRecognitionRuntime(laneName);
            // Without a runtime model id for the lane, nothing is reported.
            if (runtime is null || string.IsNullOrWhiteSpace(runtime.ModelId)) return;
            // Captured duration is the rounded sum of frame durations; for example, frames of
            // 200.4 ms and 300.4 ms give 501.
            var capturedAudioMs = (long)Math.Round(segment.CapturedAudioFrames.Sum(frame => frame.Duration.TotalMilliseconds));
            // A positive billable duration from the segment wins; otherwise the captured duration
            // is used.
            var billableMs = segment.BillableAudioMilliseconds > 0
                ? segment.BillableAudioMilliseconds
                : capturedAudioMs;
            // Provider task time comes from the segment when positive; otherwise it equals the
            // captured duration only when the runtime transport is "recorded" (any letter case),
            // and 0 for other transports.
            var providerTaskMs = segment.ProviderTaskAudioMilliseconds > 0
                ? segment.ProviderTaskAudioMilliseconds
                : runtime.Transport.Equals("recorded", StringComparison.OrdinalIgnoreCase)
                    ? capturedAudioMs : 0;
            // All durations are clamped to non-negative. Usage counts as observed when token usage
            // was observed, or when provider task time is positive for any model other than the
            // one named id.
            var report = new LiveCaptionsTranslator.commercial.ClientUsageReport(
                "asr",
                string.IsNullOrWhiteSpace(segment.RecognitionModelId) ? runtime.ModelId : segment.RecognitionModelId,
                true,
                string.IsNullOrWhiteSpace(segment.ProviderRequestId) ? null : segment.ProviderRequestId,
                Math.Max(0, billableMs), Math.Max(0, providerTaskMs), 0, Math.Max(0, segment.RecognitionLatencyMs),
                null, LiveCaptionsTranslator.commercial.CommercialClient.Instance.ActiveRuntimeId, segment.Id, segment.SessionId, laneName,
                InputTokens: segment.TokenUsage.InputTokens, OutputTokens: segment.TokenUsage.OutputTokens,
                UsageObserved: segment.TokenUsage.Observed
                    || (runtime.ModelId != "qwen-audio-3.1-asr-flash" && providerTaskMs > 0),
                UsageEventId: segment.CostUsageEventId);
            await LiveCaptionsTranslator.commercial.CommercialClient.Instance.ReportUsageAsync(report);
        }

        /// <summary>
        /// Saves a final segment's captured audio. Every exception is caught and logged by type, so
        /// a failed save only costs that segment's audio.
        /// </summary>
        private static async Task SaveCaptionAudioSafeAsync(LiveCaptionsTranslator.models.CaptionSegment segment)
        {
            try { await captionAudioStore.SaveAsync(segment.SessionId, segment.Id, segment.CapturedAudioFrames); }
            catch (Exception exception)
            {
                // Feedback offers must never interrupt a commercial meeting or local translation.
                LiveCaptionsTranslator.utils.DiagnosticLog.Warning(
                    "caption-audio", "字幕语音本地保存失败；错误=" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Shared handler for both pipelines. The overlay store sees every change first, then
        /// routing depends on the audio source and the change kind.
        /// </summary>
        private static void OnChatRecordChanged(LiveCaptionsTranslator.models.ChatRecordChange change)
        {
            OverlayState.Apply(change);
            if (change.Record.AudioSource == "ScreenChat")
            {
                // The separate ChatOcrCoordinator owns this pipeline and its UI.
                // Do not mutate the voice-caption name/text board or playback path.
                TranslationLogged?.Invoke();
                return;
            }
            // Recognized and completed changes update the caption board; every other change kind
            // only raises TranslationLogged.
            if (change.Kind == LiveCaptionsTranslator.models.ChatRecordChangeKind.Recognized)
                OnChatRecordRecognized(change.Record);
            else if (change.Kind == LiveCaptionsTranslator.models.ChatRecordChangeKind.TranslationCompleted)
                OnChatRecordCompleted(change.Record);
            else TranslationLogged?.Invoke();
        }

        /// <summary>
        /// Teammate records show their source text at once; the translated line shows the source
        /// itself for passthrough records and a placeholder otherwise. Self records only raise the
        /// event.
        /// </summary>
        private static void OnChatRecordRecognized(LiveCaptionsTranslator.models.ChatRecord record)
        {
            if (Caption is null) return;
            if (record.Speaker == LiveCaptionsTranslator.models.ChatSpeaker.Teammate)
            {
                Caption.OriginalCaption = record.SourceText;
                Caption.DisplayOriginalCaption = TextUtil.ShortenDisplaySentence(record.SourceText, 220);
                Caption.OverlayOriginalCaption = record.SourceText;
                Caption.DisplayTranslatedCaption = record.TranslationStatus == LiveCaptionsTranslator.models.ChatTranslationStatus.ChinesePassthrough
                    ? record.SourceText
                    : "正在翻译……";
            }
            TranslationLogged?.Invoke();
        }

        /// <summary>
        /// Completed self records become a TranslationUpdate for clipboard and TTS and do not touch
        /// the caption. Teammate records fill the translated fields, and an empty translation falls
        /// back to the source text for passthrough or to the error message.
        /// </summary>
        private static void OnChatRecordCompleted(LiveCaptionsTranslator.models.ChatRecord record)
        {
            if (record.Speaker == LiveCaptionsTranslator.models.ChatSpeaker.Self)
            {
                var selfTranslationUpdate = CompletedSelfTranslationUpdate(record);
                if (selfTranslationUpdate is not null)
                    _ = HandleSelfTranslationSideEffectsAsync(selfTranslationUpdate);
                TranslationLogged?.Invoke();
                return;
            }
            if (Caption is null) return;
            Caption.TranslatedCaption = record.TranslatedText;
            Caption.DisplayTranslatedCaption = string.IsNullOrWhiteSpace(record.TranslatedText)
                ? record.TranslationStatus == LiveCaptionsTranslator.models.ChatTranslationStatus.ChinesePassthrough
                    ? record.SourceText
                    : record.ErrorMessage
                : TextUtil.ShortenDisplaySentence(record.TranslatedText, 220);
            Caption.OverlayCurrentTranslation = record.TranslatedText;
            TranslationLogged?.Invoke();
        }

        /// <summary>
        /// Returns null unless the record is the user's own, completed, non-blank and marked ready
        /// for speech. CostUsageRecorded is set on the result so ReportTranslationUsageSafeAsync
        /// skips it, and usage counters are zeroed.
        /// </summary>
        internal static LiveCaptionsTranslator.models.TranslationUpdate? CompletedSelfTranslationUpdate(
            LiveCaptionsTranslator.models.ChatRecord record)
        {
            // Only completed records that are ready for speech may be played or copied.
            if (record.Speaker != LiveCaptionsTranslator.models.ChatSpeaker.Self
                || record.TranslationStatus != LiveCaptionsTranslator.models.ChatTranslationStatus.Completed
                || string.IsNullOrWhiteSpace(record.TranslatedText)
                || record.ProcessingTrace?.TranslationReadyForSpeech != true)
            {
                return null;
            }

            return new LiveCaptionsTranslator.models.TranslationUpdate(
                record.SegmentId, record.Revision, record.SourceText, record.TranslatedText,
                record.TranslationProvider, true, true,
                LiveCaptionsTranslator.models.TranslationDirection.SelfToRoomLanguage,
                TimeSpan.FromMilliseconds(record.TranslationLatencyMs), LiveCaptionsTranslator.models.TranslationError.None,
                SessionId: record.SessionId, RecordId: record.Id,
                // Completed chat records carry the exact kana pronunciation text.
                // Never approximate it by translating the Chinese output again.
                PronunciationText: record.ProcessingTrace.PronunciationText,
                ProviderRequestId: "", InputCharacters: 0,
                OutputCharacters: 0, InputTokens: 0, OutputTokens: 0, CachedInputTokens: 0,
                UsageObserved: false, RequestSnapshot: null,
                AudioSource: LiveCaptionsTranslator.models.AudioSourceKind.Unknown)
            { CostUsageRecorded = true };
        }

        /// <summary>
        /// Handles translations from the voice pipeline: overlay and event first, then usage
        /// reporting for every update, then direction-specific handling.
        /// </summary>
        private static void OnTranslationUpdated(LiveCaptionsTranslator.models.TranslationUpdate update)
        {
            // Display and playback policies consume the same structured event.
            OverlayState.Apply(update);
            TranslationSegmentUpdated?.Invoke(update);
            _ = ReportTranslationUsageSafeAsync(update);
            // The user's own translations go to the clipboard and TTS and never overwrite the
            // teammate caption.
            if (update.Direction == LiveCaptionsTranslator.models.TranslationDirection.SelfToRoomLanguage)
            {
                _ = HandleSelfTranslationSideEffectsAsync(update);
                return;
            }
            if (Caption is null) return;
            // Partial translations are deliberately kept out of the old caption surface.
            if (!update.IsFinal) return;
            Caption.TranslatedCaption = update.TranslatedText;
            // An empty final translation shows the error message, or the placeholder when no error
            // is attached.
            Caption.DisplayTranslatedCaption = !string.IsNullOrWhiteSpace(update.TranslatedText)
                ? TextUtil.ShortenDisplaySentence(update.TranslatedText, 220)
                : update.ErrorMessage ?? "正在翻译……";
            Caption.OverlayCurrentTranslation = update.TranslatedText;
        }

        /// <summary>
        /// Reports translation usage at most once per operation. It skips pre-recorded or partial
        /// updates, non-commercial mode, updates with neither observed usage nor a request id or
        /// snapshot, and updates lacking a record id or session id.
        /// </summary>
        private static async Task ReportTranslationUsageSafeAsync(LiveCaptionsTranslator.models.TranslationUpdate update)
        {
            if (update.CostUsageRecorded || !LiveCaptionsTranslator.commercial.CommercialClient.Instance.Enabled
                || !update.IsFinal || !update.IsSourceFinal
                || (!update.UsageObserved && string.IsNullOrWhiteSpace(update.ProviderRequestId)
                    && update.RequestSnapshot is null)
                || update.RecordId <= 0 || string.IsNullOrWhiteSpace(update.SessionId)) return;
            // The runtime is looked up with the self or teammate lane before ScreenChat renames
            // the lane to "ocr", so OCR reports fall back to that direction's runtime model.
            var laneName = update.Direction == LiveCaptionsTranslator.models.TranslationDirection.SelfToRoomLanguage ? "self" : "teammate";
            var runtime = LiveCaptionsTranslator.commercial.CommercialClient.Instance.GetTranslationRuntime(laneName);
            if (update.AudioSource == LiveCaptionsTranslator.models.AudioSourceKind.ScreenChat) laneName = "ocr";
            // The update's own model wins; otherwise the runtime model is used, and with neither
            // the update is not reported.
            var modelId = !string.IsNullOrWhiteSpace(update.Model)
                ? update.Model : runtime?.ModelId ?? "";
            if (string.IsNullOrWhiteSpace(modelId)) return;
            // For example, LiveKey "k", source revision 3 and model "m" give "k:3:m", so a new
            // revision or model of the same segment reports separately.
            var operationKey = $"{update.LiveKey}:{update.SourceRevision}:{modelId}";
            // Operation identity is the key; do not retain source text or translated text.
            if (!reportedTranslationUsage.TryAdd(operationKey, 0)) return;
            if (!update.UsageObserved) DiagnosticLog.Warning("usage-report", $"翻译响应未提供usage；仅上报客户端观测字符和延迟；" +
                                                                            $"消息={update.SegmentId}；模型={modelId}");
            // Never estimate cost from character count; token fields are reported as observed.
            var report = new LiveCaptionsTranslator.commercial.ClientUsageReport(
                "translation", modelId,
                update.IsSuccess, update.ProviderRequestId,
                0, 0, Math.Max(0, update.InputCharacters + update.OutputCharacters),
                Math.Max(0, (long)update.Latency.TotalMilliseconds), null,
                LiveCaptionsTranslator.commercial.CommercialClient.Instance.ActiveRuntimeId, update.SegmentId, update.SessionId, laneName,
                InputCharacters: Math.Max(0, update.InputCharacters), OutputCharacters: Math.Max(0, update.OutputCharacters),
                InputTokens: Math.Max(0, update.InputTokens), OutputTokens: Math.Max(0, update.OutputTokens),
                CachedInputTokens: Math.Max(0, update.CachedInputTokens), UsageObserved: update.UsageObserved);
            await LiveCaptionsTranslator.commercial.CommercialClient.Instance.ReportUsageAsync(report);
        }

        /// <summary>
        /// Runs clipboard copy and TTS for one of the user's own translations; each side logs its
        /// own failures.
        /// </summary>
        private static async Task HandleSelfTranslationSideEffectsAsync(LiveCaptionsTranslator.models.TranslationUpdate update)
        {
            // Speech playback is the user-facing latency path. Clipboard work is intentionally
            // independent; a slow or exception-prone copy must never delay a safe TTS utterance.
            await RunIndependentSelfTranslationSideEffectsAsync(
                () => HandleSelfTranslationClipboardSafeAsync(update),
                () => HandleSelfTranslationTtsSafeAsync(update));
        }

        /// <summary>
        /// Both delegates are invoked before anything is awaited, so the TTS work is already
        /// running while the clipboard work proceeds. The returned task completes when both finish.
        /// </summary>
        internal static Task RunIndependentSelfTranslationSideEffectsAsync(
            Func<Task> clipboardAction, Func<Task> ttsAction)
        {
            ArgumentNullException.ThrowIfNull(clipboardAction);
            ArgumentNullException.ThrowIfNull(ttsAction);
            // Start before awaiting: neither playback entry may wait behind clipboard work.
            var clipboard = clipboardAction();
            var tts = ttsAction();
            return Task.WhenAll(clipboard, tts);
        }

        /// <summary>
        /// Copies only when settings exist. Cancellation is silent, and any other failure is logged
        /// without reaching the caller.
        /// </summary>
        private static async Task HandleSelfTranslationClipboardSafeAsync(LiveCaptionsTranslator.models.TranslationUpdate update)
        {
            if (Setting is null) return;
            try
            {
                await selfTranslationClipboard.CopyIfEligibleAsync(update, Setting);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("clipboard", "自动复制自己发言译文失败。", exception);
            }
        }

        /// <summary>
        /// Hands the update to the TTS coordinator; non-cancellation failures are logged so the
        /// discarded task never faults.
        /// </summary>
        private static async Task HandleSelfTranslationTtsSafeAsync(LiveCaptionsTranslator.models.TranslationUpdate update)
        {
            try
            {
                await TtsCoordinator!.HandleTranslationUpdateAsync(update);
            }
            catch (OperationCanceledException)
            {
                // Expected when the session ends; never let it become an unhandled task fault.
            }
            catch (Exception exception)
            {
                DiagnosticLog.Error("tts", "最终译文触发TTS失败。", exception);
            }
        }

        /// <summary>
        /// Keeps one isolated recognition worker alive across setting changes.
        /// Cancellation only interrupts the active session; the outer loop then
        /// restarts it with the current engine/model selection.
        /// </summary>
        public static void SyncLoop()
        {
            // While recognition is disabled or settings are missing, the loop polls every 500 ms
            // and keeps the status at the paused message.
            while (true)
            {
                if (Setting is null || !Setting.RecognitionEnabled)
                {
                    SetRecognitionStatus("语音识别已暂停");
                    Thread.Sleep(500);
                    continue;
                }

                // Engine and model root are read once per run; a later settings change takes
                // effect only after the run is cancelled and the loop comes round again.
                var engineId = Setting.RecognitionEngine;
                var modelRoot = Setting.ModelRoot;

                // A fresh source per run, published under the lock so RestartRecognition always
                // cancels the run in progress.
                using var cancellation = new CancellationTokenSource();
                lock (recognitionLock)
                    recognitionCancellation = cancellation;

                try
                {
                    // Blocks this thread until the engine stream ends, is cancelled, or throws.
                    RunRecognitionEngine(engineId, modelRoot,
                        cancellation.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // Expected when the user changes engine/class/model or stops recognition.
                }
                catch (Exception exception)
                {
                    // A startup failure is shown in both the status and the translated caption,
                    // and the loop retries after the 800 ms pause below.
                    SetRecognitionStatus("识别启动失败：" + exception.Message);
                    if (Caption is not null)
                        Caption.DisplayTranslatedCaption = "识别启动失败：" + exception.Message;
                }
                finally
                {
                    lock (recognitionLock)
                    {
                        // The field is cleared only if it still holds this run's source, so a
                        // newer run's source is never wiped.
                        if (ReferenceEquals(recognitionCancellation, cancellation))
                            recognitionCancellation = null;
                    }
                }

                // Give a just-stopped native capture stream time to tear down before
                // any quick restart path probes a new capture backend.
                Thread.Sleep(800);
            }
        }

        /// <summary>
        /// Runs one engine with fixed parameters (standard VAD, Japanese, 400 ms sentence silence,
        /// 8000 ms maximum sentence) and copies its results into Caption. Final results are also
        /// queued for TranslateLoop.
        /// </summary>
        private static async Task RunRecognitionEngine(
            string engineId,
            string modelRoot,
            CancellationToken token)
        {
            await using var engine = LiveCaptionsTranslator.recognition.RecognitionEngineFactory.Create(
                engineId,
                modelRoot,
                vadSensitivity: "standard",
                language: RecognitionLanguage.Japanese,
                sentenceSilenceMs: 400,
                hotwords: null,
                maxSentenceDurationMs: 8000,
                alibabaOptions: null);

            // An unavailable engine throws, and SyncLoop turns that into the failure status.
            if (!engine.IsAvailable)
                throw new InvalidOperationException(
                    $"“{engine.Name}”不可用，请检查 D 盘模型和运行环境");

            SetRecognitionStatus("正在启动：" + engine.Name);

            // Do not select the capture device here. The engine decides whether
            // it uses the default input (WASAPI) or the selected loopback.

            await foreach (var segment in engine.RecognizeAsync(null, token))
            {
                // Stops between results as soon as a restart is requested, even if the engine
                // keeps yielding.
                token.ThrowIfCancellationRequested();

                // Blank results after preprocessing are skipped, so they neither change the
                // caption nor reach the queue.
                var recognizedText = NormalizeRecognitionText(segment.Text);
                if (string.IsNullOrWhiteSpace(recognizedText))
                    continue;

                // Partial and final results both refresh the original-caption fields; only final
                // ones are queued, and nothing is queued while Caption is null.
                if (Caption is not null)
                {
                    SetRecognitionStatus("正在识别：" + engine.Name);

                    Caption.OriginalCaption = recognizedText;
                    Caption.DisplayOriginalCaption =
                        TextUtil.ShortenDisplaySentence(recognizedText, 220);
                    Caption.OverlayOriginalCaption = recognizedText;

                    if (segment.IsFinal)
                        pendingTextQueue.Enqueue(recognizedText);
                }
            }
        }

        /// <summary>
        /// Shared preprocessing used by both the segment path and the engine loop.
        /// </summary>
        private static string NormalizeRecognitionText(string text)
        {
            return RecognitionTextPreprocessor.Normalize(text);
        }

        /// <summary>
        /// Cancels the current engine run, if any; SyncLoop then starts a new one with the current
        /// settings after its 800 ms pause, or pauses if recognition is now disabled.
        /// </summary>
        public static void RestartRecognition()
        {
            lock (recognitionLock)
            {
                recognitionCancellation?.Cancel();
            }
        }

        /// <summary>
        /// Stores the status before raising RecognitionStatusChanged so handlers read the new
        /// value.
        /// </summary>
        private static void SetRecognitionStatus(string value)
        {
            recognitionStatus = value;
            RecognitionStatusChanged?.Invoke();
        }

        /// <summary>
        /// Develop thread for pushing caption text into translation queue.
        /// </summary>
        public static async Task TranslateLoop()
        {
            // Polls the pending queue every 40 ms on a blocking sleep, taking at most one text per
            // pass.
            while (true)
            {
                if (pendingTextQueue.TryDequeue(out var originalSnapshot))
                {
                    // With translation off, queued text is consumed and the translated fields are
                    // cleared instead of translated.
                    if (Setting is null || !Setting.TranslationEnabled)
                    {
                        Caption!.DisplayTranslatedCaption = string.Empty;
                        Caption.TranslatedCaption = string.Empty;
                        Caption.OverlayCurrentTranslation = string.Empty;
                    }
                    else if (LogOnlyFlag)
                    {
                        // In log-only mode the text goes to history, replacing the last entry when
                        // it looks like an extension of it.
                        bool isOverwrite = await IsOverwrite(originalSnapshot);
                        await LogOnly(originalSnapshot, isOverwrite);
                    }
                    else
                    {
                        // Each text becomes a cancellable task; the same token is passed to
                        // Task.Run, so a task cancelled before it starts never runs.
                        translationTaskQueue.Enqueue(
                            (token) => Task.Run(() => Translate(originalSnapshot, token), token),
                            originalSnapshot);
                    }

                }
                Thread.Sleep(40);
            }
        }

        /// <summary>
        /// Develop thread for popping caption text from translation queue.
        /// </summary>
        public static async Task DisplayLoop()
        {
            while (true)
            {
                // Reads the queue's latest output each pass; the same text may come back on many
                // passes.
                var (translateSnapshot, isChoke) = translationTaskQueue.Output;

                // Log-only mode overrides any output with the paused notice on every pass.
                if (LogOnlyFlag)
                {
                    Caption!.TranslatedCaption = string.Empty;
                    Caption!.DisplayTranslatedCaption = "翻译已暂停";
                    Caption!.OverlayNoticePrefix = "已暂停";
                    Caption!.OverlayCurrentTranslation = string.Empty;
                }
                else if (!string.IsNullOrEmpty(RegexPatterns.NoticePrefix().Replace(translateSnapshot, "").Trim()) && String.CompareOrdinal(Caption!.TranslatedCaption, translateSnapshot) != 0)
                {
                    // Reached only when the output is non-blank after removing a notice prefix and
                    // differs from the shown translation, so repeated output is not rewritten.
                    Caption!.TranslatedCaption = translateSnapshot;
                    Caption!.DisplayTranslatedCaption = TextUtil.ShortenDisplaySentence(Caption!.TranslatedCaption, 220);

                    // Error, warning and failure texts, and texts starting with the system caption
                    // marker, go to the overlay whole; other texts are split by the notice-prefix
                    // pattern into prefix (group 1) and translation (group 2).
                    if (Caption!.TranslatedCaption.Contains("[ERROR]") || Caption!.TranslatedCaption.Contains("[WARNING]")
                        || Caption!.TranslatedCaption.StartsWith("翻译失败", StringComparison.Ordinal)
                        || Caption!.TranslatedCaption.StartsWith("系统实时字幕", StringComparison.Ordinal))
                    {
                        Caption!.OverlayCurrentTranslation = Caption!.TranslatedCaption;
                    }
                    else
                    {
                        var match = RegexPatterns.NoticePrefixAndTranslation().Match(Caption!.TranslatedCaption);
                        Caption!.OverlayNoticePrefix = match.Groups[1].Value.Trim();
                        Caption!.OverlayCurrentTranslation = match.Groups[2].Value.Trim();
                    }
                }

                // Sentence-ending output keeps the display on it for 720 ms more before the next
                // read.
                if (isChoke)
                    Thread.Sleep(720);

                Thread.Sleep(40);
            }
        }

        /// <summary>
        /// Translate given text
        /// </summary>
        /// <param name="text">Caption text needs translation</param>
        /// <param name="token">Cancel this operation</param>
        /// <returns>Translated text of the caption</returns>
        public static async Task<(string text, bool isChoke)> Translate(string text, CancellationToken token = default)
        {
            // The choke flag is set when the last character of the input is in TextUtil.PUNC_EOS.
            var isChoke = Array.IndexOf(TextUtil.PUNC_EOS, text[^1]) != -1;
            string translatedText;

            try
            {
                // Timing runs only when the main window shows latency.
                Stopwatch? stopwatch = Setting.MainWindow.LatencyShow ? Stopwatch.StartNew() : null;

                // With context awareness on a non-LLM API, recent contexts are sent with the new
                // text between marker characters, and the TargetSentence pattern extracts group 1
                // as the translation of that text.
                if (Setting.ContextAware && !TranslateAPI.IsLLMBased)
                {
                    // When input as complete sentences, query translation only
                    translatedText = await TranslateAPI.TranslateFunction(Caption.AwareContextsCaption + " 🔤 " + text + " 🔤", token);
                    translatedText = RegexPatterns.TargetSentence().Match(translatedText).Groups[1].Value;
                }
                else
                {
                    // When input as choppy text fragments
                    translatedText = await TranslateAPI.TranslateFunction(text, token);
                    // Plain translation strips any marker characters the API returned.
                    translatedText = translatedText.Replace("🔤", "");
                }

                if (stopwatch is not null)
                {
                    stopwatch.Stop();
                    // The prefix pads milliseconds to width 4, so 87 ms gives "[  87 ms] " and
                    // 1234 ms gives "[1234 ms] ".
                    translatedText = $"[{stopwatch.ElapsedMilliseconds,4} ms] " + translatedText;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates so the task queue sees the task as cancelled instead of
                // as a translation.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures come back as text with the failure prefix, which DisplayLoop
                // sends whole to the overlay.
                return ("翻译失败：" + ex.Message, isChoke);
            }

            return (translatedText, isChoke);
        }

        /// <summary>
        /// Log translation to database
        /// </summary>
        /// <param name="originalText">Original text of the caption</param>
        /// <param name="translatedText">Translated text of the caption</param>
        /// <param name="isOverwrite">Check if dequeued text is a extension to previous text,
        /// translation will be overwritten if it's true</param>
        /// <param name="token">Cancel this operation</param>
        public static async Task Log(string originalText, string translatedText, bool isOverwrite = false, CancellationToken token = default)
        {
            // Missing settings are written to history as "N/A" values instead of failing.
            var targetLanguage = Setting is not null ? Setting.TargetLanguage : "N/A";
            var apiName = Setting is not null ? Setting.ApiName : "N/A";

            try
            {
                // An overwrite deletes the newest history row before inserting, so an extended
                // sentence replaces its shorter form.
                if (isOverwrite)
                    await SQLiteHistoryLogger.DeleteLastTranslation(token);

                await SQLiteHistoryLogger.LogTranslation(
                    originalText,
                    translatedText,
                    targetLanguage,
                    apiName);

                TranslationLogged?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Write failures are shown in a snackbar; cancellation ends silently without
                // raising TranslationLogged.
                SnackbarHost.Show("保存字幕记录失败", ex.Message);
            }
        }

        /// <summary>
        /// Same history write as Log, with fixed "N/A" and "LogOnly" values in place of
        /// translation, language and API.
        /// </summary>
        public static async Task LogOnly(string originalText, bool isOverwrite = false, CancellationToken token = default)
        {
            try
            {
                if (isOverwrite)
                    await SQLiteHistoryLogger.DeleteLastTranslation(token);

                await SQLiteHistoryLogger.LogTranslation(
                    originalText,
                    "N/A",
                    "N/A",
                    "LogOnly");

                TranslationLogged?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SnackbarHost.Show("保存字幕记录失败", ex.Message);
            }
        }

        /// <summary>
        /// Add context translations as context awareness feature
        /// </summary>
        public static async Task AddContexts(CancellationToken token = default)
        {
            // Keeps at most 10 contexts: when the queue already holds 10, the oldest is removed
            // before the newest history entry is added. Nothing changes when history is empty.
            var lastTranslation = await SQLiteHistoryLogger.LoadLastTranslation(token);
            if (lastTranslation is null) return;
            if (Caption?.Contexts.Count >= 10)
                Caption.Contexts.Dequeue();
            Caption?.Contexts.Enqueue(lastTranslation);
            // Raises change notifications for the two properties that show contexts.
            Caption?.OnPropertyChanged("DisplayLogCards");
            Caption?.OnPropertyChanged("OverlayPreviousTranslation");
        }

        /// <summary>
        /// Clear context translations
        /// </summary>
        public static void ClearContexts()
        {
            // Empties the context queue and raises the same two notifications as AddContexts.
            Caption?.Contexts.Clear();
            Caption?.OnPropertyChanged("DisplayLogCards");
            Caption?.OnPropertyChanged("OverlayPreviousTranslation");
        }

        /// <summary>
        /// Compares only equal-length prefixes: for a 12-character new text and a 5-character last
        /// text, both are cut to 5 characters. It returns true when their similarity exceeds 0.6,
        /// and false when history has no source text.
        /// </summary>
        public static async Task<bool> IsOverwrite(string originalText, CancellationToken token = default)
        {
            // To determine whether dequeued text is a extension of last translation,
            // calculates the similarity of the text to the front of last translation
            var lastText = await SQLiteHistoryLogger.LoadLastSourceText(token);
            if (lastText == null)
                return false;

            int minLength = Math.Min(originalText.Length, lastText.Length);
            originalText = originalText[..minLength];
            lastText = lastText[..minLength];

            return TextUtil.Similarity(originalText, lastText) > 0.6;
        }
    }
}
