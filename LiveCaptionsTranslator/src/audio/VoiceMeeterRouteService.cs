/*
 * Two records: a routing outcome with optional endpoint names, and a snapshot of named float
 * parameters.
 */
namespace LiveCaptionsTranslator.audio;

public sealed record VoiceMeeterRouteResult(
    bool Success,
    string Message,
    string TeammateInputName = "",
    string TtsInputName = "",
    string GameMicrophoneName = "");

public sealed record VoiceMeeterMappingRouteSnapshot(
    IReadOnlyDictionary<string, float> Parameters);
