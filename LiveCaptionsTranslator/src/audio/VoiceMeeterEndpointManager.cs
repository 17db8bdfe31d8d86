/*
 * Declares immutable records: an endpoint's flow, ID and friendly name, and success-plus-message
 * outcomes for pin-name repair and reset.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.audio;

public sealed record VoiceMeeterEndpointName(
    VoiceMeeterEndpointFlow Flow,
    string EndpointId,
    string FriendlyName);

/// <summary>
/// Success and Changed are independent flags, so a result can succeed with Changed false.
/// </summary>
public sealed record VoiceMeeterPinNameRepairResult(bool Success, bool Changed, string Message);

public sealed record VoiceMeeterPinNameResetResult(bool Success, string Message);
