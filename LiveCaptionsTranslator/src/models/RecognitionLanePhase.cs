namespace LiveCaptionsTranslator.models;

/// <summary>Compact state for one independent recognition lane.</summary>
public enum RecognitionLanePhase
{
    /// <summary>
    /// Disabled is the default phase of a lane that has not been set.
    /// </summary>
    Disabled,
    Waiting,
    Speaking,
    Recognizing,
    Translating,
    GeneratingSpeech,
    Completed,
    ReadyToSend,
    Reconnecting,
    RecognitionFailed,
    TranslationFailed
}

/// <summary>The two independent teammate/self recognition lanes.</summary>
public enum RecognitionChannel
{
    /// <summary>
    /// Teammate is the default channel, and its names match the non-Unknown members of ChatSpeaker
    /// and SpeakerRole.
    /// </summary>
    Teammate,
    Self
}
