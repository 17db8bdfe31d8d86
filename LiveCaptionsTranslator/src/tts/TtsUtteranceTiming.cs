/*
 * Records when each stage of one utterance's TTS pipeline is first reached. On Dispose it writes
 * all stages as millisecond offsets from construction in one diagnostic log line. The mark methods
 * and ObserveRoute may be called from different threads, so the fields use Interlocked and
 * Volatile access. A zero field means the stage was never marked.
 */
using System.Diagnostics;
using System.Globalization;
using LiveCaptionsTranslator.utils;
namespace LiveCaptionsTranslator.tts;

internal sealed class TtsUtteranceTiming : IDisposable
{
    private readonly string liveKey;
    private readonly long start;
    private string route;
    private long dispatch;
    private long firstPcm;
    private long audioReady;
    private long sendEligible;
    private long bufferedPlaybackStarted;
    private long previewDrained;

    public TtsUtteranceTiming(string liveKey)
    {
        this.liveKey = liveKey;
        start = Stopwatch.GetTimestamp();
        route = "unknown";
    }
    internal void MarkDispatch() => Mark(ref dispatch);
    internal void MarkFirstPcmQueued() => Mark(ref firstPcm);
    internal void MarkAudioReady() => Mark(ref audioReady);
    internal void MarkSendEligible() => Mark(ref sendEligible);
    internal void MarkBufferedPlaybackStarted() => Mark(ref bufferedPlaybackStarted);
    internal void MarkPreviewDrained() => Mark(ref previewDrained);
    /// <summary>
    /// True once the first PCM has been marked; callers can test it without a lock.
    /// </summary>
    internal bool HasPcmQueued => Volatile.Read(ref firstPcm) != 0;
    /// <summary>
    /// Maps a request kind to a route label. An unrecognized kind leaves the current label, and a
    /// later recognized kind replaces it.
    /// </summary>
    internal void ObserveRoute(string requestKind)
    {
        var value = requestKind switch
        {
            "http" => "system_http",
            "personal-voice-direct-sse" => "private_direct",
            "personal-voice-relay-sse" or "personal-voice-relay-http" => "private_relay",
            "personal-voice-relay-websocket" => "private_relay_websocket",
            _ when requestKind.StartsWith("personal-voice-websocket-", StringComparison.Ordinal) => "private_websocket",
            _ when requestKind.StartsWith("websocket-", StringComparison.Ordinal) => "system_websocket",
            _ => null
        };
        if (value != null) Volatile.Write(ref route, value);
    }
    /// <summary>
    /// Unmarked stages print "-", and each call writes another log line.
    /// </summary>
    public void Dispose()
    {
        DiagnosticLog.Info("tts-timing",
            $"片段={liveKey};route={Volatile.Read(ref route)};dispatch_ms={Elapsed(ref dispatch)};" +
            $"first_pcm_queued_ms={Elapsed(ref firstPcm)};audio_ready_ms={Elapsed(ref audioReady)};" +
            $"send_eligible_ms={Elapsed(ref sendEligible)};buffered_playback_started_ms={Elapsed(ref bufferedPlaybackStarted)};" +
            $"preview_drained_ms={Elapsed(ref previewDrained)}");
    }
    /// <summary>
    /// The compare-exchange against zero keeps the first timestamp, so repeat marks are ignored.
    /// </summary>
    private static void Mark(ref long stage) => Interlocked.CompareExchange(ref stage, Stopwatch.GetTimestamp(), 0);
    private string Elapsed(ref long stage)
    {
        var value = Volatile.Read(ref stage);
        return value == 0 ? "-" : ((long)Stopwatch.GetElapsedTime(start, value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
    }
}
