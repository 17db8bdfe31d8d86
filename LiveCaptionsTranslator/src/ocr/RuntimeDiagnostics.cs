namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Tells OCR component work whether anyone is watching its progress.
/// </summary>
internal static class RuntimeDiagnostics
{
    /// <summary>
    /// True in a session without a user interface, such as a service; downloads then report a
    /// plain verification stage without transfer speed.
    /// </summary>
    public static bool IsSilent => !Environment.UserInteractive;
}
