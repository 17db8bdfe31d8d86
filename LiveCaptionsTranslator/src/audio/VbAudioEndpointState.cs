/*
 * Immutable record of an audio endpoint's instance ID, friendly name, status and optional flow.
 */
namespace LiveCaptionsTranslator.audio;

public sealed record VbAudioEndpointState(
    string InstanceId,
    string FriendlyName,
    string Status,
    VoiceMeeterEndpointFlow? Flow = null);
