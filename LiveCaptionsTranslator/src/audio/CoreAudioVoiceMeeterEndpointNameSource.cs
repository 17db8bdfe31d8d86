using NAudio.CoreAudioApi;

namespace LiveCaptionsTranslator.audio;

/// <summary>
/// Reads all active VoiceMeeter render/capture endpoint names from
/// MMDevice's friendly name without opening or changing audio.
/// </summary>
public sealed class CoreAudioVoiceMeeterEndpointNameSource
    : IVoiceMeeterEndpointNameSource
{
    public IReadOnlyList<VoiceMeeterEndpointName> GetAll()
    {
        // ToArray materializes the endpoints before the enumerator is disposed.
        using var enumerator = new MMDeviceEnumerator();
        // Only active endpoints are read, so disabled or unplugged devices never affect the
        // analysis. Any flow other than Render is mapped to Capture.
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active)
            .Where(endpoint => VbAudioEndpointStateService
                .IsVoiceMeeter(endpoint.FriendlyName))
            .Select(endpoint => new VoiceMeeterEndpointName(
                endpoint.DataFlow == DataFlow.Render
                    ? VoiceMeeterEndpointFlow.Render
                    : VoiceMeeterEndpointFlow.Capture,
                endpoint.ID,
                endpoint.FriendlyName))
            .ToArray();
    }
}
