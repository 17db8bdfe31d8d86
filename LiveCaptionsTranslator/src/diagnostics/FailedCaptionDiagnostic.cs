/*
 * Records why a caption failed, with its session, segment, channel, language and raw recognized
 * text.
 */
namespace LiveCaptionsTranslator.diagnostics;

public sealed record FailedCaptionDiagnostic(
    DateTimeOffset CreatedAtUtc,
    string SessionId,
    string SegmentId,
    string Channel,
    string Language,
    string RawAsrText,
    string Reason
);
