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

/// <summary>
/// One screen of the setup guide. StepNumber is out of TotalSteps; Badge is the short step label
/// shown as the badge's tooltip.
/// </summary>
public sealed record AudioSetupGuideView(
    AudioSetupGuideScreen Screen,
    int StepNumber,
    int TotalSteps,
    string Status,
    string Detail)
{
    public string Badge => $"第 {StepNumber}/{TotalSteps} 步";
}

/// <summary>
/// One flag per guide panel, in the order of AudioSetupGuideScreen.
/// </summary>
public sealed record AudioSetupGuidePanelVisibility(
    bool Detecting,
    bool Install,
    bool Restart,
    bool Devices,
    bool Working,
    bool Complete,
    bool Information,
    bool ManualA1Recovery,
    bool GameDisplayInstructions,
    bool GameVoiceInstructions);

/// <summary>
/// How a failed configuration is shown. The manual A1 recovery page is its own screen rather than
/// an information notice.
/// </summary>
public sealed record AudioSetupFailurePresentation(AudioSetupGuideView View, bool AllowClosing)
{
    public bool RequiresManualA1Recovery => View.Screen == AudioSetupGuideScreen.ManualA1Recovery;
}

/// <summary>
/// VirtualEndpointCount counts the active VoiceMeeter endpoints seen during detection.
/// </summary>
public sealed record VoiceMeeterInstallationDetection(
    VoiceMeeterInstallationStatus Status,
    string Message,
    int VirtualEndpointCount);
