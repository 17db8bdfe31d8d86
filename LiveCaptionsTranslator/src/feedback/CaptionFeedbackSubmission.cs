/*
 * Bundles a feedback draft with its caption audio as Base64 text; TTS audio, a processing trace
 * and context snapshots are optional and default to null.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.feedback;

public sealed record CaptionFeedbackSubmission(
    CaptionFeedbackDraft Draft,
    string AudioFileName,
    string AudioContentType,
    string AudioBase64,
    string? TtsAudioFileName = null,
    string? TtsAudioContentType = null,
    string? TtsAudioBase64 = null,
    ChatProcessingTrace? ProcessingTrace = null,
    IReadOnlyList<CaptionFeedbackContextSnapshot>? ContextSnapshots = null);
