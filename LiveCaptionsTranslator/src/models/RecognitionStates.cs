/*
 * Enums for recognition engine setup and run state, plus speaker role and text type. SpeakerRole
 * has the same three members as ChatSpeaker, in the same order. Stopped is the default run state.
 */
namespace LiveCaptionsTranslator.models;

public enum RecognitionEngineLocation
{
    Local,
    Cloud,
    System
}

public enum RecognitionLanguage
{
    Japanese,
    English,
    Chinese
}

public enum RecognitionProcessingMode
{
    Utterance,
    Streaming
}

public enum RecognitionRunState
{
    Stopped,
    Loading,
    Listening,
    VoiceDetected,
    Recognizing,
    Error,
    Idle,
    Paused,
    Starting,
    Waiting
}

public enum SpeakerRole
{
    Unknown,
    Teammate,
    Self
}

public enum TextType
{
    Caption,
    Translation
}
