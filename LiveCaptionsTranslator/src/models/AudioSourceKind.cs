/*
 * Unknown is the first member, so it is the enum's default value.
 */
namespace LiveCaptionsTranslator.models
{
    /// <summary>实际捕获的音频来源类型。</summary>
    public enum AudioSourceKind
    {
        Unknown,
        SystemLoopback,
        ProcessLoopback,
        VirtualDevice,
        Microphone,
        ScreenChat
    }
}
