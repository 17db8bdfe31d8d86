/*
 * Detects virtual audio drivers by scanning every active endpoint from LoopbackAudioCaptureSource
 * and matching device names case-insensitively against fixed substrings. VoiceMeeter, Sonar and
 * VAC are judged by name alone, but VB-Cable is judged by device type and direction and counts as
 * installed only when both its render and capture endpoints exist. The results are packed into a
 * status record whose Summary turns the flags into localized user-facing text.
 */
using System.Linq;

namespace LiveCaptionsTranslator.audio;

public sealed record VirtualAudioDeviceStatus(
    bool VoiceMeeterInstalled,
    bool VbCableInstalled,
    bool SonarInstalled,
    bool VacInstalled,
    IReadOnlyList<AudioOutputDevice> MatchingDevices,
    bool VbCableRenderInstalled = false,
    bool VbCableCaptureInstalled = false)
{
    public string Summary
    {
        get
        {
            // Names are appended in a fixed order, so VoiceMeeter and VAC both detected give
            // "已检测到：VoiceMeeter、VAC", while no flags set gives the fixed not-detected message.
            var detected = new List<string>();

            if (VoiceMeeterInstalled) detected.Add("VoiceMeeter");
            if (VbCableInstalled) detected.Add("VB-Cable");
            if (SonarInstalled) detected.Add("SteelSeries Sonar");
            if (VacInstalled) detected.Add("VAC");

            return detected.Count == 0
                ? "没有检测到虚拟音频设备"
                : "已检测到：" + string.Join("、", detected);
        }
    }
}

public static class VirtualAudioDeviceService
{
    public const string VoiceMeeterUrl = "https://vb-audio.com/Voicemeeter/";
    public const string VbCableUrl = "https://vb-audio.com/Cable/";

    public static VirtualAudioDeviceStatus Detect()
    {
        var devices = LoopbackAudioCaptureSource.GetAllActiveDevices();
        // Each device is listed at most once even when its name contains several terms, and a
        // device counts when any one term matches.
        var matching = devices.Where(device => MatchesKnownTerms(
            device.Name,
            ["voicemeeter", "vb-audio", "cable input", "sonar", "virtual audio cable", "line 1"]
        )).ToArray();

        // The VB-Cable input type is expected on a render endpoint and the output type on a
        // capture endpoint, so both directions are checked separately.
        var vbCableRender = devices.Any(device =>
            device.Direction == AudioEndpointDirection.Render &&
            device.DeviceType == AudioDeviceType.VbCableInput);
        var vbCableCapture = devices.Any(device =>
            device.Direction == AudioEndpointDirection.Capture &&
            device.DeviceType == AudioDeviceType.VbCableOutput);

        // With only the render side present, VbCableInstalled is false while
        // VbCableRenderInstalled is true, which lets callers report which half is absent.
        return new VirtualAudioDeviceStatus(
            VoiceMeeterInstalled: devices.Any(device => MatchesKnownTerms(
                device.Name,
                ["voicemeeter"])),
            VbCableInstalled: vbCableRender && vbCableCapture,
            SonarInstalled: devices.Any(device => MatchesKnownTerms(
                device.Name,
                ["sonar"])),
            VacInstalled: devices.Any(device => MatchesKnownTerms(
                device.Name,
                ["virtual audio cable", "line 1"])),
            MatchingDevices: matching,
            VbCableRenderInstalled: vbCableRender,
            VbCableCaptureInstalled: vbCableCapture);
    }

    /// <summary>
    /// Returns the first active capture device typed as VB-Cable output, or null when there is
    /// none.
    /// </summary>
    public static AudioOutputDevice? FindVbCableOutput()
    {
        return LoopbackAudioCaptureSource
            .GetActiveCaptureDevices()
            .FirstOrDefault(device => device.DeviceType == AudioDeviceType.VbCableOutput);
    }

    internal static bool MatchesKnownTerms(string value, string[] terms)
    {
        // Uses substring matching, so an empty terms array always yields false.
        return terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
