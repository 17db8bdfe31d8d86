/*
 * Runs a background loop that, about every 250 ms, captures the chosen chat region of the active
 * game's window. It reads the capture with either the GPU-backed engine or the Windows OCR engine,
 * turns newly seen chat lines into messages, and submits them as teammate caption segments for
 * translation. PrepareForRecognitionAsync runs before recognition starts and may show setup
 * dialogs; while it runs, the languagePreparation flag keeps the loop idle, and each call bumps
 * sessionPreparationVersion so the loop opens a fresh region session. A relevant settings change
 * cancels the loop's current iteration through the shared operation token and closes any open
 * setup window. DisposeAsync cancels the lifetime token, waits for the loop, then releases the
 * engines and the caption service.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace LiveCaptionsTranslator.ocr;

public sealed class ChatOcrCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Holds the last text passed to SetStatus. The initial value is the same text the loop sets
    /// while chat OCR is disabled.
    /// </summary>
    public string Status { get; private set; } = "关闭";
    /// <summary>
    /// Raised on whatever thread calls SetStatus, which includes the thread-pool loop, so handlers
    /// that touch UI must marshal to their dispatcher.
    /// </summary>
    public event Action<string>? StatusChanged;

    private readonly models.Setting settings;
    private readonly pipeline.GameVoiceCaptionService captions;
    private readonly WindowsChatOcr windows = new();
    /// <summary>
    /// The GPU component's HttpClient is built with an infinite timeout, so the client itself never
    /// times out a request; calls end through the cancellation tokens passed to them.
    /// </summary>
    private readonly GpuChatOcr gpu = new(new GpuOcrComponent(httpFactory:
        static () => utils.ClientNetwork.CreateHttpClient(Timeout.InfiniteTimeSpan)));
    private readonly ChatOcrTraceLog trace;
    private readonly ChatOcrTranslationTrace translationTrace;
    /// <summary>
    /// Cancelled only by DisposeAsync; it ends the loop and any warm-up or probe started during
    /// preparation.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards the operation field, which the loop writes and the settings handler cancels from
    /// another thread.
    /// </summary>
    private readonly object operationGate = new();
    private readonly Task loop;
    /// <summary>
    /// The linked token source of the loop iteration in progress, or null between iterations;
    /// cancelling it aborts only that iteration.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set to 1 while PrepareForRecognitionAsync runs and 0 otherwise; the loop reads it with
    /// Volatile.Read and skips iterations while it is nonzero.
    /// </summary>
    private int languagePreparation;
    /// <summary>
    /// Incremented once per preparation and folded into the loop's region session key, so each new
    /// preparation resets the message tracker even when the region is unchanged.
    /// </summary>
    private long sessionPreparationVersion;
    /// <summary>
    /// Language for which the user chose to continue voice-only; the loop does no OCR while this
    /// still matches the resolved language and recognition is running.
    /// </summary>
    private string? suspendedLanguage;
    /// <summary>
    /// The setup dialog currently open, kept so a settings change can close it.
    /// </summary>
    private Window? preparationWindow;

    /// <summary>
    /// Subscribes to the caption and settings events before starting the loop on the thread pool,
    /// so the loop begins running as soon as construction ends; DisposeAsync removes these
    /// subscriptions.
    /// </summary>
    public ChatOcrCoordinator(models.Setting settings, pipeline.GameVoiceCaptionService captions)
    {
        this.settings = settings;
        this.captions = captions;
        // Trace files go under the diagnostics folder with text passed through the sanitizer, and
        // trace write problems are reported as warnings tagged with their type.
        trace = new(utils.EchoAppData.PathFor("diagnostics", "chat-ocr"), utils.DiagnosticLog.Sanitize,
            type => utils.DiagnosticLog.Warning("chat-ocr-trace", type));
        translationTrace = new(trace);
        captions.ScreenChatTranslationStarting += OnTranslationStarting;
        captions.TranslationUpdated += OnTranslationUpdated;
        captions.RecordCompleted += OnRecordCompleted;
        captions.RecordChanged += OnRecordChanged;
        settings.PropertyChanged += OnSettingChanged;
        loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Only the exact value "enhanced" selects the GPU engine; "light" or any other value selects
    /// the Windows engine.
    /// </summary>
    private IChatOcrEngine SelectedEngine => settings.ChatOcrMode == "enhanced" ? gpu : windows;

    private void OnSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change what the loop captures, reads or submits; any other
        // property change is ignored.
        if (e.PropertyName is not ("ChatOcrEnabled" or "SourceLanguage" or "ChatOcrMode" or "ChatOcrRegion"
            or "ActiveGame" or "TeammateRecognition" or "TeammateTranslation" or "CommercialTeammateTargetLanguage"))
            return;
        // Cancelling makes the loop's pending await throw OperationCanceledException, which is
        // traced as a settings or session change, and the next iteration re-reads every setting.
        lock (operationGate) operation?.Cancel();
        // The field is copied once because preparation can clear it concurrently; closing goes
        // through the window's dispatcher because this handler may run off the UI thread, and the
        // IsVisible check skips a window already closed.
        var window = preparationWindow;
        if (window is not null)
            _ = window.Dispatcher.InvokeAsync(() => { if (window.IsVisible) window.Close(); });
    }

    /// <summary>
    /// Repeated identical values are dropped, so the loop setting the same text every 250 ms yields
    /// one trace entry and one event.
    /// </summary>
    private void SetStatus(string value)
    {
        if (Status == value) return;
        trace.TryWrite("capture_state", "", new { status = value });
        Status = value;
        StatusChanged?.Invoke(value);
    }

    private void OnTranslationStarting(string session, string segment)
        => translationTrace.Starting(session, segment);

    private void OnTranslationUpdated(models.TranslationUpdate update)
    {
        // Trace failures are swallowed so an exception here never propagates back into the caption
        // service that raised the event.
        try { translationTrace.FirstText(update.SessionId, update.SegmentId, update.TranslatedText); }
        catch { }
    }

    private void OnRecordCompleted(models.ChatRecord record)
    {
        try
        {
            translationTrace.Completed(record.SessionId, record.SegmentId, record.TranslationStatus.ToString(),
                record.TranslatedText, record.ErrorCode);
        }
        catch { }
    }

    private void OnRecordChanged(models.ChatRecordChange change)
    {
        // Only Dropped changes close out the translation trace, recorded with status "Dropped" and
        // empty text; other change kinds are ignored.
        if (change.Kind != models.ChatRecordChangeKind.Dropped) return;
        try
        {
            translationTrace.Completed(change.Record.SessionId, change.Record.SegmentId, "Dropped", "",
                change.Record.ErrorCode);
        }
        catch { }
    }

    /// <summary>
    /// Returns true to let recognition start, including voice-only starts, and false to cancel the
    /// start. The while loop re-reads settings after every await and retries whenever language or
    /// mode changed while a probe or dialog was pending. If chat OCR is disabled, it returns true
    /// without probing.
    /// </summary>
    public async Task<bool> PrepareForRecognitionAsync(Window owner)
    {
        // The suspension is cleared and the version bumped before the loop is paused, so the next
        // loop pass after preparation builds a new region session.
        suspendedLanguage = null;
        Interlocked.Increment(ref sessionPreparationVersion);
        Interlocked.Exchange(ref languagePreparation, 1);
        try
        {
            while (settings.ChatOcrEnabled)
            {
                var language = settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage);
                // The OCR language must follow the teammate-recognition target exactly.
                var mode = settings.ChatOcrMode;
                if (mode == "enhanced")
                {
                    // A language with no GPU model group is suspended without a dialog, and
                    // recognition proceeds voice-only.
                    if (GpuOcrComponent.ModelGroup(language) is null)
                    {
                        suspendedLanguage = language;
                        SetStatus("这个语言暂不支持增强识别，请切换轻量识别");
                        return true;
                    }
                    var failed = false;
                    // Warm-up is tried only when the component for this language is installed; an
                    // error text or exception marks it failed, and the dialog then opens with that
                    // failure.
                    if (gpu.Component.IsReady(language))
                    {
                        try
                        {
                            var probe = await gpu.WarmUpAsync(language, lifetime.Token).ConfigureAwait(true);
                            failed = !string.IsNullOrWhiteSpace(probe.Error);
                        }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return false; }
                        catch { failed = true; }
                        // A successful warm-up returns only if language and mode still match what
                        // it used; otherwise control falls through to the setup dialog.
                        if (!failed && language == settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage)
                            && mode == settings.ChatOcrMode)
                            return true;
                    }
                    GpuOcrSetupWindow? dialog = null;
                    // The factory records the dialog in preparationWindow so OnSettingChanged can
                    // close it; the awaited result is the dialog's true, false or null outcome.
                    var result = await presentation.NonBlockingWindow.ShowAsync("gpu-ocr-setup",
                        () => preparationWindow = dialog = new GpuOcrSetupWindow(language, gpu, failed) { Owner = owner }
                    ).ConfigureAwait(true);
                    preparationWindow = null;
                    // If chat OCR was turned off while the dialog was open, start proceeds and the
                    // loop handles the disabled state.
                    if (!settings.ChatOcrEnabled) return true;
                    // Switching to light writes the setting and reruns the loop, which then takes
                    // the Windows OCR path below.
                    if (dialog?.SwitchToLightRequested == true)
                    {
                        settings.ChatOcrMode = "light";
                        continue;
                    }
                    // A dialog closed by a settings change lands here; the loop retries with the
                    // new language or mode instead of using the stale result.
                    if (language != settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage)
                        || mode != settings.ChatOcrMode)
                        continue;
                    if (result == true) return true;
                    if (dialog?.SkipRequested == true)
                    {
                        suspendedLanguage = language;
                        SetStatus("本次仅用语音，聊天识别尚未准备");
                        return true;
                    }
                    // Closing the dialog any other way cancels the start.
                    return false;
                }
                // Light path: the Windows engine reports whether the language is installed, and a
                // language change during the probe retries the loop.
                var probeResult = await windows.ProbeLanguageAsync(language, lifetime.Token).ConfigureAwait(true);
                if (language != settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage)) continue;
                if (probeResult.LanguageAvailable) return true;
                OcrLanguageSetupWindow? window = null;
                bool? setupResult = await presentation.NonBlockingWindow.ShowAsync("ocr-language-setup",
                    () => preparationWindow = window = new OcrLanguageSetupWindow(language, async token =>
                    {
                        await windows.ResetAsync(token).ConfigureAwait(false);
                        return (await windows.ProbeLanguageAsync(language, token).ConfigureAwait(false)).LanguageAvailable;
                    }) { Owner = owner }
                ).ConfigureAwait(true);
                preparationWindow = null;
                if (!settings.ChatOcrEnabled) return true;
                if (language != settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage)
                    || mode != settings.ChatOcrMode) continue;
                if (setupResult == true) return true;
                if (window?.SkipRequested == true)
                {
                    suspendedLanguage = language;
                    SetStatus("本次仅用语音，聊天识别等待组件安装");
                    return true;
                }
                return false;
            }
            // Reached only when ChatOcrEnabled is false at the loop check.
            return true;
        }
        finally
        {
            // Runs on every exit, including exceptions, so the loop always resumes and no stale
            // window reference remains.
            preparationWindow = null;
            Interlocked.Exchange(ref languagePreparation, 0);
        }
        // Only the user's explicit skip proceeds voice-only; closing the setup window cancels Start.
    }

    /// <summary>
    /// Each pass waits 250 ms, then handles in order: the disabled state, engine switching, engine
    /// warm-up keyed by mode and language, idle release, region and window checks, capture and
    /// scheduling, OCR, a staleness check, parsing and submission. The locals below carry state
    /// across passes, and each pass gets its own linked cancellation token.
    /// </summary>
    private async Task RunAsync()
    {
        var tracker = new ChatMessageTracker();
        var schedule = new OcrFrameSchedule();
        // Region session key of the last pass; when it changes, the tracker and frame schedule are
        // reset.
        var currentRegionSession = "";
        // Region key without the preparation version, used to tell the tracker whether only the
        // version changed.
        var previousKey = "";
        // Holds "mode:language" for the engine that last warmed up successfully, or empty when no
        // engine is prepared.
        var sessionKey = "";
        // Edge data of the last changed frame; frameId advances only when new edges differ from
        // these.
        byte[]? previousEdges = null;
        long frameId = 0;
        IChatOcrEngine? activeEngine = null;
        var enginesResetWhileDisabled = false;
        // Tick count when recognition was first seen stopped while an engine was prepared.
        long? pendingSince = null;
        // True once the idle engine has been released; it holds the ready status until recognition
        // runs again.
        var pendingReady = false;
        // Asks the schedule to read the current frame again even if it has not changed.
        var retryEmptyFrame = false;
        // Frame id the empty-frame retry counter belongs to; -1 matches no frame.
        var emptyFrame = -1L;
        var emptyFrames = 0;

        var capture = new OcrCaptureDiagnostics();
        var previousAnalysis = "";
        var captureAnalysis = "";
        var captureId = "";
        var cancellationTrace = "";
        var shutdown = lifetime.Token;
        while (!shutdown.IsCancellationRequested)
        {
            cancellationTrace = "";
            try
            {
                // Cancellation of this delay can only come from shutdown, which reaches the
                // shutdown catch and ends the loop.
                await Task.Delay(250, shutdown).ConfigureAwait(false);
                if (Volatile.Read(in languagePreparation) != 0) continue;
                if (!settings.ChatOcrEnabled)
                {
                    // Engines are reset only once per disabled period; enginesResetWhileDisabled marks that
                    // this has already been done.
                    if (!enginesResetWhileDisabled)
                    {
                        await windows.ResetAsync(shutdown).ConfigureAwait(false);
                        await gpu.ResetAsync(shutdown).ConfigureAwait(false);
                        enginesResetWhileDisabled = true;
                    }
                    // All per-session state is cleared so re-enabling starts with a new warm-up,
                    // region session and tracker state.
                    activeEngine = null;
                    sessionKey = "";
                    currentRegionSession = "";
                    previousKey = "";
                    previousEdges = null;
                    schedule.Reset();
                    tracker.Reset(false);
                    pendingSince = null;
                    pendingReady = false;
                    SetStatus("关闭");
                    continue;
                }
                enginesResetWhileDisabled = false;
                var language = settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage);
                var chatOcrMode = settings.ChatOcrMode;
                // The voice-only choice from preparation holds only while recognition runs and the
                // language is unchanged.
                if (suspendedLanguage == language && Translator.RecognitionController.IsRunning)
                {
                    SetStatus("本次仅用语音，聊天识别尚未准备");
                    continue;
                }
                var requestedEngine = SelectedEngine;
                // On an engine switch the old engine is reset and the session key cleared, so the
                // new engine warms up before it is used.
                if (!ReferenceEquals(activeEngine, requestedEngine))
                {
                    if (activeEngine is not null)
                        await activeEngine.ResetAsync(shutdown).ConfigureAwait(false);
                    activeEngine = requestedEngine;
                    sessionKey = "";
                    previousEdges = null;
                    schedule.Reset();
                    pendingSince = null;
                    pendingReady = false;
                }

                // The using declaration disposes the linked source at the end of each pass,
                // including passes that end with continue.
                using var session = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
                var recognition = session.Token;
                try
                {
                    // Publishing the source under the gate lets OnSettingChanged cancel exactly
                    // this pass.
                    lock (operationGate) operation = session;
                    // A prepared engine whose mode or language no longer matches is reset before
                    // it warms up again.
                    if (sessionKey.Length > 0 && sessionKey != chatOcrMode + ":" + language)
                    {
                        await activeEngine.ResetAsync(recognition).ConfigureAwait(false);
                        sessionKey = "";
                        pendingSince = null;
                        pendingReady = false;
                    }
                    // While recognition is stopped, release a prepared engine after an idle grace period.
                    if (Translator.RecognitionController.IsRunning)
                    {
                        pendingSince = null;
                        pendingReady = false;
                    }
                    else if (pendingReady)
                    {
                        SetStatus("已准备，点击开始识别后运行");
                        continue;
                    }
                    else if (sessionKey.Length > 0)
                    {
                        // Example: recognition stops at tick 100000; from tick 130000 on, the
                        // engine is reset and pendingReady is set. When recognition runs again,
                        // both pending fields clear, and the empty session key makes the engine
                        // warm up again.
                        pendingSince ??= Environment.TickCount64;
                        if (Environment.TickCount64 - pendingSince.Value >= 30000)
                        {
                            await activeEngine.ResetAsync(recognition).ConfigureAwait(false);
                            sessionKey = "";
                            pendingReady = true;
                            SetStatus("已准备，点击开始识别后运行");
                            continue;
                        }
                    }
                    if (sessionKey != chatOcrMode + ":" + language)
                    {
                        // Missing components are only reported here; the loop waits 3 seconds and
                        // checks again without downloading or installing.
                        if (chatOcrMode == "enhanced" && !gpu.Component.IsReady(language))
                        {
                            SetStatus("缺少增强组件，点击开始识别后下载");
                            await Task.Delay(3000, recognition).ConfigureAwait(false);
                            continue;
                        }
                        if (chatOcrMode == "light"
                            && !(await windows.ProbeLanguageAsync(language, recognition).ConfigureAwait(false))
                                .LanguageAvailable)
                        {
                            SetStatus($"缺少{WindowsOcrLanguage.DisplayName(language)}组件，点击开始识别后安装");
                            await Task.Delay(3000, recognition).ConfigureAwait(false);
                            continue;
                        }
                        SetStatus("正在准备聊天识别");
                        // The warm-up read uses the region's size, or 900 by 200 when no region is
                        // set.
                        var prepared = await activeEngine.ReadAsync(new
                        {
                            Language = language,
                            warmup = true,
                            width = settings.ChatOcrRegion?.Width ?? 900,
                            height = settings.ChatOcrRegion?.Height ?? 200
                        }, recognition).ConfigureAwait(false);
                        // On a warm-up error the session key stays empty, so warm-up is retried
                        // after 3 seconds.
                        if (!string.IsNullOrWhiteSpace(prepared.Error))
                        {
                            SetStatus(prepared.Error);
                            await Task.Delay(
                                3000, recognition).ConfigureAwait(false);
                            continue;
                        }
                        // The key is set only after a successful warm-up, which stops later passes
                        // from warming up again.
                        sessionKey = chatOcrMode + ":" + language;
                        utils.DiagnosticLog.Info("chat-ocr",
                            $"引擎={activeEngine.EngineName}；加载={prepared.EngineLoadMs:F0}ms；预热={prepared.RecognitionMs:F0}ms");
                    }

                    var region = settings.ChatOcrRegion;
                    // Blocking reasons are checked in order: no region, a region saved for a
                    // different game, then recognition not running.
                    string? blocked = region is null ? "请先选择聊天区域"
                        : region.GameId != settings.ActiveGame ? "当前游戏未设置聊天区域"
                        : !Translator.RecognitionController.IsRunning ? "已就绪，点击开始识别后运行"
                        : null;
                    if (blocked is not null)
                    {
                        // The tracker reset flag is true only when the region fits the active game
                        // and recognition is merely stopped.
                        tracker.Reset(region is not null && region.GameId == settings.ActiveGame &&
                            !Translator.RecognitionController.IsRunning);
                        currentRegionSession = "";
                        previousEdges = null;
                        schedule.Reset();
                        SetStatus(blocked); continue;
                    }
                    // Finds the screen position and the window for the region; on failure, pending
                    // tracker state is invalidated and the window status is shown.
                    if (!ChatWindowCapture.TryLocate(region!, out var point, out var windowStatus,
                            out var window))
                    {
                        tracker.InvalidatePending();
                        SetStatus(windowStatus); continue;
                    }

                    // With the commercial client enabled, OCR waits until a teammate translation
                    // runtime exists.
                    if (commercial.CommercialClient.Instance.Enabled &&
                        commercial.CommercialClient.Instance.GetTranslationRuntime("teammate") is null)
                    {
                        SetStatus("等待翻译配置");
                        continue;
                    }
                    // Target language comes from the commercial teammate runtime when there is
                    // one, otherwise from the teammate translation settings.
                    var target = commercial.CommercialClient.Instance.GetTranslationRuntime("teammate")?.TargetLanguage
                        ?? settings.TeammateTranslation.ResolveTargetLanguage(settings.SourceLanguage);
                    var regionKey = $"{region}:{language}:{target}:{settings.ActiveGame}";
                    // Example: identical region, language, target and game after a new preparation
                    // differ only in the version suffix, so the tracker is reset with true.
                    var regionSession = $"{regionKey}:{Volatile.Read(in sessionPreparationVersion)}";
                    if (regionSession != currentRegionSession)
                    {
                        tracker.Reset(regionKey == previousKey);
                        previousKey = regionKey;
                        currentRegionSession = regionSession;
                        previousEdges = null;
                        schedule.Reset();
                    }
                    var captureAt = DateTimeOffset.UtcNow;
                    var captureClock = Environment.TickCount64;
                    var frame = ChatFrameCapture.Capture(point.X, point.Y, region.Width, region.Height);
                    // Copy time is clamped to zero or more.
                    var copyMs = Math.Max(0, Environment.TickCount64 - captureClock);
                    // Unchanged edges keep the same frameId, which lets the schedule skip frames
                    // it already read.
                    if (!ChatFrameCapture.Same(previousEdges, frame.Edges)) { frameId++; previousEdges = frame.Edges; }
                    var observedAt = Environment.TickCount64;
                    // Reading is forced when the tracker needs confirmation or an empty frame
                    // needs another read.
                    if (!schedule.Observe(
                        frameId, observedAt, tracker.NeedsConfirmation || retryEmptyFrame))
                    {
                        // The skip trace is keyed by frame, decision and flags, so repeated skips
                        // of the same state write one entry.
                        var skippedNow = $"{frameId}:{schedule.Decision}:{tracker.NeedsConfirmation}:{retryEmptyFrame}";
                        if (captureAnalysis != skippedNow)
                        {
                            trace.TryWrite("capture_skipped", captureId, new
                            {
                                reason = schedule.Decision,
                                frameId,
                                trackerConfirmation = tracker.NeedsConfirmation,
                                emptyFrameRetry = retryEmptyFrame
                            });
                            captureAnalysis = skippedNow;
                        }
                        SetStatus(tracker.NeedsConfirmation ? "等待聊天确认"
                            : tracker.LastParseSummary is { Messages: 0 } ? "未检测到有效聊天，等待新消息"
                            : "正在监听新增聊天");
                        continue;
                    }
                    schedule.MarkStarted(frameId, observedAt);

                    // Twelve hex characters of a new GUID tie together the trace entries of this
                    // capture, including any cancellation.
                    captureId = Guid.NewGuid().ToString("N")[..12];
                    captureAnalysis = "";
                    cancellationTrace = captureId;
                    trace.TryWrite("ocr_started", captureId, new
                    {
                        engine = activeEngine.EngineName,
                        mode = chatOcrMode,
                        language,
                        targetTag = target,
                        frameId,
                        width = frame.Width,
                        height = frame.Height,
                        decision = schedule.Decision
                    });
                    // The diagnostic copy is saved before OCR; it is null when diagnostics provide
                    // no path or saving fails.
                    var debugCapturePath = SaveDiagnosticFrame(frame, capture);
                    var watch = Stopwatch.StartNew();
                    var result = await activeEngine.ReadAsync(new
                    {
                        image = Convert.ToBase64String(frame.Pixels),
                        width = frame.Width,
                        height = frame.Height,
                        Language = language
                    }, recognition).ConfigureAwait(false);
                    watch.Stop();
                    // After the OCR await, any change to settings, recognition state, target
                    // language or the located window discards the result without touching the
                    // tracker.
                    if (!settings.ChatOcrEnabled || !Translator.RecognitionController.IsRunning ||
                        settings.ChatOcrRegion != region || settings.ActiveGame != region.GameId ||
                        chatOcrMode != settings.ChatOcrMode ||
                        language != settings.TeammateRecognition.ResolveLanguage(settings.SourceLanguage) ||
                        target != (commercial.CommercialClient.Instance.GetTranslationRuntime("teammate")?.TargetLanguage
                            ?? settings.TeammateTranslation.ResolveTargetLanguage(settings.SourceLanguage)) ||
                        !ChatWindowCapture.TryLocate(region, out point, out _, out var latestWindow) ||
                        latestWindow != window)
                    {
                        trace.TryWrite("ocr_discarded", captureId, new
                        {
                            reason = "session_region_or_window_changed",
                            roundTripMs = watch.Elapsed.TotalMilliseconds
                        });
                        continue;
                    }
                    // An engine error invalidates pending tracker state and is shown as the
                    // status.
                    if (!string.IsNullOrWhiteSpace(result.Error))
                    {
                        trace.TryWrite("ocr_error", captureId, new
                        {
                            message = result.Error,
                            roundTripMs = watch.Elapsed.TotalMilliseconds
                        });
                        tracker.InvalidatePending();
                        SetStatus(result.Error);
                        continue;
                    }
                    // For this game id, results must carry line geometry; text-only results are
                    // discarded.
                    if (region.GameId.Equals("valorant", StringComparison.OrdinalIgnoreCase) &&
                        result.Details is null)
                    {
                        trace.TryWrite("ocr_discarded", captureId, new
                        {
                            reason = "missing_geometry",
                            result.Lines
                        });
                        tracker.InvalidatePending();
                        SetStatus("聊天位置信息缺失，等待重新识别");
                        continue;
                    }

                    // Without geometry, line i gets a synthetic box at x 0, y 4 + 20i, width 100,
                    // height 16; the third line (i = 2) sits at y 44.
                    var lines = result.Details ?? [.. result.Lines
                        .Select((line, i) => new OcrChatLine(line, 0, 4 + (i * 20), 100, 16))];
                    lines = ChatTextBoundary.Annotate(lines, frame.Pixels, frame.Width, frame.Height);
                    var frameVisuals = lines.Length == 0 && frame.Edges.Any(edge => edge != 0);
                    // An empty frame that still shows edges is retried; Valorant retries it only once.
                    if (emptyFrame != frameId) { emptyFrame = frameId; emptyFrames = 0; }
                    retryEmptyFrame = frameVisuals &&
                        (!region.GameId.Equals("valorant", StringComparison.OrdinalIgnoreCase) || emptyFrames++ < 1);
                    var stable = schedule.IsStable;
                    var analysisStopwatch = Stopwatch.StartNew();
                    // Recognition resources are looked up for the OCR language, the target and
                    // three fixed tags, with duplicates removed case-insensitively; lookups that
                    // return no document are dropped by OfType.
                    var documents = new[] { language, target, "en", "zh", "ja" }
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(tag => commercial.CommercialClient.Instance.GetRecognitionResource(region.GameId, tag))
                        .OfType<commercial.RecognitionResourceDocument>()
                        .ToArray();
                    // The tracker returns only messages that are new for this game, resolving each
                    // one's identity against those resources.
                    var messages = tracker.ObserveForGame(region.GameId, lines, stable, frame.Height, frame.Width,
                        metadata => ScreenChatIdentity.ResolveForInterface(metadata, documents));
                    analysisStopwatch.Stop();
                    var parseSummary = tracker.LastParseSummary;
                    trace.TryWrite("ocr_result", captureId, new
                    {
                        engine = activeEngine.EngineName,
                        mode = chatOcrMode,
                        language,
                        targetTag = target,
                        frameId,
                        width = frame.Width,
                        height = frame.Height,
                        stable,
                        captureCopyMs = copyMs,
                        roundTripMs = watch.Elapsed.TotalMilliseconds,
                        ocrMs = result.RecognitionMs,
                        analysisMs = analysisStopwatch.Elapsed.TotalMilliseconds,
                        rawDetails = result.Details,
                        result.Lines,
                        correctedDetails = lines,
                        emitted = parseSummary,
                        trackingDecisions = tracker.LastTrackingDecisions.ToArray(),
                        messages = messages.ToArray(),
                        confirmationRemaining = tracker.NeedsConfirmation
                    });

                    // The key is "plain_text" when no parse summary exists, otherwise reasons
                    // sorted by key as "key=value" joined by commas; it is logged only when it
                    // changes.
                    var summaryKey = parseSummary is null ? "plain_text"
                        : string.Join(',', parseSummary.Reasons.OrderBy(static pair => pair.Key)
                            .Select(static pair => $"{pair.Key}={pair.Value}"));
                    if (summaryKey != previousAnalysis)
                    {
                        utils.DiagnosticLog.Info("chat-ocr-filter",
                            $"引擎={activeEngine.EngineName}；行={parseSummary?.VisualRows ?? lines.Length}；原因={summaryKey}");
                        previousAnalysis = summaryKey;
                    }
                    // The capture report is written only for frames that were saved to disk.
                    if (debugCapturePath is not null)
                        await capture.WriteReportAsync(result with { DebugCapturePath = debugCapturePath },
                            summaryKey, language, messages).ConfigureAwait(false);
                    // Identity updates for messages already submitted use the same "ocr-" prefixed
                    // id as their caption segments, so each update reaches its existing record.
                    var identities = tracker.TakeIdentityUpdates();
                    if (identities.Count > 0)
                    {
                        var identitySessionId = await Translator.CaptionService.GetOrStartSessionIdAsync().ConfigureAwait(false);
                        foreach (var identity in identities)
                            if (identity.Metadata is not null)
                                await captions.UpdateChatIdentityAsync(identitySessionId,
                                    "ocr-" + identity.OccurrenceId, identity.Metadata, recognition).ConfigureAwait(false);
                    }
                    // Status priority runs: new messages, pending confirmation, zero parsed
                    // messages, no lines, then listening.
                    SetStatus(messages.Count > 0 ? "正在翻译新增聊天"
                        : tracker.NeedsConfirmation ? "等待聊天确认"
                        : parseSummary is { Messages: 0 } ? "未检测到有效聊天，等待新消息"
                        : lines.Length == 0 ? "等待聊天出现"
                        : "正在监听新增聊天");
                    foreach (var message in messages)
                    {
                        // Checked per message so a settings change stops the remaining
                        // submissions.
                        recognition.ThrowIfCancellationRequested();
                        var sessionId = await Translator.CaptionService.GetOrStartSessionIdAsync().ConfigureAwait(false);
                        // The segment id carries the "ocr-" prefix, and both timestamps are the
                        // capture time.
                        var captionSegment = new models.CaptionSegment(
                            "ocr-" + message.OccurrenceId, 1, language,
                            message.Text, captureAt, captureAt, true)
                        {
                            SessionId = sessionId,
                            Speaker = models.SpeakerRole.Teammate,
                            AudioSource = models.AudioSourceKind.ScreenChat,
                            ChatMetadata = message.Metadata is null ? null : message.Metadata with
                            {
                                OcrRecognitionMs = result.RecognitionMs,
                                MessageProcessingMs = analysisStopwatch.Elapsed.TotalMilliseconds,
                                SubmitDelayMs = Math.Max(0, (DateTimeOffset.UtcNow - captureAt).TotalMilliseconds)
                            },
                            SourceDevice = message.Metadata?.IdentityLabel ?? "聊天区域",
                            ProviderSpeakerId = message.Metadata?.Player ?? "",
                            RecognitionLatencyMs = Math.Max(0, (long)result.RecognitionMs),
                            InstantEngine = activeEngine.EngineName, RawRecognitionText = string.IsNullOrWhiteSpace(message.RawText) ? message.Text : message.RawText,
                            CorrectedRecognitionText = message.Text, GlossaryResourceGameId = settings.ActiveGame
                        };
                        // The submit is recorded with the capture id and capture tick so later
                        // translation events can be timed against the capture.
                        translationTrace.Submitted(sessionId, captionSegment.Id, captureId, captureClock);
                        trace.TryWrite("message_submit", captureId, new
                        {
                            messageId = captionSegment.Id, texts = captionSegment.Text,
                            rawTexts = message.RawText, metadata = message.Metadata
                        });
                        // A failed or cancelled submit is recorded in the translation trace and
                        // then rethrown to the outer catch handlers.
                        try { await captions.SubmitFinalAsync(captionSegment, recognition).ConfigureAwait(false); }
                        catch { translationTrace.Completed(sessionId, captionSegment.Id, "submission_failed", "",
                            "submission_failed_or_cancelled"); throw; }
                        utils.DiagnosticLog.Info("chat-ocr",
                            $"聊天消息已提交；引擎={activeEngine.EngineName}；片段={captionSegment.Id}；语言={language}");
                    }
                }
                finally { lock (operationGate) if (ReferenceEquals(operation, session)) operation = null; }
            }
            catch (OperationCanceledException) when (!shutdown.IsCancellationRequested)
            {
                trace.TryWrite("capture_cancelled", cancellationTrace, new { reason = "settings_or_session_changed" });
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
            {
                trace.TryWrite("capture_cancelled", cancellationTrace, new { reason = "shutdown" });
                break;
            }
            catch (Exception ex)
            {
                trace.TryWrite("capture_error", cancellationTrace, new { exceptionType = ex.GetType().Name });
                sessionKey = "";
                tracker.InvalidatePending();
                SetStatus("聊天识别暂不可用，请重试或切换识别方式");
                utils.DiagnosticLog.Warning("chat-ocr", ex.GetType().Name);
                try { await Task.Delay(3000, shutdown).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    // Creates the bounded diagnostic copy, not the in-memory OCR surface.
    private static string? SaveDiagnosticFrame(ChatOcrFrame frame, OcrCaptureDiagnostics diagnostics)
    {
        var path = diagnostics.NextCapturePath();
        if (path is null) return null;
        try
        {
            var source = System.Windows.Media.Imaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, frame.Pixels, frame.Width * 4);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
        catch (Exception ex)
        {
            utils.DiagnosticLog.Warning("chat-ocr-debug", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Unsubscribes from settings first so no new cancellations arrive, then cancels the lifetime
    /// token. It awaits the loop before disposing the engines the loop uses, and it also disposes
    /// the caption service passed to the constructor. The finally block removes the caption event
    /// handlers and disposes the trace even if an earlier disposal throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        settings.PropertyChanged -= OnSettingChanged;
        lifetime.Cancel();
        try
        {
            await loop;
            await windows.DisposeAsync();
            await gpu.DisposeAsync();
            await captions.DisposeAsync();
        }
        finally
        {
            captions.ScreenChatTranslationStarting -= OnTranslationStarting;
            captions.TranslationUpdated -= OnTranslationUpdated;
            captions.RecordCompleted -= OnRecordCompleted;
            captions.RecordChanged -= OnRecordChanged;
            await trace.DisposeAsync();
            lifetime.Dispose();
        }
    }
}
