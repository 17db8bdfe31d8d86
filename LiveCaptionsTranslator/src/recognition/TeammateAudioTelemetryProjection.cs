using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Projects audio scheduler metrics onto the independently owned teammate STT
/// bridge. The audio scheduler is intentionally passive, so its active state is
/// only meaningful once a teammate WebSocket has entered Recognizing.
/// </summary>
public static class TeammateAudioTelemetryProjection
{
    public static RecognitionTelemetry Merge(
        RecognitionTelemetry current,
        RecognitionTelemetry audio)
    {
        // Loading and Error are reported as is, whatever the audio level.
        var isTransitionalState =
            current.State is RecognitionRunState.Loading or RecognitionRunState.Error;
        var hasVerifiedStreamingActivity =
            isTransitionalState ||
            (current.State == RecognitionRunState.Recognizing && audio.InputLevel > 0);

        // Audio metrics such as InputLevel always come from the audio side. The channel is forced
        // to Teammate.
        return audio with
        {
            State = hasVerifiedStreamingActivity
                ? current.State
                : RecognitionRunState.Waiting,
            Message = hasVerifiedStreamingActivity ? current.Message : "正在等待队友发言",
            Error = hasVerifiedStreamingActivity ? current.Error : "",
            CloudLatencyMs = hasVerifiedStreamingActivity ? current.CloudLatencyMs : 0,
            ReconnectCount = hasVerifiedStreamingActivity ? current.ReconnectCount : 0,
            Channel = RecognitionChannel.Teammate
        };
    }
}
