/*
 * Holds one feedback entry on a caption segment: its texts, speaker, kind and recording time.
 */
namespace LiveCaptionsTranslator.feedback;

public sealed record CaptionFeedbackDraft(
    string SessionId,
    string SegmentId,
    CaptionFeedbackKind Kind,
    string SourceText,
    string TranslatedText,
    string CorrectedText,
    string Speaker,
    DateTimeOffset RecordedAtUtc,
    string Reason = "");
