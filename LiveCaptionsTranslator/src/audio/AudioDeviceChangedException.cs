/*
 * Exception signalling that the Windows default playback device has changed.
 */
namespace LiveCaptionsTranslator.audio;

public sealed class AudioDeviceChangedException : Exception
{
    public AudioDeviceChangedException()
        : base("Windows 默认播放设备已改变")
    {
    }
}
