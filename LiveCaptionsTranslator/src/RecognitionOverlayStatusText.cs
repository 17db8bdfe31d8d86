using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator;

/// <summary>
/// The overlay's one-line status of a recognition channel, read from its telemetry.
/// </summary>
public static class RecognitionOverlayStatusText
{
    /// <summary>
    /// "未开启" while recognition is off or the channel has stopped; a Loading channel that has
    /// reconnected before reads as reconnecting rather than starting.
    /// </summary>
    public static string Resolve(RecognitionTelemetry telemetry, bool isRunning)
    {
        if (!isRunning)
            return "未开启";
        return telemetry.State switch
        {
            RecognitionRunState.Stopped => "未开启",
            RecognitionRunState.Error => "连接异常",
            RecognitionRunState.Loading or RecognitionRunState.Starting =>
                telemetry.ReconnectCount > 0 ? "正在重连" : "正在连接",
            RecognitionRunState.VoiceDetected or RecognitionRunState.Recognizing => "发言中",
            RecognitionRunState.Paused => "已暂停",
            _ => "正在聆听"
        };
    }
}
