/*
 * Holds an immutable set of flags for install, running, device-availability, endpoint-name and
 * routing checks, together with a message string.
 */
using Microsoft.Win32;
using NAudio.Wave;

namespace LiveCaptionsTranslator.audio
{
    /// <summary>
    /// Being a positional record, two inspections compare equal when all nine flags and the message
    /// match.
    /// </summary>
    public sealed record VoiceMeeterEnvironmentInspection(
        bool BananaInstalled,
        bool BananaRunning,
        bool MainAvailable,
        bool AuxAvailable,
        bool B1Available,
        bool HeadsetAvailable,
        bool MicrophoneAvailable,
        bool EndpointNamesHealthy,
        bool RouteHealthy,
        string Message)
    {
    }
}
