using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Port between the setup guide workflow and the device, storage and UI code, so the workflow can
/// run without them.
/// </summary>
public interface IAudioSetupGuideWorkflowPort
{
    VoiceMeeterEnvironmentState State { get; }
    /// <summary>
    /// The checkpoint may be null; each implementation decides what a missing checkpoint means.
    /// </summary>
    bool WasWindowsRestartedAfter(DateTimeOffset? checkpoint);
    bool HasSavedHeadset { get; }
    bool HasSavedMicrophone { get; }
    void Persist(VoiceMeeterEnvironmentState state);
    Task BindPhysicalDevicesAsync();
    Task<VoiceMeeterEnvironmentResult> PrepareDriverEndpointsAsync();
    Task ConfigureSelectedDevicesAsync();
    void Render(AudioSetupGuideView view);
}

public interface IVoiceMeeterPinNameReset
{
    Task<VoiceMeeterPinNameResetResult> ResetAsync(CancellationToken cancellationToken);
}

public enum AudioSetupGuideScreen
{
    /// <summary>
    /// Values are explicit, so reordering members keeps each one's integer.
    /// </summary>
    Detecting = 0,
    Install = 1,
    Restart = 2,
    Devices = 3,
    Working = 4,
    Complete = 5,
    Information = 6,
    ManualA1Recovery = 7,
    GameDisplayInstructions = 8,
    GameVoiceInstructions = 9,
}

public enum AudioSetupGuideResumeAction
{
    /// <summary>
    /// Explicit values keep each action's integer stable if members move.
    /// </summary>
    None = 0,
    KeepRestartPage = 1,
    ContinueDeferredWithoutRestart = 2,
    ShowDeviceSelection = 3,
    ConfigureSavedDevices = 4,
}
