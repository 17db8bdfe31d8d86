namespace LiveCaptionsTranslator.audio;

public interface IDefaultAudioDevicePolicy
{
    /// <summary>
    /// Restore takes a snapshot from Capture, so capture before changing the defaults.
    /// </summary>
    AudioDefaultSnapshot Capture();
    AudioRestoreResult Restore(AudioDefaultSnapshot snapshot);
}
