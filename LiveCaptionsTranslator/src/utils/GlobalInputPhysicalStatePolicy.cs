namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Decides whether a global input notification may publish a pressed state. Raw Input
/// can receive one last make after the user has already released the key during a focus
/// transition. For pressed Raw Input events only, the physical key state is the authority
/// on whether the button is actually down. Releases continue to publish so normal key-up
/// delivery is unchanged.
/// </summary>
public static class GlobalInputPhysicalStatePolicy
{
    /// <summary>
    /// Releases and non-Raw-Input sources always pass; only a Raw Input press needs the physical
    /// state. Example: a Raw Input press with physicallyPressed false is rejected.
    /// </summary>
    public static bool ShouldAccept(GlobalInputSource source, bool down, bool physicallyPressed) =>
        !down || source != GlobalInputSource.RawInput || physicallyPressed;
}
