namespace LiveCaptionsTranslator.audio;

public enum AudioDevicePurpose
{
    TeammateRecognition,

    SelfMicrophone,

    TtsAudition,
    TtsSend,
}

/// <summary>
/// The VB-Cable input and output ends are kept apart from ordinary devices.
/// </summary>
public enum AudioDeviceType
{
    Standard,
    VbCableInput,
    VbCableOutput,
}

public enum AudioEndpointDirection
{
    /// <summary>
    /// Render is a playback endpoint and Capture is a recording endpoint.
    /// </summary>
    Render,
    Capture,
}

/// <summary>
/// Represents the default-role values exposed through IMMDeviceEnumerator.
/// </summary>
public enum AudioEndpointRole
{
    Console,
    Multimedia,
    Communications,
}

public interface IVoiceMeeterEndpointNameSource
{
    IReadOnlyList<VoiceMeeterEndpointName> GetAll();
}
