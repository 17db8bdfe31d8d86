/*
 * Plain record of one audio endpoint: its ID, friendly name and flow text.
 */
namespace LiveCaptionsTranslator.models;

public sealed class VoiceMeeterEndpointRecord
{
    public string EndpointId { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
}
