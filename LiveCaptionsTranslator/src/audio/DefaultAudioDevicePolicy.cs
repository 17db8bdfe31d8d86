namespace LiveCaptionsTranslator.audio;

/// <summary>
/// The Windows default endpoint ID for each direction and role, taken before the defaults change.
/// </summary>
public sealed record AudioDefaultSnapshot(
    IReadOnlyDictionary<(AudioEndpointDirection Direction, AudioEndpointRole Role), string> EndpointIds);
