/*
 * Immutable level-meter reading for one recognition channel and its device.
 */
namespace LiveCaptionsTranslator.models;

public sealed record AudioLevelSnapshot(
    RecognitionChannel Channel,
    int Level,
    string DeviceName,
    bool IsConnected,
    string Message = "",
    string MeterId = "");
