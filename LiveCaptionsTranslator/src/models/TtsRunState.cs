/*
 * Enums for TTS failure stage, run state and transport, with the defaults None, Disabled and Http.
 */
namespace LiveCaptionsTranslator.models;

public enum TtsFailureStage
{
    None,
    Generation,
    Playback,
    Send
}

public enum TtsRunState
{
    Disabled,
    Idle,
    Generating,
    Previewing,
    Ready,
    Sending,
    Playing,
    Completed,
    Cancelled,
    Error
}

public enum TtsTransport
{
    Http,
    WebSocket,
    CustomVoice
}
