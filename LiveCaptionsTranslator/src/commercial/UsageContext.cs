namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Which message, session and channel ("teammate", "self", "ocr", "voice_audition" …) a metered
/// call serves; UsageAttempt copies it into the usage report.
/// </summary>
public sealed record UsageContext(string? MessageId, string? SessionId, string? Channel);
