/*
 * Immutable description of an audio endpoint by id and name, defaulting to a standard playback
 * device.
 */
namespace LiveCaptionsTranslator.audio;

public sealed record AudioOutputDevice(
    string Id,
    string Name,
    AudioEndpointDirection Direction = AudioEndpointDirection.Render,
    AudioDeviceType DeviceType = AudioDeviceType.Standard);
