namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Members have implicit values, so inserting one shifts all later values.
/// </summary>
public enum RecognitionStartupStage
{
    Activating,
    CheckingDevelopmentRuntime,
    LoadingConfiguration,
    PreparingRuntime,
    WaitingForPreviousSession,
    StartingRecognition,
    Authorizing,
    ReadingAudio,
    LoadingAudio,
    FailedCheckingAccount,
}
