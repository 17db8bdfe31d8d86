/*
 * Enums for the TTS protocol and the states a WebSocket TTS task goes through.
 */
namespace LiveCaptionsTranslator.tts;

public enum TtsProtocol
{
    Http,
    WebSocket
}

/// <summary>
/// WebSocket TTS 任务的生命周期状态。
/// </summary>
public enum TtsTaskState
{
    Created,
    Connecting,
    Started,
    Sending,
    Finishing,
    Completed,
    Cancelled,
    Failed
}
