/*
 * Maps TTS telemetry to overlay error text, and decides whether telemetry belongs to a given
 * record.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.presentation
{
    public static class TtsOverlayStatusPresenter
    {
        public static string ErrorLabel(TtsTelemetry telemetry)
        {
            // Playback and Send failures get their own labels. Any other stage falls through to
            // the generation-failure label.
            return telemetry.FailureStage switch
            {
                TtsFailureStage.Playback => "语音播放失败",
                TtsFailureStage.Send => "发送失败",
                _ => "语音生成失败",
            };
        }

        public static bool ShouldPreserveForRecord(
            TtsTelemetry telemetry,
            string recordLiveKey
        )
        {
            // The record must have a non-blank key that matches the telemetry key exactly
            // (ordinal). The state must also be one of the five listed; any other state returns
            // false.
            return !string.IsNullOrWhiteSpace(recordLiveKey)
                && string.Equals(telemetry.LiveKey, recordLiveKey, StringComparison.Ordinal)
                && telemetry.State is TtsRunState.Sending or TtsRunState.Playing or TtsRunState.Completed or TtsRunState.Cancelled or TtsRunState.Error;
        }
    }
}
