/*
 * Carries a VoiceMeeter environment check's phase, message, optional endpoint map and failure
 * stage; Success holds only when Phase is Healthy.
 */
namespace LiveCaptionsTranslator.audio;

public sealed record VoiceMeeterEnvironmentResult(
    VoiceMeeterEnvironmentPhase Phase,
    string Message,
    VoiceMeeterEndpointMap? Map = null,
    LiveCaptionsTranslator.models.VoiceMeeterFailureStage FailureStage = LiveCaptionsTranslator.models.VoiceMeeterFailureStage.None)
{
    public bool Success => Phase == VoiceMeeterEnvironmentPhase.Healthy;
}
