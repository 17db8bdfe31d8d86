/*
 * Points a provider latency can be measured from; Unknown is the default.
 */
namespace LiveCaptionsTranslator.recognition;

public enum ProviderLatencyAnchor
{
    Unknown,
    ProviderEnd,
    LastAudibleFrame,
    LastForwardedFrame
}
