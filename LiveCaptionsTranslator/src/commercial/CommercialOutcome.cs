namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// How a key redemption or licence request ended, as far as the dialogs tell the cases apart.
/// Failed is any other refusal; the server's code then travels with the reply.
/// </summary>
public enum CommercialOutcome
{
    Failed,
    InvalidKey,
    NotConfigured,
    QuotaExceeded,
    ServerUnavailable,
    UnknownState,
}
