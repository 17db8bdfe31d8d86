/*
 * Enums for VoiceMeeter environment setup. The stage enum lists progress, health and failure
 * states. The second enum names where a failure occurred.
 */
namespace LiveCaptionsTranslator.models;

/// <summary>The phase of the managed VoiceMeeter environment setup.</summary>
public enum VoiceMeeterEnvironmentStage
{
    NotConfigured,
    PreparingInstall,
    AwaitingUac,
    AwaitingRestart,
    AwaitingDeviceSelection,
    MappingEndpoints,
    ApplyingRoute,
    VerifyingAudioEngine,
    HidingEndpoints,
    Healthy,
    NeedsRepair,
    Failed,
    RepairingEndpointNames,
    Installing,
    NotInstalled
}

/// <summary>
/// None, the default, is the value when no failure stage is set.
/// </summary>
public enum VoiceMeeterFailureStage
{
    None,
    DriverEndpoints,
    PhysicalDevice,
    EndpointMapping,
    RouteWrite,
    RemoteApi,
    A1AudioEngine,
    AuxB1Route,
    Unknown
}
