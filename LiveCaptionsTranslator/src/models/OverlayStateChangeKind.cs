/*
 * Kinds of overlay state change; Recognition is the first member and the default.
 */
namespace LiveCaptionsTranslator.models;

public enum OverlayStateChangeKind
{
    Recognition,
    Record,
    Translation,
    RecognitionTelemetry,
    TtsTelemetry
}
