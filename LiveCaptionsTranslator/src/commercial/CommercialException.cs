namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// The licence service could not be reached, or answered only with a server error. Callers show a network
/// failure and do not start listening; the licence itself is not judged by this exception.
/// </summary>
public sealed class CommercialException(string message) : Exception(message);
