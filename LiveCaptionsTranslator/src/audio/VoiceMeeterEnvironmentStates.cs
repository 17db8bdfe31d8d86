using System.Text.Json;
using System.Text.Json.Nodes;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// This mirrors AudioEndpointDirection but is its own type, so values need explicit mapping.
/// </summary>
public enum VoiceMeeterEndpointFlow
{
    Render,
    Capture,
}

public enum VoiceMeeterEnvironmentPhase
{
    NotInstalled,
    NeedsHeadset,
    NeedsMicrophone,
    NeedsRestart,
    Mapping,
    Configuring,
    Healthy,
    NeedsRepair,
    Failed,
}

public enum VoiceMeeterInstallationStatus
{
    Detecting,
    InstalledReady,
    InstalledNotReady,
    NotInstalled,
    DetectionFailed,
}
